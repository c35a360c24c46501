/*
 * Event data holding a type string and a path string, both set once in the constructor.
 */
using System;

namespace SolbeVex.Common.Wcf.Events
{
    public class WcfServiceEventArgs:EventArgs
    {
        public WcfServiceEventArgs(string type, string path)
        {
            Type = type;
            Path = path;
        }

        public string Type { get; private set; }
        public string Path { get; private set; }
    }
}
