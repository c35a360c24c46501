/*
 * Enriches a single cue point with track details from a now-playing enhancement service. V1 and V2
 * send an HTTP GET built from the cue's artist and title plus mount or login parameters, parse the
 * XML answer as either a stwcue or an infomusic document, and cache it in HttpRuntime.Cache by
 * base URL with a five-minute sliding expiration. V3 POSTs the serialized cue, deserializes the
 * reply and caches the enhanced result per URL in an instance dictionary. In each version, the
 * answer's non-null attributes overwrite a clone of the cue, and each non-empty value they replace
 * is saved under a prefixed name. When a lookup or the merge fails, the original cue is returned
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Web;
using System.Xml;
using System.Xml.Serialization;
using SolbeVex.Common;
using SolbeVex.Common.IO;
using SolbeVex.Common.Logging;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.MediaProxy.Core;
using SolbeVex.MediaProxy.CuepointConverters;
using AlredorCue = SolbeVex.Common.CuePoints.AlredorCue;

namespace SolbeVex.MediaProxy.Processors
{
	public class NpeEngine
	{
		private readonly ILogger logger;
        private readonly AlredorCue.stwcue cue;

        /// <summary>
        /// Holds only successful V3 results, keyed by URL alone; failed lookups are not stored and
        /// are retried on the next call.
        /// </summary>
        private readonly Dictionary<string, AlredorCue.stwcue> v3CuepointLookup;

		public NpeEngine(ILogger logger, AlredorCue.stwcue cue)
		{
			this.logger = logger;
			this.cue = cue;
			this.v3CuepointLookup = new Dictionary<string, AlredorCue.stwcue>();
		}

        /// <summary>
        /// Prefix under which an overwritten original value is kept. For example, an original
        /// "cue_title" is saved as "alredor_ras_cue_title" before the service value replaces it.
        /// </summary>
        private const string BACKUP_ATTR_PREFIX = "alredor_ras_";

	    public AlredorCue.stwcue EnhanceV3(string mountName, string url)
	    {
		    if (v3CuepointLookup.ContainsKey(url))
		    {
			    logger.LogMessage("Mount {0}: Getting NPE V3 cue point from cache.", mountName);
			    return v3CuepointLookup[url];
		    }

		    AlredorCue.stwcue nowPlayingLookup = GetNpeV3Cuepoint(cue, url);

		    if (nowPlayingLookup == null)
		    {
			    logger.LogMessage("Mount {0}: Cannot retrieve NPE V3 cue point, using the original.", mountName);
			    return cue;
		    }

		    AlredorCue.stwcue result = BackupAttributes(cue, nowPlayingLookup, "v3");
		    if (result != null)
		    {
				// Add is reached only when the key was absent at the check above.
				v3CuepointLookup.Add(url, result);
				return result;
		    }
		    logger.LogMessage("Mount {0}: Cannot backup attributes, using the original cue point.", mountName);
			return cue;
	    }

        public AlredorCue.stwcue EnhanceV2(Station station, MountPoint mount)
        {
            // Without the credential parameters, the base URL is also the HttpRuntime cache key,
            // so a V1 and a V2 lookup with the same artist, title, URL and version share one
            // cached answer.
            string baseUrl = GetBaseUrl(cue, mount.NowPlayingUrl, mount.NowPlayingVersion);

            AlredorCue.stwcue nowPlayingLookup = GetNpeCuepoint(baseUrl,
                mount.Name,
                GetNpeGetParamsV2(station.Name, station.Password));

            if (nowPlayingLookup == null)
            {
                logger.LogMessage("Mount {0}: Returning the original cue point (NPE V2)", mount.Name);
                return cue;
            }

            AlredorCue.stwcue result = BackupAttributes(cue, nowPlayingLookup, string.Format("{0} v2", mount.Name));
            if (result == null)
            {
                logger.LogMessage("Mount {0} : Returning the original cue point (NPE V2)", mount.Name);
                return cue;
            }
            return result;
        }

		public AlredorCue.stwcue EnhanceV1(Station station, MountPoint mount)
		{
			string baseUrl = GetBaseUrl(cue, mount.NowPlayingUrl, mount.NowPlayingVersion);

			AlredorCue.stwcue nowPlayingLookup = GetNpeCuepoint(baseUrl, mount.Name, GetNpeGetParamsV1(station.Name, mount.Name));

			if (nowPlayingLookup == null)
			{
				logger.LogMessage("Mount {0}: Returning the original cue point (NPE V1)", mount.Name);
				return cue;
			}

			AlredorCue.stwcue result = BackupAttributes(cue, nowPlayingLookup, string.Format("{0} v1", mount.Name));
			if (result == null)
			{
				logger.LogMessage("Mount {0} : Returning the original cue point (NPE V1)", mount.Name);
				return cue;
			}
			return result;
		}

		private string GetBaseUrl(AlredorCue.stwcue cue, string npeUrl, string npeVersion)
		{
			// Each value is URL-encoded on its own; for example, the artist "A & B" becomes
			// "A+%26+B", so the ampersand cannot split the query.
			string baseUrl = string.Format("{0}?artist={1}&title={2}&version={3}",
				npeUrl,
				HttpUtility.UrlEncode(cue.cuepoint.attributes["track_artist_name"]),
				HttpUtility.UrlEncode(cue.cuepoint.attributes["cue_title"]),
				HttpUtility.UrlEncode(npeVersion)
				);

			return baseUrl;
		}

		private string GetNpeGetParamsV1(string stationName, string mountName)
		{
			// Begins with '&' because it is appended to a base URL that already carries a query.
			return string.Format("&mountpoint={0}&callsign={1}", HttpUtility.UrlEncode(mountName), HttpUtility.UrlEncode(stationName));
		}

		private string GetNpeGetParamsV2(string stationName, string password)
		{
			// Station name and password are encoded separately and joined by ';', so a ';' inside
			// either value becomes %3B and does not collide with the separator.
			return string.Format("&login={0};{1}", HttpUtility.UrlEncode(stationName), HttpUtility.UrlEncode(password));
		}

		private AlredorCue.stwcue GetNpeCuepoint(string baseUrl, string mountName, string getParams)
		{
	        if (HttpRuntime.Cache[baseUrl] != null)
	        {
				logger.LogMessage("Mount: {0} - Retrieving track information from cache", mountName);
	            return (AlredorCue.stwcue) HttpRuntime.Cache[baseUrl];
	        }
            try
            {
                logger.LogMessage("CuePoint : {0} Retrieving track information from : {1}", mountName, baseUrl);
				// The logged messages show only baseUrl, so the parameters added here do not
				// appear in them.
				string url = string.Format("{0}{1}", baseUrl, getParams);
				logger.LogMessage("Calling Now Playing Enhancement service: {0}", baseUrl);

				string npeAnswer = DownloadHelper.DownloadString(url, System.Text.Encoding.UTF8, new TimeSpan(0, 0, 5));

				XmlDocument document = new XmlDocument();
				// With no resolver, external DTDs and entities are not fetched while the answer is
				// parsed.
				document.XmlResolver = null;

				try
				{
					document.LoadXml(npeAnswer);
				}
				catch (Exception ex)
				{
					logger.LogMessage("Mount: {0} - Failed to parse Xml string: {1}", LogMessageType.Error, mountName, Utilities.GetExceptionMessage(ex));
					return null;
				}

				AlredorCue.stwcue result;
				// The parsed document is used only to pick a converter from the root element name;
				// each converter receives the raw answer string.
				if (document.DocumentElement.Name == "stwcue")
				{
					AlredorCueXmlToAlredorCueConverter converter = new AlredorCueXmlToAlredorCueConverter();
					converter.Logger = logger.GetLogger();
					result = converter.Convert(npeAnswer, true);
				}
				else if (document.DocumentElement.Name == "infomusic")
				{
					NowPlayingV1ToAlredorCueConverter converter = new NowPlayingV1ToAlredorCueConverter();
					converter.Logger = logger.GetLogger();
					result = converter.Convert(npeAnswer, mountName);
				}
				else
				{
					logger.LogMessage("Mount: {0} - Unrecognized root node: {1}", LogMessageType.Error, mountName, document.DocumentElement.Name);
					return null;
				}

                // Only converted answers are cached, so a failed request is tried again on the
                // next call.
                HttpRuntime.Cache.Insert(baseUrl, result, null, System.Web.Caching.Cache.NoAbsoluteExpiration, new TimeSpan(0, 0, 5, 0));
				return result;
            }
            catch (Exception ex)
            {
                // Download, conversion and cache errors all end here and yield null, and the
                // caller falls back to the original cue.
                logger.LogMessage("Error retrieving NPE answer: {0}", LogMessageType.Exception, ex);
            }
			return null;
		}

		/// <summary>
		/// Sends the whole cue as XML and expects a stwcue of the same shape back; any network or
		/// serialization error yields null.
		/// </summary>
		private AlredorCue.stwcue GetNpeV3Cuepoint(AlredorCue.stwcue cuepoint, string url)
		{
			logger.LogMessage("CuePoint : Retrieving information from : {0}", url);

			try
			{
				HttpWebRequest wr = WebRequest.Create(url) as HttpWebRequest;

				wr.Pipelined = true;
				// Five seconds both for the response and for each read or write on the streams.
				wr.Timeout = 5 * 1000;
				wr.ReadWriteTimeout = 5 * 1000;
				wr.Method = "POST";
				wr.ContentType = "application/xml; charset=utf-8";

				XmlSerializer serializer = new XmlSerializer(typeof(AlredorCue.stwcue));

				using (var requestStream = wr.GetRequestStream())
				{
					serializer.Serialize(requestStream, cuepoint);
				}

				using (var response = wr.GetResponse())
				{
					return (AlredorCue.stwcue)serializer.Deserialize(response.GetResponseStream());
				}
			}
			catch (Exception ex)
			{
				logger.LogMessage("Error retrieving NPE V3 answer", LogMessageType.Exception, ex);
			}
			return null;
		}

        /// <summary>
        /// Works on a clone, so the original cue stays intact as the fallback. For example, with
        /// cue_title "Old" in the cue and "New" in the answer, the result holds cue_title "New" and
        /// alredor_ras_cue_title "Old". Attributes with a null value in the answer leave the cue's
        /// value untouched, and an empty original value is not backed up.
        /// </summary>
        private AlredorCue.stwcue BackupAttributes(AlredorCue.stwcue cue, AlredorCue.stwcue nowPlayingLookup, string logPrefix)
        {
            try
            {
                AlredorCue.stwcue result = cue.Clone();
                foreach (AlredorCue.attribute attribute in nowPlayingLookup.cuepoint.attributes)
                {
                    if (attribute.Value != null)
                    {
                        string currentValue = result.cuepoint.attributes[attribute.name];

						if (!string.IsNullOrEmpty(currentValue))
						{
							logger.LogMessage("CuePoint : {0} - Saving original attribute {1} as {2} [{3}] ", logPrefix, attribute.name, BACKUP_ATTR_PREFIX + attribute.name, currentValue);
							result.cuepoint.attributes[BACKUP_ATTR_PREFIX + attribute.name] = currentValue;
						}


						logger.LogMessage("CuePoint : {0} - Enhancing cuepoint with attribute {1} [{2}]", logPrefix, attribute.name, attribute.Value);
                        result.cuepoint.attributes[attribute.name] = attribute.Value;
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                // Any failure during cloning or merging yields null, and each caller then returns
                // the original cue.
                logger.LogMessage("Error during backing up attributes", LogMessageType.Error, ex);
            }
            return null;
        }

	}
}
