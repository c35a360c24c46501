using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace SolbeVex.Common.SysInfo
{
    /// <summary>
    /// A hash of what identifies this machine: its name, processor count, platform and the MAC
    /// addresses of its network adapters. It changes when the machine is renamed or its hardware
    /// is changed, which is how HostIdStorage notices a cloned or moved installation.
    /// </summary>
    public static class MachineFingerprint
    {
        private static readonly Lazy<string> value = new Lazy<string>(Compute);

        /// <summary>
        /// Computed once per process, as 40 upper-case hex digits.
        /// </summary>
        public static string Value
        {
            get { return value.Value; }
        }

        private static string Compute()
        {
            var macs = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType == NetworkInterfaceType.Ethernet
                            || n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211
                            || n.NetworkInterfaceType == NetworkInterfaceType.GigabitEthernet)
                .Select(n => n.GetPhysicalAddress().ToString())
                .Where(mac => mac.Length > 0)
                .Distinct()
                .OrderBy(mac => mac, StringComparer.Ordinal);

            var source = string.Join("|", new[] {
                Environment.MachineName,
                Environment.ProcessorCount.ToString(),
                Environment.OSVersion.Platform.ToString()
            }.Concat(macs));

            using (var sha1 = SHA1.Create())
            {
                return BitConverter.ToString(sha1.ComputeHash(Encoding.UTF8.GetBytes(source))).Replace("-", string.Empty);
            }
        }
    }
}
