/*
 * Carries the nullable result a dialog closes with; the value is fixed at construction.
 */
using System;

namespace SolbeVex.Client.HostBase.Core.AddInEventArgs
{
    public class CloseDialogEventArgs: EventArgs
    {
        public CloseDialogEventArgs(bool? dialogResult)
        {
            DialogResult = dialogResult;
        }

        public bool? DialogResult { get; private set; }
    }
}
