// Stand-in for the On2 VP6 filters of DirectShowFilters.dll (not available here): the frame rate
// filter keeps every frame that is due at the set rate, the YUV filter converts RGB24 to YV12,
// the resize filter scales YV12 (nearest neighbour), and the VP6 encoder labels the frames it
// gets as FLV4 (marking key frames at its key frame interval) and passes them on, so that what
// follows works on real bytes. MediaCore.csproj compiles this file into MediaCore.dll, since the
// filters implement MediaCore's On2 interfaces.
using System;
using System.Collections.Generic;
using DirectShowLib;
using DirectShowLib.StandIn;

namespace MediaCore.Filters.On2
{
    public class FrameRate : TransformFilter, IFrameRate
    {
        private long interval;
        private long nextDue;
        private long nextStart;

        public FrameRate()
            : base("Frame Rate")
        {
        }

        public int get_framerate_default(ref TimeSpan pt)
        {
            if (Input.MediaType == null)
            {
                return HResults.VFW_E_NOT_CONNECTED;
            }

            pt = TimeSpan.FromTicks(MediaTypeBuilder.ReadFormat<VideoInfoHeader>(Input.MediaType).AvgTimePerFrame);
            return HResults.S_OK;
        }

        public int get_framerate(ref TimeSpan pt)
        {
            pt = TimeSpan.FromTicks(interval);
            return interval > 0 ? HResults.S_OK : get_framerate_default(ref pt);
        }

        public int set_framerate(TimeSpan t)
        {
            if (t.Ticks <= 0)
            {
                return HResults.E_INVALIDARG;
            }

            interval = t.Ticks;
            return HResults.S_OK;
        }

        protected override bool CheckInput(Pin input, AMMediaType mediaType)
        {
            return mediaType.majorType == DirectShowLib.MediaType.Video && mediaType.formatType == FormatType.VideoInfo;
        }

        protected override AMMediaType GetOutputType(AMMediaType input)
        {
            var format = MediaTypeBuilder.ReadFormat<VideoInfoHeader>(input);
            if (interval > 0)
            {
                format.AvgTimePerFrame = interval;
            }

            var output = MediaTypeBuilder.Create(input.majorType, input.subType, input.formatType, format);
            output.sampleSize = input.sampleSize;
            return output;
        }

        protected override void Receive(Pin input, MediaSample sample)
        {
            var frameInterval = interval > 0 ? interval : sample.End - sample.Start;
            if (sample.Start < nextDue)
            {
                return;
            }

            nextDue = Math.Max(nextDue + frameInterval, sample.Start);
            using (var output = new MediaSample(sample.Buffer, sample.ActualLength, nextStart, nextStart + frameInterval, sample.SyncPoint))
            {
                nextStart += frameInterval;
                Output.Deliver(output);
            }
        }
    }

    public class YUV12 : TransformFilter
    {
        public YUV12()
            : base("YUV Convert")
        {
        }

        protected override bool CheckInput(Pin input, AMMediaType mediaType)
        {
            return mediaType.majorType == DirectShowLib.MediaType.Video && mediaType.subType == MediaSubType.RGB24 && mediaType.formatType == FormatType.VideoInfo;
        }

        protected override AMMediaType GetOutputType(AMMediaType input)
        {
            var format = MediaTypeBuilder.ReadFormat<VideoInfoHeader>(input);
            return Yv12.MediaType(format.BmiHeader.Width, Math.Abs(format.BmiHeader.Height), format.AvgTimePerFrame);
        }

        /// <summary>Bottom-up RGB24 rows (padded to 4 bytes) to top-down Y, V and U planes.</summary>
        protected override MediaSample Transform(MediaSample sample)
        {
            var format = MediaTypeBuilder.ReadFormat<VideoInfoHeader>(Input.MediaType);
            int width = format.BmiHeader.Width, height = Math.Abs(format.BmiHeader.Height);
            var stride = (width * 3 + 3) & ~3;
            var yuv = new byte[width * height * 3 / 2];
            var vPlane = width * height;
            var uPlane = vPlane + width * height / 4;
            for (var y = 0; y < height; y++)
            {
                var row = (height - 1 - y) * stride;
                for (var x = 0; x < width; x++)
                {
                    int b = sample.Buffer[row + x * 3], g = sample.Buffer[row + x * 3 + 1], r = sample.Buffer[row + x * 3 + 2];
                    yuv[y * width + x] = (byte)((66 * r + 129 * g + 25 * b + 128 >> 8) + 16);
                    if (y % 2 == 0 && x % 2 == 0)
                    {
                        var chroma = y / 2 * (width / 2) + x / 2;
                        yuv[vPlane + chroma] = (byte)((112 * r - 94 * g - 18 * b + 128 >> 8) + 128);
                        yuv[uPlane + chroma] = (byte)((-38 * r - 74 * g + 112 * b + 128 >> 8) + 128);
                    }
                }
            }

            return new MediaSample(yuv, yuv.Length, sample.Start, sample.End, sample.SyncPoint);
        }
    }

    public class Resize : TransformFilter, IResize
    {
        private int width;
        private int height;
        private bool preserveAspectRatio;

        public Resize()
            : base("Resize")
        {
        }

        public int get_input_size(ref int pw, ref int ph)
        {
            if (Input.MediaType == null)
            {
                return HResults.VFW_E_NOT_CONNECTED;
            }

            var format = MediaTypeBuilder.ReadFormat<VideoInfoHeader>(Input.MediaType);
            pw = format.BmiHeader.Width;
            ph = Math.Abs(format.BmiHeader.Height);
            return HResults.S_OK;
        }

        public int get_size(ref int pw, ref int ph)
        {
            pw = width;
            ph = height;
            return width > 0 ? HResults.S_OK : get_input_size(ref pw, ref ph);
        }

        public int set_size(int w, int h)
        {
            if (w <= 0 || h <= 0 || w % 2 != 0 || h % 2 != 0)
            {
                return HResults.E_INVALIDARG;
            }

            width = w;
            height = h;
            return HResults.S_OK;
        }

        public int get_preserve_aspect_ratio(ref bool preserve)
        {
            preserve = preserveAspectRatio;
            return HResults.S_OK;
        }

        public int set_preserve_aspect_ratio(bool preserve)
        {
            preserveAspectRatio = preserve;
            return HResults.S_OK;
        }

        protected override bool CheckInput(Pin input, AMMediaType mediaType)
        {
            return mediaType.subType == MediaSubType.YV12;
        }

        protected override AMMediaType GetOutputType(AMMediaType input)
        {
            int w = 0, h = 0;
            get_size(ref w, ref h);
            return Yv12.MediaType(w, h, MediaTypeBuilder.ReadFormat<VideoInfoHeader>(input).AvgTimePerFrame);
        }

        protected override MediaSample Transform(MediaSample sample)
        {
            int inWidth = 0, inHeight = 0, outWidth = 0, outHeight = 0;
            get_input_size(ref inWidth, ref inHeight);
            get_size(ref outWidth, ref outHeight);
            if (inWidth == outWidth && inHeight == outHeight)
            {
                return sample;
            }

            var scaled = new byte[outWidth * outHeight * 3 / 2];
            var inOffset = 0;
            var outOffset = 0;
            foreach (var divisor in new[] { 1, 2, 2 })
            {
                int iw = inWidth / divisor, ih = inHeight / divisor, ow = outWidth / divisor, oh = outHeight / divisor;
                for (var y = 0; y < oh; y++)
                {
                    for (var x = 0; x < ow; x++)
                    {
                        scaled[outOffset + y * ow + x] = sample.Buffer[inOffset + y * ih / oh * iw + x * iw / ow];
                    }
                }

                inOffset += iw * ih;
                outOffset += ow * oh;
            }

            return new MediaSample(scaled, scaled.Length, sample.Start, sample.End, sample.SyncPoint);
        }
    }

    /// <summary>
    /// Every setter only stores its value. Transform reads only AutoKeyFrameEnabled and
    /// KeyFrameInterval, so target bit rate, quantizers, buffer levels, two-pass settings and the
    /// rest leave the delivered bytes untouched. The real VP6 encoder uses such settings to shape
    /// the compressed stream it produces.
    /// </summary>
    public class FlvEncVP6 : TransformFilter, IVP62Flash8E3
    {
        private readonly Dictionary<string, object> settings = new Dictionary<string, object>();
        private long lastKeyFrame = long.MinValue;
        private int frames;

        public FlvEncVP6()
            : base("On2 VP6 Encoder")
        {
        }

        public int set_Default(int value, int bitrate)
        {
            Set("TargetBitRate", bitrate);
            return Set("Default", value);
        }

        public int set_Key(int value) { return Set("Key", value); }
        public int set_Flip(bool bFlip) { return Set("Flip", bFlip); }
        public int set_AlphaOn(bool bAlpha) { return Set("AlphaOn", bAlpha); }
        public int set_AlphaPercentBitRate(int Percent) { return Set("AlphaPercentBitRate", Percent); }
        public int set_TargetBitRate(int TargetBitRate) { return Set("TargetBitRate", TargetBitRate); }
        public int set_QuantizerMax(int QuantizerMax) { return Set("QuantizerMax", QuantizerMax); }
        public int set_KeyFrameDataTarget(int KeyFrameDataTarget) { return Set("KeyFrameDataTarget", KeyFrameDataTarget); }
        public int set_AutoKeyFrameEnabled(int AutoKeyFrameEnabled) { return Set("AutoKeyFrameEnabled", AutoKeyFrameEnabled); }
        public int set_AutoKeyFrameThreshold(int AutoKeyFrameThreshold) { return Set("AutoKeyFrameThreshold", AutoKeyFrameThreshold); }
        public int set_MinimumDistanceToKeyFrame(int MinimumDistanceToKeyFrame) { return Set("MinimumDistanceToKeyFrame", MinimumDistanceToKeyFrame); }
        public int set_ForceKeyFrameEvery(int ForceKeyFrameEvery) { return Set("ForceKeyFrameEvery", ForceKeyFrameEvery); }
        public int set_NoiseSensitivity(int NoiseSensitivity) { return Set("NoiseSensitivity", NoiseSensitivity); }
        public int set_AllowDF(int AllowDF) { return Set("AllowDF", AllowDF); }
        public int set_Speed(int Speed) { return Set("Speed", Speed); }
        public int set_FixedQ(int FixedQ) { return Set("FixedQ", FixedQ); }
        public int set_StartingBufferLevel(int StartingBufferLevel) { return Set("StartingBufferLevel", StartingBufferLevel); }
        public int set_OptimalBufferLevel(int OptimalBufferLevel) { return Set("OptimalBufferLevel", OptimalBufferLevel); }
        public int set_DropFramesWaterMark(int DropFramesWaterMark) { return Set("DropFramesWaterMark", DropFramesWaterMark); }
        public int set_ErrorResilientMode(int ErrorResilientMode) { return Set("ErrorResilientMode", ErrorResilientMode); }
        public int set_BestAllowedQ(int BestAllowedQ) { return Set("BestAllowedQ", BestAllowedQ); }
        public int set_UnderShootPct(int UnderShootPct) { return Set("UnderShootPct", UnderShootPct); }
        public int set_MaxAllowedDatarate(int MaxAllowedDatarate) { return Set("MaxAllowedDatarate", MaxAllowedDatarate); }
        public int set_MaximumBufferLevel(int MaximumBufferLevel) { return Set("MaximumBufferLevel", MaximumBufferLevel); }
        public int set_TwoPassVBREnabled(int TwoPassVBREnabled) { return Set("TwoPassVBREnabled", TwoPassVBREnabled); }
        public int set_TwoPassVBRBias(int TwoPassVBRBias) { return Set("TwoPassVBRBias", TwoPassVBRBias); }
        public int set_TwoPassVBRMaxSection(int TwoPassVBRMaxSection) { return Set("TwoPassVBRMaxSection", TwoPassVBRMaxSection); }
        public int set_TwoPassVBRMinSection(int TwoPassVBRMinSection) { return Set("TwoPassVBRMinSection", TwoPassVBRMinSection); }
        public int set_Mode(int Mode) { return Set("Mode", Mode); }
        public int set_EndUsage(int EndUsage) { return Set("EndUsage", EndUsage); }
        public int set_Sharpness(int Sharpness) { return Set("Sharpness", Sharpness); }
        public int set_FirstPassFile(string FirstPassFile) { return Set("FirstPassFile", FirstPassFile); }
        public int set_DeleteFirstPassFile(int DeleteFirstPassFile) { return Set("DeleteFirstPassFile", DeleteFirstPassFile); }
        public int get_AlphaEdit(ref bool pbAlphaEnabled) { return Get("AlphaEdit", ref pbAlphaEnabled); }
        public int get_AlphaOn(ref bool pbAlpha) { return Get("AlphaOn", ref pbAlpha); }
        public int get_Flip(ref bool pbFlip) { return Get("Flip", ref pbFlip); }
        public int get_FlipEnabled(ref bool pbFlipEnabled) { return Get("FlipEnabled", ref pbFlipEnabled); }
        public int get_CurrentFrame(ref int currentFrame) { return Get("CurrentFrame", ref currentFrame); }
        public int get_CurrentBitRate(ref double currentBitRate) { return Get("CurrentBitRate", ref currentBitRate); }
        public int get_CurrentFrameRate(ref double currentFrameRate) { return Get("CurrentFrameRate", ref currentFrameRate); }
        public int get_AlphaPercentBitRate(ref int Percent) { return Get("AlphaPercentBitRate", ref Percent); }
        public int get_TargetBitRate(ref int TargetBitRate) { return Get("TargetBitRate", ref TargetBitRate); }
        public int get_QuantizerMax(ref int QuantizerMax) { return Get("QuantizerMax", ref QuantizerMax); }
        public int get_KeyFrameDataTarget(ref int KeyFrameDataTarget) { return Get("KeyFrameDataTarget", ref KeyFrameDataTarget); }
        public int get_AutoKeyFrameEnabled(ref int AutoKeyFrameEnabled) { return Get("AutoKeyFrameEnabled", ref AutoKeyFrameEnabled); }
        public int get_AutoKeyFrameThreshold(ref int AutoKeyFrameThreshold) { return Get("AutoKeyFrameThreshold", ref AutoKeyFrameThreshold); }
        public int get_MinimumDistanceToKeyFrame(ref int MinimumDistanceToKeyFrame) { return Get("MinimumDistanceToKeyFrame", ref MinimumDistanceToKeyFrame); }
        public int get_ForceKeyFrameEvery(ref int ForceKeyFrameEvery) { return Get("ForceKeyFrameEvery", ref ForceKeyFrameEvery); }
        public int get_NoiseSensitivity(ref int NoiseSensitivity) { return Get("NoiseSensitivity", ref NoiseSensitivity); }
        public int get_AllowDF(ref int AllowDF) { return Get("AllowDF", ref AllowDF); }
        public int get_Speed(ref int Speed) { return Get("Speed", ref Speed); }
        public int get_FixedQ(ref int FixedQ) { return Get("FixedQ", ref FixedQ); }
        public int get_StartingBufferLevel(ref int StartingBufferLevel) { return Get("StartingBufferLevel", ref StartingBufferLevel); }
        public int get_OptimalBufferLevel(ref int OptimalBufferLevel) { return Get("OptimalBufferLevel", ref OptimalBufferLevel); }
        public int get_DropFramesWaterMark(ref int DropFramesWaterMark) { return Get("DropFramesWaterMark", ref DropFramesWaterMark); }
        public int get_ErrorResilientMode(ref int ErrorResilientMode) { return Get("ErrorResilientMode", ref ErrorResilientMode); }
        public int get_BestAllowedQ(ref int BestAllowedQ) { return Get("BestAllowedQ", ref BestAllowedQ); }
        public int get_UnderShootPct(ref int UnderShootPct) { return Get("UnderShootPct", ref UnderShootPct); }
        public int get_MaxAllowedDatarate(ref int MaxAllowedDatarate) { return Get("MaxAllowedDatarate", ref MaxAllowedDatarate); }
        public int get_MaximumBufferLevel(ref int MaximumBufferLevel) { return Get("MaximumBufferLevel", ref MaximumBufferLevel); }
        public int get_TwoPassVBREnabled(ref int TwoPassVBREnabled) { return Get("TwoPassVBREnabled", ref TwoPassVBREnabled); }
        public int get_TwoPassVBRBias(ref int TwoPassVBRBias) { return Get("TwoPassVBRBias", ref TwoPassVBRBias); }
        public int get_TwoPassVBRMaxSection(ref int TwoPassVBRMaxSection) { return Get("TwoPassVBRMaxSection", ref TwoPassVBRMaxSection); }
        public int get_TwoPassVBRMinSection(ref int TwoPassVBRMinSection) { return Get("TwoPassVBRMinSection", ref TwoPassVBRMinSection); }
        public int get_Mode(ref int Mode) { return Get("Mode", ref Mode); }
        public int get_EndUsage(ref int EndUsage) { return Get("EndUsage", ref EndUsage); }
        public int get_Sharpness(ref int Sharpness) { return Get("Sharpness", ref Sharpness); }
        public int get_FirstPassFile(ref string FirstPassFile) { return Get("FirstPassFile", ref FirstPassFile); }
        public int get_DeleteFirstPassFile(ref int DeleteFirstPassFile) { return Get("DeleteFirstPassFile", ref DeleteFirstPassFile); }
        public int get_Similarity(ref int similarity) { return Get("Similarity", ref similarity); }
        public int get_lastTimeEncoded(ref TimeSpan lastTimeEncoded) { return Get("lastTimeEncoded", ref lastTimeEncoded); }
        public int set_KeyFrameInterval(int milliseconds) { return Set("KeyFrameInterval", milliseconds); }
        public int get_KeyFrameInterval(ref int milliseconds) { return Get("KeyFrameInterval", ref milliseconds); }
        public int set_Profile(ProfileType profile) { return Set("Profile", profile); }
        public int get_Profile(ref ProfileType profile) { return Get("Profile", ref profile); }

        protected override bool CheckInput(Pin input, AMMediaType mediaType)
        {
            return mediaType.subType == MediaSubType.YV12;
        }

        protected override AMMediaType GetOutputType(AMMediaType input)
        {
            var format = MediaTypeBuilder.ReadFormat<VideoInfoHeader>(input);
            var fourCC = MediaTypeBuilder.FourCC("FLV4");
            var output = MediaTypeBuilder.Video(fourCC, format.BmiHeader.Width, format.BmiHeader.Height, 12, format.AvgTimePerFrame, BitConverter.ToInt32(fourCC.ToByteArray(), 0));
            output.temporalCompression = true;
            return output;
        }

        /// <summary>A key frame first and then every key frame interval (2 s while automatic).</summary>
        protected override MediaSample Transform(MediaSample sample)
        {
            int auto = 1, milliseconds = 0;
            Get("AutoKeyFrameEnabled", ref auto);
            Get("KeyFrameInterval", ref milliseconds);
            var keyInterval = TimeSpan.FromMilliseconds(auto == 0 && milliseconds > 0 ? milliseconds : 2000).Ticks;
            var keyFrame = lastKeyFrame == long.MinValue || sample.Start - lastKeyFrame >= keyInterval;
            if (keyFrame)
            {
                lastKeyFrame = sample.Start;
            }

            Set("CurrentFrame", ++frames);
            Set("lastTimeEncoded", TimeSpan.FromTicks(sample.Start));
            return new MediaSample(sample.Buffer, sample.ActualLength, sample.Start, sample.End, keyFrame);
        }

        private int Set(string name, object value)
        {
            lock (settings)
            {
                settings[name] = value;
            }

            return HResults.S_OK;
        }

        /// <summary>The value last set; when none was, the value passed in stays.</summary>
        private int Get<T>(string name, ref T value)
        {
            object stored;
            lock (settings)
            {
                if (!settings.TryGetValue(name, out stored))
                {
                    return HResults.S_FALSE;
                }
            }

            value = (T)stored;
            return HResults.S_OK;
        }
    }

    internal static class Yv12
    {
        public static AMMediaType MediaType(int width, int height, long avgTimePerFrame)
        {
            return MediaTypeBuilder.Video(MediaSubType.YV12, width, height, 12, avgTimePerFrame, BitConverter.ToInt32(MediaSubType.YV12.ToByteArray(), 0));
        }
    }
}
