/*
 * Asks for a control to be shown as a titled dialog, with room for the outcome to be reported
 * back.
 */
using System;
using System.Windows;

namespace SolbeVex.Client.HostBase.Core.AddInEventArgs
{
    public class ShowDialogEventArgs: EventArgs
    {
        public ShowDialogEventArgs(FrameworkElement control, string title)
        {
            Control      = control;
            Title        = title;
            DialogResult = null;
        }

        public FrameworkElement Control { get; private set; }
        public string Title { get; private set; }
        /// <summary>
        /// Starts as null and is the only settable member, so a handler can store the dialog's
        /// outcome here for the raiser to read.
        /// </summary>
        public bool? DialogResult { get; set; }
    }
}
