/*
 * Installer class run by the .NET install tooling. Install removes any earlier registration of the
 * service, runs the standard install and stores the setup parameters in the saved state. Commit
 * reads them back to give the LocalService account full control of the target folder and to create
 * three local groups. It can also add a chosen account to those groups, open the firewall, and set
 * the service to restart on failure. On uninstall the user may remove the groups and the target
 * folder, and the remote settings are reverted if they were enabled.
 */
using System.Configuration.Install;
using System.Diagnostics;
using System.Windows.Forms;
using System.Threading;
using Microsoft.Win32;
using System.ComponentModel;
using System.Collections;
using System.Security.AccessControl;
using System.IO;
using System.Security.Principal;
using System;
using System.DirectoryServices;
using System.ServiceProcess;

namespace SolbeVex.StationManager.WinService
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        /// <summary>
        /// Local group names shared by CreateGroups, DeleteGroups and AddUserToGroup.
        /// </summary>
        const string Users = "ALREDOR-Client-Users";
        const string Admins = "ALREDOR-Client-Administrators";
        const string Screeners = "ALREDOR-Client-Screeners";
        public ProjectInstaller()
        {
            InitializeComponent();
            // Every Trace call in the installer appends to this log file; AutoFlush writes each
            // entry at once, so the log survives an aborted setup.
            Trace.Listeners.Add(new TextWriterTraceListener(@"C:\SolbeVex\ServerInstaller.log"));
            Trace.AutoFlush = true;
        }

        protected override void OnBeforeInstall(IDictionary savedState)
        {
            base.OnBeforeInstall(savedState);
        }

        protected override void OnAfterInstall(IDictionary savedState)
        {
            base.OnAfterInstall(savedState);
        }

        public override void Install(IDictionary stateSaver)
        {
            Trace.TraceInformation("Install Phase");
            // The old registration is removed before base.Install, so the new service can be
            // created under the same name.
            UninstallOldService();
            base.Install(stateSaver);
            // Values come from the setup's custom action parameters, and each flag is stored as
            // true only when its value is exactly "1". Commit and OnAfterUninstall unbox these
            // keys, so a key missing here makes their casts throw.
            stateSaver.Add("TargetDir", Context.Parameters["DP_TargetDir"]); //Specify the location of where to install.
            stateSaver.Add("AddAdmin", string.Equals(Context.Parameters["DP_AddAdmin"], "1"));
            stateSaver.Add("AddUser", string.Equals(Context.Parameters["DP_AddUser"], "1"));
            stateSaver.Add("AddScreener", string.Equals(Context.Parameters["DP_AddScreener"], "1"));
            stateSaver.Add("EnableRemote", string.Equals(Context.Parameters["DP_EnableRemote"], "1"));
            stateSaver.Add("UserName", Context.Parameters["DP_UserName"]);
            stateSaver.Add("Domain", Context.Parameters["DP_Domain"]);
            stateSaver.Add("Computer", Context.Parameters["DP_Computer"]);
        }

        protected override void OnCommitting(IDictionary savedState)
        {
            base.OnCommitting(savedState);
        }

        protected override void OnCommitted(IDictionary savedState)
        {
            base.OnCommitted(savedState);
        }

        public override void Commit(IDictionary savedState)
        {
            Trace.TraceInformation("Commit Phase");
            base.Commit(savedState);
            string path = savedState["TargetDir"].ToString();
            bool AddUser = (bool)savedState["AddUser"];
            bool AddAdmin = (bool)savedState["AddAdmin"];
            bool AddScreener = (bool)savedState["AddScreener"];
            bool enableRemote = (bool)savedState["EnableRemote"];
            string UserName = (string)savedState["UserName"];
            string Domain = (string)savedState["Domain"];
            string Computer = (string)savedState["Computer"];

            Trace.TraceInformation("TargetDir: " + path);
            Trace.TraceInformation("AddAdmin: " + AddAdmin.ToString());
            Trace.TraceInformation("AddUser: " + AddUser.ToString());
            Trace.TraceInformation("AddScreener: " + AddScreener.ToString());
            Trace.TraceInformation("EnableRemote: " + enableRemote.ToString());
            Trace.TraceInformation("UserName: " + UserName);
            Trace.TraceInformation("Domain: " + Domain);
            Trace.TraceInformation("Computer: " + Computer);

            // setup folder access
            DirectorySecurity dSecurity = Directory.GetAccessControl(path);
            // The well-known SID is turned into an account name first, so the rule names the
            // LocalService account in the system's own language.
            FileSystemAccessRule accessRule = new FileSystemAccessRule(GetWellKnownSidValue(WellKnownSidType.LocalServiceSid), FileSystemRights.FullControl, InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow);
            dSecurity.AddAccessRule(accessRule);
            Directory.SetAccessControl(path, dSecurity);

           

            // user path
            string userPath = "WinNT://" + (!string.IsNullOrEmpty(Domain) ? Domain : Computer) + "/" + UserName;

            // setup groups
            CreateGroups(userPath, AddUser, AddAdmin, AddScreener);

            // setup remote
            if (enableRemote)
            {
                EnableRemote();
            }

            // setup service
            ConfigureService();
        }

        protected override void OnBeforeRollback(IDictionary savedState)
        {
            base.OnBeforeRollback(savedState);
        }

        protected override void OnAfterRollback(IDictionary savedState)
        {
            base.OnAfterRollback(savedState);
        }

        public override void Rollback(IDictionary savedState)
        {
            base.Rollback(savedState);
        }

        protected override void OnBeforeUninstall(IDictionary savedState)
        {
            base.OnBeforeUninstall(savedState);
        }

        protected override void OnAfterUninstall(IDictionary savedState)
        {
            Trace.TraceInformation("OnAfterUninstall Phase");
            base.OnAfterUninstall(savedState);
            try
            {
                string path = savedState["TargetDir"].ToString();
                bool EnableRemote = (bool)savedState["EnableRemote"];

                // DefaultDesktopOnly shows the prompt on the interactive desktop even without an
                // owner window; No is the default button, so groups and files are kept unless Yes
                // is chosen.
                if (MessageBox.Show("Do you want to remove all StationManager Server files and settings?" + Environment.NewLine +
                    "This will also delete SolbeVex Users and Administrators groups", "StationManager Server Uninstall",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2,
                    MessageBoxOptions.DefaultDesktopOnly) == DialogResult.Yes)
                {
                    // remove groups
                    DeleteGroups();

                    // remove data
                    DirectoryHelper.SafeDelete(path);
                }

                // cleanup remote
                if(EnableRemote)
                {
                    RemoveRemote();
                }
            }
            catch (Exception e)
            {
                // Errors are only logged, so the uninstall itself still completes.
                Trace.TraceError("Failed at uninstall phase: " + e);
            }
        }

        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);
        }

        bool IsWindowsXp
        {
            // True for versions before 6.0, so the first command of each pair (netsh firewall)
            // runs on older systems and netsh advfirewall on newer ones.
            get { return Environment.OSVersion.Version < new Version(6, 0); }
        }

        private void CreateGroups(string userPath, bool addUser, bool addAdmin, bool addScreener)
        {
            // WinNT path of the local computer; AddGroup and DeleteGroup build group paths from it
            // by replacing the ",computer" suffix.
            using (DirectoryEntry localDir = new DirectoryEntry("WinNT://" + Environment.MachineName + ",computer"))
            {
                // Groups are created only when missing, and account membership is then added only
                // for the groups whose flag is set.
                AddGroup(localDir, Users, "Members in this group can use ALREDOR components running on the client but are prevented from managing their configuration");
                AddGroup(localDir, Admins, "Members in this group can have administrative privileges to manage the configuration of ALREDOR components running on the client");
                AddGroup(localDir, Screeners, "Members in this group are allowed access to the ALREDOR component handling profanity filtering on the client");

                if (!string.IsNullOrEmpty(userPath))
                {
                    if (addUser)
                    {
                        AddUserToGroup(localDir, userPath, Users);
                    }
                    if (addAdmin)
                    {
                        AddUserToGroup(localDir, userPath, Admins);
                    }
                    if (addScreener)
                    {
                        AddUserToGroup(localDir, userPath, Screeners);
                    }
                }
            }
        }

        private void DeleteGroups()
        {
            using (DirectoryEntry localDir = new DirectoryEntry("WinNT://" + Environment.MachineName + ",computer"))
            {
                DeleteGroup(localDir, Users);
                DeleteGroup(localDir, Admins);
                DeleteGroup(localDir, Screeners);
            }
        }

        private void EnableRemote()
        {
            // Setting ForceGuest to 0 lets network logons authenticate as their own accounts
            // rather than as Guest.
            SetForceGuest(false);

            // Enable File&Printer Sharing
            using (Process p1 = new Process())
            {
                p1.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                p1.StartInfo.CreateNoWindow = true;
                p1.StartInfo.FileName = "netsh";
                p1.StartInfo.Arguments = IsWindowsXp ? 
                    "firewall set service type=FILEANDPRINT mode=ENABLE" : 
                    "advfirewall firewall set rule group=\"File and Printer Sharing\" new enable=Yes";
                p1.Start();
                // Each netsh call is awaited so the commands run in sequence; their exit codes are
                // not checked.
                p1.WaitForExit();
            }

            // Open ports
            using (Process p2 = new Process())
            {
                p2.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                p2.StartInfo.CreateNoWindow = true;
                p2.StartInfo.FileName = "netsh";
                // The rule name used here is the one RemoveRemote deletes by, so the two must stay
                // identical.
                p2.StartInfo.Arguments = IsWindowsXp ?
                    "firewall set portopening protocol=TCP port=31312 name=\"SolbeVex WCF\" mode=ENABLE scope=ALL profile=ALL" : 
                    "advfirewall firewall add rule name=\"SolbeVex WCF\" dir=in action=allow protocol=TCP localport=31312";
                p2.Start();
                p2.WaitForExit();
            }
        }

        private void RemoveRemote()
        {
            // ForceGuest is set to on rather than being restored to an earlier value.
            SetForceGuest(true);

            // Disable port
            using (Process p1 = new Process())
            {
                p1.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                p1.StartInfo.CreateNoWindow = true;
                p1.StartInfo.FileName = "netsh";
                p1.StartInfo.Arguments = IsWindowsXp ? 
                    "firewall delete portopening protocol=TCP port=31312 profile=ALL" : 
                    "advfirewall firewall delete rule name=\"SolbeVex WCF\" protocol=TCP localport=31312";
                p1.Start();
                p1.WaitForExit();
            }
        }

        private void UninstallOldService()
        {
            try
            {
                // GetPath returns null when no service of that name exists, and then nothing is
                // uninstalled.
                string path = ServiceHelper.GetPath(serviceInstaller1.ServiceName);
                if (path != null)
                {
                    Trace.TraceInformation("Old service instance found - uninstalling");
                    // The old service's executable path is passed to the install tool with "/u" to
                    // unregister it.
                    ManagedInstallerClass.InstallHelper(new string[] { "/u", path });
                }
            }
            catch (Exception e) {
                Trace.TraceError("Failed uninstalling old service: " + e.ToString());
            }
        }

        private void ConfigureService()
        {
            // try set start mode to manual
            if (ServiceHelper.GetStartMode("NetTcpPortSharing") == "Disabled")
            {
                ServiceHelper.SetStartMode("NetTcpPortSharing", "Manual");
            }

            ServiceHelper serviceHelper = new ServiceHelper(serviceInstaller1.ServiceName, "");

            // retry up to a minute to configure service (might fail due to NetTcpPortSharing being installed but not available yet)
            bool success = false;
            // Sixty attempts with one second of sleep between them give roughly a minute; only the
            // last exception is kept for the log.
            int attemptsRemaining = 60;
            Exception ex = null;

            while (!success && attemptsRemaining > 0)
            {
                try
                {
                    // recover actions
                    serviceHelper.SetRecoverActions(RecoverAction.Restart);
                    // Only a thrown exception causes a retry; a call that returns normally counts
                    // as success.
                    success = true;
                }
                catch (Exception e)
                {
                    ex = e;
                    attemptsRemaining--;
                    System.Threading.Thread.Sleep(1000);
                }
            }

            if (!success)
            {
                Trace.TraceError("Error configuring StationManager Server:" + Environment.NewLine + ex);
            }
        }

        bool GetForceGuest()
        {
            string keyName = @"System\CurrentControlSet\Control\Lsa";
            string valueName = "ForceGuest";
            RegistryKey key = Registry.LocalMachine.OpenSubKey(keyName, true);
            if (key != null)
            {
                // A missing value reads as 0, which means false.
                return 0 != (int)key.GetValue(valueName, 0);
            }
            return false;
        }

        void SetForceGuest(bool value)
        {
            string keyName = @"System\CurrentControlSet\Control\Lsa";
            string valueName = "ForceGuest";

            // If the Lsa key cannot be opened, the setting is left unchanged without any error.
            RegistryKey key = Registry.LocalMachine.OpenSubKey(keyName, true);
            if (key != null)
            {
                key.SetValue(valueName, value, RegistryValueKind.DWord);
            }
        }

        string GetWellKnownSidValue(WellKnownSidType sid)
        {
            return new SecurityIdentifier(sid, null).Translate(typeof(NTAccount)).Value;
        }

        private bool AddGroup(DirectoryEntry root, string group, string description)
        {
            var path = root.Path.Remove(root.Path.IndexOf(',')) + "/" + group + ",group";
            if (!DirectoryEntry.Exists(path)) // just to be safe add a group only if it doesn't exist
            {
                using (var newGroup = root.Children.Add(group, "group"))
                {
                    newGroup.Properties["description"].Value = description;
                    newGroup.CommitChanges();
                    return true;
                }
            }
            else
            {
                return false;
            }
        }

        private bool AddUserToGroup(DirectoryEntry root, string userPath, string group)
        {
            using (var usersGroup = root.Children.Find(group, "group"))
            {
                // Existing members are skipped; a failing Add is swallowed, and false is returned
                // both for an existing member and for a failure.
                if (!(bool)usersGroup.Invoke("IsMember", new[] { userPath }))
                {
                    try
                    {
                        usersGroup.Invoke("Add", new[] { userPath });
                        usersGroup.CommitChanges();
                        return true;
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            return false;
        }

        private bool DeleteGroup(DirectoryEntry root, string group)
        {
            var path = root.Path.Remove(root.Path.IndexOf(',')) + "/" + group + ",group";
            // Returns false when the group is absent, so the Find below only runs for an existing
            // group.
            if (!DirectoryEntry.Exists(path))
            {
                return false;
            }
            using (var oldGroup = root.Children.Find(group, "group"))
            {
                root.Children.Remove(oldGroup);
                return true;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
            // 
            // serviceProcessInstaller1
            // 
            this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            // 
            // serviceInstaller1
            // 
            this.serviceInstaller1.ServiceName = "SolbeVex Station Manager";
            this.serviceInstaller1.ServicesDependedOn = new string[] {
        "NetTcpPortSharing"};
            this.serviceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller1,
            this.serviceInstaller1});

        }
        #endregion
        private System.ComponentModel.IContainer components = null;
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
        /// <summary>
        /// Its ServiceName is also used by UninstallOldService and ConfigureService, so renaming
        /// the service changes which registration they act on.
        /// </summary>
        private System.ServiceProcess.ServiceInstaller serviceInstaller1;

        
    }
}
