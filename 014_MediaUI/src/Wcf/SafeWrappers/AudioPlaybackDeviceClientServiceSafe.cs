/*
 * Wraps a playback device service so its identity reads go through TryGetValue with String.Empty
 * as the default, while Open, Close and CheckPulse come from the SafeWcfService base.
 */
using System;
using MediaCommon.Wcf;
using SolbeVex.Common.Wcf.Services;

namespace MediaUI.Wcf.SafeWrappers
{
	class AudioPlaybackDeviceClientServiceSafe : SafeWcfService<IAudioPlaybackDeviceService>
	{
        internal AudioPlaybackDeviceClientServiceSafe(IAudioPlaybackDeviceService service)
			: base(service)
		{
			
		}

        #region IIdentityService Members

		public string Id
		{
			get { return this.TryGetValue<string>(String.Empty, () => this.Service.Id); }
		}

        public string Name
		{
            get { return this.TryGetValue<string>(String.Empty, () => this.Service.Name); }
		}

        #endregion IIdentityService Members
	}
}
