/*
 * XmlSerializer root for the older server list, shaped as Servers, then List, then one Server
 * element per entry.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace SolbeVex.StationManagerClient.Core
{
    [XmlRoot("Servers")]
    public class LegacyServerDataList
    {
        public LegacyServerDataList()
        {
            // Starts non-null, so a file without a List element still deserializes to an empty
            // list.
            List = new List<LegacyServerData>();
        }

        [XmlArray("List")]
        [XmlArrayItem(typeof(LegacyServerData), ElementName = "Server")]
        public List<LegacyServerData> List { get; set; }
    }
}
