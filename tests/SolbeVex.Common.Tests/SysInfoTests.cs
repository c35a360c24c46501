/*
 * Checks that HostIdStorage gives the same host id to every instance that uses one registry value
 * name. Once the MachineFingerprint value under SOFTWARE\SolbeVex stops matching this machine, it
 * issues a new id and writes the current fingerprint back. The value name is unique per run and is
 * deleted afterwards.
 */
using System;
using Microsoft.Win32;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.Common.SysInfo;
using Xunit;

namespace SolbeVex.Common.Tests
{
    public class SysInfoTests
    {
        /// <summary>
        /// A static constructor runs before any instance of this class exists, which is the
        /// earliest point this class can set the variable.
        /// </summary>
        static SysInfoTests()
        {
            // Mono keeps the emulated registry in files; a private folder keeps the machine's own
            // registry untouched, as long as nothing opened the registry before.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH",
                System.IO.Path.Combine(System.IO.Path.GetTempPath(), "solbevex-tests-registry"));
        }

        [Fact]
        public void HostIdStorageKeepsTheIdUntilTheMachineFingerprintChanges()
        {
            // A fresh value name per run keeps ids left by earlier runs out of the test.
            var key = "TestInstanceGuid" + Guid.NewGuid().ToString("N");
            try
            {
                var first = new HostIdStorage(key) { Logger = new NullLogger() }.HostId;
                var again = new HostIdStorage(key) { Logger = new NullLogger() }.HostId;
                Assert.Equal(first, again);

                using (var solbevex = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\SolbeVex"))
                {
                    Assert.Equal(first.ToString(), solbevex.GetValue(key));
                    // Overwriting the stored fingerprint makes the next lookup see a different
                    // machine.
                    solbevex.SetValue("MachineFingerprint", "fingerprint of another machine");
                }

                var renewed = new HostIdStorage(key) { Logger = new NullLogger() }.HostId;
                Assert.NotEqual(first, renewed);
                Assert.Equal(renewed, new HostIdStorage(key) { Logger = new NullLogger() }.HostId);
                using (var solbevex = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\SolbeVex"))
                {
                    Assert.Equal(MachineFingerprint.Value, solbevex.GetValue("MachineFingerprint"));
                }
            }
            finally
            {
                using (var solbevex = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\SolbeVex"))
                {
                    // Passing false keeps the cleanup quiet when the value was never written.
                    solbevex.DeleteValue(key, false);
                }
            }
        }
    }
}
