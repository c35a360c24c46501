using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace MediaCommon.Audio
{
    /// <summary>The mixer settings of a capture device: the master and one entry per input line.</summary>
    [DataContract]
    public class AudioCaptureSettings
    {
        public AudioCaptureSettings()
        {
            Lines = new List<AudioLineCaptureSettings>();
        }

        [DataMember]
        public AudioLineCaptureSettings Master { get; set; }

        [DataMember]
        public List<AudioLineCaptureSettings> Lines { get; set; }

        /// <summary>
        /// Takes over what is marked changed in the given settings: the master's and those of
        /// the lines with the same Id. Lines this device does not have are ignored.
        /// </summary>
        public void ApplyChanges(AudioCaptureSettings changes)
        {
            if (Master != null && changes.Master != null)
            {
                Master.ApplyChanges(changes.Master);
            }

            foreach (var change in changes.Lines ?? new List<AudioLineCaptureSettings>())
            {
                var line = Lines.FirstOrDefault(l => l.Id == change.Id);
                if (line != null)
                {
                    line.ApplyChanges(change);
                }
            }
        }
    }
}
