/*
 * Measures signal power at one frequency with the Goertzel recurrence. Initialize derives the
 * coefficient from Frequency and SampleRate and must run before any power method. Every method
 * runs the same recurrence over a different input. The inputs are a mono sequence, interleaved
 * stereo shorts combined as L−R, R−L, L+R, L or R, or raw interleaved 16-bit little-endian stereo
 * bytes taken as first channel minus second.
 */
using System;
using System.Collections.Generic;

namespace SolbeVex.MediaEncoder.Audio.ToneDetection
{
    public class SimpleGoertzel
    {
        private double coeff;
        public double SampleRate { get; set; }
        public double Frequency { get; set; }

        /// <summary>
        /// coeff is 2·cos(2π·f/fs): 1000 Hz at 8000 Hz gives 2·cos(π/4) ≈ 1.414, and 2000 Hz at
        /// 8000 Hz gives 0.
        /// </summary>
        public void Initialize()
        {
            var normalizedFreq = Frequency / SampleRate;
            coeff = 2.0 * Math.Cos(2 * Math.PI * normalizedFreq);
        }

        public double FindPowerInMono(IEnumerable<short> samples)
        {
            double q1 = 0;
            double q2 = 0;

            foreach (short sample in samples)
            {
                // q1 and q2 hold the two previous recurrence outputs; each sample is added to
                // coeff·q1 − q2.
                double q0 = sample + coeff * q1 - q2;
                q2 = q1;
                q1 = q0;
            }

            // Squared magnitude at the target frequency, from the last two states; an empty
            // sequence gives 0.
            return q2 * q2 + q1 * q1 - coeff * q1 * q2;
        }

        /// <summary>
        /// Expects interleaved left/right pairs, so the length must be even; each pair contributes
        /// one step of left minus right.
        /// </summary>
        public double FindPowerInStereoLmr(short[] samples)
        {
            double q1 = 0;
            double q2 = 0;

            int len = samples.Length;
            for (int i = 0; i < len; i += 2)
            {
                double q0 = samples[i] - samples[i + 1] + coeff * q1 - q2;
                q2 = q1;
                q1 = q0;
            }

            return q2 * q2 + q1 * q1 - coeff * q1 * q2;
        }

        public double FindPowerInStereoRml(short[] samples)
        {
            double q1 = 0;
            double q2 = 0;

            int len = samples.Length;
            for (int i = 0; i < len; i += 2)
            {
                double q0 = samples[i + 1] - samples[i] + coeff * q1 - q2;
                q2 = q1;
                q1 = q0;
            }

            return q2 * q2 + q1 * q1 - coeff * q1 * q2;
        }

        public double FindPowerInStereoLpr(short[] samples)
        {
            double q1 = 0;
            double q2 = 0;

            int len = samples.Length;
            for (int i = 0; i < len; i += 2)
            {
                double q0 = samples[i] + samples[i + 1] + coeff * q1 - q2;
                q2 = q1;
                q1 = q0;
            }

            return q2 * q2 + q1 * q1 - coeff * q1 * q2;
        }

        /// <summary>
        /// Reads only the even indices, which hold the left values, still advancing one frame per
        /// step.
        /// </summary>
        public double FindPowerInStereoL(short[] samples)
        {
            double q1 = 0;
            double q2 = 0;

            int len = samples.Length;
            for (int i = 0; i < len; i += 2)
            {
                double q0 = samples[i] + coeff * q1 - q2;
                q2 = q1;
                q1 = q0;
            }

            return q2 * q2 + q1 * q1 - coeff * q1 * q2;
        }

        /// <summary>
        /// Reads only the odd indices, which hold the right values.
        /// </summary>
        public double FindPowerInStereoR(short[] samples)
        {
            double q1 = 0;
            double q2 = 0;

            int len = samples.Length;
            for (int i = 0; i < len; i += 2)
            {
                double q0 = samples[i + 1] + coeff * q1 - q2;
                q2 = q1;
                q1 = q0;
            }

            return q2 * q2 + q1 * q1 - coeff * q1 * q2;
        }

        public double FindPower(byte[] bytes)
        {
            double q1 = 0;
            double q2 = 0;

            int len = bytes.Length;
            for (int i = 0; i < len; i += 4)
            {
                // Rebuilds each 4-byte frame as first channel minus second. The short cast wraps
                // the difference to 16 bits, so 100 − (−50) gives 150.
                int intSample = (short)(bytes[i] - bytes[i + 2] + (((bytes[i + 1] - bytes[i + 3]) << 8)));
                double q0 = intSample + coeff * q1 - q2;
                q2 = q1;
                q1 = q0;
            }

            return q2 * q2 + q1 * q1 - coeff * q1 * q2;
        }

        public double FindPowerOrig(byte[] bytes)
        {
            double q1 = 0;
            double q2 = 0;

            int len = bytes.Length;
            for (int i = 0; i < len; i += 4)
            {
                // Assembles each channel's unsigned 16-bit value before subtracting; after the
                // short cast the result matches FindPower.
                int intSample = (short)((bytes[i] + (bytes[i + 1] << 8)) - (bytes[i + 2] + (bytes[i + 3] << 8)));
                double q0 = intSample + coeff * q1 - q2;
                q2 = q1;
                q1 = q0;
            }

            return q2 * q2 + q1 * q1 - coeff * q1 * q2;
        }
    }
}
