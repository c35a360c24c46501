using System;
using System.Diagnostics;
using Microsoft.Win32;

namespace MediaCore.Interop
{
    /// <summary>
    /// Registration of in-process COM servers: a class is registered when
    /// HKEY_CLASSES_ROOT\CLSID\{clsid}\InprocServer32 exists; Register has a server DLL register
    /// its classes through regsvr32.
    /// </summary>
    public static class ComServerHelper
    {
        public static bool IsRegistered(Guid clsid)
        {
            using (var key = Registry.ClassesRoot.OpenSubKey(@"CLSID\" + clsid.ToString("B") + @"\InprocServer32"))
            {
                return key != null;
            }
        }

        public static void Register(string path)
        {
            using (var process = Process.Start(new ProcessStartInfo("regsvr32.exe", "/s \"" + path + "\"") { UseShellExecute = false }))
            {
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException(String.Format("Registering {0} failed with exit code {1}", path, process.ExitCode));
                }
            }
        }
    }
}
