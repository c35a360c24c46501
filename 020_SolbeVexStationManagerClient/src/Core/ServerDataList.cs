/*
 * List of ServerData entries that XML serialization reads and writes under a Servers root element,
 * using the parameterless constructor.
 */
using System.Xml.Serialization;
using System.Collections.Generic;
using SolbeVex.Client.HostBase.Core;
using SolbeVex.Common.Wcf.Proxies;
using StationManagerCommonLibs.StationManagerClient;
using StationManagerCommonLibs.WcfServices;


namespace SolbeVex.StationManagerClient.Core
{
    [XmlRoot("Servers")]
    public class ServerDataList : List<ServerData>
    {
        public ServerDataList()
        {
        }
    }
}
