using System.Collections.Generic;

namespace MediaCore.PlaylistParser.Asx.Elements
{
    /// <summary>An ENTRY: the addresses of its REF elements, in order, and its attributes.</summary>
    public class AsxEntry : AsxBase
    {
        public AsxEntry()
        {
            Refs = new List<string>();
        }

        public List<string> Refs { get; set; }
    }
}
