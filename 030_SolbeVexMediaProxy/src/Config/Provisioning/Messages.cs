/*
 * XML-serialisable provisioning model for the media proxy. A MediaProxyConfig root holds stations
 * and events; each StationConfig holds mounts plus ad lookup, profanity removal and categorizer
 * settings; each MountConfig holds media relays and a recording section of cue-point triggers.
 * Validate methods write problems into an ErrorCollector and open a child collector per relay or
 * trigger, so the messages nest the way the data does. CoerceValues runs from the root through
 * every station to every non-null mount, upper-casing names and replacing unusable mount fields
 * with defaults. Every class defines value equality through Equals with matching == and !=
 * operators.
 */
using System.CodeDom.Compiler;
using System.Xml.Serialization;
using System.ServiceModel;
using System;
using System.Linq;
using SolbeVex.Common;
using SolbeVex.Common.Collections;
using SolbeVex.MediaProxy.Format;
using System.Collections.Generic;

namespace SolbeVex.MediaProxy.Config.Provisioning
{
    /// <summary>
    /// Read from a CuePointTrigger item inside a recording section's Triggers array.
    /// </summary>
    [Serializable]
    [XmlType(AnonymousType = true)]
    public class CuePointTriggerConfig
    {
        [XmlAttribute("id")]
        public int Id { get; set; }
        [XmlAttribute]
        public string action { get; set; }
        [XmlElement]
        public string ProgramId { get; set; }
        [XmlElement]
        public string StopProgramId { get; set; }
        [XmlElement]
        public int Duration { get; set; }
        /// <summary>
        /// Follows the XmlSerializer member-Specified convention: when false, Duration is left out
        /// on writing, and reading sets it according to whether the element was present.
        /// </summary>
        [XmlIgnore]
        public Boolean DurationSpecified { get; set; }
        [XmlElement]
        public string Filename { get; set; }
        [XmlElement]
        public Boolean RemoveAds { get; set; }
        [XmlElement]
        public Boolean ExtractAudio { get; set; }
        /// <summary>
        /// Same convention for ExtractAudio; RemoveAds has no such flag, so it is always written.
        /// </summary>
        [XmlIgnore]
        public Boolean ExtractAudioSpecified { get; set; }

        /// <summary>
        /// Each null or empty action, ProgramId or Filename adds its own message, so a blank
        /// trigger yields three; Duration and the boolean flags are not checked.
        /// </summary>
        public void Validate(ErrorCollector errors)
        {
            if (string.IsNullOrEmpty(this.action))
                errors.Add("Action is empty");
            if (string.IsNullOrEmpty(this.ProgramId))
                errors.Add("Program id is empty");
            if (string.IsNullOrEmpty(this.Filename))
                errors.Add("Filename is empty");
        }

        /// <summary>
        /// Compares field by field with ordinal string equality; the null and type checks make any
        /// argument that is not a trigger unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            var config = obj as CuePointTriggerConfig;
            if ((object)config == null)
                return false;

            return this.Id == config.Id
                && this.action == config.action
                && this.ProgramId == config.ProgramId
                && this.Duration == config.Duration
                && this.DurationSpecified == config.DurationSpecified
                && this.Filename == config.Filename
                && this.RemoveAds == config.RemoveAds
                && this.ExtractAudio == config.ExtractAudio
                && this.ExtractAudioSpecified == config.ExtractAudioSpecified;
        }
        /// <summary>
        /// ReferenceEquals comes first so two nulls compare equal without calling Equals, and the
        /// casts to object keep the null tests from recursing into this operator.
        /// </summary>
        public static Boolean operator ==(CuePointTriggerConfig x, CuePointTriggerConfig y)
        {
            if (ReferenceEquals(x, y))
                return true;
            if (((object)x == null) || ((object)y == null))
                return false;

            return x.Equals(y);
        }

        public static Boolean operator !=(CuePointTriggerConfig x, CuePointTriggerConfig y)
        {
            return !(x == y);
        }

        public override Int32 GetHashCode()
        {
            return base.GetHashCode();
        }
	}

    /// <summary>
    /// Read from each MediaRelay item of a mount's MediaRelays array.
    /// </summary>
    [Serializable]
    [XmlType(AnonymousType = true)]
	public class MediaRelayConfig
    {
		private bool isValid;

        [XmlAttribute("id")]
        public int Id { get; set; }
        [XmlAttribute]
        public string host { get; set; }
        [XmlAttribute]
        public UInt16 port { get; set; }
        [XmlAttribute("order")]
        public Int32 Order { get; set; }
        [XmlIgnore]
        public Boolean OrderSpecified { get; set; }

        /// <summary>
        /// Port is an unsigned 16-bit value, so zero is the only value treated as unset; Id and
        /// Order are not checked.
        /// </summary>
        public void Validate(ErrorCollector errors)
        {
            if (string.IsNullOrEmpty(this.host))
                errors.Add("Host is empty");
            if (this.port == 0)
                errors.Add("Port is not set");
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            var config = obj as MediaRelayConfig;
            if ((object)config == null)
                return false;

            return this.Id == config.Id
                && this.host == config.host
                && this.port == config.port
                && this.Order == config.Order;
        }
        /// <summary>
        /// Same null handling as the other config classes: two nulls are equal, a single null is
        /// unequal, otherwise Equals decides.
        /// </summary>
        public static Boolean operator ==(MediaRelayConfig x, MediaRelayConfig y)
        {
            if (ReferenceEquals(x, y))
                return true;
            if (((object)x == null) || ((object)y == null))
                return false;

            return x.Equals(y);
        }

        public static Boolean operator !=(MediaRelayConfig x, MediaRelayConfig y)
        {
            return !(x == y);
        }

        public override Int32 GetHashCode()
        {
            return base.GetHashCode();
        }
	}

    /// <summary>
    /// Mount settings are kept mostly as strings taken straight from XML attributes; CoerceValues
    /// replaces the ones that do not parse with defaults.
    /// </summary>
    [Serializable]
    [XmlType(AnonymousType = true)]
	public class MountConfig : IValidationItem
    {
        private const string TRACK_SHEME_AUDIO = "AUDIO";
        private const string TRACK_SHEME_AUDIO_VIDEO = "AUDIO_VIDEO";
        private const string TRACK_SHEME_AUDIO_ADAPTIVE = "AUDIO_ADAPTIVE";

        /// <summary>
        /// Creating both members here lets Validate call Recording.Validate on a mount built in
        /// code.
        /// </summary>
        public MountConfig()
        {
            this.MediaRelays = new List<MediaRelayConfig>();
            this.Recording = new RecordingConfig();
        }

        [XmlAttribute]
        public string Name { get; set; }
        [XmlAttribute]
        public int id { get; set; }
        [XmlAttribute]
        public string Password { get; set; }
        [XmlAttribute]
        public string EncoderType { get; set; }
        [XmlAttribute]
        public string EncoderPort { get; set; }
        [XmlAttribute]
        public CuePointFormatType CuepointType { get; set; }
        [XmlAttribute]
        public int SafetySec { get; set; }
        [XmlAttribute]
        public string MediaRelayProtocol { get; set; }
        [XmlAttribute]
        public string TrackScheme { get; set; }
        [XmlAttribute]
        public string Format { get; set; }
        [XmlAttribute]
        public string VideoWidth { get; set; }
        [XmlAttribute]
        public string VideoHeight { get; set; }
        [XmlAttribute]
        public string VideoRatio { get; set; }
        [XmlAttribute]
        public Boolean Online { get; set; }
        [XmlAttribute]
        public Boolean Enable { get; set; }
        [XmlAttribute]
        public string NowPlayingType { get; set; }
        [XmlAttribute]
        public string NowPlayingURL { get; set; }
        [XmlAttribute]
        public int CuepointBufferMs { get; set; }
        [XmlAttribute]
        public int AudioGrouperBufferMs { get; set; }
        [XmlAttribute]
        public string ReconnectionMethod { get; set; }
        [XmlArray("MediaRelays")]
        [XmlArrayItem("MediaRelay", IsNullable = false)]
        public List<MediaRelayConfig> MediaRelays { get; set; }
        [XmlElement]
        public RecordingConfig Recording { get; set; }

        /// <summary>
        /// Each relay's problems go into its own child collector titled with its Id. Trigger
        /// problems go through RecordingConfig.Validate, which opens a child per trigger directly
        /// under this collector.
        /// </summary>
        public void Validate(ErrorCollector errors)
        {
            if (string.IsNullOrEmpty(this.Name))
                errors.Add("Name is empty");
            if (string.IsNullOrEmpty(this.Password))
                errors.Add("Password is empty");

            if (this.MediaRelays == null || this.MediaRelays.Count == 0)
                errors.Add("No media relays");
            else
                MediaRelays.ForEach(mr => mr.Validate(errors.AddCollector("Media relay {0} error", mr.Id)));

            this.Recording.Validate(errors);
        }

		/// <summary>
		/// Exact, case-sensitive match on the adaptive scheme; null or any other TrackScheme counts
		/// as non-adaptive.
		/// </summary>
		public bool IsAdaptive
		{
			get
			{
				return this.TrackScheme == TRACK_SHEME_AUDIO_ADAPTIVE;
			}
		}

        /// <summary>
        /// Only the exact string "sticky" selects Sticky; null, "Sticky" or any other text falls
        /// back to Main.
        /// </summary>
        public ReconnectionMode ReconnectionMode
        {
            get
            {
                if (this.ReconnectionMethod != "sticky") // we only do sticky or main on unknown, the returned value is from other API...
                    return ReconnectionMode.Main;
                else
                    return ReconnectionMode.Sticky;
            }
        }

        /// <summary>
        /// Each rule below stands alone. Upper-casing Name makes later name comparisons, such as
        /// the duplicate checks in StationConfig.Validate, ignore the case written in the XML:
        /// "MountA" and "mounta" become the same name.
        /// </summary>
        public void CoerceValues()
        {
            if (this.Name != null)
                this.Name = this.Name.ToUpper();

            // Workaround: WMA9 mounts use the Windows Media encoder.
            if (this.Format == "WMA9")
            {
                EncoderType = "windowsmediaencoder";
            }

            // A port that Utilities.IsInt32 rejects falls back to "31313".
            if (!Utilities.IsInt32(this.EncoderPort))
                this.EncoderPort = "31313";
            // Width and height are reset together: "640" with "abc" leaves both at "0", so after
            // coercion either both parse or both are "0".
            if (!Utilities.IsInt32(this.VideoWidth) || !Utilities.IsInt32(this.VideoHeight))
            {
                this.VideoWidth = "0";
                this.VideoHeight = "0";
            }
            if (!Utilities.IsDouble(this.VideoRatio))
                this.VideoRatio = "0";
            // Now-playing needs both a type and a URL; missing either one disables it and clears
            // the URL.
            if (string.IsNullOrEmpty(this.NowPlayingType) || string.IsNullOrEmpty(this.NowPlayingURL))
            {
                this.NowPlayingType = "disabled";
                this.NowPlayingURL = "";
            }
            // The protocol must equal the text Utilities.ToString gives for some
            // MediaRelayTransportType value; anything else becomes "mrpv2".
            if (!Enum.GetValues(typeof(MediaRelayTransportType)).OfType<MediaRelayTransportType>().ToList().Select(t=>Utilities.ToString((Enum)t)).Contains(this.MediaRelayProtocol))
                this.MediaRelayProtocol = "mrpv2";
		}

        /// <summary>
        /// Compares ReconnectionMode, not ReconnectionMethod, so two unknown methods compare equal;
        /// IsAdaptive's scheme is covered only through TrackScheme.
        /// </summary>
        public override bool Equals(object obj)
        {
			MountConfig other = obj as MountConfig;
            // other is null for a null argument or one that is not a MountConfig. The overloaded
            // == then returns true through ReferenceEquals, and Equals returns false.
            if (other == default(MountConfig))
                return false;
            // Recording is compared with RecordingConfig's ==, so two mounts whose trigger lists
            // match are equal even when their Recording objects are different instances.
            return
                this.Name == other.Name &&
                this.id == other.id &&
                this.Password == other.Password &&
                this.EncoderType == other.EncoderType &&
                this.EncoderPort == other.EncoderPort &&
                this.CuepointType == other.CuepointType &&
                this.SafetySec == other.SafetySec &&
                this.MediaRelayProtocol == other.MediaRelayProtocol &&
                this.TrackScheme == other.TrackScheme &&
                this.Format == other.Format &&
                this.VideoWidth == other.VideoWidth &&
                this.VideoHeight == other.VideoHeight &&
                this.VideoRatio == other.VideoRatio &&
                this.Online == other.Online &&
                this.Enable == other.Enable &&
                this.NowPlayingType == other.NowPlayingType &&
                this.NowPlayingURL == other.NowPlayingURL &&
                this.CuepointBufferMs == other.CuepointBufferMs &&
                this.AudioGrouperBufferMs == other.AudioGrouperBufferMs &&
                Collection.ItemsEqual<MediaRelayConfig>(this.MediaRelays, other.MediaRelays) &&
                this.Recording == other.Recording &&
                this.ReconnectionMode == other.ReconnectionMode;
        }
        public static Boolean operator ==(MountConfig x, MountConfig y)
        {
            if (ReferenceEquals(x, y))
                return true;
            if (((object)x == null) || ((object)y == null))
                return false;

            return x.Equals(y);
        }

        public static Boolean operator !=(MountConfig x, MountConfig y)
        {
            return !(x == y);
        }

        public override Int32 GetHashCode()
        {
            return base.GetHashCode();
        }
	}

    /// <summary>
    /// Profanity-removal settings read straight from attributes; the class has no Validate or
    /// CoerceValues, so the values are kept as written.
    /// </summary>
    [Serializable]
    [XmlType(AnonymousType = true)]
	public class ProfanityRemovalConfig
    {
        [XmlAttribute]
        public Boolean Enabled { get; set; }
        [XmlAttribute]
        public string Method { get; set; }
        [XmlAttribute]
        public string Content { get; set; }
        [XmlAttribute]
        public Int32 ReactionTime { get; set; }
        [XmlAttribute]
        public Int32 Duration { get; set; }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            var config = obj as ProfanityRemovalConfig;
            if ((object)config == null)
                return false;

            return this.Enabled == config.Enabled
                && this.Method == config.Method
                && this.Content == config.Content
                && this.ReactionTime == config.ReactionTime
                && this.Duration == config.Duration;
        }
        public static Boolean operator ==(ProfanityRemovalConfig x, ProfanityRemovalConfig y)
        {
            if (ReferenceEquals(x, y))
                return true;
            if (((object)x == null) || ((object)y == null))
                return false;

            return x.Equals(y);
        }

        public static Boolean operator !=(ProfanityRemovalConfig x, ProfanityRemovalConfig y)
        {
            return !(x == y);
        }

        public override Int32 GetHashCode()
        {
            return base.GetHashCode();
        }
    }

	/// <summary>
	/// Start and end times stay strings, so Equals compares their text: the same instant written in
	/// two formats counts as different.
	/// </summary>
	[Serializable]
	[XmlType(AnonymousType = true)]
	public class ProxyEvent
	{
		[XmlAttribute]
		public String Type { get; set; }
		[XmlAttribute]
		public Int32 TypeID { get; set; }
		[XmlAttribute]
		public String Action { get; set; }
		[XmlAttribute]
		public String Value { get; set; }
		[XmlAttribute]
		public String StartDateTime { get; set; }
		[XmlAttribute]
		public String EndDateTime { get; set; }

		public override bool Equals(object obj)
		{
			if (obj == null)
				return false;

			var config = obj as ProxyEvent;
			if ((object)config == null)
				return false;

			return
				this.Type == config.Type &&
				this.TypeID == config.TypeID &&
				this.Action == config.Action &&
				this.Value == config.Value &&
				this.StartDateTime == config.StartDateTime &&
				this.EndDateTime == config.EndDateTime;
		}
		public static Boolean operator ==(ProxyEvent x, ProxyEvent y)
		{
			if (ReferenceEquals(x, y))
				return true;
			if (((object)x == null) || ((object)y == null))
				return false;

			return x.Equals(y);
		}

		public static Boolean operator !=(ProxyEvent x, ProxyEvent y)
		{
			return !(x == y);
		}

		public override Int32 GetHashCode()
		{
			return base.GetHashCode();
		}
	}

    [Serializable]
    [XmlType(AnonymousType = true)]
	public class RecordingConfig
    {
		private bool isValid;

        public RecordingConfig()
        {
            this.Triggers = new List<CuePointTriggerConfig>();
        }

        [XmlArray("Triggers")]
        [XmlArrayItem("CuePointTrigger", typeof(CuePointTriggerConfig))]
        public List<CuePointTriggerConfig> Triggers { get; set; }
        /// <summary>
        /// A null trigger list is skipped. Otherwise each trigger gets its own child collector
        /// titled with its Id, created even when it stays empty; ErrorCollector.ToString then
        /// leaves empty ones out.
        /// </summary>
        public void Validate(ErrorCollector errors)
        {
            if (this.Triggers != null)
                this.Triggers.ForEach(t => t.Validate(errors.AddCollector("Cuepoint trigger {0} error", t.Id)));
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            var other = obj as RecordingConfig;
            if ((object)other == null)
                return false;

            return Collection.ItemsEqual<CuePointTriggerConfig>(this.Triggers, other.Triggers);
        }
        /// <summary>
        /// MountConfig.Equals compares recording sections with this operator, so two null sections
        /// count as equal there.
        /// </summary>
        public static Boolean operator ==(RecordingConfig x, RecordingConfig y)
        {
            if (ReferenceEquals(x, y))
                return true;
            if (((object)x == null) || ((object)y == null))
                return false;

            return x.Equals(y);
        }

        public static Boolean operator !=(RecordingConfig x, RecordingConfig y)
        {
            return !(x == y);
        }

        public override Int32 GetHashCode()
        {
            return base.GetHashCode();
        }
	}

    [Serializable]
    [XmlType(AnonymousType = true)]
	public class StationConfig : IValidationItem
    {
        /// <summary>
        /// Sub-sections are created up front so a station built in code has non-null settings
        /// objects and an empty mount list.
        /// </summary>
        public StationConfig()
        {
            this.AdLookup = new AdLookupConfig();
            this.ProfanityRemoval = new ProfanityRemovalConfig();
            this.Mounts = new List<MountConfig>();
            this.AndoXmlCategorizer = new AndoXmlCategorizerConfig();
        }

        [XmlAttribute]
        public string Name { get; set; }
        [XmlAttribute]
        public string Password { get; set; }
        [XmlAttribute("id")]
        public int Id { get; set; }
        [XmlAttribute]
        public Boolean Enable { get; set; }
        [XmlAttribute]
        public Int32 MasterMount { get; set; }
        [XmlElement("AdLookup")]
        public AdLookupConfig AdLookup { get; set; }
        [XmlElement("ProfanityRemoval")]
        public ProfanityRemovalConfig ProfanityRemoval { get; set; }
        [XmlElement("Mount")]
        public List<MountConfig> Mounts { get; set; }
        [XmlElement("AndoXmlCategorizer")]
        public AndoXmlCategorizerConfig AndoXmlCategorizer { get; set; }

        public void Validate(ErrorCollector errors)
        {
            if (string.IsNullOrEmpty(this.Name))
                errors.Add("Name is empty");
            if (this.Mounts == null || this.Mounts.Count == 0)
                errors.Add("No mounts");

            // Each mount is checked into its own collector, but the loop stops at the first mount
            // without errors. Mount errors therefore reach the caller only when every mount fails.
            // With three mounts where the second is valid, only the first is collected and nothing
            // is added. An empty mount list also matches the count, adding the all-mounts message
            // next to "No mounts".
            List<ErrorCollector> mountErrors = new List<ErrorCollector>();
            foreach (var m in this.Mounts)
            {
                var mountError = new ErrorCollector("Mount {0}", m.Name);
                m.Validate(mountError);
                if (!mountError.HasError)
                    break;
                mountErrors.Add(mountError);
            }

            if (mountErrors.Count == this.Mounts.Count)
            {
                errors.Add("All mounts' configurations are incorrect");
                mountErrors.ForEach(errors.AddCollector);
            }

            // Every pair is checked once, and names are compared case-sensitively. Two mounts
            // sharing both id and name add two messages; three mounts with the same id add three.
            for (int i = 0; i < this.Mounts.Count; ++i)
            {
                for (int j = i + 1; j < this.Mounts.Count; ++j)
                {
                    MountConfig m = this.Mounts[i];
                    MountConfig n = this.Mounts[j];

                    if (m.id == n.id)
                        errors.Add("Duplicated mount ids: {0}[{1}] {2}[{3}]", m.Name, m.id, n.Name, n.id);
                    if (m.Name == n.Name)
                        errors.Add("Duplicated mount names: {0}[{1}] {2}[{3}]", m.Name, m.id, n.Name, n.id);
                }
            }
        }

        /// <summary>
        /// Null mounts are skipped through the overloaded !=, which tests against null without
        /// reaching Equals.
        /// </summary>
        public void CoerceValues()
        {
            if (this.Name != null)
                this.Name = this.Name.ToUpper();
            if (this.Mounts != null)
                this.Mounts.ForEach(m => { if (m != default(MountConfig))m.CoerceValues(); });
        }

        /// <summary>
        /// AdLookup and AndoXmlCategorizer are compared with ==, whose meaning comes from their own
        /// types; ProfanityRemoval uses its value-based operator.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            var config = obj as StationConfig;
            if ((object)config == null)
                return false;

            return this.Name == config.Name
                && this.Password == config.Password
                && this.Id == config.Id
                && this.Enable == config.Enable
                && this.MasterMount == config.MasterMount
                && this.AdLookup == config.AdLookup
                && this.ProfanityRemoval == config.ProfanityRemoval
                && Collection.ItemsEqual<MountConfig>(this.Mounts, config.Mounts)
                && this.AndoXmlCategorizer == config.AndoXmlCategorizer;
        }

        public static Boolean operator ==(StationConfig x, StationConfig y)
        {
            if (ReferenceEquals(x, y))
                return true;
            if (((object)x == null) || ((object)y == null))
                return false;

            return x.Equals(y);
        }

        public static Boolean operator !=(StationConfig x, StationConfig y)
        {
            return !(x == y);
        }

        public override Int32 GetHashCode()
        {
            return base.GetHashCode();
        }
    }

	// When serializing this object use the <tt>XmlAttribute</tt>
	// and <tt>XmlElement</tt> <tt>XmlArray</tt> classes
    [Serializable]
    [XmlRoot(Namespace = "", ElementName = "MediaProxyConfig", DataType = "MediaProxyConfig", IsNullable = false)]
	public class MediaProxyConfig
	{
		private bool isValid;

        /// <summary>
        /// Stations and Events start empty, so Validate on a root built in code reports "No
        /// stations in the configuration".
        /// </summary>
        public MediaProxyConfig()
        {
            this.Stations = new List<StationConfig>();
            this.Events = new List<ProxyEvent>();
        }

        [XmlArray("Stations")]
        [XmlArrayItem("Station", IsNullable = false)]
        public List<StationConfig> Stations { get; set; }
        [XmlArray("Events"), XmlArrayItem("Event", IsNullable = false)]
        public List<ProxyEvent> Events { get; set; }
        [XmlElement(IsNullable = false)]
        public string ErrorCode { get; set; }
        /// <summary>
        /// Checks only the root: a non-empty ErrorCode, whether any stations exist, and duplicate
        /// station ids and names, pair by pair as in StationConfig.Validate. It does not call the
        /// stations' own Validate.
        /// </summary>
        public void Validate(ErrorCollector errors)
        {
            if (!string.IsNullOrEmpty(this.ErrorCode))
                errors.Add("Configuration has an error code: {0}", this.ErrorCode);
            if (Stations == null || Stations.Count == 0)
                errors.Add("No stations in the configuration");

            for (int i = 0; i < Stations.Count; ++i)
            {
                for (int j = i + 1; j < Stations.Count; ++j)
                {
                    StationConfig m = Stations[i];
                    StationConfig n = Stations[j];

                    if (m.Id == n.Id)
                        errors.Add(" Duplicated station ids: {0}[{1}] {2}[{3}]", m.Name, m.Id, n.Name, n.Id);
                    if (m.Name == n.Name)
                        errors.Add("Duplicated station names: {0}[{1}] {2}[{3}]", m.Name, m.Id, n.Name, n.Id);
                }
            }
        }

        /// <summary>
        /// Coerces each station, which upper-cases its name and coerces its mounts; running this
        /// before Validate makes the station and mount duplicate-name checks ignore case.
        /// </summary>
        public void CoerceValues()
        {
            for (int i = 0; i < Stations.Count; i++)
            {
                Stations[i].CoerceValues();
            }
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            var config = obj as MediaProxyConfig;
            if ((object)config == null)
                return false;

            return Collection.ItemsEqual<StationConfig>(this.Stations, config.Stations)
                && Collection.ItemsEqual<ProxyEvent>(this.Events, config.Events);
        }

        public static Boolean operator ==(MediaProxyConfig x, MediaProxyConfig y)
        {
            if (ReferenceEquals(x, y))
                return true;
            if (((object)x == null) || ((object)y == null))
                return false;

            return x.Equals(y);
        }

        public static Boolean operator !=(MediaProxyConfig x, MediaProxyConfig y)
        {
            return !(x == y);
        }

        public override Int32 GetHashCode()
        {
            return base.GetHashCode();
        }
	}
}
