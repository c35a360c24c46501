/*
 * Describes a control to show in a modeless window: its title, whether the window may be resized,
 * and the default width and height it opens with. All values are fixed at construction.
 */
using System;
using System.Windows;

namespace SolbeVex.Client.HostBase.Core.AddInEventArgs
{
    public class ShowModelessControlEventArgs: EventArgs
    {
        public ShowModelessControlEventArgs(FrameworkElement control, string title, bool resizable, int defaultWidth, int defaultHeight)
        {
            Control          = control;
            Title            = title;
            Resizable        = resizable;
            DefaultWidth     = defaultWidth;
            DefaultHeight    = defaultHeight;
        }

        public FrameworkElement Control { get; private set; }
        public string Title { get; private set; }
        public bool Resizable { get; private set; }
        public int DefaultWidth { get; private set; }
        public int DefaultHeight { get; private set; }
    }
}
