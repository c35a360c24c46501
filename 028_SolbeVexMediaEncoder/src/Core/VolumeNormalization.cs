using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using MediaCommon.Audio;
using MediaCommon.Events;
using MediaCore;
using SolbeVex.Common.Collections;
using SolbeVex.Common.Events;
using SolbeVex.Common.Logging;
using SolbeVex.Common.Logging.Logger;

namespace SolbeVex.MediaEncoder.Core
{
	/// <summary>
	/// This class is responsible for monitoring the
	/// audio loudness over time to adjust the encoding gain on the fly
	/// in order to smooth out the global volume variations.
	/// </summary>
	/// <remarks>
	/// The volume normalization algorythm is approximative.
	/// We do not claim that this code is perfect and ready to use
	/// for broadcast purposes.
	/// </remarks>
	public class VolumeNormalization : IDisposable
	{
		#region Events

		/// <summary>
		/// Event raised when the gain has changed.
		/// The event data contains the new Gain value.
		/// </summary>
		public event EventHandler<EventArgs<double>> GainChanged = (s, e) => { };

		#endregion

		#region Constructor/destructor

		/// <summary>
		/// Constructor
		/// </summary>
		public VolumeNormalization()
		{
			// With the defaults the analysis window is 24 one-hour buckets, and the gain moves at
			// most 0.1 every 10 minutes.
			LoudnessMeter = new LoudnessMeterEbuR128();

			bucketTimer = new Timer(OnBucketTimer);
			gainAdjustTimer = new Timer(OnGainAdjustTimer);

			// Default configuration
			TargetVolume = -23.0;
			LevelTolerance = 2;
			BucketCount = 24;
			BucketInterval = TimeSpan.FromHours(1);
			GainAdjustStep = 0.1;
			GainAdjustInterval = TimeSpan.FromMinutes(10);
		}

		/// <summary>
		/// IDisposable interface implementation
		/// </summary>
		public void Dispose()
		{
			// The timers are stopped first so that no callback starts while they are being
			// disposed; errors from Change are ignored.
			LoudnessMeter.Dispose();
			try
			{
				bucketTimer.Change(Timeout.Infinite, Timeout.Infinite);
				gainAdjustTimer.Change(Timeout.Infinite, Timeout.Infinite);
			}
			catch { }

			bucketTimer.Dispose();
			gainAdjustTimer.Dispose();
		}
		#endregion

		#region Public members

		/// <summary>
		/// Gets or sets the logger for this instance.
		/// </summary>
		/// <value>The logger.</value>
		public ILogger Logger { get; set; }

		/// <summary>
		/// Gets or sets whether to apply volume normalization or not.
		/// </summary>
		/// <value>
		/// 	<c>true</c> if to apply volume normalization; otherwise, <c>false</c>.
		/// </value>
		public bool Enabled
		{
			get { return enabled; }
			set
			{
				// Setting the same value again does nothing, so Start and Stop never run twice in
				// a row.
				if (enabled == value) return;

				enabled = value;
				if (enabled)
					Start();
				else
					Stop();
			}
		}

		/// <summary>
		/// Audio measurement filter
		/// </summary>
		public LoudnessMeterEbuR128 LoudnessMeter { get; private set; }

		/// <summary>
		/// Defines the target volume in LUFS
		/// </summary>
		public double TargetVolume { get; set; }

		/// <summary>
		/// Max difference between a measure and the highest recorded measure.
		/// </summary>
		public double LevelTolerance { get; set; }

		/// <summary>
		/// Number of buckets to use for the analysis (multiplied by the BucketInterval defines the analysis period).
		/// </summary>
		public int BucketCount { get; set; }

		/// <summary>
		/// Time interval to collect statistics for a bucket.
		/// </summary>
		public TimeSpan BucketInterval { get; set; }

		/// <summary>
		/// Gets the currently applied gain.
		/// </summary>
		public double CurrentGain
		{
			get { return currentGain; }
			set
			{
				// Every assignment raises GainChanged, even when the value is unchanged, and
				// handlers run on the setter's thread, which can be a timer thread.
				currentGain = value;
				GainChanged(this, new EventArgs<double>(CurrentGain));
			}
		}

		/// <summary>
		/// Gets the currently targeted gain.
		/// </summary>
		public double TargetGain { get; private set; }

		/// <summary>
		/// Gets the gain adjustment step.
		/// </summary>
		/// <value>The gain adjust step.</value>
		public double GainAdjustStep { get; set; }

		/// <summary>
		/// Gets or sets the gain adjustment interval.
		/// </summary>
		/// <value>The gain adjust interval.</value>
		public TimeSpan GainAdjustInterval { get; set; }

		#endregion

		#region Public Functions

		/// <summary>
		/// Handles a new audio sample and passes it to the loudness meter
		/// to evaluate the current audio level.
		/// </summary>
		public void OnAudioSample(object sender, SampleEventArgs<AudioFormat> e)
		{
			// Samples are dropped while disabled, so a disabled instance measures nothing.
			if (!Enabled) return;
			LoudnessMeter.OnSamplesReceived(e);
		}

		/// <summary>
		/// Resets the analysis and restarts the loudness meter.
		/// </summary>
		public void Reset()
		{
            try
            {
                CurrentGain = 0;
                TargetGain = 0;
                LoudnessMeter.Reset();

                // The history is rebuilt with the current BucketCount, so a new count takes effect
                // only on Reset.
                volumeHistory = new LimitedQueue<double>(BucketCount);
                // Both timers restart their full period here, so the first bucket closes one
                // BucketInterval after the reset.
                bucketTimer.Change(BucketInterval, BucketInterval);
                gainAdjustTimer.Change(GainAdjustInterval, GainAdjustInterval);
            }
            catch(ObjectDisposedException)
            {
                // Let's just ignore if the timer object has already been disposed.
            }         
		}

		#endregion

		#region Private methods

		/// <summary>
		/// Starts the analysis.
		/// </summary>
		private void Start()
		{
            // Logger must be set before Enabled is set to true, or this throws.
            Logger.LogMessage("Starting Volume Normalization - Target:{0}, Buckets:{1}, BucketInterval:{2}", TargetVolume, BucketCount, BucketInterval);
            Reset();
		}

		/// <summary>
		/// Stops listening and resets the gain.
		/// </summary>
		private void Stop()
		{
			Logger.LogMessage("Stopping Volume Normalization");
            
            try
            {
                bucketTimer.Change(Timeout.Infinite, Timeout.Infinite);
                gainAdjustTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
            catch (ObjectDisposedException)
            {
                // Let's just ignore if the timer object has already been disposed.
            }
            // The gain drops straight back to 0 dB, with no stepping.
            CurrentGain = 0;
		}

		/// <summary>
		/// Called whenever a bucket has been completed.
		/// </summary>
		/// <param name="o">The Timer object itself.</param>
		private void OnBucketTimer(object o)
		{
			// Runs on a thread-pool thread; the meter is read and then reset, so each bucket
			// covers about one interval of audio.
			double loudness = LoudnessMeter.GlobalLoudness;
			Logger.LogMessage("Bucket complete - {0} LUFS over {1}", LogMessageType.Debug, loudness,
			                  BucketInterval);

			// Register bucket complete
			volumeHistory.Enqueue(loudness);

			LoudnessMeter.Reset();
			CalculateAdjustment();
		}

		/// <summary>
		/// Called by the gainAdjustInterval timer.
		/// The gain adjust step applies either when adjusting upwards
		/// or adjusting downards.
		/// </summary>
		/// <param name="o">
		/// The Timer object itself.
		/// </param>
		private void OnGainAdjustTimer(object o)
		{
			// Determine the amount of gain adjustment we need
			double gain = TargetGain - CurrentGain;

			// The gain stops changing once CurrentGain equals TargetGain exactly.
			if (Math.Abs(gain) < double.Epsilon)
			{
				// No adjustment needed
				return;
			}

			// Limit the gain to one step in either direction
			if (gain > GainAdjustStep)
				gain = GainAdjustStep;
			else if (-gain > GainAdjustStep)
				gain = -GainAdjustStep;

			// Example: target 1.5, current 0, step 0.1 reaches 1.5 after 15 ticks, which is 150
			// minutes at the defaults.
			CurrentGain += gain;

			Logger.LogMessage("Adjusting Gain - TargetVolume: {0} dB, TargetGain: {1} dB, CurrentGain: {2} dB, Step: {3} dB",
				LogMessageType.Debug, TargetVolume, TargetGain, CurrentGain, gain);
		}

		/// <summary>
		/// Calculates the gain adjustment depending on the
		/// loudness that was measured over the last
		/// Bucketcount intervals.
		/// </summary>
		private void CalculateAdjustment()
		{
			// Nothing is computed until BucketCount buckets are collected, which is 24 hours at
			// the defaults.
			if (!volumeHistory.IsFull) return;

			List<double> volumeStorage = volumeHistory.ToList();
			double maxVolume = volumeStorage.Max();

			// Only buckets within LevelTolerance of the loudest one count, and silent buckets at
			// negative infinity are dropped. Example: max -20 with tolerance 2 keeps values from
			// -22 to -20.
			List<double> validBuckets = volumeStorage
						.Where(v => (((maxVolume - v) <= LevelTolerance) && !double.IsNegativeInfinity(v)))
						.ToList();

			if (validBuckets.Count == 0)
			{
				Logger.LogMessage("Insufficient volume measures - Audio levels might be too low for a conclusive analysis", LogMessageType.Important);
				return;
			}

			double avgVolume = validBuckets.Average();
			// Example: target -23 and an average of -18 give a target gain of -5 dB.
			TargetGain = TargetVolume - avgVolume;

			string bucketVolume = string.Join(",", volumeStorage.Select(v => v.ToString(CultureInfo.InvariantCulture)).ToArray());
			Logger.LogMessage("Buckets complete - {0} - Max: {1}, Average: {2} Tolerance: {3}",
				LogMessageType.Debug, bucketVolume, maxVolume, avgVolume, LevelTolerance);

			// The history is cleared after each result, so analysis windows never overlap.
			volumeHistory = new LimitedQueue<double>(BucketCount);
		}

		#endregion

		#region Private members

        /// <summary>
        /// Queue that holds the volume (LUFs) statistics bucket to analyse and adjust gain over time.
        /// </summary>
        private LimitedQueue<double> volumeHistory;

		/// <summary>
		/// Timer which "fires" after each bucketInterval has expired.
		/// </summary>
		private readonly Timer bucketTimer;

		/// <summary>
		/// Timer which "fires" after a gain adjustment interval has expired.
		/// </summary>
		private readonly Timer gainAdjustTimer;

		/// <summary>
		/// Currently applied gain.
		/// </summary>
		private double currentGain;

		/// <summary>
		/// Holds whether volume normalization is currently activated or not.
		/// </summary>
		private bool enabled;

		#endregion
	}
}
