/*
 * Measures EBU R128 loudness of 16-bit audio blocks through libebur128 functions imported from
 * DirectShowFilters.dll. OnSamplesReceived creates the native state on the first block, or
 * whenever the sample rate or channel count changes, and then feeds the block as interleaved
 * frames; the loudness properties query that state. Every public member runs inside
 * timeoutLock.Lock with a 5-second timeout. Reset and Dispose destroy the native state, and the
 * next block builds a fresh one.
 */
using System;
using System.Runtime.InteropServices;
using SolbeVex.Common.Threading;
using MediaCommon.Events;
using MediaCommon.Audio;

namespace MediaCore
{
    /// <summary>
    /// EBU R128 loudness meter (loudness of the current and past several seconds, and of everything received).
    /// LUFS must be used to reflect perceived loudness, unlike with RMS measurements.
    /// </summary>
    public class LoudnessMeterEbuR128 : IDisposable
    {
        readonly TimeoutLock timeoutLock = new TimeoutLock();
        readonly TimeSpan timeout = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Native libebur128 state; IntPtr.Zero means none exists yet or it was destroyed. channels
        /// and sampleRate record the format it was created for.
        /// </summary>
        private IntPtr handle;
        private int channels;
        private int sampleRate;
        /// <summary>
        /// Staging copy of the incoming bytes as shorts; it grows to fit a larger block and is
        /// never shrunk.
        /// </summary>
        private short[] sampleBuffer = new short[44100];

        /// <summary>
        /// Each mode carries the bits of the modes it depends on: S = 0b11 = 3 and I = 0b101 = 5,
        /// so S | I = 7, which also enables momentary loudness.
        /// </summary>
        [Flags]
        enum EBUR128_MODE // flags
        {
            EBUR128_MODE_M = (1 << 0), //< can call ebur128_loudness_momentary 
            EBUR128_MODE_S = ((1 << 1) | EBUR128_MODE_M), //< can call ebur128_loudness_shortterm 
            EBUR128_MODE_I = ((1 << 2) | EBUR128_MODE_M), //< can call ebur128_loudness_global 
            EBUR128_MODE_LRA = ((1 << 3) | EBUR128_MODE_S), //< can call ebur128_loudness_range 
            EBUR128_MODE_SAMPLE_PEAK = ((1 << 4) | EBUR128_MODE_M), //< can call ebur128_sample_peak 
            EBUR128_MODE_TRUE_PEAK = ((1 << 5) | EBUR128_MODE_SAMPLE_PEAK), //< can call ebur128_true_peak 
            EBUR128_MODE_HISTOGRAM = (1 << 6) //< use histogram algorithm to calculate loudness 
        }

        [DllImport("DirectShowFilters.dll")]
        private static extern void ebur128_get_version(ref int major, ref int minor, ref int patch);

        [DllImport("DirectShowFilters.dll")]
        private static extern IntPtr ebur128_init(int channels, int samplerate, EBUR128_MODE mode);

        [DllImport("DirectShowFilters.dll")]
        private static extern void ebur128_destroy(ref IntPtr st);

        [DllImport("DirectShowFilters.dll")]
        private static extern int ebur128_set_channel(IntPtr st, int channel_number, int value);

        [DllImport("DirectShowFilters.dll")]
        private static extern int ebur128_change_parameters(IntPtr st, int channels, int samplerate);

        [DllImport("DirectShowFilters.dll")]
        private static extern int ebur128_add_frames_short(IntPtr st, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] short[] src, int frames);

        [DllImport("DirectShowFilters.dll")]
        private static extern int ebur128_add_frames_int(IntPtr st, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] int[] src, int frames);

        [DllImport("DirectShowFilters.dll")]
        private static extern int ebur128_add_frames_float(IntPtr st, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] float[] src, int frames);

        [DllImport("DirectShowFilters.dll")]
        private static extern int ebur128_add_frames_double(IntPtr st, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] double[] src, int frames);

        [DllImport("DirectShowFilters.dll")]
        private static extern int ebur128_loudness_global(IntPtr st, ref double result);

        [DllImport("DirectShowFilters.dll")]
        private static extern int ebur128_loudness_global_multiple([MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] IntPtr[] sts, int size, ref double result);

        [DllImport("DirectShowFilters.dll")]
        private static extern int ebur128_loudness_momentary(IntPtr st, ref double result);

        [DllImport("DirectShowFilters.dll")]
        private static extern int ebur128_loudness_shortterm(IntPtr st, ref double result);

        [DllImport("DirectShowFilters.dll")]
        private static extern int ebur128_loudness_range(IntPtr st, ref double result);

        [DllImport("DirectShowFilters.dll")]
        private static extern int ebur128_loudness_range_multiple([MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] IntPtr[] sts, int size, ref double result);

        /// <summary>
        /// Reset is all Dispose does, so a disposed meter that receives samples again simply
        /// creates new state.
        /// </summary>
        public void Dispose()
        {
            Reset();
        }

        public void Reset()
        {
            using (timeoutLock.Lock(timeout))
            {
                DestroyHandle();
            }
        }

        public void OnSamplesReceived(SampleEventArgs<AudioFormat> samples)
        {
            using (timeoutLock.Lock(timeout))
            {
                // Native state is bound to one channel count and rate, so a format change discards
                // it along with all history; global loudness then restarts from the new format's
                // samples.
                if (handle == IntPtr.Zero || sampleRate != samples.Format.Sampling || channels != samples.Format.Channels)
                {
                    DestroyHandle();

                    sampleRate = samples.Format.Sampling;
                    channels = samples.Format.Channels;
                    handle = ebur128_init(channels, sampleRate, EBUR128_MODE.EBUR128_MODE_S | EBUR128_MODE.EBUR128_MODE_I);
                }

                // DataLength is in bytes and each sample is a 16-bit short: a 4096-byte stereo
                // block gives 2048 samples and 1024 frames. A 100000-byte block needs 50000
                // shorts, more than 44100, so the buffer is replaced.
                int count = samples.DataLength / 2;
                if (count > sampleBuffer.Length)
                {
                    sampleBuffer = new short[count];
                }

                Buffer.BlockCopy(samples.Data, 0, sampleBuffer, 0, samples.DataLength);
                // libebur128 counts frames: one sample of every channel.
                ebur128_add_frames_short(handle, sampleBuffer, count / channels);
            }
        }

        /// <summary>
        /// Loudness over the most recent 400 ms of audio, in LUFS, as libebur128 defines it.
        /// </summary>
        public double MomentaryLoudness
        {
            get
            {
                using (timeoutLock.Lock(timeout))
                {
                    double result = 0;
                    // No state before the first block or after Reset: the loudness reads 0.
                    if (handle != IntPtr.Zero)
                    {
                        ebur128_loudness_momentary(handle, ref result);
                    }
                    return result;
                }
            }
        }

        /// <summary>
        /// Loudness over the most recent 3 seconds.
        /// </summary>
        public double ShortTermLoudness
        {
            get
            {
                using (timeoutLock.Lock(timeout))
                {
                    double result = 0;
                    if (handle != IntPtr.Zero)
                    {
                        ebur128_loudness_shortterm(handle, ref result);
                    }
                    return result;
                }
            }
        }

        /// <summary>
        /// Integrated loudness over everything fed since the state was last created, so after a
        /// format change or Reset it covers only the newer samples.
        /// </summary>
        public double GlobalLoudness
        {
            get
            {
                using (timeoutLock.Lock(timeout))
                {
                    double result = 0;
                    if (handle != IntPtr.Zero)
                    {
                        ebur128_loudness_global(handle, ref result);
                    }
                    return result;
                }
            }
        }

        /// <summary>
        /// Frees the native state if any; Reset and OnSamplesReceived call it while holding the
        /// lock.
        /// </summary>
        private void DestroyHandle()
        {
            if (handle != IntPtr.Zero)
            {
                ebur128_destroy(ref handle);
            }
            handle = IntPtr.Zero;
        }
    }
}
