/*
 * Converts an ando NOWPLAYING XML cue point into an stwcue. The text is run through an XSL
 * stylesheet that upper-cases it, then deserialized into Ando, whose element names are all
 * upper-case. The STATION value is resolved against the given Stations. The station's categorizer
 * then picks one of three shapes for the cue: ad, cached track, or uncached custom. Common fields
 * such as version, timestamp, title and mount are set before that branch.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.XPath;
using System.Xml.Xsl;
using SolbeVex.Common;
using SolbeVex.Common.CuePoints.AlredorCue;
using SolbeVex.Common.Logging;
using SolbeVex.MediaProxy.Core;

namespace SolbeVex.MediaProxy.CuepointConverters
{
    #region SimpleClasses

    /// <summary>
    /// Target of deserialization after the upper-case transform. Every field is a string, and an
    /// element missing from the input leaves its property null.
    /// </summary>
    [Serializable]
    [XmlRoot(ElementName = "NOWPLAYING")]
    public class Ando
    {
        #region Serializable Properties

        [XmlElement("STATION")]
        public string Station { get; set; }

        [XmlElement("PROGRAMID")]
        public string ProgramId { get; set; }

        [XmlElement("ARTIST")]
        public string Artist { get; set; }

        [XmlElement("TITLE")]
        public string Title { get; set; }

        [XmlElement("ALBUM")]
        public string Album { get; set; }

        /// <summary>
        /// Duration is kept as text; Convert reads it as seconds and only uses it if it parses.
        /// </summary>
        [XmlElement("DUR")]
        public string Duration { get; set; }

        [XmlElement("TYPE")]
        public string Type { get; set; }

        /// <summary>
        /// PICURL is reused as ad_url for ads and as track_cover_url for the other two categories.
        /// </summary>
        [XmlElement("PICURL")]
        public string Url { get; set; }

        [XmlElement("BREAKTYPE")]
        public string BreakType { get; set; }

        [XmlElement("BREAKADID")]
        public string BreakAdId { get; set; }

        [XmlElement("ISRC")]
        public string Isrc { get; set; }

        #endregion
    }

    #endregion

    public class AndoToAlredorCueConverter : CuepointConverter
    {
        #region ICuepointConverter Members

        /// <summary>
        /// Returns null, after logging, in three cases: the input is empty or null, the XML or the
        /// transform fails, or the station is not recognized. Otherwise it returns a filled cue.
        /// </summary>
        public stwcue Convert(string cuepointString, UnixDateTime connectionTime, Stations stations)
        {
            if (string.IsNullOrEmpty(cuepointString))
            {
                Logger.LogMessage("AndoToAlredorCueConverter received an empty string as cuepoint data.",
                                  LogMessageType.Error);
                return null;
            }

            // The caps sensitivity of ando cuepoints has been problematic. In previous
            // proxies we just changed everything to lowercase, but we're not sure if there
            // are any cases where the numbers could matter and cases must be preserved. So
            // changing things to uppercase should be safer.
            Logger.LogMessage("CuePoint : AndoXML Format Received.", LogMessageType.Information);

            Ando ando;
            try
            {
                // GetIndentedXml parses the input too, so malformed XML already throws here and
                // lands in the catch below.
                Logger.LogMessage(GetIndentedXml(cuepointString, withXmlDeclaration: true), LogMessageType.Debug);
                var docNav = new XPathDocument(new XmlTextReader(new StringReader(cuepointString)) {XmlResolver = null});
                var swUp = new StringWriter();
                var xtwUp = new XmlTextWriter(swUp);
                var xslUppercase = new XslCompiledTransform();
                // The stylesheet is loaded from the assembly's directory on every call. If the
                // file is missing or invalid, the load throws and Convert returns null.
                xslUppercase.Load(AssemblyHelper.GetCurrentDirectory() + "\\" + "elementsToUppercase.xsl");
                xslUppercase.Transform(docNav, xtwUp);

                // Reparses the transformed text, so the serializer sees the upper-case element
                // names that the Ando attributes expect.
                using (var uppercaseCuepoint = new XmlTextReader(new StringReader(swUp.ToString())))
                {
                    var xsAndo = new XmlSerializer(typeof (Ando));
                    ando = (Ando) xsAndo.Deserialize(uppercaseCuepoint);
                }
            }
            catch (Exception ex)
            {
                Logger.LogMessage("Failed to parse cuepoint Xml: {0}", LogMessageType.Error, ex, ex.Message);
                return null;
            }

            // Only stations that Stations.Find recognizes yield a cue. The STATION text also
            // becomes the cue's mount.
            var station = stations.Find(ando.Station);
            if (station == null)
            {
                Logger.LogMessage("Unrecognized Station: {0}", LogMessageType.Error, ando.Station);
                return null;
            }

            var alredorCue = new stwcue();

            alredorCue.version = "1";
            // The timestamp comes from the connection time in milliseconds, not from any value in
            // the ando data.
            alredorCue.cuepoint.timestamp = (ulong) connectionTime.TotalMilliseconds;
            alredorCue.cuepoint.timestampSpecified = true;
            alredorCue.cuepoint.cacheSpecified = true;

            alredorCue.cuepoint.attributes["alredor_original_type"] = "andoxml";
            alredorCue.cuepoint.attributes["cue_title"] = ando.Title;

            alredorCue.mount = ando.Station;
            double durationInSeconds;
            // DUR is parsed with the current culture's number format and converted from seconds to
            // milliseconds, with the fraction truncated. For example, "183.5" becomes 183500. If
            // the text does not parse, cue_time_duration is left unset.
            if (double.TryParse(ando.Duration, out durationInSeconds))
            {
                alredorCue.cuepoint.attributes["cue_time_duration"] = ((int) (durationInSeconds*1000)).ToString();
            }

            alredorCue.cuepoint.attributes["custom_andoxml_type"] = ando.Type;
            alredorCue.cuepoint.attributes["program_id"] = ando.ProgramId;

            // Only the category names "Ads" and "NowPlaying" get special handling. Any other name,
            // including null, falls through to the custom branch.
            var objTypeName = station.AndoXmlCategorizer.GetNameByType(ando.Type);

            if (objTypeName == "Ads")
            {
                alredorCue.cuepoint.type = "ad";
                alredorCue.cuepoint.cache = false;
                alredorCue.cuepoint.attributes["ad_type"] = GetAdType(ando.Type);
                alredorCue.cuepoint.attributes["ad_id"] = ando.BreakAdId;
                alredorCue.cuepoint.attributes["ad_url"] = ando.Url;
                // Only the exact, case-sensitive BREAKTYPE "TARGETED" adds ad_replace. For any
                // other value the attribute is absent.
                if (ando.BreakType == "TARGETED")
                {
                    alredorCue.cuepoint.attributes["ad_replace"] = "true";
                }
                alredorCue.cuepoint.attributes["custom_andoxml_break_type"] = ando.BreakType;
            }
            else if (objTypeName == "NowPlaying")
            {
                alredorCue.cuepoint.type = "track";
                alredorCue.cuepoint.cache = true;
                alredorCue.cuepoint.attributes["track_id"] = ando.ProgramId;
                alredorCue.cuepoint.attributes["track_artist_name"] = ando.Artist;
                alredorCue.cuepoint.attributes["track_album_name"] = ando.Album;
                alredorCue.cuepoint.attributes["track_cover_url"] = ando.Url;
                alredorCue.cuepoint.attributes["track_isrc"] = ando.Isrc;     
            }
            else
            {
                // The custom branch copies the same track fields as NowPlaying except the ISRC,
                // and marks the cue uncached.
                alredorCue.cuepoint.type = "custom";
                alredorCue.cuepoint.cache = false;
                alredorCue.cuepoint.attributes["track_id"] = ando.ProgramId;
                alredorCue.cuepoint.attributes["track_artist_name"] = ando.Artist;
                alredorCue.cuepoint.attributes["track_album_name"] = ando.Album;
                alredorCue.cuepoint.attributes["track_cover_url"] = ando.Url;
            }

            return alredorCue;
        }

        /// <summary>
        /// Exact, case-sensitive match. TARGETSPOT becomes "targetspot" and ENDBREAK becomes
        /// "endbreak"; every other TYPE, including null, becomes "break".
        /// </summary>
        private string GetAdType(string andoAdType)
        {
            if (andoAdType == "TARGETSPOT")
            {
                return "targetspot";
            }

            if (andoAdType == "ENDBREAK")
            {
                return "endbreak";
            }

            return "break";
        }

        #endregion
    }
}
