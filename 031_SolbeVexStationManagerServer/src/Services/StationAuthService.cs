/*
 * Checks a station's name and password with an HTTP GET to the provisioning endpoint and treats a
 * 200 reply as valid, while every exception is logged and counts as invalid.
 */
using System;
using System.Net;
using SolbeVex.Common.Logging;
using SolbeVex.Common.Logging.Logger;

namespace SolbeVex.StationManagerServer.Services
{
    public class StationAuthService : IStationAuthService
    {
        public StationAuthService()
        {
            Version = "1.0";
        }

        public string Version { get; set; }

        public ILogger Logger { get; set; }

        /// <summary>
        /// This is called on each validation, so the endpoint is resolved at call time.
        /// </summary>
        public Func<string> ProvisioningEndpoint { get; set; }

        public bool ValidateStation(string name, string password)
        {
            try
            {
                // Null values become empty strings and each value is URL-escaped. Name and
                // password share one login parameter joined by ';', so a and b give
                // ?login=a;b&version=1.0.
                var url = string.Format("{0}?login={1};{2}&version={3}", ProvisioningEndpoint(), Uri.EscapeDataString(name ?? string.Empty), Uri.EscapeDataString(password ?? string.Empty), Uri.EscapeDataString(Version ?? string.Empty));
                var request = (HttpWebRequest)WebRequest.Create(url);

                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    // HttpWebRequest throws on error statuses, so those reach the catch and return
                    // false.
                    return response.StatusCode == HttpStatusCode.OK;
                }
            }
            catch (Exception e)
            {
                Logger.LogMessage("Calling the Station Auth Service Failed.", LogMessageType.Error, e);
                return false;
            }
        }
    }
}
