namespace SolbeVex.Common.Wcf.Proxies
{
	using System;
	using System.Threading;
	using Common.Logging;

	public abstract class WcfClientProxyBase<TContract> : WcfClientProxyBaseCore<TContract> where TContract : class, IWcfService
	{
		#region Fields
		
		/// <summary>
		/// The timer that will be used to make a "heartbeat" loop to ping the Wcf Server to make sure that
		/// the connection is still alive
		/// </summary>
        private readonly Timer heartBeatTimer;

        private Exception currentException;

        private bool isTimerActive = true;

		#endregion

		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="WcfClientProxyBase{TContract}"/> class.
		/// </summary>
		protected WcfClientProxyBase()
		{
            // No due time is given, so the timer does not fire until StartHeartbeat.
            this.heartBeatTimer = new Timer(OnHeartbeat);
		}

		#endregion
        
		#region Public and Overriden Functions

		public override void Shutdown()
		{
            // Stopping the timer and clearing the flag together keeps a tick that is already
            // running from re-arming it.
            heartBeatTimer.Change(-1, -1);
            isTimerActive = false;

			base.Shutdown();
		}

        protected void StartHeartbeat()
        {
            // A one-shot timer re-armed after each tick, so ticks never overlap; the next pulse
            // comes one second after the last one finished.
            heartBeatTimer.Change(TimeSpan.FromSeconds(1), TimeSpan.FromMilliseconds(-1));
        }

		/// <summary>
		/// Invoked once a new channel has been created. Opens the service if there is one.
		/// </summary>
		/// <param name="sender">Ignored object parameter.</param>
		/// <param name="e">Ignored <see cref="EventArgs"/> parameter.</param> 
		protected override void OnNewChannelCreated(object sender, EventArgs e)
		{
            if (Service != null)
                Service.Open();
		}

        protected virtual void OnHeartbeat(object state)
        {
            if (!isTimerActive)
                return;

            try
            {
                Service.CheckPulse();
                // A success resets the duplicate check, so the next failure is logged even if its
                // message repeats.
                currentException = null;
            }
            catch (Exception ex)
            {
                Log(ex);
                CommunicationFaulted = IsCommunicationException(ex);
                OnExceptionOccurred(ex);
            }
            finally
            {
                if (isTimerActive)
                    heartBeatTimer.Change(TimeSpan.FromSeconds(1), TimeSpan.FromMilliseconds(-1));
            }
            
        }

        private void Log(Exception ex)
        {
            // An error with the same message as the last one logged is skipped, so a server that
            // stays unreachable is logged once rather than every second.
            if (currentException != null)
            {
                var msg = ex.Message;
                if (msg == currentException.Message)
                    return;
            }

            Logger.LogMessage("OnHeartbeat Exception:", LogMessageType.Error, ex);
            currentException = ex;
        }
        
		#endregion
	}
}
