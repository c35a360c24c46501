/*
 * Choices for what follows a finished ASX element: Resume, Next or Break.
 */
namespace MediaCore.PlaylistParser.Asx.Elements
{
	public enum WhenDone
	{
		Resume, 
		Next,
		Break
	}
}
