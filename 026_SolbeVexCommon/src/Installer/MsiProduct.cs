using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;

namespace SolbeVex.Common.Installer
{
    /// <summary>
    /// A product known to Windows Installer by its product code. Install downloads the installer
    /// from ProductUrl and runs it with InstallArgs. On a machine without Windows Installer nothing
    /// is downloaded or installed: Install throws PlatformNotSupportedException, which says so.
    /// </summary>
    public class MsiProduct : InstallerProduct
    {
        private const int INSTALLSTATE_DEFAULT = 5;

        public string ProductCode { get; set; }

        public string ProductUrl { get; set; }

        public string InstallArgs { get; set; }

        public override bool IsInstalled
        {
            // && stops before the msi.dll call, so it is never made off Windows NT; any state but
            // INSTALLSTATE_DEFAULT counts as not installed.
            get { return HasWindowsInstaller && MsiQueryProductState(ProductCode) == INSTALLSTATE_DEFAULT; }
        }

        public override void Install()
        {
            if (!HasWindowsInstaller)
            {
                throw new PlatformNotSupportedException(string.Format("There is no Windows Installer on this machine: {0} was not downloaded and not installed.", ProductName));
            }

            // A new GUID per call keeps downloads apart; the URL's extension is kept, so
            // ".../setup.msi" becomes "<guid>.msi".
            string setupPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + Path.GetExtension(new Uri(ProductUrl).AbsolutePath));
            try
            {
                using (var client = new WebClient())
                {
                    client.DownloadFile(ProductUrl, setupPath);
                }
                using (Process setup = Process.Start(setupPath, InstallArgs))
                {
                    // Waits with no timeout; any nonzero exit code throws.
                    setup.WaitForExit();
                    if (setup.ExitCode != 0)
                    {
                        throw new InvalidOperationException(string.Format("The setup of {0} ended with exit code {1}.", ProductName, setup.ExitCode));
                    }
                }
            }
            finally
            {
                // Runs after a good install, a failed download or a failed setup; File.Delete does
                // nothing if the file was never created.
                File.Delete(setupPath);
            }
        }

        private static bool HasWindowsInstaller
        {
            get { return Environment.OSVersion.Platform == PlatformID.Win32NT; }
        }

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern int MsiQueryProductState(string product);
    }
}
