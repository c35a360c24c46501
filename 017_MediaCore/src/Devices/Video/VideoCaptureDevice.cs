/*
 * Wraps a DirectShow video capture filter. It lists the output pins' stream capabilities as
 * VideoFormat values, and it applies a saved format by matching width, height and pixel format and
 * then rewriting the frame interval. It also moves picture controls between the filter's
 * IAMVideoProcAmp and one held VideoCaptureSettings object. Reads re-query the device and mark a
 * control supported when it answers; writes apply the incoming settings to the held object first
 * and then push the controls. The saved input format is loaded in the constructor, which tolerates
 * a null config provider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using DirectShowLib;
using MediaCommon;
using MediaCore.Filters.Custom;
using MediaCommon.Video;
using SolbeVex.Common.Logging;
using Logger = SolbeVex.Common.Logging.Logger;

namespace MediaCore.Devices.Video
{
	public class VideoCaptureDevice : CaptureDevice<VideoCaptureSettings, VideoFormat>, IVideoCaptureDevice
	{
		internal VideoCaptureDevice(Logger.ILogger logger, IMoniker deviceMon, string name, string id, IDeviceConfigProvider<VideoFormat> config)
			: base(logger, deviceMon, name, id, MediaTypes.VideoRgb)
		{
			this.config = config;
			captureSettings = new VideoCaptureSettings();
			inputFormats = new List<VideoFormat>();

			// Load input format from configuration
			VideoFormat format = null;
			// With a null provider no format is loaded, and SetInputFormat then does nothing.
			if (config != null)
				format = config.LoadDeviceConfig(id);
			selectedInputFormat = format;
		}

		/// <summary>
		/// Every read re-queries the filter; if it has no IAMVideoProcAmp, reads return the held
		/// settings unchanged and writes do nothing.
		/// </summary>
		public override VideoCaptureSettings CaptureSettings
		{
			get { return GetDeviceSettings(); }
			set { SetDeviceSettings(value); }
		}

		public override void Initialize()
		{
			// Initialize capture settings from actual values
			GetDeviceSettings();
		}

		/// <summary>
		/// Restores each listed control to its device default; a filter without IAMVideoProcAmp is
		/// left alone.
		/// </summary>
		public override void SetDefaultCaptureSettings()
		{
			var proc = Filter as IAMVideoProcAmp;
			if (proc == null) return;

			proc.SetDefault(VideoProcAmpProperty.Brightness);
			proc.SetDefault(VideoProcAmpProperty.Contrast);
			proc.SetDefault(VideoProcAmpProperty.Hue);
			proc.SetDefault(VideoProcAmpProperty.Saturation);
			proc.SetDefault(VideoProcAmpProperty.Sharpness);
			proc.SetDefault(VideoProcAmpProperty.Gamma);
			proc.SetDefault(VideoProcAmpProperty.ColorEnable);
			proc.SetDefault(VideoProcAmpProperty.WhiteBalance);
			proc.SetDefault(VideoProcAmpProperty.BacklightCompensation);
			proc.SetDefault(VideoProcAmpProperty.Gain);
		}

		protected override void InitializeUnconnectedFilters()
		{
			SetInputFormat(Filter, SelectedInputFormat);
		}

		/// <summary>
		/// Walks every output pin's capability list by index and appends each valid, convertible
		/// format not already present; formats are never removed.
		/// </summary>
		protected sealed override void RefreshInputFormats()
		{
			foreach (IPin pin in Filter.GetOutputPins())
			{
				// Enumerate all video capabilities
				int count, size;
				var streamConfig = (IAMStreamConfig)pin;

				streamConfig.GetNumberOfCapabilities(out count, out size);
				var capStructure = new VideoStreamConfigCaps();
				// The caps object is pinned so GetStreamCaps can write into it at a fixed address.
				// It is reused for every index and unpinned in the finally block.
				var capStructPtr = GCHandle.Alloc(capStructure, GCHandleType.Pinned);
				try
				{
					for (int i = 0; i < count; i++)
					{
						AMMediaType mediaType;
						var errorCode = streamConfig.GetStreamCaps(i, out mediaType, capStructPtr.AddrOfPinnedObject());
						DsError.ThrowExceptionForHR(errorCode);

						// Frame intervals are in 100 ns units, so 10,000,000 / interval gives
						// frames per second; for example, 333,333 gives about 30.0. The shorter
						// MinFrameInterval yields the higher of the two rates.
						var minFrameRate = 10000000.0 / capStructure.MinFrameInterval;
						var maxFrameRate = 10000000.0 / capStructure.MaxFrameInterval;

						// The media type is freed in finally, including on both continue paths, so
						// skipped caps also release their format block.
						try
						{
							if (!IsValidMediaType(mediaType))
								continue;

							var videoFormat = MediaTypeHelper.GetVideoFormat(mediaType, maxFrameRate, minFrameRate);
							if (videoFormat == null) continue;

							if (!inputFormats.Contains(videoFormat))
								inputFormats.Add(videoFormat);
						}
						finally
						{
							DsUtils.FreeAMMediaType(mediaType);
						}
					}
				}
				finally
				{
					capStructPtr.Free();
				}
			}
		}

		/// <summary>
		/// Uses the first output-pin cap that matches width, height and pixel format, whatever its
		/// frame rate, and writes the requested frame interval into that cap; a null format is a
		/// no-op, and no match throws.
		/// </summary>
		protected void SetInputFormat(IBaseFilter filter, VideoFormat inputFormat)
		{
			if (inputFormat == null)
				return;

			// Find matching formats
			foreach (var pin in filter.GetOutputPins())
			{
				var mediaTypeEnum = pin.GetStreamCaps();

				foreach (var mediaType in mediaTypeEnum)
				{
					// Skip invalid media types
					if (!IsValidMediaType(mediaType))
						continue;

					// Get actual input format
					var actualFormat = MediaTypeHelper.GetVideoFormat(mediaType, 0, 0);
					if (actualFormat == null)
						continue;

					// Match format parameters
					if (inputFormat.Width == actualFormat.Width &&
							inputFormat.Height == actualFormat.Height &&
							inputFormat.Format == actualFormat.Format)
					{
						// Found an interesting format, set it in the Filter
						var cvtOptr = Marshal.OffsetOf(typeof(VideoInfoHeader), "AvgTimePerFrame");
						// AvgTimePerFrame sits at the same offset in all four accepted header
						// layouts. The cap's own interval is kept so it can be restored if the
						// device rejects the requested rate.
						var previousAvgTimePerFrame = Marshal.ReadInt64(mediaType.formatPtr, (int)cvtOptr);
						// Converts the rate to a 100 ns interval; for example, 25 fps gives
						// 400,000.
						var newAvgTimePerFrame = (long)(10000000.0 / inputFormat.FrameRate);

						// Set AvgTimePerFrame value for given frame rate
						Marshal.WriteInt64(mediaType.formatPtr, (int)cvtOptr, newAvgTimePerFrame);

						var videoStreamConfig = (IAMStreamConfig)pin;
						// Success ends the search at the first matching cap.
						if (videoStreamConfig.SetFormat(mediaType) >= 0)
							return;

						// On rejection the original interval is restored and the cap is applied at
						// its own rate; if that also fails, the HRESULT is thrown.
						Marshal.WriteInt64(mediaType.formatPtr, (int)cvtOptr, previousAvgTimePerFrame);
						DsError.ThrowExceptionForHR(videoStreamConfig.SetFormat(mediaType));
						return;
					}
				}
			}

			throw new Exception(String.Format("Invalid VideoFormat specified: {0}", inputFormat.ToString()));
		}

		/// <summary>
		/// Accepts four header types, each only when the format block is at least as large as its
		/// structure, so later reads at fixed offsets stay inside the block.
		/// </summary>
		private bool IsValidMediaType(AMMediaType mediaType)
		{
			// Null pointer?
			if (mediaType.formatPtr == IntPtr.Zero)
				return false;

			// Check for valid media types
			return (mediaType.formatType == FormatType.VideoInfo && mediaType.formatSize >= Marshal.SizeOf(typeof(VideoInfoHeader))) ||
				(mediaType.formatType == FormatType.VideoInfo2 && mediaType.formatSize >= Marshal.SizeOf(typeof(VideoInfoHeader2))) ||
				(mediaType.formatType == FormatType.MpegVideo && mediaType.formatSize >= Marshal.SizeOf(typeof(MediaCore.Interop.MPEG1VideoInfo))) ||
				(mediaType.formatType == FormatType.Mpeg2Video && mediaType.formatSize >= Marshal.SizeOf(typeof(MediaCore.Interop.MPEG2VideoInfo)));
		}

		/// <summary>
		/// Compares against any IVideoCaptureDevice by Id, after the null and reference checks.
		/// </summary>
		public bool Equals(IVideoCaptureDevice other)
		{
			if (other == null)
				return false;

			if (this == other)
				return true;

			return Id == other.Id;
		}

		#region Settings

		/// <summary>
		/// Applies newSettings to the held object without raising its event, then writes all nine
		/// listed controls whatever changed, sending booleans as 1 or 0, and clears the change
		/// flags. Sharpness is reset by SetDefaultCaptureSettings but is neither read nor written
		/// here.
		/// </summary>
		private void SetDeviceSettings(VideoCaptureSettings newSettings)
		{
			var proc = Filter as IAMVideoProcAmp;
			if (proc == null) return;

			captureSettings.ApplyChangesWithoutEvent(newSettings);

			proc.SetValue(VideoProcAmpProperty.Brightness, captureSettings.Brightness, 0, 1);
			proc.SetValue(VideoProcAmpProperty.Contrast, captureSettings.Contrast, 0, 100);
			proc.SetValue(VideoProcAmpProperty.Hue, captureSettings.Hue, -180, 180);
			proc.SetValue(VideoProcAmpProperty.Saturation, captureSettings.Saturation, 0, 100);
			proc.SetValue(VideoProcAmpProperty.Gamma, captureSettings.Gamma, 0.01, 5);
			proc.SetValue(VideoProcAmpProperty.WhiteBalance, captureSettings.WhiteBalance, 0, 100);
			proc.SetValue(VideoProcAmpProperty.Gain, captureSettings.Gain, 0, 100);
			proc.SetValue(VideoProcAmpProperty.ColorEnable, captureSettings.ColorEnable ? 1 : 0, 0, 1);
			proc.SetValue(VideoProcAmpProperty.BacklightCompensation, captureSettings.BacklightCompensation ? 1 : 0, 0, 1);

			captureSettings.ClearChanges();
		}

		/// <summary>
		/// Clears change flags, then reads each control; a control is marked supported only when
		/// its read succeeds.
		/// </summary>
		private VideoCaptureSettings GetDeviceSettings()
		{
			var proc = Filter as IAMVideoProcAmp;
			if (proc == null) return captureSettings;

			captureSettings.ClearChanges();

			// One variable serves every read, so each call starts with the previous control's
			// value in it.
			double value = 0;
			if (proc.TryGetValue(VideoProcAmpProperty.Brightness, ref value, 0, 1))
			{
				captureSettings.BrightnessSupported = true;
				captureSettings.Brightness = value;
			}
			if (proc.TryGetValue(VideoProcAmpProperty.Contrast, ref value, 0, 100))
			{
				captureSettings.ContrastSupported = true;
				captureSettings.Contrast = value;
			}
			if (proc.TryGetValue(VideoProcAmpProperty.Hue, ref value, -180, 180))
			{
				captureSettings.HueSupported = true;
				captureSettings.Hue = value;
			}
			if (proc.TryGetValue(VideoProcAmpProperty.Saturation, ref value, 0, 100))
			{
				captureSettings.SaturationSupported = true;
				captureSettings.Saturation = value;
			}
			if (proc.TryGetValue(VideoProcAmpProperty.Gamma, ref value, 0.01, 5))
			{
				captureSettings.GammaSupported = true;
				captureSettings.Gamma = value;
			}
			if (proc.TryGetValue(VideoProcAmpProperty.WhiteBalance, ref value, 0, 100))
			{
				captureSettings.WhiteBalanceSupported = true;
				captureSettings.WhiteBalance = value;
			}
			if (proc.TryGetValue(VideoProcAmpProperty.Gain, ref value, 0, 100))
			{
				captureSettings.GainSupported = true;
				captureSettings.Gain = value;
			}
			if (proc.TryGetValue(VideoProcAmpProperty.ColorEnable, ref value, 0, 1))
			{
				captureSettings.ColorEnableSupported = true;
				// A boolean control counts as on only when the reported value is 1.
				captureSettings.ColorEnable = Math.Abs(value - 1) < Double.Epsilon;
			}
			if (proc.TryGetValue(VideoProcAmpProperty.BacklightCompensation, ref value, 0, 1))
			{
				captureSettings.BacklightCompensationSupported = true;
				captureSettings.BacklightCompensation = Math.Abs(value - 1) < Double.Epsilon;
			}

			return captureSettings;
		}

		#endregion Settings
	}
}
