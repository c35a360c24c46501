/*
 * Checks what each cue converter builds from one sample input: the mount, the cue type, the cache
 * flag, the timestamp and the attribute dictionary. Where a converter takes the connection time,
 * the cue timestamp is that time in milliseconds. In these tests only the Ando converter takes a
 * Stations collection. It looks up the posted station there and uses that station's categorizer to
 * turn the TYPE tag into a cue type, so its test first builds and initializes a station. Input
 * that is malformed or matches no station is expected to give null rather than throw.
 */
using System;
using SolbeVex.Common;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.MediaProxy.Config.Provisioning;
using SolbeVex.MediaProxy.Core;
using SolbeVex.MediaProxy.CuepointConverters;
using Xunit;

namespace SolbeVex.MediaProxy.Tests
{
    /// <summary>
    /// Each converter on a sample of what encoders and automation systems post.
    /// </summary>
    public class CuePointConverterTests
    {
        /// <summary>
        /// A fixed UTC instant makes the expected timestamp, its TotalMilliseconds cast to ulong,
        /// exact.
        /// </summary>
        private static readonly UnixDateTime ConnectionTime = UnixDateTime.Convert(new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc));

        [Fact]
        public void StdXmlBecomesACueOfItsEventType()
        {
            var converter = new StdXmlToAlredorCueConverter { Logger = new NullLogger() };

            // int_Station becomes the mount. int_Type "Ads" gives the cue type "ad" and is also
            // kept as custom_stdxml_type. int_MetaType "metacached" sets cache, and other elements
            // such as Title become attributes.
            var cue = converter.Convert("<?xml version=\"1.0\"?><stdxml><int_Station>KXYZ_HI</int_Station><int_Type>Ads</int_Type>" +
                                        "<int_MetaType>metacached</int_MetaType><Title>Spring sale</Title></stdxml>", ConnectionTime);

            Assert.Equal("KXYZ_HI", cue.mount);
            Assert.Equal("ad", cue.cuepoint.type);
            Assert.True(cue.cuepoint.cache);
            Assert.Equal((ulong)ConnectionTime.TotalMilliseconds, cue.cuepoint.timestamp);
            Assert.Equal("Ads", cue.cuepoint.attributes["custom_stdxml_type"]);
            Assert.Equal("Spring sale", cue.cuepoint.attributes["Title"]);
            Assert.Equal("stdxml", cue.cuepoint.attributes["alredor_original_type"]);

            // An unknown type falls back to now playing.
            var fallback = converter.Convert("<stdxml><int_Type>Jingle</int_Type><int_MetaType>Meta</int_MetaType></stdxml>", ConnectionTime);
            // "Jingle" is not a known type, so the cue is a track. With the MetaType "Meta", cache
            // stays false.
            Assert.Equal("track", fallback.cuepoint.type);
            Assert.False(fallback.cuepoint.cache);

            // XML that doesn't parse gives no cue.
            Assert.Null(converter.Convert("<stdxml><Title>Cut", ConnectionTime));
        }

        [Fact]
        public void AndoXmlIsUpperCasedAndCategorizedByItsStation()
        {
            var categorizer = new AndoXmlCategorizerConfig();
            // Categories map upper-case type names to category names. "Ads" gives cue type "ad"
            // and "NowPlaying" gives "track", as the asserts below show.
            categorizer.Categories.Add(new CategoryConfig { Name = "Ads", CategoryType = { "TARGETSPOT", "COMMERCIAL" } });
            categorizer.Categories.Add(new CategoryConfig { Name = "NowPlaying", CategoryType = { "SONG" } });
            var station = new Station("KXYZ", new NullLogger()) { AndoXmlCategorizer = categorizer };
            // The station is initialized before it is added to Stations, so its categorizer is
            // ready for the lookups below.
            station.Initialize();
            var stations = new Stations { Logger = new NullLogger() };
            stations.Add(station);
            try
            {
                var converter = new AndoToAlredorCueConverter { Logger = new NullLogger() };

                // Lower-case tags are accepted because the input is upper-cased before parsing.
                // The duration of 185.5 s comes out as "185500", in milliseconds.
                var song = converter.Convert("<nowplaying><station>KXYZ</station><programid>4411</programid><artist>The Band</artist>" +
                                             "<title>Song</title><album>Album</album><dur>185.5</dur><type>song</type><isrc>US-ABC-24-00001</isrc></nowplaying>",
                                             ConnectionTime, stations);
                Assert.Equal("track", song.cuepoint.type);
                Assert.Equal("KXYZ", song.mount);
                Assert.Equal("Song", song.cuepoint.attributes["cue_title"]);
                Assert.Equal("The Band", song.cuepoint.attributes["track_artist_name"]);
                Assert.Equal("185500", song.cuepoint.attributes["cue_time_duration"]);
                Assert.Equal("andoxml", song.cuepoint.attributes["alredor_original_type"]);

                // TARGETSPOT falls in the Ads category, so the cue is "ad" with the lower-cased
                // ad_type "targetspot". BREAKTYPE TARGETED gives ad_replace "true", and BREAKADID
                // becomes ad_id.
                var spot = converter.Convert("<NOWPLAYING><STATION>KXYZ</STATION><TYPE>TARGETSPOT</TYPE><BREAKTYPE>TARGETED</BREAKTYPE>" +
                                             "<BREAKADID>77</BREAKADID><TITLE>Break</TITLE></NOWPLAYING>", ConnectionTime, stations);
                Assert.Equal("ad", spot.cuepoint.type);
                Assert.Equal("targetspot", spot.cuepoint.attributes["ad_type"]);
                Assert.Equal("true", spot.cuepoint.attributes["ad_replace"]);
                Assert.Equal("77", spot.cuepoint.attributes["ad_id"]);

                // A station missing from Stations gives null, and so does truncated XML.
                Assert.Null(converter.Convert("<nowplaying><station>OTHER</station><type>song</type></nowplaying>", ConnectionTime, stations));
                Assert.Null(converter.Convert("<nowplaying><station>KXYZ", ConnectionTime, stations));
            }
            finally
            {
                station.Dispose();
            }
        }

        [Fact]
        public void IcyMetaDataBecomesATrimmedTrackCue()
        {
            // The arguments are the artist, the title and the mount, in that order. Each is
            // trimmed of surrounding spaces.
            var cue = new IcyMetaDataToAlredorCueConverter { Logger = new NullLogger() }.Convert(" The Band ", "Song ", " KXYZ_HI", ConnectionTime);

            Assert.Equal("KXYZ_HI", cue.mount);
            Assert.Equal("track", cue.cuepoint.type);
            Assert.True(cue.cuepoint.cache);
            Assert.Equal("Song", cue.cuepoint.attributes["cue_title"]);
            Assert.Equal("The Band", cue.cuepoint.attributes["track_artist_name"]);
            Assert.Equal((ulong)ConnectionTime.TotalMilliseconds, cue.cuepoint.timestamp);
        }

        [Fact]
        public void NowPlayingV1AnswerGivesTheTrackAttributes()
        {
            var converter = new NowPlayingV1ToAlredorCueConverter { Logger = new NullLogger() };

            // A whitespace-only ARTIST element gives a null track_artist_name. Element names are
            // matched whether they are upper or lower case.
            var cue = converter.Convert("<?xml version=\"1.0\"?><infomusic><Title>Song</Title><ARTIST> </ARTIST><album>Album</album>" +
                                        "<label>Label</label><imageurl>http://127.0.0.1/c.jpg</imageurl><buyurl>http://127.0.0.1/buy</buyurl></infomusic>", "KXYZ_HI");

            Assert.Equal("Song", cue.cuepoint.attributes["cue_title"]);
            Assert.Null(cue.cuepoint.attributes["track_artist_name"]);
            Assert.Equal("Album", cue.cuepoint.attributes["track_album_name"]);
            Assert.Equal("Label", cue.cuepoint.attributes["track_album_publisher"]);
            Assert.Equal("http://127.0.0.1/c.jpg", cue.cuepoint.attributes["track_cover_url"]);
            Assert.Equal("http://127.0.0.1/buy", cue.cuepoint.attributes["track_product_url"]);
            // Truncated XML gives no cue.
            Assert.Null(converter.Convert("<infomusic><Title>Cut", "KXYZ_HI"));
        }

        [Fact]
        public void AlredorCueXmlIsDeserialized()
        {
            // The namespaced stwcue document is deserialized as it stands. Its attribute elements
            // become the cue's attribute dictionary.
            var cue = new AlredorCueXmlToAlredorCueConverter { Logger = new NullLogger() }.Convert(
                "<?xml version=\"1.0\"?><stwcue version=\"1\" xmlns=\"http://www.solbevex.com/metadata/stwcue-1.0\"><mount>KXYZ_HI</mount>" +
                "<cuepoint type=\"track\" timestamp=\"1714564800000\" cache=\"true\"><attributes><attribute name=\"cue_title\">Song</attribute>" +
                "<attribute name=\"track_artist_name\">The Band</attribute></attributes></cuepoint></stwcue>", true);

            Assert.Equal("1", cue.version);
            Assert.Equal("KXYZ_HI", cue.mount);
            Assert.Equal("track", cue.cuepoint.type);
            // The timestamp attribute is read as an unsigned 64-bit value without any conversion.
            Assert.Equal(1714564800000UL, cue.cuepoint.timestamp);
            Assert.True(cue.cuepoint.cache);
            Assert.Equal("The Band", cue.cuepoint.attributes["track_artist_name"]);
        }
    }
}
