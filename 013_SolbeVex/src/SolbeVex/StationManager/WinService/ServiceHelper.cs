/*
 * Manages a Windows service by name in three ways: ServiceController for the existence check and
 * start/stop, WMI Win32_Service for the executable path and start mode, and the advapi32 service
 * API for the failure action. Instances carry a service name and executable path, while the static
 * methods take the name directly. SetRecoverActions opens the service manager, locks its database
 * and opens the service. It then writes a single failure action, and its finally block releases
 * whatever was acquired.
 */
using System.Configuration.Install;
using System.ServiceProcess;
using System.Management;
using System;
using System.Runtime.InteropServices;

namespace SolbeVex.StationManager.WinService
{
    public class ServiceHelper
    {

        #region constants
        /// <summary>
        /// Access masks for OpenSCManager and OpenService, the ChangeServiceConfig2 info level that
        /// selects failure actions, and the error code compared with GetLastError.
        /// </summary>
        private const int SC_MANAGER_ALL_ACCESS = 983103;
        private const int SERVICE_ALL_ACCESS = 983551;
        private const int SERVICE_CONFIG_FAILURE_ACTIONS = 2;
        private const int ERROR_ACCESS_DENIED = 5;

        #endregion

        #region structs
        /// <summary>
        /// Mirrors the native SERVICE_FAILURE_ACTIONS layout; lpsaActions holds a pointer.
        /// </summary>
        private struct SERVICE_FAILURE_ACTIONS
        {
            /// <summary>
            /// cActions counts the entries at lpsaActions; each entry is two 32-bit ints, an action
            /// type and a delay in milliseconds.
            /// </summary>
            public int dwResetPeriod;
            public string lpRebootMsg;
            public string lpCommand;
            public int cActions;
            public IntPtr lpsaActions;
        }
        #endregion

        #region API declarations
        [DllImport("advapi32.dll")]
        private static extern IntPtr OpenSCManager(string lpMachineName, string lpDatabaseName, int dwDesiredAccess);

        [DllImport("advapi32.dll")]
        private static extern IntPtr LockServiceDatabase(IntPtr hSCManager);

        [DllImport("advapi32.dll")]
        private static extern IntPtr OpenService(IntPtr hSCManager, string lpServiceName, int dwDesiredAccess);

        /// <summary>
        /// Maps ChangeServiceConfig2 to a signature typed for failure actions, so the struct can be
        /// passed by reference.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig2")]
        private static extern bool ChangeServiceFailureActions(IntPtr hService, int dwInfoLevel, [MarshalAs(UnmanagedType.Struct)] ref SERVICE_FAILURE_ACTIONS lpInfo);

        [DllImport("advapi32.dll")]
        private static extern bool UnlockServiceDatabase(IntPtr hSCManager);

        [DllImport("advapi32.dll")]
        private static extern bool CloseServiceHandle(IntPtr hSCObject);

        [DllImport("kernel32.dll")]
        private static extern int GetLastError();
        #endregion

        public string ServiceName
        {
            get;set;
        }

        public string ServicePath
        {
            get;set;
        }

        public ServiceHelper(string serviceName, string servicePath)
        {
            ServiceName = serviceName;
            ServicePath = servicePath;
        }

        public void Install()
        {
            ManagedInstallerClass.InstallHelper(new string[] { ServicePath });
        }

        public void Uninstall()
        {
            // Unregistering only runs when IsInstalled finds the service.
            if (IsInstalled())
            {
                ManagedInstallerClass.InstallHelper(new string[] { "/u", ServicePath });
            }
        }

        public bool IsInstalled()
        {
            using (ServiceController controller = new ServiceController(ServiceName))
            {
                try
                {
                    // Reading Status throws InvalidOperationException for a service that does not
                    // exist, which is reported as not installed.
                    var x = controller.Status;
                }
                catch (InvalidOperationException)
                {
                    return false;
                }

                return true;
            }
        }

        public bool IsRunning()
        {
            using (ServiceController controller = new ServiceController(ServiceName))
            {
                try
                {
                    // Any state other than Running, or a missing service, gives false.
                    if (controller.Status == ServiceControllerStatus.Running)
                    {
                        return true;
                    }
                }
                catch (InvalidOperationException)
                {
                    return false;
                }

                return false;
            }
        }

        public void Start(string[] args)
        {
            using (ServiceController controller = new ServiceController(ServiceName))
            {
                // ServiceController.Start returns without waiting for the service to reach
                // Running; Stop likewise does not wait for Stopped.
                controller.Start(args);
            }
        } 

        public void Start()
        {
            using (ServiceController controller = new ServiceController(ServiceName))
            {
                controller.Start();
            }
        }

        public void Stop()
        {
            using (ServiceController controller = new ServiceController(ServiceName))
            {
                controller.Stop();
            }
        }

        public void SetRecoverActions(RecoverAction action)
        {
            SetRecoverActions(ServiceName, action);
        }

        public static string GetPath(string serviceName)
        {
            try
            {
                var management = new ManagementPath();
                management.Server = Environment.MachineName;
                management.NamespacePath = @"root\CIMV2";
                // The name is placed between single quotes inside the WMI object path.
                management.RelativePath = "Win32_Service.Name='" + serviceName + "'";
                using (var mgmt = new ManagementObject(management))
                {
                    var value = mgmt["PathName"].ToString();
                    // Trimming invalid path characters strips the surrounding quotes, so
                    // "\"svc.exe\"" becomes svc.exe. Any failure, a missing service included,
                    // gives null.
                    return value.Trim(System.IO.Path.GetInvalidPathChars());
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static string GetStartMode(string serviceName)
        {
            var management = new ManagementPath();
            management.Server = Environment.MachineName;
            management.NamespacePath = @"root\CIMV2";
            management.RelativePath = "Win32_Service.Name='" + serviceName + "'";
            using (var mgmt = new ManagementObject(management))
            {
                // Returns the WMI StartMode text such as "Disabled" or "Manual"; unlike GetPath,
                // errors are not caught here.
                return mgmt["startmode"].ToString();
            }
        }

        public static void SetStartMode(string serviceName, string startMode)
        {
            var management = new ManagementPath();
            management.Server = Environment.MachineName;
            management.NamespacePath = @"root\CIMV2";
            management.RelativePath = "Win32_Service.Name='" + serviceName + "'";
            using (var mgmt = new ManagementObject(management))
            {
                var changeOptions = mgmt.GetMethodParameters("ChangeStartMode");
                changeOptions["startmode"] = startMode;
                // Calls the WMI ChangeStartMode method with the requested mode text.
                mgmt.InvokeMethod("ChangeStartMode", changeOptions, null);
            }
        }

        public static void SetRecoverActions(string serviceName, RecoverAction action)
        {
            IntPtr sc_handle = IntPtr.Zero;
            IntPtr sv_handle = IntPtr.Zero;
            IntPtr ptr = IntPtr.Zero;
            IntPtr ptrAction = IntPtr.Zero;

            try
            {
                // Each early return leaves the service configuration unchanged without signalling
                // the caller; the finally block still releases whatever was acquired.
                sc_handle = OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);
                if (sc_handle == IntPtr.Zero)
                {
                    return;
                }

                // The lock handle is kept so that finally can unlock the database with it.
                ptrAction = LockServiceDatabase(sc_handle);
                if (ptrAction == IntPtr.Zero)
                {
                    return;
                }
                
                sv_handle = OpenService(sc_handle, serviceName, SERVICE_ALL_ACCESS);
                if (sv_handle == IntPtr.Zero)
                {
                    return;
                }
 
                // A single action entry holds the action code and zero delay, so it takes 8 bytes
                // of unmanaged memory for two 4-byte ints.
                int[] aHelper = new int[2];
                aHelper[0] = (int)action;   //Action Type
                aHelper[1] = 0;             //Delay in miliseconds

                ptr = Marshal.AllocHGlobal(8);
                Marshal.Copy(aHelper, 0, ptr, 2);

                SERVICE_FAILURE_ACTIONS fa;
                fa.dwResetPeriod = 0;   //Reset the failcount fater number of seconds
                fa.lpCommand = null;
                fa.lpRebootMsg = String.Empty;
                fa.cActions = 1;        //Helper array size
                fa.lpsaActions = ptr;
 
                // Only an access-denied failure throws; any other failed change returns normally.
                if (!ChangeServiceFailureActions(sv_handle, SERVICE_CONFIG_FAILURE_ACTIONS, ref fa) && GetLastError() == ERROR_ACCESS_DENIED)
                {
                    throw (new Exception("Access Denied while setting Failure Actions"));
                }

                // Freeing the memory here and zeroing the pointer stops finally from freeing it a
                // second time.
                Marshal.FreeHGlobal(ptr);
                ptr = IntPtr.Zero;
            }
            finally
            {
                if (sc_handle != IntPtr.Zero)
                {
                    // The database is unlocked with the lock handle before the manager handle is
                    // closed; the service handle is closed separately after that.
                    if (ptrAction != IntPtr.Zero)
                    {
                        UnlockServiceDatabase(ptrAction);
                        ptrAction = IntPtr.Zero;
                    }
 
                    CloseServiceHandle(sc_handle);
                    sc_handle = IntPtr.Zero;
                }
 
                if (sv_handle != IntPtr.Zero)
                {
                    CloseServiceHandle(sv_handle);
                    sv_handle = IntPtr.Zero;
                }

                if (ptr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(ptr);
                    ptr = IntPtr.Zero;
                }
            }
        }
    }
}
