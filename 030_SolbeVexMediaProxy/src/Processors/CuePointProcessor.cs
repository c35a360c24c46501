/*
 * Turns an incoming cue point into stream events on the matching mount points. Process validates
 * the cue and dispatches on its type. Every type except "audio" first goes through recording
 * handling, which starts or stops a mount's recording trigger. It then takes a type-specific path
 * that may re-fetch the cue per mount through NpeEngine, may enrich ad breaks from a cached lookup
 * service, and maps attributes to either an Ando-style or a pass-through key set. Every path ends
 * in FireCuePointReceived, which shifts the cue time by the station's delay correction and the
 * mount's clock drift before handing it to the mount's multiplexer. Each mount's ActiveTrigger is
 * the state shared between start and stop recording events.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SolbeVex.MediaProxy.Buffers;
using SolbeVex.MediaProxy.Core;
using SolbeVex.MediaProxy.Config.Provisioning;
using SolbeVex.Common;

namespace SolbeVex.MediaProxy.Processors
{
    public class CuePointProcessor
    {
        /// <summary>
        /// Looked up by station name or mount name for every cue; it must be assigned before
        /// Process runs, since none of the paths check it for null.
        /// </summary>
        public Stations Stations { get; set; }

        /// <summary>
        /// Used directly and as the source of child loggers for NpeEngine and the XML converter;
        /// Process calls GetLogger on it for every cue.
        /// </summary>
        public SolbeVex.Common.Logging.Logger.ILogger Logger { get; set; } = null;

        #region AIR Cuepoints
        /// <summary>
        /// Throws ArgumentException for a null cue or one that fails its own Validate check, so
        /// callers see bad input instead of a silent drop. Recording handling runs before the
        /// type-specific path, so a start or stop recording event is handed to the multiplexer
        /// ahead of the ad, track or default event carried by the same cue.
        /// </summary>
        public void Process(SolbeVex.Common.CuePoints.AlredorCue.stwcue cuepoint)
        {
            if (cuepoint == null)
            {
                throw new ArgumentException("Received a null AlredorCuePoint to process.");
            }

            cuepoint.Validate();

            if (!cuepoint.IsValid)
            {
                throw new ArgumentException("Received an invalid AlredorCuePoint to process.");
            }

            // One engine is built around the original cue and shared by every mount the cue fans
            // out to, for the V1, V2 and V3 enhancement calls.
            var npeEngine = new NpeEngine(Logger.GetLogger("NpeEngine"), cuepoint);

            // Type matching is exact and case-sensitive. "audio" is the only type that skips
            // recording handling, and any unlisted type goes to ProcessDefault.
            switch ((cuepoint).cuepoint.type)
            {
                case "audio":
                    ProcessAudio(npeEngine, cuepoint);
                    break;
                case "ad":
                    ProcessRecording(cuepoint);
                    ProcessAd(npeEngine, cuepoint, cuepoint.mount);
                    break;
                case "track":
                    ProcessRecording(cuepoint);
                    ProcessNowPlaying(npeEngine, cuepoint);
                    break;
                default:
                    ProcessRecording(cuepoint);
                    ProcessDefault(npeEngine, cuepoint);
                    break;
            }
        }

        #region Recording Processing

        /// <summary>
        /// Cues without a program_id never touch recording state. The station's
        /// CuePointDelayCorrection is read inside the loop, which only runs when GetMounts found at
        /// least one mount.
        /// </summary>
        private void ProcessRecording(SolbeVex.Common.CuePoints.AlredorCue.stwcue cuepoint)
        {
            var recordId = cuepoint.cuepoint.attributes["program_id"];
            if (string.IsNullOrEmpty(recordId))
                return;

            // The cue timestamp is read as whole Unix milliseconds and converted once for all
            // mounts.
            var timeStamp = UnixDateTime.Convert((long)cuepoint.cuepoint.timestamp, UnixDateTimeUnit.Millisecond).DateTime;

            Station station;
            foreach (MountPoint mountPoint in this.GetMounts(cuepoint.mount, out station))
            {
                ProcessRecording(mountPoint, recordId, timeStamp, station.CuePointDelayCorrection);
            }
        }

        /// <summary>
        /// Only the first trigger whose ProgramId equals the cue's program id starts a recording.
        /// Finding one returns before any stop check, so a matching start replaces the mount's
        /// ActiveTrigger without a separate stop event. Without a start match, the active trigger
        /// is stopped when its StopProgramId is "*" or equals the program id; e.g. an active
        /// StopProgramId "NEWS" is stopped by a cue for "NEWS" and left running by a cue for
        /// "SPORT".
        /// </summary>
        private void ProcessRecording(MountPoint mountpoint, string programId, DateTime timeStamp, TimeSpan delay)
        {
            foreach (var start in mountpoint.Triggers)
            {
                if (start.ProgramId != programId)
                    continue;

                StartRecording(mountpoint, start, programId, timeStamp, delay);
                return;
            }

            var activeTrigger = mountpoint.ActiveTrigger;
            if (activeTrigger != null)
            {
                if (activeTrigger.StopProgramId == "*" || activeTrigger.StopProgramId == programId)
                    StopRecording(mountpoint, activeTrigger, programId, timeStamp, delay);
            }
        }

        /// <summary>
        /// Records the trigger as the mount's ActiveTrigger so a later cue can stop it, then emits
        /// a "recording" stream event. The title joins action, program id and file name with
        /// hyphens; e.g. action "start", program "P7" and file "show" give "start-P7-show".
        /// </summary>
        private void StartRecording(MountPoint mountpoint, CuePointTriggerConfig trigger, string programId,
                                    DateTime timeStamp, TimeSpan delay)
        {
            var cue_title = trigger.action + "-" + programId + "-" + trigger.Filename;

            Logger.LogMessage("Mount: {0} Creating start recording event - {1} ({2} sec)",
                mountpoint.Name, cue_title, trigger.Duration);

            mountpoint.ActiveTrigger = trigger;

            var atts = new Hashtable
                           {
                               {"cue_title", cue_title},
                               {"record_action", trigger.action},
                               {"record_schedule_id", trigger.Id.ToString()},
                               {"record_schedule_type", "andoxml"}, // For now, this just needs to be set to andoxml
                               {"record_category", programId},
                               {"record_file_name", trigger.Filename},
                               {"record_remove_ads", trigger.RemoveAds.ToString()}
                           };

            // Duration and extract-audio keys are only sent when the trigger marks them as
            // specified, so an unset value is absent rather than sent as a default.
            if (trigger.DurationSpecified)
            {
                atts.Add("record_duration", trigger.Duration.ToString());
            }
            if (trigger.ExtractAudioSpecified)
            {
                atts.Add("record_extract_audio", trigger.ExtractAudio.ToString());
            }

            // Start and stop both use the "recording" event type; record_action tells them apart.
            var cuepoint = new StreamEvent("recording", atts);
            FireCuePointReceived(mountpoint, cuepoint, timeStamp, delay);
        }

        /// <summary>
        /// Clears ActiveTrigger before emitting, so a second matching cue finds no active trigger
        /// and produces no further stop event. The schedule id and file name come from the trigger
        /// being stopped. The category is the program id of the cue that stopped it, which can
        /// differ from the start's when StopProgramId is "*".
        /// </summary>
        private void StopRecording(MountPoint mountpoint, CuePointTriggerConfig trigger, string programId,
                                   DateTime timeStamp, TimeSpan delay)
        {
            var cue_title = "stop-" + programId + "-" + trigger.Filename;

            Logger.LogMessage("Mount: {0} Creating stop recording event - {1}",
                mountpoint.Name, cue_title);

            mountpoint.ActiveTrigger = null;

            var atts = new Hashtable 
                           {
                               {"cue_title", cue_title },
                               {"record_action", "stop"},
                               {"record_schedule_id", trigger.Id.ToString() },
                               {"record_schedule_type", "andoxml"}, // For now, this just needs to be set to andoxml
                               {"record_category", programId},
                               {"record_file_name", trigger.Filename}
                           };

            var cuepoint = new StreamEvent("recording", atts);
            FireCuePointReceived(mountpoint, cuepoint, timeStamp, delay);
        }
        #endregion

        /// <summary>
        /// The timestamp comes from the original cue for every mount, even when a V3 mount gets a
        /// re-fetched cue.
        /// </summary>
        private void ProcessAd(
                    NpeEngine npeEngine,
                    SolbeVex.Common.CuePoints.AlredorCue.stwcue origCuepoint, string mount)
        {
            Logger.LogMessage("Ad cuepoint Received.");

            Station station;
            var mps = GetMounts(mount, out station);

            // Delay correction and the ad lookup settings both live on the station, so a name that
            // resolves to mounts without an owning station emits nothing.
            if (station == null)
            {
                return;
            }

            var timeStamp = UnixDateTime.Convert((long)origCuepoint.cuepoint.timestamp, UnixDateTimeUnit.Millisecond).DateTime;

            foreach (var mountpoint in mps)
            {
                SolbeVex.Common.CuePoints.AlredorCue.stwcue cuepoint = null;
                if (mountpoint.NpeVersion == NpeVersion.V3)
                {
                    cuepoint = npeEngine.EnhanceV3(mountpoint.Name, mountpoint.NowPlayingUrl);
                }
                else
                {
                    // Non-V3 mounts work on a clone because the ad lookup below overwrites
                    // attributes in place. Without the clone, one mount's changes would carry over
                    // to the next mount and to the cue the caller passed in.
                    cuepoint = origCuepoint.Clone();
                }

                // Ad lookup runs before the null check, and failures inside it are caught and
                // logged, so a failed lookup still lets the mount get an ad event from whatever
                // attributes the cue holds.
                if (station.AdLookupEnabled)
                {
                    EnhanceCuepointWithAdLookup(station, cuepoint);
                }

                // A V3 re-fetch can yield no cue; that mount is logged as an error and skipped
                // while the others carry on.
                if (cuepoint == null)
                {
                    Logger.LogMessage(string.Format(
                        "Cuepoint is empty. Mount: {0} Npe version: {1}",
                                    mountpoint.Name, mountpoint.NpeVersion),
                                      SolbeVex.Common.Logging.LogMessageType.Error);
                    continue;
                }

                var andoFormat = IsAndoFormat(
                            cuepoint.cuepoint.attributes["alredor_original_type"],
                            mountpoint.CuepointType);

                var streamEvent = CreateAdCuePoint(
                                            cuepoint, andoFormat);

                FireCuePointReceived(mountpoint,
                                     streamEvent,
                                     timeStamp, station.CuePointDelayCorrection);
            }
        }

        /// <summary>
        /// Overwrites attributes of an ad break cue with those returned by the station's ad lookup
        /// service. Lookup is skipped unless ad_type is exactly "break", program_id is non-empty,
        /// and ad_replace is not the exact string "false"; a missing ad_replace therefore still
        /// allows it. Exceptions from the download, the XML conversion or the attribute copy are
        /// logged as a warning and swallowed, so the ad event is still sent.
        /// </summary>
        private void EnhanceCuepointWithAdLookup(Station station, SolbeVex.Common.CuePoints.AlredorCue.stwcue cuepoint)
        {
            try
            {
                if (cuepoint.cuepoint.attributes["ad_type"] != "break")
                {
                    Logger.LogMessage("\"ad_type\" is not a \"break\" - skipping Ad Lookup");
                    return;
                }

                if (string.IsNullOrEmpty(cuepoint.cuepoint.attributes["program_id"]))
                {
                    Logger.LogMessage("Cuepoint missing \"program_id\" attribute - skipping Ad Lookup");
                    return;
                }

                if (cuepoint.cuepoint.attributes["ad_replace"] == "false")
                {
                    Logger.LogMessage("\"ad_replace\" set to false - skipping Ad Lookup");
                    return;
                }

                // Call Ad Lookup URL and convert alredor.com xml to stwcue
                var url =
                    $"{station.AdLookupUrl}?"
                    + $"fmt=stwcue-mp"
                    + $"&cat=sync-banner"
                    + $"&stn={System.Web.HttpUtility.UrlEncode(station.Name)}"
                    + $"&cid={System.Web.HttpUtility.UrlEncode(cuepoint.cuepoint.attributes["program_id"])}";

                // The lookup URL, built from station name and program id, is the cache key, so
                // every cue with the same station and program id reuses one converted response
                // while the entry lives.
                SolbeVex.Common.CuePoints.AlredorCue.stwcue alredorCue;

                // Responses live in the process-wide HttpRuntime cache with a five-minute sliding
                // expiration, so an entry that keeps being read stays. A cache miss costs a
                // download with a five-second timeout.
                if (System.Web.HttpRuntime.Cache[url] == null)
                {
                    Logger.LogMessage("Mount: {0} Retrieving ad information from : {1}",
                        station.Name, url);

                    Logger.LogMessage("Calling Ad Lookup service: {0}", url);
                    var response = SolbeVex.Common.IO.DownloadHelper.DownloadString(url, UTF8Encoding.UTF8, TimeSpan.FromSeconds(5.0));

                    // An empty response is not cached, so the next cue for the same URL tries the
                    // download again.
                    if (string.IsNullOrEmpty(response))
                    {
                        Logger.LogMessage("No Ad Lookup data found", SolbeVex.Common.Logging.LogMessageType.Warning);
                        return;
                    }
                    else
                    {
                        Logger.LogMessage("Ad Lookup Data:{0}{1}", SolbeVex.Common.Logging.LogMessageType.Debug,
                            Environment.NewLine, response);
                    }

                    var converter = new CuepointConverters.AlredorCueXmlToAlredorCueConverter
                    {
                        Logger = Logger.GetLogger()
                    };
                    alredorCue = converter.Convert(response, log: true);
                    // The converted object, not the raw XML, is cached and handed out on later
                    // hits, so the copy loop below only reads from it.
                    System.Web.HttpRuntime.Cache.Insert(url, alredorCue, null,
                                                        System.Web.Caching.Cache.NoAbsoluteExpiration, TimeSpan.FromMinutes(5));
                }
                else
                {
                    Logger.LogMessage("Mount: {0} - Retrieving Ad Lookup information from cache",
                        station.Name);
                    alredorCue = (SolbeVex.Common.CuePoints.AlredorCue.stwcue)System.Web.HttpRuntime.Cache[url];
                }


                // Replace cuepoint attributes
                foreach (SolbeVex.Common.CuePoints.AlredorCue.attribute attr in alredorCue.cuepoint.attributes)
                {
                    // Only attributes with a value overwrite the cue; a lookup attribute whose
                    // value is null leaves the cue's existing value in place.
                    if (attr.Value != null)
                    {
                        Logger.LogMessage("Mount: {0} - Replacing attribute {1} [{2}] with [{3}]",
                            station.Name, attr.name, cuepoint.cuepoint.attributes[attr.name], attr.Value);

                        cuepoint.cuepoint.attributes[attr.name] = alredorCue.cuepoint.attributes[attr.name];
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogMessage("Error retrieving ad information - {0}", 
                    SolbeVex.Common.Logging.LogMessageType.Warning, ex, 
                    SolbeVex.Common.Utilities.GetExceptionMessage(ex));
            }
        }

        /// <summary>
        /// Maps an ad cue to a stream event. In Ando format the event type is always "Ads" and a
        /// fixed key set is built. Otherwise the cue's own type is kept and every attribute is
        /// copied, with null values sent as empty strings.
        /// </summary>
        private StreamEvent CreateAdCuePoint(
            SolbeVex.Common.CuePoints.AlredorCue.stwcue cuepoint, bool isAndoFormat)
        {
            var cueType = string.Empty;
            var atts = new Hashtable();
            // The cache flag is lower-cased, e.g. "True" becomes "true", and is added first in
            // both formats.
            atts.Add("alredor_cached", cuepoint.cuepoint.cache.ToString().ToLower());


            if (isAndoFormat)
            {
                cueType = "Ads";

                atts.Add("Title", cuepoint.cuepoint.attributes["cue_title"] ?? string.Empty);
                // cue_time_duration is in milliseconds and Time is in seconds, formatted with the
                // current culture; "1500" gives 1.5. A missing or non-numeric duration leaves Time
                // out.
                if (Int32.TryParse(cuepoint.cuepoint.attributes["cue_time_duration"], out Int32 duration))
                {
                    atts.Add("Time", ((double)duration / 1000).ToString());
                }
                atts.Add("IMGURL", cuepoint.cuepoint.attributes["ad_url"] ?? string.Empty);
                atts.Add("PROGRAMID", cuepoint.cuepoint.attributes["program_id"] ?? string.Empty);

                // custom_andoxml_type wins; otherwise ad_type is upper-cased, and a missing
                // ad_type defaults to "BREAK", so "break" and a missing value both give "BREAK".
                var type = cuepoint.cuepoint.attributes["custom_andoxml_type"];
                if (type == null)
                {
                    type = (cuepoint.cuepoint.attributes["ad_type"] ?? "break").ToUpper();
                }
                atts.Add("Type", type);

                // A custom break type wins; otherwise an ad_replace of "true" in any case gives
                // "TARGETED". When neither applies, BreakType is still added with a null or empty
                // value.
                var breakType = cuepoint.cuepoint.attributes["custom_andoxml_break_type"];
                if (string.IsNullOrEmpty(breakType)
                    && string.Equals(
                                    cuepoint.cuepoint.attributes["ad_replace"],
                                    "true",
                                    StringComparison.InvariantCultureIgnoreCase))
                {
                    breakType = "TARGETED";
                }
                atts.Add("BreakType", breakType);

                var breakAdId = cuepoint.cuepoint.attributes["ad_id"];
                if (breakAdId != null)
                {
                    atts.Add("BreakAdId", breakAdId);
                }
            }
            else
            {
                cueType = cuepoint.cuepoint.type;

                foreach (SolbeVex.Common.CuePoints.AlredorCue.attribute attr in cuepoint.cuepoint.attributes)
                {
                    // Hashtable.Add throws on a duplicate key, so an attribute named "alredor_cached"
                    // or a repeated name makes this fail.
                    atts.Add(attr.name, attr.Value ?? string.Empty);
                }
            }

            return new StreamEvent(cueType, atts);
        }

        /// <summary>
        /// Audio cues go only to the named mount, are never fanned out across a station, and create
        /// no recording events. A V3 mount uses a re-fetched cue whose own timestamp and type are
        /// used. Other mounts use the incoming cue, which is only read here, so it is not cloned.
        /// </summary>
        private void ProcessAudio(
            NpeEngine npeEngine,
            SolbeVex.Common.CuePoints.AlredorCue.stwcue origCuepoint)
        {
            var station = Stations.FindByMount(origCuepoint.mount);
            var mountpoint = Stations.FindMount(origCuepoint.mount);

            // An unknown mount is logged as a warning and dropped rather than thrown.
            if (mountpoint == null)
            {
                Logger.LogMessage("Undefined MountPoint {0}", SolbeVex.Common.Logging.LogMessageType.Warning, origCuepoint.mount);
                return;
            }

            SolbeVex.Common.CuePoints.AlredorCue.stwcue cuepoint = null;
            if (mountpoint.NpeVersion == NpeVersion.V3)
            {
                cuepoint = npeEngine.EnhanceV3(mountpoint.Name, mountpoint.NowPlayingUrl);
            }
            else
            {
                cuepoint = origCuepoint;
            }

            // Audio events pass attributes through with the cache flag whatever the mount's cue
            // format is.
            var atts = new Hashtable();

            atts.Add("alredor_cached", cuepoint.cuepoint.cache.ToString().ToLower());

            foreach (SolbeVex.Common.CuePoints.AlredorCue.attribute attr in cuepoint.cuepoint.attributes)
            {
                atts.Add(attr.name, attr.Value ?? string.Empty);
            }

            var timeStamp = UnixDateTime.Convert((long)cuepoint.cuepoint.timestamp, UnixDateTimeUnit.Millisecond).DateTime;

            var streamEvent = new StreamEvent(cuepoint.cuepoint.type, atts, false);

            FireCuePointReceived(mountpoint, streamEvent, timeStamp, station.CuePointDelayCorrection);
        }

        /// <summary>
        /// Each mount gets its cue from the NPE version it is configured for. V1 and V2 use station
        /// and mount, V3 re-fetches by mount name and now-playing URL, and any other version reuses
        /// the incoming cue. The whole loop sits in one try block, so an exception on one mount is
        /// logged as an error and the remaining mounts get nothing for this cue.
        /// </summary>
        private void ProcessNowPlaying(NpeEngine npeEngine,
            SolbeVex.Common.CuePoints.AlredorCue.stwcue origCuepoint)
        {
            Logger.LogMessage("NowPlaying cuepoint Received.");

            try
            {
                Station station;
                foreach (var mountpoint in GetMounts(origCuepoint.mount, out station))
                {
                    SolbeVex.Common.CuePoints.AlredorCue.stwcue cuepoint = null;

                    switch (mountpoint.NpeVersion)
                    {
                        case NpeVersion.V1:
                            {
                                cuepoint = npeEngine.EnhanceV1(station, mountpoint);
                                break;
                            }
                        case NpeVersion.V2:
                            {
                                cuepoint = npeEngine.EnhanceV2(station, mountpoint);
                                break;
                            }
                        case NpeVersion.V3:
                            {
                                cuepoint = npeEngine.EnhanceV3(mountpoint.Name, mountpoint.NowPlayingUrl);
                                break;
                            }
                        default:
                            {
                                cuepoint = origCuepoint;
                                break;
                            }
                    }

                    var andoFormat = IsAndoFormat(
                                cuepoint.cuepoint.attributes["alredor_original_type"],
                                mountpoint.CuepointType);

                    var keyValues = BuildKeyValueCue(cuepoint, out var cuepointType, andoFormat);
                    var streamEvent = new StreamEvent(cuepointType, keyValues);
                    // The time is taken from the per-mount cue, so an enhanced cue's timestamp
                    // rather than the incoming one places the event.
                    var timeStamp = UnixDateTime.Convert((long)cuepoint.cuepoint.timestamp, UnixDateTimeUnit.Millisecond).DateTime;

                    FireCuePointReceived(mountpoint, streamEvent, timeStamp, station.CuePointDelayCorrection);
                }
            }
            catch (Exception ex)
            {
                Logger.LogMessage("An error occured while processing NowPlaying cue", SolbeVex.Common.Logging.LogMessageType.Error, ex);
            }
        }

        /// <summary>
        /// Handles every type other than audio, ad and track, and only V3 mounts get a re-fetched
        /// cue. With no try block here, an exception leaves Process after the recording event has
        /// already been fired, and later mounts are not reached.
        /// </summary>
        private void ProcessDefault(
            NpeEngine npeEngine,
            SolbeVex.Common.CuePoints.AlredorCue.stwcue origCuepoint)
        {
            Logger.LogMessage(
                "Cuepoint {0} type received. Applying default processing to cuepoint.",
                origCuepoint.cuepoint.type);

            Station station;
            foreach (var mountpoint in GetMounts(origCuepoint.mount, out station))
            {
                SolbeVex.Common.CuePoints.AlredorCue.stwcue cuepoint = null;

                if (mountpoint.NpeVersion == NpeVersion.V3)
                {
                    cuepoint = npeEngine.EnhanceV3(mountpoint.Name, mountpoint.NowPlayingUrl);
                }
                else
                {
                    cuepoint = origCuepoint;
                }

                var andoFormat = IsAndoFormat(
                            cuepoint.cuepoint.attributes["alredor_original_type"],
                            mountpoint.CuepointType);

                // In Ando format BuildKeyValueCue names the event "Undefined" for any type other
                // than ad or track, which applies here unless the V3 cue carries one of those
                // types.
                var keyValues = BuildKeyValueCue(cuepoint, out var cuepointType, andoFormat);
                var timeStamp = UnixDateTime.Convert((long)cuepoint.cuepoint.timestamp, UnixDateTimeUnit.Millisecond).DateTime;

                var streamEvent = new StreamEvent(cuepointType, keyValues);

                FireCuePointReceived(mountpoint, streamEvent, timeStamp, station.CuePointDelayCorrection);
            }
        }

        /// <summary>
        /// The mount's configured format overrides the cue: AndoMedia always means Ando keys and
        /// AlredorCue never does. Any other setting follows the cue's alredor_original_type, which
        /// must be exactly "andoxml".
        /// </summary>
        private bool IsAndoFormat(string originalFormat,
            Format.CuePointFormatType mountFormat)
        {
            if (mountFormat == Format.CuePointFormatType.AndoMedia)
                return true;

            if (mountFormat == Format.CuePointFormatType.AlredorCue)
                return false;

            return originalFormat == "andoxml";
        }

        /// <summary>
        /// Builds the key set for track and default cues. The Ando branch maps track metadata to
        /// fixed keys, with empty strings for missing values, and names the event "Ads" for ad,
        /// "NowPlaying" for track and "Undefined" otherwise. The other branch keeps the cue type
        /// and copies every attribute.
        /// </summary>
        private Hashtable BuildKeyValueCue(SolbeVex.Common.CuePoints.AlredorCue.stwcue cuepoint,
                                    out string cuepointType,
                                    bool isAndoFormat)
        {
            var attributes = new Hashtable();
            attributes.Add("alredor_cached", cuepoint.cuepoint.cache.ToString(System.Globalization.CultureInfo.InvariantCulture).ToLower());

            if (isAndoFormat)
            {
                // Type falls back to the raw cue type, e.g. "track", while the event type is the
                // mapped name, so the two can differ.
                var type = cuepoint.cuepoint.attributes["custom_andoxml_type"] ?? cuepoint.cuepoint.type;
                cuepointType = cuepoint.cuepoint.type == "ad" ? "Ads" : cuepoint.cuepoint.type == "track" ? "NowPlaying" : "Undefined";
                attributes.Add("Type", type);
                attributes.Add("Artist", cuepoint.cuepoint.attributes["track_artist_name"] ?? string.Empty);
                attributes.Add("Title", cuepoint.cuepoint.attributes["cue_title"] ?? string.Empty);
                attributes.Add("Album", cuepoint.cuepoint.attributes["track_album_name"] ?? string.Empty);
                attributes.Add("Label", cuepoint.cuepoint.attributes["track_album_publisher"] ?? string.Empty);
                attributes.Add("IMGURL", cuepoint.cuepoint.attributes["track_cover_url"] ?? string.Empty);
                attributes.Add("BuyNowURL", cuepoint.cuepoint.attributes["track_product_url"] ?? string.Empty);
                attributes.Add("PROGRAMID", cuepoint.cuepoint.attributes["program_id"] ?? string.Empty);

                // Same millisecond-to-second conversion as for ads but with the invariant culture:
                // "245000" gives "245" and "1500" gives "1.5".
                if (Int32.TryParse(cuepoint.cuepoint.attributes["cue_time_duration"], out Int32 duration))
                {
                    attributes.Add("Time", ((double)duration / 1000).ToString(System.Globalization.CultureInfo.InvariantCulture));
                }

                // BreakType here is the raw ad_type, unlike CreateAdCuePoint, which derives it
                // from the custom break type or ad_replace.
                if (cuepoint.cuepoint.attributes["ad_type"] != null)
                {
                    attributes.Add("BreakType", cuepoint.cuepoint.attributes["ad_type"]);
                }

                if (cuepoint.cuepoint.attributes["ad_id"] != null)
                {
                    attributes.Add("BreakAdId", cuepoint.cuepoint.attributes["ad_id"]);
                }
            }
            else
            {
                cuepointType = cuepoint.cuepoint.type;

                foreach (SolbeVex.Common.CuePoints.AlredorCue.attribute attr in cuepoint.cuepoint.attributes)
                {
                    attributes.Add(attr.name, attr.Value ?? string.Empty);
                }
            }

            return attributes;
        }

        #endregion

        #region Utility Methods

        /// <summary>
        /// Resolves a name first as a station, yielding all of its mounts, then as a mount,
        /// yielding just that one. In the mount case, station comes from FindByMount and is not
        /// checked here. An unknown name logs a warning and returns an empty array, so callers'
        /// loops emit nothing.
        /// </summary>
        private IEnumerable<MountPoint> GetMounts(string name, out Station station)
        {
            if ((station = this.Stations.Find(name)) != null)
                return station.MountPointList.Cast<MountPoint>();

            station = this.Stations.FindByMount(name);
            var mountpoint = this.Stations.FindMount(name);

            if (mountpoint != null)
                return new[] { mountpoint };

            Logger.LogMessage("Undefined Station or MountPoint {0}", SolbeVex.Common.Logging.LogMessageType.Warning, name);
            return new MountPoint[0];
        }

        #endregion

        /// <summary>
        /// Moves the cue time forward by the station's delay correction and back by the mount's
        /// clock drift, then passes the result in ticks to the mount's multiplexer. Drift is the
        /// gap between UTC now and the throttle's internal time, and is zero while the throttle is
        /// not running. E.g. a cue at 12:00:00.000 with a 2 s delay and 300 ms drift is placed at
        /// 12:00:01.700.
        /// </summary>
        private void FireCuePointReceived(MountPoint mountPoint, StreamEvent cuePoint, DateTime timeStamp, TimeSpan delay)
        {
            var machineDrift = mountPoint.Throttle.IsRunning 
                ? (DateTime.UtcNow - mountPoint.Throttle.InternalTime) : TimeSpan.Zero;
            var newTimestamp = timeStamp + delay - machineDrift;
            
            mountPoint.Multiplexer.CuePointArrived(newTimestamp.Ticks, cuePoint);
            // The multiplexer gets the event whether or not it is logged; only the debug line,
            // which shows the time converted to local time, depends on IsLogged.
            if (cuePoint.IsLogged)
            {
                Logger.LogMessage("Mount: {0} - Total delay: {1}ms, Machine drift: {2}ms, Cue time: {3} [{4}]",
                    SolbeVex.Common.Logging.LogMessageType.Debug, 
                    mountPoint.Name, delay.TotalMilliseconds, machineDrift.TotalMilliseconds,
                    newTimestamp.ToLocalTime().ToString("dd/MMM/yy HH:mm:ss"), newTimestamp.Ticks);
            }
        }
    }
}
