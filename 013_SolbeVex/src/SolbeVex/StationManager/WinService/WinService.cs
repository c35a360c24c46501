/*
 * Hosts a StationManagerCore component through RemoteHost as a Windows service and ends the
 * process when the core goes quiet or delivers an update. OnStart reads the argument map and arms
 * a one-shot watchdog timer unless "noqos" is present. It then creates the host, subscribes to its
 * activity and update events, and initializes and starts the core. Activity events push the
 * watchdog deadline back, and update events are posted to the captured synchronization context,
 * where files are swapped and the process exits. OnStop tears down the timer first and the core
 * second.
 */
using System;
using System.IO;
using System.Threading;
using System.ServiceProcess;
using System.ComponentModel;
using System.Runtime.InteropServices;
using SolbeVex.Common2.Remoting;
using SolbeVex.StationManager.Service.Interface;

namespace SolbeVex.StationManager.WinService
{
    internal class WinService : ServiceBase
    {
        volatile bool exiting;
        volatile bool updating;
        private Timer watchdogTimer;
        /// <summary>
        /// The value is in seconds; it is multiplied by 1000 into a 1,200,000 ms due time and
        /// paired with a period of -1, so the timer fires at most once unless re-armed.
        /// </summary>
        private const int WatchdogTimeout = 1200; // 20 minutes
        private readonly SynchronizationContext syncContext;
        private RemoteHost<IService> componentCore;
        # region Private Fields
        private string[] args;
        private IContainer components = null;
        #endregion

        public override object InitializeLifetimeService()
		{
            object lease = base.InitializeLifetimeService();
            if (lease != null)
            {
                System.Runtime.Remoting.Lifetime.ILease newLease = (System.Runtime.Remoting.Lifetime.ILease)lease;
                // A zero initial lease time gives this remoting object an infinite lifetime, so it
                // is not collected while the service runs; a null lease is returned unchanged.
                newLease.InitialLeaseTime = TimeSpan.Zero;
            }
            return lease;
        }


        # region Constructors
        public WinService()
        {
            InitializeComponent();
            // Without a current context, the default SynchronizationContext is used, whose Post
            // queues callbacks to the thread pool.
            syncContext = SynchronizationContext.Current ?? new SynchronizationContext();
        }

        /// <summary>
        /// Starts the service
        /// </summary>
        /// <param name="args">arguments</param>
        public void Start(string[] args)
        {
            OnStart(args);
        }
        #endregion

        #region Protected Methods
        /// <summary>
        /// Overridden OnStart event
        /// </summary>
        /// <param name="args">arguments</param>
        protected override void OnStart(string[] args)
        {
            Program.VerifyVersion();
            this.args = args;
            // The configuration file is looked up as StationManagerConfig.xml in the current
            // directory and combined with the command-line arguments.
            var argsDictionary = Config.GetArgumentMap(DirectoryHelper.GetCurrentDirectory() + "\\StationManagerConfig.xml", this.args);
            if (!argsDictionary.ContainsKey("noqos"))
            {
                watchdogTimer = new Timer(Watchdog, null, WatchdogTimeout * 1000, -1);
            }

            // Guards against creating a second host when OnStart runs again while the core is
            // still alive.
            if (componentCore == null)
            {
                componentCore = new RemoteHost<IService>("SolbeVex.StationManager.Core", "SolbeVex.StationManager.Service.StationManagerCore");
                // Handlers are attached before Initialize and Start so events raised during
                // startup reach them.
                componentCore.Instance.OnServiceActivity += HandleServiceActivity;
                componentCore.Instance.OnServiceUpdate += HandleServiceUpdate;

                componentCore.Instance.Initialize(Guid.Empty, args);

                componentCore.Instance.Start();
            }
        }

        /// <summary>
        /// Overridden OnStop method
        /// </summary>
        protected override void OnStop()
        {
            // The timer is disposed before the core stops so the watchdog cannot end the process
            // during shutdown.
            if (watchdogTimer != null)
            {
                watchdogTimer.Dispose();
                watchdogTimer = null;
            }
            if (componentCore != null)
            {
                // Handlers are detached before Stop so no callbacks arrive while the host is being
                // disposed.
                componentCore.Instance.OnServiceActivity -= HandleServiceActivity;
                componentCore.Instance.OnServiceUpdate -= HandleServiceUpdate;

                componentCore.Instance.Stop();
                componentCore.Dispose();
                componentCore = null;
            }
        }
        #endregion

        private void UpdateService(string decompressedDir, string appDir)
        {
            //gives us a dir to backup win service files to
            string backupDir = decompressedDir + "Backup";

            try
            {
                //delete the backup dir from a failed update attempt
                DirectoryHelper.DeleteDir(backupDir);

                //create a backup dir
                Directory.CreateDirectory(backupDir);

                //backup our files
                DirectoryHelper.CopyRefFiles(decompressedDir, appDir, backupDir);

                //update win service files
                DirectoryHelper.CopyRefFiles(decompressedDir, decompressedDir, appDir);

                //restarts our service so new binaries are loaded
                Environment.Exit(-1);
            }
            catch (Exception)
            {
                //restore our files from backup
                DirectoryHelper.CopyRefFiles(backupDir, backupDir, appDir);

                //restarts our service so new binaries are loaded
                Environment.Exit(-1);
            }
            finally
            {
                DirectoryHelper.DeleteDir(backupDir);

                //delete the update
                DirectoryHelper.DeleteDir(decompressedDir);
            }
        }

        private void HandleServiceUpdate(string decompressedDir, string appDir)
        {
            // Updates arriving while one is in progress are dropped; the check is repeated inside
            // the posted callback through the exiting flag.
            if (updating) return;
            syncContext.Post(_ =>
                {
                    if (!exiting)
                    {
                        updating = true;
                        UpdateService(decompressedDir, appDir);
                        updating = false;
                    }
                }
            , null);
        }

        private void HandleServiceActivity()
        {
            // Re-arms the one-shot timer for another full 20 minutes from now; with "noqos" there
            // is no timer and activity is ignored.
            if (watchdogTimer != null)
                watchdogTimer.Change(WatchdogTimeout * 1000, -1);
        }

        private void Watchdog(object state)
        {
            // Ends the process with exit code -1 once no activity has been reported within the
            // timeout.
            Environment.Exit(-1);
        }

        #region Protected Methods
        /// <summary>
        /// Dispose event
        /// </summary>
        /// <param name="disposing">dispose flag</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // The base ServiceBase cleanup runs on both the disposing and finalizing paths.
            base.Dispose(disposing);
        }
        #endregion

        #region Service Commponent Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "SolbeVex Station Manager";
        }
        #endregion
    }

    public enum RecoverAction
    {
        None = 0,
        Restart = 1,
        Reboot = 2,
        RunCommand = 3
    }
}
