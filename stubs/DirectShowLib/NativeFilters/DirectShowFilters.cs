// Stand-in for the custom filters of DirectShowFilters.dll that MediaCore and the Media Encoder
// create (not available here): the sample grabber, copy, mixer, volume, Omnia processor, ASIO
// source, AAC and MP3 encoders, mux and stream filters, as managed filters of the DirectShow
// stand-in. They implement MediaCore's interfaces, so MediaCore.csproj compiles this file into
// MediaCore.dll. The encoders do not compress: they label the PCM they get with their codec's
// format (and the codec's configuration bytes) and pass it on, so that everything downstream
// (mux, FLV tags, stream, Icecast) works on real bytes.
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using DirectShowLib;
using DirectShowLib.StandIn;

namespace MediaCore.Filters.Custom
{
    /// <summary>
    /// On Windows this makes the filters of DirectShowFilters.dll creatable in the process; the
    /// stand-in's filters are managed classes, so there is nothing to register.
    /// </summary>
    public static class DirectShowFiltersLib
    {
        public static void Initialize()
        {
        }
    }

    /// <summary>Hands each sample to its callback (SampleCB or BufferCB) on the way through.</summary>
    public class SampleGrabberFilter : TransformFilter, ISampleGrabber
    {
        private AMMediaType accepted;
        private bool oneShot;
        private bool grabbed;
        private ISampleGrabberCB callback;
        private int whichMethod;

        public SampleGrabberFilter()
            : base("Sample Grabber")
        {
        }

        /// <summary>
        /// Here one-shot mode only stops further callbacks after the first grabbed sample, while
        /// samples keep flowing downstream; DirectShow's Sample Grabber in one-shot mode also halts
        /// the stream after that sample and sends EC_COMPLETE.
        /// </summary>
        public int SetOneShot(bool OneShot)
        {
            oneShot = OneShot;
            return HResults.S_OK;
        }

        public int SetMediaType(AMMediaType pmt)
        {
            // Keeps only the major type and subtype, so the format type given is never matched,
            // unlike DirectShow's Sample Grabber, which also matches the format type unless it is
            // GUID_NULL.
            accepted = new AMMediaType { majorType = pmt.majorType, subType = pmt.subType };
            return HResults.S_OK;
        }

        public int GetConnectedMediaType(AMMediaType pmt)
        {
            if (Input.MediaType == null)
            {
                return HResults.VFW_E_NOT_CONNECTED;
            }

            MediaTypeBuilder.CopyTo(Input.MediaType, pmt);
            return HResults.S_OK;
        }

        public int SetCallback(ISampleGrabberCB pCallback, int WhichMethodToCallback)
        {
            callback = pCallback;
            whichMethod = WhichMethodToCallback;
            return HResults.S_OK;
        }

        protected override bool CheckInput(Pin input, AMMediaType mediaType)
        {
            return accepted == null ||
                   (mediaType.majorType == accepted.majorType && (accepted.subType == Guid.Empty || mediaType.subType == accepted.subType));
        }

        protected override MediaSample Transform(MediaSample sample)
        {
            var target = callback;
            if (target != null && !(oneShot && grabbed))
            {
                grabbed = true;
                var time = sample.Start / 10000000.0;
                if (whichMethod == 0)
                {
                    target.SampleCB(time, sample);
                }
                else
                {
                    IntPtr buffer;
                    sample.GetPointer(out buffer);
                    target.BufferCB(time, buffer, sample.ActualLength);
                }
            }

            return sample;
        }
    }

    /// <summary>Passes on a copy of each sample, so branches after a tee do not share buffers.</summary>
    public class CopyFilter : TransformFilter
    {
        public CopyFilter()
            : base("Copy Filter")
        {
        }

        protected override MediaSample Transform(MediaSample sample)
        {
            return new MediaSample(sample.ToArray(), sample.ActualLength, sample.Start, sample.End, sample.SyncPoint);
        }
    }

    /// <summary>Mixes 16-bit PCM down to one channel.</summary>
    public class MixerFilter : TransformFilter
    {
        public MixerFilter()
            : base("Mixer Filter")
        {
        }

        protected override bool CheckInput(Pin input, AMMediaType mediaType)
        {
            return Pcm16.Accepts(mediaType);
        }

        protected override AMMediaType GetOutputType(AMMediaType input)
        {
            var format = MediaTypeBuilder.ReadFormat<WaveFormatEx>(input);
            return MediaTypeBuilder.Pcm(format.nSamplesPerSec, 1, 16);
        }

        protected override MediaSample Transform(MediaSample sample)
        {
            var channels = MediaTypeBuilder.ReadFormat<WaveFormatEx>(Input.MediaType).nChannels;
            if (channels == 1)
            {
                return sample;
            }

            var frames = sample.ActualLength / (2 * channels);
            var mixed = new byte[frames * 2];
            for (var frame = 0; frame < frames; frame++)
            {
                var sum = 0;
                for (var channel = 0; channel < channels; channel++)
                {
                    sum += Pcm16.Read(sample.Buffer, (frame * channels + channel) * 2);
                }

                Pcm16.Write(mixed, frame * 2, sum / channels);
            }

            return new MediaSample(mixed, mixed.Length, sample.Start, sample.End, sample.SyncPoint);
        }
    }

    /// <summary>Scales 16-bit PCM by the volume ratio, clipping at full scale.</summary>
    public class VolumeFilter : TransformFilter, IVolumeFilter
    {
        private double volume = 1.0;

        public VolumeFilter()
            : base("Volume Filter")
        {
        }

        public int SetVolume(double volume)
        {
            if (volume < 0)
            {
                return HResults.E_INVALIDARG;
            }

            this.volume = volume;
            return HResults.S_OK;
        }

        public int GetVolume(out double volume)
        {
            volume = this.volume;
            return HResults.S_OK;
        }

        protected override bool CheckInput(Pin input, AMMediaType mediaType)
        {
            return Pcm16.Accepts(mediaType);
        }

        protected override MediaSample Transform(MediaSample sample)
        {
            var ratio = volume;
            if (ratio == 1.0)
            {
                return sample;
            }

            var scaled = sample.ToArray();
            for (var offset = 0; offset + 1 < scaled.Length; offset += 2)
            {
                Pcm16.Write(scaled, offset, (int)Math.Round(Pcm16.Read(scaled, offset) * ratio));
            }

            return new MediaSample(scaled, scaled.Length, sample.Start, sample.End, sample.SyncPoint);
        }
    }

    /// <summary>
    /// The Omnia audio processor is a licensed engine this machine does not have: the filter
    /// reports it unavailable, offers no presets, refuses to be enabled and passes audio on.
    /// </summary>
    public class OmniaProcessorFilter : TransformFilter, IOmniaProcessorFilter
    {
        public OmniaProcessorFilter()
            : base("Omnia Processor")
        {
        }

        public int SetEnabled(bool bEnabled)
        {
            return bEnabled ? HResults.E_FAIL : HResults.S_OK;
        }

        public int GetEnabled(ref bool pbEnabled)
        {
            pbEnabled = false;
            return HResults.S_OK;
        }

        public int GetPresetName(int presetIndex, StringBuilder szName, int cbName)
        {
            return HResults.E_INVALIDARG;
        }

        public int SetPreset(string szName)
        {
            return HResults.E_FAIL;
        }

        public int GetActivePresetName(StringBuilder szName, int cbName)
        {
            szName.Length = 0;
            return HResults.S_OK;
        }

        public int GetAvailable(ref bool pbAvailable)
        {
            pbAvailable = false;
            return HResults.S_OK;
        }
    }

    /// <summary>The ASIO source; with no ASIO driver on this machine it has no outputs.</summary>
    public class AsioSourceFilter : Filter
    {
        public AsioSourceFilter()
            : base("ASIO Source")
        {
        }
    }

    /// <summary>AAC encoder: RAW_AAC1 with the AudioSpecificConfig of its mode, rate and channels.</summary>
    public class AacEncoderFilter : TransformFilter, IAacEncoder
    {
        private static readonly int[] sampleRates = { 96000, 88200, 64000, 48000, 44100, 32000, 24000, 22050, 16000, 12000, 11025, 8000 };
        private AacEncoderConfig config = new AacEncoderConfig { BitRate = 128000, Mode = AacMode.AAC_LC };

        public AacEncoderFilter()
            : base("AAC Encoder")
        {
        }

        public int GetConfig(AacEncoderConfig config)
        {
            config.BitRate = this.config.BitRate;
            config.SampleRate = this.config.SampleRate;
            config.Channels = this.config.Channels;
            config.Mode = this.config.Mode;
            config.Voice = this.config.Voice;
            return HResults.S_OK;
        }

        public int SetConfig(AacEncoderConfig config)
        {
            this.config = new AacEncoderConfig { BitRate = config.BitRate, SampleRate = config.SampleRate, Channels = config.Channels, Mode = config.Mode, Voice = config.Voice };
            return HResults.S_OK;
        }

        protected override bool CheckInput(Pin input, AMMediaType mediaType)
        {
            return Pcm16.Accepts(mediaType) && Array.IndexOf(sampleRates, MediaTypeBuilder.ReadFormat<WaveFormatEx>(mediaType).nSamplesPerSec) >= 0;
        }

        protected override AMMediaType GetOutputType(AMMediaType input)
        {
            var pcm = MediaTypeBuilder.ReadFormat<WaveFormatEx>(input);
            var objectType = config.Mode == AacMode.HE_AAC_V1 ? 5 : config.Mode == AacMode.HE_AAC_V2 ? 29 : 2;
            var rateIndex = Array.IndexOf(sampleRates, pcm.nSamplesPerSec);
            var audioSpecificConfig = new[]
            {
                (byte)(objectType << 3 | rateIndex >> 1),
                (byte)((rateIndex & 1) << 7 | pcm.nChannels << 3)
            };
            return Encoded.Audio(0xFF, pcm, config.BitRate, audioSpecificConfig);
        }
    }

    /// <summary>MP3 encoder: MPEGLAYER3 at the configured bit rate.</summary>
    public class Mp3EncoderFilter : TransformFilter, IMp3Encoder
    {
        private EncoderConfig config = new EncoderConfig { BitRate = 128000 };

        public Mp3EncoderFilter()
            : base("MP3 Encoder")
        {
        }

        public int GetConfig(EncoderConfig config)
        {
            config.BitRate = this.config.BitRate;
            config.SampleRate = this.config.SampleRate;
            config.Channels = this.config.Channels;
            return HResults.S_OK;
        }

        public int SetConfig(EncoderConfig config)
        {
            this.config = new EncoderConfig { BitRate = config.BitRate, SampleRate = config.SampleRate, Channels = config.Channels };
            return HResults.S_OK;
        }

        protected override bool CheckInput(Pin input, AMMediaType mediaType)
        {
            return Pcm16.Accepts(mediaType);
        }

        protected override AMMediaType GetOutputType(AMMediaType input)
        {
            return Encoded.Audio(0x55, MediaTypeBuilder.ReadFormat<WaveFormatEx>(input), config.BitRate, null);
        }
    }

    /// <summary>
    /// Takes any number of encoded streams (a new input appears as each is connected) and hands
    /// their samples to the IMuxer given through SetMuxer; what the muxer writes to its output
    /// stream leaves through the output pin as a byte stream.
    /// </summary>
    public class MuxFilter : Filter, IMuxFilter
    {
        private readonly object muxLock = new object();
        private readonly Pin output;
        private IMuxer muxer;
        private bool muxing;
        private bool discard;
        private int inputs;

        public MuxFilter()
            : base("Mux Filter")
        {
            AddInput();
            output = AddPin(PinDirection.Output, "Output");
        }

        public int SetMuxer(IMuxer muxer)
        {
            this.muxer = muxer;
            return HResults.S_OK;
        }

        public int SetDiscardMode(bool bDiscard)
        {
            discard = bDiscard;
            return HResults.S_OK;
        }

        public int GetDiscardMode(ref bool pbDiscard)
        {
            pbDiscard = discard;
            return HResults.S_OK;
        }

        public int SetGoP(int gopM, int gopN)
        {
            return HResults.S_OK;
        }

        public override void Run()
        {
            if (!muxing && muxer != null)
            {
                var connected = ConnectedInputs();
                for (var index = 0; index < connected.Length; index++)
                {
                    DsError.ThrowExceptionForHR(muxer.AddInputStream(index, connected[index].MediaType));
                }

                DsError.ThrowExceptionForHR(muxer.AddOutputStream(new OutputStream(output)));
                DsError.ThrowExceptionForHR(muxer.Start());
                muxing = true;
            }

            base.Run();
        }

        public override void Stop()
        {
            if (muxing)
            {
                muxer.Stop();
                muxing = false;
            }

            base.Stop();
        }

        protected override AMMediaType GetMediaType(Pin pin)
        {
            return new AMMediaType { majorType = DirectShowLib.MediaType.Stream, formatType = FormatType.None };
        }

        protected override bool CheckInput(Pin input, AMMediaType mediaType)
        {
            return muxer == null || muxer.CheckInputType(mediaType) >= 0;
        }

        protected override void OnConnected(Pin pin)
        {
            if (pin.Direction == PinDirection.Input)
            {
                AddInput();
            }
        }

        protected override void Receive(Pin input, MediaSample sample)
        {
            if (discard || muxer == null)
            {
                return;
            }

            IntPtr data;
            sample.GetPointer(out data);
            var packet = new AMMuxInterPacket
            {
                StreamIndex = Array.IndexOf(ConnectedInputs(), input),
                StartTime = sample.Start,
                EndTime = sample.End,
                SyncPoint = sample.SyncPoint,
                Data = data,
                DataLength = sample.ActualLength
            };
            lock (muxLock)
            {
                muxer.StreamPacket(packet);
            }
        }

        private Pin[] ConnectedInputs()
        {
            return Pins.Where(p => p.Direction == PinDirection.Input && p.Peer != null).ToArray();
        }

        private void AddInput()
        {
            AddPin(PinDirection.Input, "Input " + inputs++);
        }

        /// <summary>The muxer's output: each write leaves the filter as one sample.</summary>
        private class OutputStream : IStream
        {
            private readonly Pin pin;

            public OutputStream(Pin pin)
            {
                this.pin = pin;
            }

            public void Write(byte[] pv, int cb, IntPtr pcbWritten)
            {
                var data = new byte[cb];
                Buffer.BlockCopy(pv, 0, data, 0, cb);
                using (var sample = new MediaSample(data, cb, 0, 0))
                {
                    pin.Deliver(sample);
                }

                if (pcbWritten != IntPtr.Zero)
                {
                    Marshal.WriteInt32(pcbWritten, cb);
                }
            }

            public void Commit(int grfCommitFlags)
            {
            }

            public void Read(byte[] pv, int cb, IntPtr pcbRead) { throw NotSupported(); }
            public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition) { throw NotSupported(); }
            public void SetSize(long libNewSize) { throw NotSupported(); }
            public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten) { throw NotSupported(); }
            public void Revert() { throw NotSupported(); }
            public void LockRegion(long libOffset, long cb, int dwLockType) { throw NotSupported(); }
            public void UnlockRegion(long libOffset, long cb, int dwLockType) { throw NotSupported(); }
            public void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG pstatstg, int grfStatFlag) { throw NotSupported(); }
            public void Clone(out IStream ppstm) { throw NotSupported(); }

            private static Exception NotSupported()
            {
                return new COMException(HResults.GetText(HResults.E_NOTIMPL), HResults.E_NOTIMPL);
            }
        }
    }

    /// <summary>Writes every byte it receives to the stream given through SetStream.</summary>
    public class StreamFilter : Filter, IStreamFilter
    {
        private IStream stream;

        public StreamFilter()
            : base("Stream Filter")
        {
            AddPin(PinDirection.Input, "Input");
        }

        public int SetStream(IStream stream)
        {
            this.stream = stream;
            return HResults.S_OK;
        }

        protected override bool CheckInput(Pin input, AMMediaType mediaType)
        {
            return mediaType.majorType == DirectShowLib.MediaType.Stream;
        }

        protected override void Receive(Pin input, MediaSample sample)
        {
            var target = stream;
            if (target != null)
            {
                target.Write(sample.ToArray(), sample.ActualLength, IntPtr.Zero);
            }
        }
    }

    internal static class Pcm16
    {
        public static bool Accepts(AMMediaType mediaType)
        {
            return mediaType.majorType == DirectShowLib.MediaType.Audio && mediaType.formatType == FormatType.WaveEx &&
                   MediaTypeBuilder.ReadFormat<WaveFormatEx>(mediaType).wFormatTag == 1 &&
                   MediaTypeBuilder.ReadFormat<WaveFormatEx>(mediaType).wBitsPerSample == 16;
        }

        public static int Read(byte[] buffer, int offset)
        {
            return (short)(buffer[offset] | buffer[offset + 1] << 8);
        }

        public static void Write(byte[] buffer, int offset, int value)
        {
            var sample = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, value));
            buffer[offset] = (byte)sample;
            buffer[offset + 1] = (byte)(sample >> 8);
        }
    }

    internal static class Encoded
    {
        /// <summary>A compressed audio type with the given format tag, for the PCM it encodes.</summary>
        public static AMMediaType Audio(int formatTag, WaveFormatEx pcm, int bitRate, byte[] codecData)
        {
            var format = new WaveFormatEx
            {
                wFormatTag = (short)formatTag,
                nChannels = pcm.nChannels,
                nSamplesPerSec = pcm.nSamplesPerSec,
                nAvgBytesPerSec = bitRate / 8,
                nBlockAlign = 1,
                cbSize = (short)(codecData == null ? 0 : codecData.Length)
            };
            var subType = MediaTypeBuilder.FourCC(new string(new[] { (char)formatTag, '\0', '\0', '\0' }));
            return MediaTypeBuilder.Create(DirectShowLib.MediaType.Audio, subType, FormatType.WaveEx, format, codecData);
        }
    }
}
