/*
 * Converts StdXml cue points into an stwcue. The cue gets the connection time in milliseconds as
 * its timestamp and is tagged "stdxml". Each direct child of the document's last top-level node is
 * then applied by exact element name. int_Station sets the mount, int_Type sets the cue type, and
 * int_MetaType sets the cache flag. Any other element is copied as an attribute under its own
 * name. XML that fails to parse is logged and yields null.
 */
using System;
using System.Xml;
using SolbeVex.Common;
using SolbeVex.Common.CuePoints.AlredorCue;
using SolbeVex.Common.Logging;
using SolbeVex.MediaProxy.Format;

namespace SolbeVex.MediaProxy.CuepointConverters
{
    public class StdXmlToAlredorCueConverter : CuepointConverter
    {
        #region ICuepointConverter Members

        public stwcue Convert(string cuepointString, UnixDateTime connectionTime)
        {
            Logger.LogMessage("CuePoint : StdXml Format Received.", LogMessageType.Information);

            var doc = new XmlDocument {XmlResolver = null};
            try
            {
                Logger.LogMessage(GetIndentedXml(cuepointString, withXmlDeclaration: true), LogMessageType.Debug);
                doc.LoadXml(cuepointString);
            }
            catch (Exception ex)
            {
                Logger.LogMessage("CuePoint : Failed to parse Xml string: {0}", LogMessageType.Error, ex, ex.Message);
                return null;
            }

            // The nested initializer sets properties on the cuepoint instance the stwcue
            // constructor created, rather than replacing it, so its attributes collection is kept.
            var alredorCue = new stwcue
            {
                version = "1",
                cuepoint =
                {
                    timestamp = (ulong) connectionTime.TotalMilliseconds,
                    timestampSpecified = true,
                    cacheSpecified = true
                }
            };

            alredorCue.cuepoint.attributes["alredor_original_type"] = "stdxml";

            foreach (XmlNode node in doc.LastChild.ChildNodes)
            {
                // Names are matched case-sensitively here, unlike in NowPlayingV1, so
                // <INT_STATION> goes to the default branch and becomes an attribute.
                switch (node.Name)
                {
                    case "int_Station":
                        alredorCue.mount = node.InnerText;
                        break;
                    case "int_Type":
                        CuePointEventType cuePointEventType;
                        try
                        {
                            // Enum.Parse accepts member names and numeric strings. Text that fails
                            // to parse, such as "Foo" or an empty element, falls back to
                            // NowPlaying, giving type "track". A number such as "99" parses to an
                            // undefined value, which GetCuePointEventType turns into a null type.
                            cuePointEventType =
                                (CuePointEventType)
                                Enum.Parse(typeof (CuePointEventType), node.InnerText);
                        }
                        catch
                        {
                            cuePointEventType = CuePointEventType.NowPlaying;
                        }
                        alredorCue.cuepoint.type = GetCuePointEventType(cuePointEventType);
                        alredorCue.cuepoint.attributes["custom_stdxml_type"] = cuePointEventType.ToString();
                        break;
                    case "int_MetaType":
                        // Cache is true only when the text equals FlvTagType.MetaCached's name,
                        // ignoring case. Any other text sets it false, and a missing element
                        // leaves it unchanged.
                        alredorCue.cuepoint.cache = string.Equals(node.InnerText, FlvTagType.MetaCached.ToString(), StringComparison.OrdinalIgnoreCase);
                        break;
                    default:
                        Logger.LogMessage("CuePoint: StdXml - Name: {0} Value: {1}", LogMessageType.Debug, node.Name,
                                          node.InnerText);
                        // Unrecognized elements keep their exact name as the attribute key and
                        // their untrimmed text as the value.
                        alredorCue.cuepoint.attributes[node.Name] = node.InnerText;
                        break;
                }
            }

            return alredorCue;
        }

        /// <summary>
        /// NowPlaying and NowPlayingV2 both map to "track". A value outside the four handled cases
        /// is logged as an error and yields null.
        /// </summary>
        private string GetCuePointEventType(CuePointEventType cueEventType)
        {
            switch (cueEventType)
            {
                case CuePointEventType.Ads:
                    return "ad";
                case CuePointEventType.NowPlaying:
                    return "track";
                case CuePointEventType.NowPlayingV2:
                    return "track";
                case CuePointEventType.NowSpeaking:
                    return "speech";
                default:
                    Logger.LogMessage("Unexpected CuePointEventType provided: {0}", LogMessageType.Error, cueEventType);
                    return null;
            }
        }

        #endregion
    }
}
