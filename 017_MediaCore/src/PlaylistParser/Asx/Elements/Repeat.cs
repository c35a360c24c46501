namespace MediaCore.PlaylistParser.Asx.Elements
{
    /// <summary>A REPEAT block of entries.</summary>
    public class Repeat : AsxBase
    {
    }
}
