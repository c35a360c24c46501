/*
 * Wraps a DirectShow audio capture filter together with an extra processing filter created in the
 * constructor, and exposes that processor's enable flag and presets while saving accepted changes
 * through the device config provider. Mixer settings flow both ways. Reading walks the filter and
 * each input pin that supports IAMAudioInputMixer, and adds a line entry for a pin the first time
 * it is seen. Writing pushes only changed values back to the same interfaces. Input formats come
 * from the output stream caps, and a saved format is matched against pin caps, which also sizes
 * capture buffers from the frame length. Saved processor options are reapplied once the filters
 * are connected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using DirectShowLib;
using MediaCommon;
using MediaCore;
using MediaCore.Filters.Custom;
using MediaCommon.Audio;
using SolbeVex.Common.Logging;
using Logger = SolbeVex.Common.Logging.Logger;
using LogMessageType = SolbeVex.Common.Logging.LogMessageType;

namespace MediaCore.Devices.Audio
{
	/// <summary>
	/// Holds one captureSettings instance for its lifetime; CaptureSettings reads refresh it in
	/// place and return that same object, so callers holding it see later updates.
	/// </summary>
	public class AudioCaptureDevice : CaptureDevice<AudioCaptureSettings, AudioFormat>, IAudioCaptureDevice
	{
		/// <summary>
		/// Created in the constructor; every Omnia property and the saved-option reload in
		/// InitializeConnectedFilters go through this one instance.
		/// </summary>
		private IOmniaProcessorFilter omniaProcessor;

		internal AudioCaptureDevice(Logger.ILogger logger, IMoniker deviceMon, string name, string id, IDeviceConfigProvider<AudioFormat> config) 
			: base(logger, deviceMon, name, id, MediaTypes.AudioPcm)
		{
			// Initialize omnia processor
			omniaProcessor = (IOmniaProcessorFilter)new OmniaProcessorFilter();
			// The same object is kept both as its processor interface, for the Omnia calls, and as
			// an IBaseFilter in processingFilters.
			processingFilters.Add((IBaseFilter)omniaProcessor);

			// Initialize capture settings
			captureSettings = new AudioCaptureSettings
			{
				Master = new AudioLineCaptureSettings
				{
					Name = Name,
					Id = "MASTER"
				}
			};
			// Starts empty; RefreshInputFormats only appends to it and never clears it.
			inputFormats = new List<AudioFormat>();
			this.config = config;

			// Get selected input format from configuration
			AudioFormat format = config.LoadDeviceConfig(id);
			// A null result is kept as is, and SetInputFormat returns without touching the filter
			// when handed a null format.
			selectedInputFormat = format;
		}

		#region IAudioCaptureDevice Members

		/// <summary>
		/// Gets whether Omnia processing is available for the device.
		/// </summary>
		public bool OmniaAvailable
		{
			get
			{
				// Get availability
				var check = false;
				// Unlike the other Omnia getters, a failing HRESULT here becomes an exception;
				// InitializeConnectedFilters uses this result to decide whether to reapply saved
				// options.
				DsError.ThrowExceptionForHR(omniaProcessor.GetAvailable(ref check));
				return check;
			}
		}

		/// <summary>
		/// Gets/Sets whether the device should have Omnia Processing enabled.
		/// </summary>
		public bool OmniaEnabled
		{
			get
			{
				var enabled = false;
				// The HRESULT is not checked, so after a failed call the property returns whatever
				// enabled holds, starting from false.
				omniaProcessor.GetEnabled(ref enabled);
				return enabled;
			}
			set
			{
				// A negative HRESULT is logged and the setter returns before saving, so the stored
				// configuration only ever records values the processor accepted.
				if (omniaProcessor.SetEnabled(value) < 0)
				{
					logger.LogMessage("Failed setting OmniaEnabled to " + value, LogMessageType.Critical);
					return;
				}

				// Save to configuration
				config.SaveFilterProperty(Id, "Omnia", "Enabled", value);
				logger.LogMessage("OmniaEnabled: " + value, LogMessageType.Info);
			}
		}

		/// <summary>
		/// Gets/Sets the name of the Omnia processor preset.
		/// </summary>
		public string OmniaSelectedPreset
		{
			get
			{
				// Fixed 260-character buffer, whose capacity is passed along as the buffer size.
				var sb = new StringBuilder(260);
				omniaProcessor.GetActivePresetName(sb, sb.Capacity);
				return sb.ToString();
			}
			set
			{
				// Same rule as OmniaEnabled: only a preset the processor accepts is saved under
				// the "Preset" key.
				if (omniaProcessor.SetPreset(value) < 0)
				{
					logger.LogMessage("Failed setting OmniaSelectedPreset to " + value, LogMessageType.Critical);
					return;
				}

				// Save to configuration
				config.SaveFilterProperty(Id, "Omnia", "Preset", value);
				logger.LogMessage("OmniaSelectedPreset: " + value, LogMessageType.Info);
			}
		}

		/// <summary>
		/// Gets the list of available names of Omnia processor presets.
		/// </summary>
		public List<string> OmniaPresets
		{
			get
			{
				// Presets are read by index from 0 upward until the first failing HRESULT; if
				// index 0 already fails, the list is empty.
				var i = 0;
				var sb = new StringBuilder(260);
				var list = new List<string>();

				// The post-increment advances the index on every call, and the one StringBuilder
				// is reused, so ToString must copy its text before the next call overwrites it.
				while (omniaProcessor.GetPresetName(i++, sb, sb.Capacity) >= 0)
				{
					list.Add(sb.ToString());
				}
				return list;
			}
		}



		#endregion

		public override AudioCaptureSettings CaptureSettings
		{
			// Every read re-queries the hardware mixers; every write pushes changed values and
			// then refreshes the input formats.
			get { return GetDeviceSettings(); }
			set { SetDeviceSettings(value); }
		}

		/// <summary>
		/// Populates captureSettings, including one line entry per mixer-capable input pin, so that
		/// a later CaptureSettings write can match lines by Id.
		/// </summary>
		public override void Initialize()
		{
			// Initialize capture settings from actual values
			GetDeviceSettings();
		}

		/// <summary>
		/// Resets the filter-level mixer first and then each input pin's mixer; the Enable flag is
		/// left untouched.
		/// </summary>
		public override void SetDefaultCaptureSettings()
		{
			// Set default capture settings
			var master = Filter as IAMAudioInputMixer;
			if (master != null)
			{
				SetDefaultLineCaptureSettings(master);
			}

			foreach (var pin in Filter.GetInputPins())
			{
				master = pin as IAMAudioInputMixer;
				if (master != null)
				{
					SetDefaultLineCaptureSettings(master);
				}
			}
		}

    protected override void InitializeUnconnectedFilters()
    {
      // Applies the saved format to the filter's output pins; SetInputFormat throws if no pin
      // offers a matching cap.
      SetInputFormat(Filter, SelectedInputFormat);
    }

		/// <summary>
		/// Reapplies the flag and preset saved by the Omnia setters. A key missing from the config
		/// leaves the processor as it is, and a rejected value is only logged.
		/// </summary>
		protected override void InitializeConnectedFilters()
		{
			// Set Omnia identity filter options
			if (!OmniaAvailable)
				return;

			// Enabled flag
			var enabled = false;
			if (config.LoadFilterProperty(Id, "Omnia", "Enabled", ref enabled))
			{
				if (omniaProcessor.SetEnabled(enabled) < 0)
					logger.LogMessage("Failed setting OmniaEnabled to " + enabled, LogMessageType.Critical);
			}

			// Preset name
			var name = (string)null;
			if (config.LoadFilterProperty(Id, "Omnia", "Preset", ref name))
			{
				if (omniaProcessor.SetPreset(name) < 0)
					logger.LogMessage("Failed setting OmniaPreset to " + name, LogMessageType.Critical);
			}

		}

    /// <summary>
    /// Each valid stream cap becomes an AudioFormat; caps equal to a format already listed are
    /// skipped, and nothing is ever removed.
    /// </summary>
    protected sealed override void RefreshInputFormats()
    {
			// Check for available media types
			var mediaTypesEnum = Filter.GetOutputStreamCaps();
			foreach (var mediaType in mediaTypesEnum)
			{
				// Skip invalid media types
				if (!IsValidMediaType(mediaType))
					continue;

				var audioFormat = MediaTypeHelper.GetAudioFormat(mediaType);
				// Every discovered format gets a 100 ms frame length, which SetInputFormat turns
				// into a buffer size when this format is selected.
				audioFormat.FrameLength = TimeSpan.FromMilliseconds(100);
				if (!inputFormats.Contains(audioFormat))
				{
					inputFormats.Add(audioFormat);
				}
			}
    }

		/// <summary>
		/// A format block passes only if it exists, is of the WaveEx type and is at least the size
		/// of WaveFormatEx, which keeps the PtrToStructure read in SetInputFormat inside the block.
		/// </summary>
		private bool IsValidMediaType(AMMediaType mediaType)
		{
			// Check for a valid media type
			return (mediaType.formatPtr != IntPtr.Zero &&
			        mediaType.formatSize >= Marshal.SizeOf(typeof (WaveFormatEx)) &&
			        mediaType.formatType == FormatType.WaveEx);
		}

    /// <summary>
    /// Uses the first output-pin cap whose sample rate, channel count and bit depth match; a null
    /// format is a no-op, and finding no match throws.
    /// </summary>
    private void SetInputFormat(IBaseFilter filter, AudioFormat format)
    {
      if (format == null)
        return;

			foreach (var pin in filter.GetOutputPins())
			{
				var mediaTypeEnum = pin.GetStreamCaps();

				foreach (var mediaType in mediaTypeEnum)
				{
					// Get structure
					if (!IsValidMediaType(mediaType))
						continue;

					var waveFmt = (WaveFormatEx)Marshal.PtrToStructure(mediaType.formatPtr, typeof(WaveFormatEx));

					// Match format parameters
					if (waveFmt.nSamplesPerSec == format.Sampling &&
						waveFmt.nChannels == format.Channels &&
						waveFmt.wBitsPerSample == format.Bits)
					{
						// If PCM
						if (waveFmt.wFormatTag == 1 || waveFmt.wFormatTag == -2)
						{
							// Found an interesting format, set it in the DShow filter
							((IAMStreamConfig)pin).SetFormat(mediaType);

							// Compute block size
							if (format.FrameLength > TimeSpan.Zero)
							{
								// Bytes per frame, rounded down to whole blocks and computed as a
								// long because Ticks is long. Example for 44.1 kHz 16-bit stereo
								// at 100 ms: 176400 × 1,000,000 / 10,000,000 = 17640; divided by 4
								// gives 4410, and times 4 gives 17640.
								var offset = (int)(waveFmt.nAvgBytesPerSec * format.FrameLength.Ticks / 10000000 / waveFmt.nBlockAlign) * waveFmt.nBlockAlign;
								// Only the buffer size is suggested; -1 in the other fields
								// follows the DirectShow convention that negative values express
								// no preference.
								var adProp = new AllocatorProperties
								{
									cBuffers = -1,
									cbBuffer = offset,
									cbAlign = -1,
									cbPrefix = -1
								};

								// Pins without IAMBufferNegotiation still get the format, just
								// without a buffer suggestion, and the suggestion's HRESULT is not
								// inspected.
								var streamBuf = pin as IAMBufferNegotiation;
								if (streamBuf != null)
									streamBuf.SuggestAllocatorProperties(adProp);
							}
							// The first matching cap ends the search; the HRESULT from SetFormat
							// is not inspected.
							return;
						}
					}
				}
			}

      // Reached only when no output pin has a matching cap.
      throw new Exception(String.Format("Invalid AudioFormat specified: {0}", format));
    }

		#region Device capture settings methods

		/// <summary>
		/// newSettings is applied to the held captureSettings first; the mixers are then written
		/// from the held instance, not from newSettings directly.
		/// </summary>
		private void SetDeviceSettings(AudioCaptureSettings newSettings)
		{
			captureSettings.ApplyChanges(newSettings);

			// Set master settings
			var master = Filter as IAMAudioInputMixer;
			if (master != null)
			{
				SetLineCaptureSettings(master, captureSettings.Master);
			}

			// Iterate through available lines...
			foreach (var pin in Filter.GetInputPins())
			{
				// Get the IAMAudioInputMixer interface off the pin
				master = pin as IAMAudioInputMixer;
				if (master != null)
				{
					// Get each of the "nice" strings of the pin
					string id;
					pin.QueryId(out id);

					// Create settings structure
					var line = captureSettings.Lines.FirstOrDefault(l => l.Id == id);
					// Lines exist only for pins already seen by GetDeviceSettings, so a pin
					// without a line entry is skipped. Initialize or a CaptureSettings read must
					// therefore come first for pin lines to be written.
					if (line != null)
					{
						SetLineCaptureSettings(master, line);
					}
				}
			}

			// Refresh input formats
			RefreshInputFormats();
		}

		/// <summary>
		/// Reads the filter-level mixer into the MASTER entry and each mixer-capable input pin into
		/// a line keyed by the pin's QueryId string, then returns the same captureSettings object.
		/// </summary>
		private AudioCaptureSettings GetDeviceSettings()
		{
		  // Get master settings
		  var master = Filter as IAMAudioInputMixer;
		  if (master != null)
		  {
		    GetLineCaptureSettings(master, captureSettings.Master);
		  }

		  // Iterate through available lines...
			foreach (var pin in Filter.GetInputPins())
		  {
		    // Get the IAMAudioInputMixer interface off the pin
		    master = pin as IAMAudioInputMixer;
		    if (master != null)
		    {
		      // Get each of the "nice" strings of the pin
		      string id;
		      pin.QueryId(out id);

		      // Create settings structure
					var line = captureSettings.Lines.FirstOrDefault(l => l.Id == id);
		      if (line == null)
		      {
						PinInfo pinInfo;
						var errorCode = pin.QueryPinInfo(out pinInfo);
						// If pin info cannot be read this throws, so such a pin never gets a line
						// entry.
						DsError.ThrowExceptionForHR(errorCode);

		        line = new AudioLineCaptureSettings
		                     {
		                       Name = pinInfo.name,
		                       Id = id
		                     };
		        captureSettings.Lines.Add(line);
		      }

		      GetLineCaptureSettings(master, line);
		    }
		  }

			return captureSettings;
		}

		/// <summary>
		/// A property is marked supported only when its getter succeeds; a failed getter leaves
		/// both the flag and the value as they were.
		/// </summary>
		private void GetLineCaptureSettings(IAMAudioInputMixer mixer, AudioLineCaptureSettings line)
		{
			line.ClearChanges();

			var enable = false;
			if (mixer.get_Enable(out enable) >= 0)
			{
				line.EnableSupported = true;
				line.Enable = enable;
			}

			var mono = false;
			if (mixer.get_Mono(out mono) >= 0)
			{
				line.MonoSupported = true;
				line.Mono = mono;
			}

			var mixLevel = 0d;
			if (mixer.get_MixLevel(out mixLevel) >= 0)
			{
				line.VolumeSupported = true;
				line.Volume = mixLevel;
			}

			var loudness = false;
			if (mixer.get_Loudness(out loudness) >= 0)
			{
				line.LoudnessSupported = true;
				line.Loudness = loudness;
			}

			var pan = 0d;
			if (mixer.get_Pan(out pan) >= 0)
			{
				line.PanSupported = true;
				line.Pan = pan;
			}

			double treble, bass, max;
			if (mixer.get_Treble(out treble) >= 0 &&
				mixer.get_TrebleRange(out max) >= 0 && max > 0)
			{
				line.TrebleSupported = true;
				// Maps the device's symmetric range [-max, max] onto [0, 1], with max required to
				// be positive so the division is defined. Example: max 10 and treble 5 give (5 +
				// 10) / 20 = 0.75.
				line.Treble = (treble + max) / (2 * max);
			}
			if (mixer.get_Bass(out bass) >= 0 &&
				mixer.get_BassRange(out max) >= 0 && max > 0)
			{
				line.BassSupported = true;
				// Same mapping as treble; for example, max 6 and bass -6 give 0.
				line.Bass = (bass + max) / (2 * max);
			}
		}

		/// <summary>
		/// Writes only properties whose Changed flag is set and ignores each put's HRESULT, then
		/// clears the flags so the same changes are not written twice.
		/// </summary>
		private void SetLineCaptureSettings(IAMAudioInputMixer mixer, AudioLineCaptureSettings line)
		{
			if (line.EnableChanged)
			{
				mixer.put_Enable(line.Enable);
			}

			if (line.MonoChanged)
			{
				mixer.put_Mono(line.Mono);
			}

			if (line.VolumeChanged)
			{
				mixer.put_MixLevel(line.Volume);
			}

			if (line.LoudnessChanged)
			{
				mixer.put_Loudness(line.Loudness);
			}

			if (line.PanChanged)
			{
				mixer.put_Pan(line.Pan);
			}

			if (line.TrebleChanged)
			{
				double treble;
				if (mixer.get_TrebleRange(out treble) >= 0 && treble > 0)
				{
					// Reverses the [0, 1] mapping from GetLineCaptureSettings: with range 10, 0.75
					// × 20 − 10 = 5. If the range cannot be read, the stored value is written
					// unscaled.
					mixer.put_Treble(line.Treble * 2 * treble - treble);
				}
				else
					mixer.put_Treble(line.Treble);
			}

			if (line.BassChanged)
			{
				double base2;
				if (mixer.get_BassRange(out base2) >= 0 && base2 > 0)
				{
					// Same inverse mapping for bass; for example, range 6 and 0.5 give 0.
					mixer.put_Bass(line.Bass * 2 * base2 - base2);
				}
				else
					mixer.put_Bass(line.Bass);
			}

			line.ClearChanges();
		}

		/// <summary>
		/// Defaults are stereo, mix level 1.0, loudness off, pan 0, and treble and bass 0 in device
		/// units, which the normalised reading reports as 0.5.
		/// </summary>
		private void SetDefaultLineCaptureSettings(IAMAudioInputMixer mixer)
		{
			mixer.put_Mono(false);
			mixer.put_MixLevel(1.0);
			mixer.put_Loudness(false);
			mixer.put_Pan(0);
			mixer.put_Treble(0);
			mixer.put_Bass(0);
		}

		#endregion Device capture settings methods

		#region IEquatable<AudioDevice> Members

		/// <summary>
		/// The same reference returns true early; otherwise two devices match by Id alone.
		/// </summary>
		public bool Equals(AudioCaptureDevice other)
		{
			if (other == null)
				return false;

			if (this == other)
				return true;

			return Id == other.Id;
		}

		#endregion
	}
}
