using System;
using MediaCommon.Audio;
using MediaCommon.Events;
using Xunit;

namespace MediaCore.Tests
{
    /// <summary>
    /// LoudnessMeterEbuR128 over libebur128 (through MediaCore.dll.config): a 1 kHz sine of peak
    /// amplitude A in both channels measures 20 log10(A) LUFS (EBU Tech 3341, case 1: -23 dBFS gives
    /// -23 LUFS).
    /// </summary>
    public class LoudnessMeterTests
    {
        [Fact]
        public void MeasuresTheLoudnessOfAStereoTone()
        {
            using (var meter = new LoudnessMeterEbuR128())
            {
                Feed(meter, 48000, 2, -23, 5);

                Assert.InRange(meter.GlobalLoudness, -23.2, -22.8);
                Assert.InRange(meter.ShortTermLoudness, -23.2, -22.8);
                Assert.InRange(meter.MomentaryLoudness, -23.2, -22.8);
            }
        }

        [Fact]
        public void AnotherFormatStartsANewMeasurement()
        {
            using (var meter = new LoudnessMeterEbuR128())
            {
                Feed(meter, 48000, 2, -10, 3);
                Feed(meter, 44100, 1, -20, 3);

                // One channel of -20 dBFS carries half the power of two: 3 dB less.
                Assert.InRange(meter.GlobalLoudness, -23.2, -22.8);

                // After Reset, and before the next block, there is nothing to measure.
                meter.Reset();
                Assert.Equal(0, meter.MomentaryLoudness);
                Feed(meter, 44100, 1, -30, 3);
                Assert.InRange(meter.GlobalLoudness, -33.2, -32.8);
            }
        }

        /// <summary>Seconds of a 1 kHz sine at the given dBFS, in 100 ms blocks of 16-bit PCM.</summary>
        private static void Feed(LoudnessMeterEbuR128 meter, int rate, int channels, double dbfs, int seconds)
        {
            var format = new AudioFormat { Format = "PCM", Sampling = rate, Channels = channels, Bits = 16 };
            var amplitude = Math.Pow(10, dbfs / 20) * short.MaxValue;
            var frames = rate / 10;
            long frame = 0;
            for (var block = 0; block < seconds * 10; block++)
            {
                var data = new byte[frames * channels * 2];
                for (var i = 0; i < frames; i++, frame++)
                {
                    var sample = (short)Math.Round(amplitude * Math.Sin(2 * Math.PI * 1000 * frame / rate));
                    for (var channel = 0; channel < channels; channel++)
                    {
                        data[(i * channels + channel) * 2] = (byte)sample;
                        data[(i * channels + channel) * 2 + 1] = (byte)(sample >> 8);
                    }
                }

                meter.OnSamplesReceived(new SampleEventArgs<AudioFormat>(data, data.Length, TimeSpan.FromMilliseconds(100), format));
            }
        }
    }
}
