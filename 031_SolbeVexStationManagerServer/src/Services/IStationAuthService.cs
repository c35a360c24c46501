/*
 * Contract for validating a station's name and password, plus a settable version and a
 * provisioning endpoint read through a delegate each time it is needed.
 */
namespace SolbeVex.StationManagerServer.Services
{
    using System;

    public interface IStationAuthService
    {
        String Version { get; set; }
        Func<String> ProvisioningEndpoint { get; set; }
        bool ValidateStation(string name, string password);
    }
}
