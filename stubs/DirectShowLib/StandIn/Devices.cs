// Part of the DirectShow stand-in: the devices of this machine, which has no sound card or camera.
// StandInDevices lists one audio capture device (its filter delivers a generated 1 kHz tone as
// 16-bit PCM, shaped by its mixer settings), one video capture device (a plain frame in RGB24 whose
// grey level follows its brightness) and one audio renderer (which discards what it gets); tests
// can plug and unplug more. Each device has the moniker and property bag of the system device
// enumerator, and its mixer and picture settings live with the device, as a sound card's do.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using System.Text;

namespace DirectShowLib.StandIn
{
    public class StandInDevice
    {
        internal StandInDevice(Guid category, string name)
        {
            Category = category;
            Name = name;
            // Stable across runs, so configuration saved per device id finds it again.
            using (var md5 = MD5.Create())
            {
                Id = new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(category + name)));
            }

            Master = new MixerLine();
            Lines = new List<MixerLine> { new MixerLine { Name = "Line In" }, new MixerLine { Name = "Microphone", MixLevel = 0 } };
            ProcAmp = VideoCaptureFilter.Ranges.ToDictionary(r => r.Key, r => r.Value[2]);
        }

        public Guid Category { get; private set; }

        public string Name { get; private set; }

        public Guid Id { get; private set; }

        internal MixerLine Master { get; private set; }

        internal List<MixerLine> Lines { get; private set; }

        internal Dictionary<VideoProcAmpProperty, int> ProcAmp { get; private set; }

        internal Filter CreateFilter()
        {
            if (Category == FilterCategory.AudioInputDevice)
            {
                return new AudioCaptureFilter(this);
            }

            if (Category == FilterCategory.VideoInputDevice)
            {
                return new VideoCaptureFilter(this);
            }

            return new AudioRendererFilter(Name);
        }
    }

    public static class StandInDevices
    {
        private static readonly List<StandInDevice> devices = new List<StandInDevice>
        {
            new StandInDevice(FilterCategory.AudioInputDevice, "Stand-in Sound Card"),
            new StandInDevice(FilterCategory.VideoInputDevice, "Stand-in Camera"),
            new StandInDevice(FilterCategory.AudioRendererCategory, "Stand-in Speakers")
        };

        /// <summary>Plugs in a device of the given category.</summary>
        public static StandInDevice Add(Guid category, string name)
        {
            var device = new StandInDevice(category, name);
            lock (devices)
            {
                devices.Add(device);
            }

            return device;
        }

        /// <summary>Unplugs a device; filters already made from it keep running.</summary>
        public static void Remove(StandInDevice device)
        {
            lock (devices)
            {
                devices.Remove(device);
            }
        }

        public static StandInDevice[] OfCategory(Guid category)
        {
            lock (devices)
            {
                return devices.Where(d => d.Category == category).ToArray();
            }
        }
    }

    internal class MixerLine
    {
        public MixerLine()
        {
            Enable = true;
            MixLevel = 1.0;
        }

        public string Name;
        public bool Enable;
        public bool Mono;
        public double MixLevel;
        public double Pan;
        public bool Loudness;
        public double Treble;
        public double Bass;

        /// <summary>Tone controls in dB, from -Range to +Range.</summary>
        public const double Range = 12;
    }

    /// <summary>The moniker of a device, as the system device enumerator gives it.</summary>
    internal class DeviceMoniker : IMoniker
    {
        private readonly StandInDevice device;

        public DeviceMoniker(StandInDevice device)
        {
            this.device = device;
        }

        /// <summary>
        /// The stub ignores riidResult and always hands back a newly made filter. A real device
        /// moniker returns the interface named by riidResult and fails when the object does not
        /// support it.
        /// </summary>
        public void BindToObject(IBindCtx pbc, IMoniker pmkToLeft, ref Guid riidResult, out object ppvResult)
        {
            ppvResult = device.CreateFilter();
        }

        /// <summary>
        /// The stub ignores riid, so a property bag comes back whatever interface is asked for. A
        /// real device moniker binds its storage as the IPropertyBag that was requested.
        /// </summary>
        public void BindToStorage(IBindCtx pbc, IMoniker pmkToLeft, ref Guid riid, out object ppvObj)
        {
            ppvObj = new PropertyBag(device);
        }

        public void GetDisplayName(IBindCtx pbc, IMoniker pmkToLeft, out string ppszDisplayName)
        {
            // Just the device's GUID: MediaCore uses a display name as device id and puts audio
            // device ids into service addresses unescaped (on Windows they are DirectSound GUIDs).
            ppszDisplayName = device.Id.ToString();
        }

        /// <summary>
        /// This returns the device's category. A real device moniker gives the class id of the
        /// moniker object itself, not the category of the device it names.
        /// </summary>
        public void GetClassID(out Guid pClassID)
        {
            pClassID = device.Category;
        }

        public int IsEqual(IMoniker pmkOtherMoniker)
        {
            var other = pmkOtherMoniker as DeviceMoniker;
            return other != null && other.device == device ? HResults.S_OK : HResults.S_FALSE;
        }

        public void Hash(out int pdwHash)
        {
            pdwHash = device.Id.GetHashCode();
        }

        public int IsDirty()
        {
            return HResults.S_FALSE;
        }

        public int IsRunning(IBindCtx pbc, IMoniker pmkToLeft, IMoniker pmkNewlyRunning)
        {
            return HResults.S_FALSE;
        }

        public int IsSystemMoniker(out int pdwMksys)
        {
            pdwMksys = 0;
            return HResults.S_FALSE;
        }

        public void Load(IStream pStm)
        {
            throw NotSupported();
        }

        public void Save(IStream pStm, bool fClearDirty)
        {
            throw NotSupported();
        }

        public void GetSizeMax(out long pcbSize)
        {
            throw NotSupported();
        }

        public void Reduce(IBindCtx pbc, int dwReduceHowFar, ref IMoniker ppmkToLeft, out IMoniker ppmkReduced)
        {
            throw NotSupported();
        }

        public void ComposeWith(IMoniker pmkRight, bool fOnlyIfNotGeneric, out IMoniker ppmkComposite)
        {
            throw NotSupported();
        }

        public void Enum(bool fForward, out IEnumMoniker ppenumMoniker)
        {
            throw NotSupported();
        }

        public void GetTimeOfLastChange(IBindCtx pbc, IMoniker pmkToLeft, out System.Runtime.InteropServices.ComTypes.FILETIME pFileTime)
        {
            throw NotSupported();
        }

        public void Inverse(out IMoniker ppmk)
        {
            throw NotSupported();
        }

        public void CommonPrefixWith(IMoniker pmkOther, out IMoniker ppmkPrefix)
        {
            throw NotSupported();
        }

        public void RelativePathTo(IMoniker pmkOther, out IMoniker ppmkRelPath)
        {
            throw NotSupported();
        }

        public void ParseDisplayName(IBindCtx pbc, IMoniker pmkToLeft, string pszDisplayName, out int pchEaten, out IMoniker ppmkOut)
        {
            throw NotSupported();
        }

        private static Exception NotSupported()
        {
            return new COMException(HResults.GetText(HResults.E_NOTIMPL), HResults.E_NOTIMPL);
        }
    }

    /// <summary>FriendlyName for every device, WaveInId for audio inputs, DSGuid for renderers.</summary>
    internal class PropertyBag : IPropertyBag
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public PropertyBag(StandInDevice device)
        {
            properties["FriendlyName"] = device.Name;
            if (device.Category == FilterCategory.AudioInputDevice)
            {
                properties["WaveInId"] = Array.IndexOf(StandInDevices.OfCategory(device.Category), device);
            }
            else if (device.Category == FilterCategory.AudioRendererCategory)
            {
                properties["DSGuid"] = device.Id.ToString("B").ToUpperInvariant();
            }
            else
            {
                properties["DevicePath"] = @"\\?\standin#" + device.Id.ToString("N");
            }
        }

        public int Read(string pszPropName, out object pVar, IErrorLog pErrorLog)
        {
            return properties.TryGetValue(pszPropName, out pVar) ? HResults.S_OK : HResults.E_INVALIDARG;
        }
    }

    /// <summary>A sound card input: master mixer on the filter, one mixer line per input pin.</summary>
    internal class AudioCaptureFilter : SourceFilter, IAMAudioInputMixer
    {
        private const double ToneFrequency = 1000;
        private const double ToneAmplitude = 0.5;

        private readonly StandInDevice device;
        private readonly AudioCapturePin output;
        private long framesMade;

        public AudioCaptureFilter(StandInDevice device)
            : base(device.Name)
        {
            this.device = device;
            output = AddPin(new AudioCapturePin(this));
            foreach (var line in device.Lines)
            {
                AddPin(new MixerLinePin(this, line));
            }
        }

        protected internal override AMMediaType GetMediaType(Pin pin)
        {
            return MediaTypeBuilder.Copy(output.Format);
        }

        protected internal override bool CheckInput(Pin input, AMMediaType mediaType)
        {
            return false;
        }

        protected override MediaSample CreateSample(long start)
        {
            var format = MediaTypeBuilder.ReadFormat<WaveFormatEx>(output.Format);
            var frames = output.BufferSize / format.nBlockAlign;
            var buffer = new byte[frames * format.nBlockAlign];
            var master = device.Master;
            var gain = master.Enable ? ToneAmplitude * master.MixLevel * device.Lines.Where(l => l.Enable).Sum(l => l.MixLevel) : 0;
            for (var frame = 0; frame < frames; frame++)
            {
                var value = gain * Math.Sin(2 * Math.PI * ToneFrequency * (framesMade + frame) / format.nSamplesPerSec);
                for (var channel = 0; channel < format.nChannels; channel++)
                {
                    var pan = master.Mono || format.nChannels != 2 ? 1 : channel == 0 ? Math.Min(1, 1 - master.Pan) : Math.Min(1, 1 + master.Pan);
                    var sample = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, Math.Round(value * pan * short.MaxValue)));
                    var offset = (frame * format.nChannels + channel) * 2;
                    buffer[offset] = (byte)sample;
                    buffer[offset + 1] = (byte)(sample >> 8);
                }
            }

            framesMade += frames;
            var end = start + frames * 10000000L / format.nSamplesPerSec;
            return new MediaSample(buffer, buffer.Length, start, end);
        }

        public int put_Enable(bool fEnable) { device.Master.Enable = fEnable; return HResults.S_OK; }
        public int get_Enable(out bool pfEnable) { pfEnable = device.Master.Enable; return HResults.S_OK; }
        public int put_Mono(bool fMono) { device.Master.Mono = fMono; return HResults.S_OK; }
        public int get_Mono(out bool pfMono) { pfMono = device.Master.Mono; return HResults.S_OK; }
        public int put_MixLevel(double Level) { return MixerLinePin.Set(ref device.Master.MixLevel, Level, 0, 1); }
        public int get_MixLevel(out double pLevel) { pLevel = device.Master.MixLevel; return HResults.S_OK; }
        public int put_Pan(double Pan) { return MixerLinePin.Set(ref device.Master.Pan, Pan, -1, 1); }
        public int get_Pan(out double pPan) { pPan = device.Master.Pan; return HResults.S_OK; }
        public int put_Loudness(bool fLoudness) { device.Master.Loudness = fLoudness; return HResults.S_OK; }
        public int get_Loudness(out bool pfLoudness) { pfLoudness = device.Master.Loudness; return HResults.S_OK; }
        public int put_Treble(double Treble) { return MixerLinePin.Set(ref device.Master.Treble, Treble, -MixerLine.Range, MixerLine.Range); }
        public int get_Treble(out double pTreble) { pTreble = device.Master.Treble; return HResults.S_OK; }
        public int get_TrebleRange(out double pRange) { pRange = MixerLine.Range; return HResults.S_OK; }
        public int put_Bass(double Bass) { return MixerLinePin.Set(ref device.Master.Bass, Bass, -MixerLine.Range, MixerLine.Range); }
        public int get_Bass(out double pBass) { pBass = device.Master.Bass; return HResults.S_OK; }
        public int get_BassRange(out double pRange) { pRange = MixerLine.Range; return HResults.S_OK; }
    }

    /// <summary>An input line of a sound card: not connectable, it carries the line's mixer.</summary>
    internal class MixerLinePin : Pin, IAMAudioInputMixer
    {
        private readonly MixerLine line;

        public MixerLinePin(Filter filter, MixerLine line)
            : base(filter, PinDirection.Input, line.Name)
        {
            this.line = line;
        }

        internal static int Set(ref double field, double value, double min, double max)
        {
            if (value < min || value > max)
            {
                return HResults.E_INVALIDARG;
            }

            field = value;
            return HResults.S_OK;
        }

        public int put_Enable(bool fEnable) { line.Enable = fEnable; return HResults.S_OK; }
        public int get_Enable(out bool pfEnable) { pfEnable = line.Enable; return HResults.S_OK; }
        public int put_Mono(bool fMono) { line.Mono = fMono; return HResults.S_OK; }
        public int get_Mono(out bool pfMono) { pfMono = line.Mono; return HResults.S_OK; }
        public int put_MixLevel(double Level) { return Set(ref line.MixLevel, Level, 0, 1); }
        public int get_MixLevel(out double pLevel) { pLevel = line.MixLevel; return HResults.S_OK; }
        public int put_Pan(double Pan) { return Set(ref line.Pan, Pan, -1, 1); }
        public int get_Pan(out double pPan) { pPan = line.Pan; return HResults.S_OK; }
        public int put_Loudness(bool fLoudness) { line.Loudness = fLoudness; return HResults.S_OK; }
        public int get_Loudness(out bool pfLoudness) { pfLoudness = line.Loudness; return HResults.S_OK; }
        public int put_Treble(double Treble) { return Set(ref line.Treble, Treble, -MixerLine.Range, MixerLine.Range); }
        public int get_Treble(out double pTreble) { pTreble = line.Treble; return HResults.S_OK; }
        public int get_TrebleRange(out double pRange) { pRange = MixerLine.Range; return HResults.S_OK; }
        public int put_Bass(double Bass) { return Set(ref line.Bass, Bass, -MixerLine.Range, MixerLine.Range); }
        public int get_Bass(out double pBass) { pBass = line.Bass; return HResults.S_OK; }
        public int get_BassRange(out double pRange) { pRange = MixerLine.Range; return HResults.S_OK; }
    }

    /// <summary>Capture output: 16-bit PCM at the listed rates, mono or stereo, 100 ms buffers by default.</summary>
    internal class AudioCapturePin : Pin, IAMStreamConfig, IAMBufferNegotiation
    {
        private static readonly int[] rates = { 44100, 48000, 22050, 11025 };
        private int bufferSize;

        public AudioCapturePin(Filter filter)
            : base(filter, PinDirection.Output, "Capture")
        {
            Format = MediaTypeBuilder.Pcm(44100, 2, 16);
        }

        public AMMediaType Format { get; private set; }

        public int BufferSize
        {
            get
            {
                var format = MediaTypeBuilder.ReadFormat<WaveFormatEx>(Format);
                return bufferSize >= format.nBlockAlign ? bufferSize : format.nAvgBytesPerSec / 10 / format.nBlockAlign * format.nBlockAlign;
            }
        }

        public int SetFormat(AMMediaType pmt)
        {
            if (Peer != null)
            {
                return HResults.VFW_E_ALREADY_CONNECTED;
            }

            if (pmt.majorType != DirectShowLib.MediaType.Audio || pmt.formatType != FormatType.WaveEx)
            {
                return HResults.VFW_E_NO_ACCEPTABLE_TYPES;
            }

            var format = MediaTypeBuilder.ReadFormat<WaveFormatEx>(pmt);
            if (format.wFormatTag != 1 || format.wBitsPerSample != 16 || format.nChannels < 1 || format.nChannels > 2 || !rates.Contains(format.nSamplesPerSec))
            {
                return HResults.VFW_E_NO_ACCEPTABLE_TYPES;
            }

            DsUtils.FreeAMMediaType(Format);
            Format = MediaTypeBuilder.Pcm(format.nSamplesPerSec, format.nChannels, 16);
            return HResults.S_OK;
        }

        public int GetNumberOfCapabilities(out int piCount, out int piSize)
        {
            piCount = rates.Length * 2;
            // AUDIO_STREAM_CONFIG_CAPS: a GUID and nine 32-bit fields.
            piSize = 52;
            return HResults.S_OK;
        }

        /// <summary>
        /// The stub never writes pSCC, so the AUDIO_STREAM_CONFIG_CAPS the caller passed keeps
        /// whatever it held. The real method fills that structure with the pin's channel, bit-depth
        /// and sample-rate limits.
        /// </summary>
        public int GetStreamCaps(int iIndex, out AMMediaType ppmt, IntPtr pSCC)
        {
            if (iIndex < 0 || iIndex >= rates.Length * 2)
            {
                ppmt = null;
                return HResults.S_FALSE;
            }

            ppmt = MediaTypeBuilder.Pcm(rates[iIndex / 2], 2 - iIndex % 2, 16);
            return HResults.S_OK;
        }

        /// <summary>
        /// The stub keeps only cbBuffer. It ignores cBuffers, cbAlign and cbPrefix, although the
        /// interface lets a caller suggest those as well.
        /// </summary>
        public int SuggestAllocatorProperties(AllocatorProperties pprop)
        {
            if (pprop.cbBuffer > 0)
            {
                bufferSize = pprop.cbBuffer;
            }

            return HResults.S_OK;
        }
    }

    /// <summary>A camera: RGB24 frames at 320x240 or 640x480, 5 to 30 frames a second.</summary>
    internal class VideoCaptureFilter : SourceFilter, IAMVideoProcAmp
    {
        /// <summary>Minimum, maximum and default of each picture setting, in device units.</summary>
        internal static readonly Dictionary<VideoProcAmpProperty, int[]> Ranges = new Dictionary<VideoProcAmpProperty, int[]>
        {
            { VideoProcAmpProperty.Brightness, new[] { 0, 255, 128 } },
            { VideoProcAmpProperty.Contrast, new[] { 0, 255, 128 } },
            { VideoProcAmpProperty.Hue, new[] { -180, 180, 0 } },
            { VideoProcAmpProperty.Saturation, new[] { 0, 255, 128 } },
            { VideoProcAmpProperty.Sharpness, new[] { 0, 255, 0 } },
            { VideoProcAmpProperty.Gamma, new[] { 1, 500, 100 } },
            { VideoProcAmpProperty.ColorEnable, new[] { 0, 1, 1 } },
            { VideoProcAmpProperty.WhiteBalance, new[] { 2800, 6500, 4600 } },
            { VideoProcAmpProperty.BacklightCompensation, new[] { 0, 1, 0 } },
            { VideoProcAmpProperty.Gain, new[] { 0, 255, 0 } }
        };

        private readonly StandInDevice device;
        private readonly VideoCapturePin output;

        public VideoCaptureFilter(StandInDevice device)
            : base(device.Name)
        {
            this.device = device;
            output = AddPin(new VideoCapturePin(this));
        }

        protected internal override AMMediaType GetMediaType(Pin pin)
        {
            return MediaTypeBuilder.Copy(output.Format);
        }

        protected override MediaSample CreateSample(long start)
        {
            var format = MediaTypeBuilder.ReadFormat<VideoInfoHeader>(output.Format);
            var buffer = new byte[format.BmiHeader.ImageSize];
            var grey = (byte)device.ProcAmp[VideoProcAmpProperty.Brightness];
            for (var i = 0; i < buffer.Length; i++)
            {
                buffer[i] = grey;
            }

            return new MediaSample(buffer, buffer.Length, start, start + format.AvgTimePerFrame);
        }

        public int GetRange(VideoProcAmpProperty Property, out int pMin, out int pMax, out int pSteppingDelta, out int pDefault, out VideoProcAmpFlags pCapsFlags)
        {
            var range = Ranges[Property];
            pMin = range[0];
            pMax = range[1];
            pSteppingDelta = 1;
            pDefault = range[2];
            pCapsFlags = VideoProcAmpFlags.Manual;
            return HResults.S_OK;
        }

        /// <summary>
        /// The stub ignores Flags, and Get always reports Manual, so asking for automatic control
        /// changes nothing here. The real interface lets a device put a property under automatic
        /// control.
        /// </summary>
        public int Set(VideoProcAmpProperty Property, int lValue, VideoProcAmpFlags Flags)
        {
            var range = Ranges[Property];
            if (lValue < range[0] || lValue > range[1])
            {
                return HResults.E_INVALIDARG;
            }

            device.ProcAmp[Property] = lValue;
            return HResults.S_OK;
        }

        public int Get(VideoProcAmpProperty Property, out int lValue, out VideoProcAmpFlags Flags)
        {
            lValue = device.ProcAmp[Property];
            Flags = VideoProcAmpFlags.Manual;
            return HResults.S_OK;
        }
    }

    internal class VideoCapturePin : Pin, IAMStreamConfig
    {
        private const long MinFrameInterval = 333333;
        private const long MaxFrameInterval = 2000000;
        private static readonly int[][] sizes = { new[] { 320, 240 }, new[] { 640, 480 } };

        public VideoCapturePin(Filter filter)
            : base(filter, PinDirection.Output, "Capture")
        {
            Format = MediaTypeBuilder.Video(MediaSubType.RGB24, 320, 240, 24, MinFrameInterval);
        }

        public AMMediaType Format { get; private set; }

        public int SetFormat(AMMediaType pmt)
        {
            if (Peer != null)
            {
                return HResults.VFW_E_ALREADY_CONNECTED;
            }

            if (pmt.majorType != DirectShowLib.MediaType.Video || pmt.subType != MediaSubType.RGB24 || pmt.formatType != FormatType.VideoInfo)
            {
                return HResults.VFW_E_NO_ACCEPTABLE_TYPES;
            }

            var format = MediaTypeBuilder.ReadFormat<VideoInfoHeader>(pmt);
            if (!sizes.Any(s => s[0] == format.BmiHeader.Width && s[1] == Math.Abs(format.BmiHeader.Height)) ||
                format.AvgTimePerFrame < MinFrameInterval || format.AvgTimePerFrame > MaxFrameInterval)
            {
                return HResults.VFW_E_NO_ACCEPTABLE_TYPES;
            }

            DsUtils.FreeAMMediaType(Format);
            Format = MediaTypeBuilder.Video(MediaSubType.RGB24, format.BmiHeader.Width, Math.Abs(format.BmiHeader.Height), 24, format.AvgTimePerFrame);
            return HResults.S_OK;
        }

        public int GetNumberOfCapabilities(out int piCount, out int piSize)
        {
            piCount = sizes.Length;
            piSize = Marshal.SizeOf(typeof(VideoStreamConfigCaps));
            return HResults.S_OK;
        }

        public int GetStreamCaps(int iIndex, out AMMediaType ppmt, IntPtr pSCC)
        {
            if (iIndex < 0 || iIndex >= sizes.Length)
            {
                ppmt = null;
                return HResults.S_FALSE;
            }

            var size = sizes[iIndex];
            ppmt = MediaTypeBuilder.Video(MediaSubType.RGB24, size[0], size[1], 24, MinFrameInterval);
            // The stub fills only the format GUID, the input size and the frame-interval limits.
            // The output-size limits and granularities of VIDEO_STREAM_CONFIG_CAPS stay zero,
            // whereas a real capture pin reports them.
            var caps = new VideoStreamConfigCaps
            {
                guid = FormatType.VideoInfo,
                InputWidth = size[0],
                InputHeight = size[1],
                MinFrameInterval = MinFrameInterval,
                MaxFrameInterval = MaxFrameInterval
            };
            Marshal.StructureToPtr(caps, pSCC, false);
            return HResults.S_OK;
        }
    }

    /// <summary>A sound output: takes audio and plays it nowhere.</summary>
    internal class AudioRendererFilter : Filter
    {
        public AudioRendererFilter(string name)
            : base(name)
        {
            AddPin(PinDirection.Input, "Audio Input pin (rendered)");
        }

        protected internal override bool CheckInput(Pin input, AMMediaType mediaType)
        {
            return mediaType.majorType == DirectShowLib.MediaType.Audio;
        }
    }
}
