/*
 * Parses NowPlayingV1 XML and copies the text of known child elements of the document's last
 * top-level node into stwcue attributes. Element names are matched without regard to case. Blank
 * values are skipped, and unknown elements are ignored. Parse failures are logged and return null.
 */
using System;
using System.Xml;
using SolbeVex.Common.CuePoints.AlredorCue;
using SolbeVex.Common.Logging;

namespace SolbeVex.MediaProxy.CuepointConverters
{
    public class NowPlayingV1ToAlredorCueConverter : CuepointConverter
    {
        #region ICuepointConverter Members

        public stwcue Convert(string cuepointString, string mountPoint)
        {
            Logger.LogMessage("CuePoint : NowPlayingV1 Format Received.", LogMessageType.Information);

            var doc = new XmlDocument {XmlResolver = null};
            try
            {
                // GetIndentedXml parses the input as well, so malformed XML already throws here,
                // before LoadXml, and the catch returns null.
                Logger.LogMessage(GetIndentedXml(cuepointString, withXmlDeclaration: true), LogMessageType.Debug);
                doc.LoadXml(cuepointString);
            }
            catch (Exception ex)
            {
                Logger.LogMessage("CuePoint : Failed to parse Xml string: {0}", LogMessageType.Error, ex, ex.Message);
                return null;
            }

            // A fresh cuepoint and attributes collection replace the ones the stwcue constructor
            // creates, so the cue starts with no attributes.
            var alredorCue = new stwcue
            {
                version = "1",
                cuepoint = new cuepoint
                {
                    timestampSpecified = true,
                    cacheSpecified = true,
                    attributes = new attributes()
                }
            };

            // Only direct children are examined; elements nested deeper than one level are not
            // visited.
            foreach (XmlNode node in doc.LastChild.ChildNodes)
            {
                // Upper-casing the name lets <Title>, <title> and <TITLE> all match the same case.
                switch (node.Name.ToUpper())
                {
                    case "TITLE":
                        // The blank test uses trimmed text, but the untrimmed InnerText is stored.
                        // So " Song " keeps its spaces, and a whitespace-only title leaves
                        // cue_title unset.
                        if (string.IsNullOrEmpty(node.InnerText.Trim()))
                        {
                            break;
                        }

                        alredorCue.cuepoint.attributes["cue_title"] = node.InnerText;
                        break;
                    case "ARTIST":
                        if (string.IsNullOrEmpty(node.InnerText.Trim()))
                        {
                            break;
                        }

                        alredorCue.cuepoint.attributes["track_artist_name"] = node.InnerText;
                        break;
                    case "ALBUM":
                        if (string.IsNullOrEmpty(node.InnerText.Trim()))
                        {
                            break;
                        }

                        alredorCue.cuepoint.attributes["track_album_name"] = node.InnerText;
                        break;
                    case "LABEL":
                        if (string.IsNullOrEmpty(node.InnerText.Trim()))
                        {
                            break;
                        }

                        // LABEL is stored as the album publisher.
                        alredorCue.cuepoint.attributes["track_album_publisher"] = node.InnerText;
                        break;
                    case "IMAGEURL":
                        if (string.IsNullOrEmpty(node.InnerText.Trim()))
                        {
                            break;
                        }

                        alredorCue.cuepoint.attributes["track_cover_url"] = node.InnerText;
                        break;
                    case "BUYURL":
                        // Same blank-skip rule as the cases above, written as a positive test.
                        if (!string.IsNullOrEmpty(node.InnerText.Trim()))
                        {
                            alredorCue.cuepoint.attributes["track_product_url"] = node.InnerText;
                        }
                        break;
                }
            }

            return alredorCue;
        }

        #endregion
    }
}
