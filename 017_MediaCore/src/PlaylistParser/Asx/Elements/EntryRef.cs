namespace MediaCore.PlaylistParser.Asx.Elements
{
    /// <summary>An ENTRYREF: a reference to another playlist.</summary>
    public class EntryRef : AsxBase
    {
    }
}
