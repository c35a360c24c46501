/*
 * Keeps a list of VU channels and feeds them levels. Assigning Sample with one value per channel
 * rebuilds the list whenever the channel count changes, naming channels from a fixed layout table
 * for 1 to 8 channels or as "Ch0", "Ch1" and so on otherwise, then passes each value to its
 * channel's line. One TextureGenerator is built here and shared by every channel's line; a static
 * helper writes any bitmap to a PNG file.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Media.Imaging;
using SolbeVex.Common.Observer;

namespace MediaUI.ViewModels.VuMeter
{
    public class VuMeterViewModel : PropertyChangedNotifier
    {
        private readonly TextureGenerator textureGenerator;

        private readonly Dictionary<int, List<string>> channelNamesLookup
            = new Dictionary<int, List<string>>()
            {
                {1, new List<string>() {"C"}},
                {2, new List<string>() {"L", "R"}},
                {3, new List<string>() {"L", "R", "C"}},
                {4, new List<string>() {"L", "R", "C", "CS"}},
                {5, new List<string>() {"L", "R", "C", "LS", "RS"}},
                {6, new List<string>() {"L", "R", "C", "LFE", "LS", "RS"}},
                {7, new List<string>() {"L", "R", "C", "LS", "RS", "SL", "SR"}},
                {8, new List<string>() {"L", "R", "C", "LFE", "LS", "RS", "SL", "SR"}},
            };

        public VuMeterViewModel()
        {
            textureGenerator = new TextureGenerator(VuLineViewModel.LedZones);
            Channels = new ObservableCollection<VuChannelViewModel>();
            // Goes through the setter, so a new meter starts with two channels, L and R, at level
            // 0.
            Sample = new List<int>(2) {0, 0};
        }

        public static void SaveImageToFile(string filePath, BitmapSource image)
        {
            // FileMode.Create overwrites an existing file.
            using (var fs = new FileStream(filePath, FileMode.Create))
            {
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(image));
                encoder.Save(fs);
            }
        }

        public void SetPeak(int peak)
        {
        }

        public ObservableCollection<VuChannelViewModel> Channels { get; private set; }

        /// <summary>
        /// Write-only; null or empty input is ignored and the current channels are kept.
        /// </summary>
        public List<int> Sample
        {
            set
            {
                if (value == null || value.Count == 0) return;
                if (Channels.Count != value.Count) InitializeChannels(value.Count);
                SetLevels(value);
            }
        }

        private void SetLevels(List<int> levels)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                int level = levels[i];
                // Each value goes to the channel at the same index, through VuLineViewModel.Level.
                if (i < Channels.Count) Channels[i].Line.Level = level;
            }
        }

        private void InitializeChannels(int channelsNumber)
        {
            // Discards the old lines along with their peak state; new lines start with no peak.
            Channels.Clear();
            if (channelNamesLookup.ContainsKey(channelsNumber))
            {
                foreach (var name in channelNamesLookup[channelsNumber])
                {
                    Channels.Add(CreateChannelViewModel(name));
                }
            }
            else
            {
                for (int i = 0; i < channelsNumber; i++)
                {
                    Channels.Add(CreateChannelViewModel(string.Format("Ch{0}", i)));
                }
            }
        }

        private VuChannelViewModel CreateChannelViewModel(string name)
        {
            return new VuChannelViewModel
            {
                Name = name,
                Line = new VuLineViewModel(textureGenerator)
            };
        }
    }
}
