/*
 * Builds the video chain of an encoding track: source, frame-rate filter, YUV conversion, resize,
 * then a codec-specific encoder that each subclass creates in InitializeEncoder. Each link is
 * connected through the capture graph builder, and any failing HRESULT becomes an exception, so a
 * partly built chain aborts the whole track. The encoder filter then becomes the track's output.
 */
using System;
using MediaCore;
using MediaCore.Filters.On2;
using SolbeVex.Common;
using SolbeVex.MediaEncoder.Config.Provisioning;
using DirectShowLib;

namespace SolbeVex.MediaEncoder.Graphs.EncoderTrack
{
	/// <summary>
	/// Base class for the video track encoder. 
	/// The following link is a starting point 
	/// to understand how to set the profile and mode
	/// of operation of a VP6 encoder. 
	/// http://www.webmproject.org/downloads/vp60-enc-tune.html#h11
	/// </summary>
	public abstract class VideoTrackBase : TrackBase<VideoTrackConfig>
	{
		protected IBaseFilter encoderFilter;
		private IBaseFilter yuvFilter;
		private IBaseFilter frameRateFilter;
		private IBaseFilter resizeFilter;
		/// <summary>
		/// Frames per second, set before InitializeEncoder runs so subclasses can use it; VP6Track,
		/// for example, turns its key-frame interval into a frame count with it.
		/// </summary>
		protected double frameRateValue;

		/// <summary>
		/// Must create the encoder, add it to the graph and assign encoderFilter; the base class
		/// then connects the resize output to it.
		/// </summary>
		protected abstract void InitializeEncoder();

		public override void Initialize()
		{
			int hr = 0;
			#region Frame rate

			frameRateFilter = new FrameRate();
			AddFilter(frameRateFilter, "FrameRate");

			var frameRate = frameRateFilter as IFrameRate;
			frameRateValue = Utilities.GetFrameRate(Config.FrameRate);
			// Frame duration in 100-nanosecond ticks: 25 fps gives 10,000,000 / 25 = 400,000
			// ticks, which is 40 ms.
			TimeSpan frameRateTimeSpan = new TimeSpan((long)(10000000 / frameRateValue));
			hr = frameRate.set_framerate(frameRateTimeSpan);
			DirectShowException.ThrowExceptionForHR(
			    String.Format("Failed setting frame rate ({0})", frameRateTimeSpan),
			    hr);

			#region SourceFilter -> FrameRateFilter

			hr = CaptureGraphBuilder.RenderStream(null,
				MediaType.Video,
				SourceFilter, null, frameRateFilter);
			DirectShowException.ThrowExceptionForHR(
			    "Error connecting source filter to frame rate filter",
			    hr);

			#endregion

			#region FrameRateFilter -> YUVFilter

			yuvFilter = new YUV12();
			AddFilter(yuvFilter, "YUV Convert");

			hr = CaptureGraphBuilder.RenderStream(null,
				MediaType.Video,
				frameRateFilter, null, yuvFilter);
			DirectShowException.ThrowExceptionForHR(
			    "Error connecting frame rate filter to YUV filter",
			    hr);

			#endregion

			#endregion

			#region YUVFilter -> ResizeFilter

			resizeFilter = new Resize();
			AddFilter(resizeFilter, "Resize");
			hr = CaptureGraphBuilder.RenderStream(null,
				MediaType.Video,
				yuvFilter, null, resizeFilter);
			DirectShowException.ThrowExceptionForHR(
			    "Error connecting YUV filter to resize filter",
			    hr);

			#endregion

			#region Size

			var videoResize = resizeFilter as IResize;
			hr = videoResize.set_size(Config.Width, Config.Height);
			DirectShowException.ThrowExceptionForHR(
			    String.Format("Failed setting size ({0}x{1})",
					Config.Width, Config.Height), hr);

			#endregion

			#region ResizeFilter -> EncoderFilter

			// Called only after the resize size has been set, so the encoder is connected to the
			// final frame dimensions.
			InitializeEncoder();

			hr = CaptureGraphBuilder.RenderStream(null,
				MediaType.Video,
				resizeFilter, null, encoderFilter);
			DirectShowException.ThrowExceptionForHR(
			    "Error connecting resize filter to video encoder filter",
			    hr);

			#endregion

			OutputFilter = encoderFilter;
		}
	}
}
