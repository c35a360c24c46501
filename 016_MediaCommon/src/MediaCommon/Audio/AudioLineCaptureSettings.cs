/*
 * The values and their changed flags are private fields marked DataMember, so both cross WCF while
 * the flags can be raised only by setting a differing value and lowered only by ClearChanges.
 * ApplyChanges copies through the setters, so the receiving object raises its own flag only for
 * values that actually differ from what it holds. The *Supported properties are plain data: they
 * do not stop a value from being set or applied.
 */
using System.Runtime.Serialization;

namespace MediaCommon.Audio
{
    /// <summary>
    /// The mixer settings of one input line (or of the master). Setting a value that differs
    /// from the current one marks it changed; the changed marks cross WCF with the values, so the
    /// device applies only what a client changed (ApplyChanges) and pushes only that to the mixer.
    /// Volume and Pan are the mixer's own units; Treble and Bass run from 0 to 1.
    /// </summary>
    [DataContract]
    public class AudioLineCaptureSettings
    {
        /// <summary>
        /// The DataContract serializer fills these fields directly, so reading a copy restores
        /// values without running the setters and without raising any flags.
        /// </summary>
        [DataMember] private bool enable;
        [DataMember] private bool mono;
        [DataMember] private double volume;
        [DataMember] private bool loudness;
        [DataMember] private double pan;
        [DataMember] private double treble;
        [DataMember] private double bass;

        /// <summary>
        /// The flags travel with the values, so a received copy tells which values its sender
        /// changed.
        /// </summary>
        [DataMember] private bool enableChanged;
        [DataMember] private bool monoChanged;
        [DataMember] private bool volumeChanged;
        [DataMember] private bool loudnessChanged;
        [DataMember] private bool panChanged;
        [DataMember] private bool trebleChanged;
        [DataMember] private bool bassChanged;

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public bool EnableSupported { get; set; }

        [DataMember]
        public bool MonoSupported { get; set; }

        [DataMember]
        public bool VolumeSupported { get; set; }

        [DataMember]
        public bool LoudnessSupported { get; set; }

        [DataMember]
        public bool PanSupported { get; set; }

        [DataMember]
        public bool TrebleSupported { get; set; }

        [DataMember]
        public bool BassSupported { get; set; }

        /// <summary>
        /// A flag stays raised once set: Volume going from 0.5 to 0.7 and back to 0.5 still leaves
        /// VolumeChanged true.
        /// </summary>
        public bool Enable
        {
            get { return enable; }
            set { Set(ref enable, value, ref enableChanged); }
        }

        public bool Mono
        {
            get { return mono; }
            set { Set(ref mono, value, ref monoChanged); }
        }

        public double Volume
        {
            get { return volume; }
            set { Set(ref volume, value, ref volumeChanged); }
        }

        public bool Loudness
        {
            get { return loudness; }
            set { Set(ref loudness, value, ref loudnessChanged); }
        }

        public double Pan
        {
            get { return pan; }
            set { Set(ref pan, value, ref panChanged); }
        }

        public double Treble
        {
            get { return treble; }
            set { Set(ref treble, value, ref trebleChanged); }
        }

        public double Bass
        {
            get { return bass; }
            set { Set(ref bass, value, ref bassChanged); }
        }

        public bool EnableChanged { get { return enableChanged; } }
        public bool MonoChanged { get { return monoChanged; } }
        public bool VolumeChanged { get { return volumeChanged; } }
        public bool LoudnessChanged { get { return loudnessChanged; } }
        public bool PanChanged { get { return panChanged; } }
        public bool TrebleChanged { get { return trebleChanged; } }
        public bool BassChanged { get { return bassChanged; } }

        /// <summary>
        /// Only the flags are lowered, not the values; after this the object reports no changes
        /// until a setter receives a differing value.
        /// </summary>
        public void ClearChanges()
        {
            enableChanged = monoChanged = volumeChanged = loudnessChanged = panChanged = trebleChanged = bassChanged = false;
        }

        /// <summary>Takes over the values that are marked changed in the given settings.</summary>
        public void ApplyChanges(AudioLineCaptureSettings changes)
        {
            // Applying through the setter means that if changes.Volume is 0.7 and is flagged while
            // this Volume is already 0.7, nothing changes here and this object's VolumeChanged
            // flag is left as it was.
            if (changes.EnableChanged) Enable = changes.Enable;
            if (changes.MonoChanged) Mono = changes.Mono;
            if (changes.VolumeChanged) Volume = changes.Volume;
            if (changes.LoudnessChanged) Loudness = changes.Loudness;
            if (changes.PanChanged) Pan = changes.Pan;
            if (changes.TrebleChanged) Treble = changes.Treble;
            if (changes.BassChanged) Bass = changes.Bass;
        }

        /// <summary>
        /// The static object.Equals compares the boxed values, so doubles match only when they are
        /// exactly equal; a null field and a null value count as equal.
        /// </summary>
        private static void Set<T>(ref T field, T value, ref bool changed)
        {
            if (!Equals(field, value))
            {
                field = value;
                changed = true;
            }
        }
    }
}
