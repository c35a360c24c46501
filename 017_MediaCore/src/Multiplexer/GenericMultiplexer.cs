/*
 * Multiplexer lifecycle states, plus the kinds of video frame: I, B and P.
 */
namespace MediaCore.Multiplexer
{
	public enum MultiplexerState
	{
		Unitialized,
		Open,
		Closed
	}

	public enum VideoFrameType
	{
		None,
		IFrame,
		BFrame,
		PFrame
	}
}
