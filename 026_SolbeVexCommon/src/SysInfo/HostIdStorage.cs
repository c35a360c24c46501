/*
 * Returns a GUID held in the HKLM registry and saves a new one when none is stored or the stored
 * text is not a GUID. The fingerprint check runs first. Every read of HostId goes back to the
 * registry, and registry write failures are logged as warnings rather than thrown. A small
 * extension pairs one string with each of several others.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using SolbeVex.Common.Logging.Sentry;
using SolbeVex.Common.Threading;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.Common.Logging;

namespace SolbeVex.Common.SysInfo
{
    /// <summary>
    /// Keeps a per-machine GUID in HKLM\SOFTWARE\SolbeVex, stored under the value name given as
    /// hostIdKey. A new id is issued whenever the stored machine fingerprint differs from the
    /// current one.
    /// </summary>
    public class HostIdStorage
    {
        private const string REGISTRY_PATH = @"SOFTWARE\SolbeVex";
        private const string MACHINE_FINGERPRINT_KEY = "MachineFingerprint";

        /// <summary>
        /// Registry value name under REGISTRY_PATH where the GUID text is kept. Instances with
        /// different names share the same fingerprint value.
        /// </summary>
        private readonly string hostIdKey;

        #region Properties
        /// <summary>
        /// Generate HostId for the application
        /// </summary>
        public Guid HostId
        {
            // Not cached: each read checks the fingerprint and reads the stored id again.
            get { return GetValue(); }
        }

        /// <summary>
        /// Must be set before HostId is read, because GetValue logs on every path that issues a new
        /// id.
        /// </summary>
        public ILogger Logger { get; set; }
        #endregion

        public HostIdStorage( string hostIdKey)
        {
            this.hostIdKey = hostIdKey;
        }

        #region Host Id
        private Guid GetValue()
        {
            // If there is no saved fingerprint or the saved fingerprint doesn't match the current machine then generate a new one.
            if( GetRegistryValue(REGISTRY_PATH ,MACHINE_FINGERPRINT_KEY) != MachineFingerprint.Value )
            {
                // A missing saved fingerprint reads as null, so a first run takes this branch,
                // stores the current fingerprint and issues a new id. The next read then matches
                // and returns that stored id.
                Logger.LogMessage(String.Format("Machine fingerprint doesn't match. Saved: {0}, Current: {1}",GetRegistryValue(REGISTRY_PATH, MACHINE_FINGERPRINT_KEY),MachineFingerprint.Value),LogMessageType.Warning);
                SetRegistryValue(REGISTRY_PATH, MACHINE_FINGERPRINT_KEY, MachineFingerprint.Value);
                return GenerateNewGuid();
            }

            // Null means the name is absent or does not hold a string value, since
            // GetRegistryValue casts with as.
            string value = GetRegistryValue(REGISTRY_PATH, hostIdKey);
            if (value == null)
                return GenerateNewGuid();

            try
            {
                return new Guid(value);
            }
            catch
            {
                // Unparseable text is replaced by a fresh GUID, which overwrites the bad value.
                Logger.LogMessage(String.Format("Cannot create GUID from saved value:{0}",value));
                return GenerateNewGuid();
            }
        }

        private Guid GenerateNewGuid()
        {
            Guid newKey = Guid.NewGuid();
            Logger.LogMessage(String.Format("Generating new instance id: {0}", newKey));
            // If this write fails, only a warning is logged, so each later HostId read returns a
            // different new GUID.
            SetRegistryValue(REGISTRY_PATH, hostIdKey, newKey.ToString());
            return newKey;
        }

        private void SetRegistryValue( string key, string prop, string value )
        {            
            try
            {
                // CreateSubKey opens the key or creates it when missing.
                RegistryKey rKey = Registry.LocalMachine.CreateSubKey( key );
                rKey.SetValue( prop, value );
            }
            catch( Exception e )
            {
                Logger.LogMessage( String.Format( "Cannot save registry key: {0}\\{1}",key,prop ), LogMessageType.Warning, e );
            }
        }

        private string GetRegistryValue( string key, string prop )
        {
            RegistryKey rKey;
            try
            {
                // Any exception while opening the key, such as denied access, is treated like a
                // missing value.
                rKey = Registry.LocalMachine.OpenSubKey(key);
            }
            catch
            {
                return null;
            }
            return rKey == null
                    ? null
                    : rKey.GetValue(prop) as string;
        }
        #endregion
    }

    static class Ext
    {
        /// <summary>
        /// Lazily yields one pair per entry in props, with s first. For example,
        /// "k".MakeTuples("a", "b") yields (k, a) then (k, b), and no props yields nothing.
        /// </summary>
        public static IEnumerable<Logging.Sentry.Tuple<string,string>> MakeTuples( this string s, params string[] props)
        {
            foreach( var p in props )
                yield return Logging.Sentry.Tuple<string, string>.Create(s, p);
        }
    }
}
