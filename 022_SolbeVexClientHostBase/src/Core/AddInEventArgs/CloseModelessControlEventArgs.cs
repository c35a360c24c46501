/*
 * Names the modeless control to close; the reference is set once in the constructor and is
 * read-only afterwards.
 */
using System;
using System.Windows;

namespace SolbeVex.Client.HostBase.Core.AddInEventArgs
{
    public class CloseModelessControlEventArgs: EventArgs
    {
        public CloseModelessControlEventArgs(FrameworkElement control)
        {
            Control = control;
        }

        public FrameworkElement Control { get; private set; }
    }
}
