using System;
using System.Collections.Generic;

namespace MediaCore.PlaylistParser.Asx
{
    /// <summary>
    /// An ASX element: its attributes (the element's own and those its child elements give, such
    /// as TITLE) and its PARAM values, both keyed without regard to case.
    /// </summary>
    public abstract class AsxBase
    {
        public Dictionary<string, string> Attributes { get; set; }

        public Dictionary<string, string> Params { get; set; }

        /// <summary>The attribute's value, or an empty string when it is not there.</summary>
        public string GetAttribute(string name)
        {
            string value;
            return Attributes != null && Attributes.TryGetValue(name, out value) ? value : String.Empty;
        }
    }
}
