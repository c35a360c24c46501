/*
 * Pairs a channel label with the meter line showing its level.
 */
using SolbeVex.Common.Observer;

namespace MediaUI.ViewModels.VuMeter
{
    public class VuChannelViewModel : PropertyChangedNotifier
    {
        public VuLineViewModel Line { get; set; }
        public string Name { get; set; }
    }
}
