/*
 * Checks that AsxPlaylistBuilder, given an AsxModel and a WmxParser, fills the model from an ASX
 * file written to a temporary path, and leaves the model as it was when the root element is not
 * asx. xUnit makes a new instance for each test, so each test writes its own file under a new GUID
 * name, and Dispose deletes that file afterwards.
 */
using System;
using System.IO;
using System.Linq;
using MediaCore.PlaylistParser.Asx;
using Xunit;

namespace MediaCore.Tests
{
    public class AsxPlaylistBuilderTests : IDisposable
    {
        private readonly string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".asx");

        public void Dispose()
        {
            File.Delete(path);
        }

        [Fact]
        public void BuildsTheModelOfAnAsxFile()
        {
            File.WriteAllText(path,
                @"<asx version=""3.0"" PreviewMode=""YES"" BANNERBAR=""fixed"">
                    <Title>Radio One</Title>
                    <PARAM name=""station"" value=""r1"" />
                    <Entry ClientSkip=""no"">
                      <TITLE> Morning show </TITLE>
                      <Author>R1</Author>
                      <moreinfo href=""http://127.0.0.1/morning"" />
                      <param NAME=""Genre"" VALUE=""talk"" />
                      <ref href=""http://127.0.0.1:31313/live"" />
                      <REF HREF=""http://127.0.0.1:31313/backup"" />
                    </Entry>
                    <ENTRYREF href=""http://127.0.0.1/more.asx"" />
                    <entry><ref href=""mms://127.0.0.1/news"" /></entry>
                  </asx>");
            var builder = new AsxPlaylistBuilder { Model = new AsxModel(), Parser = new WmxParser() };

            builder.BuildModelFromFile(path);

            var model = builder.Model;
            Assert.Equal("3.0", model.Version);
            Assert.True(model.PreviewMode);
            Assert.Equal(BannerBar.Fixed, model.BannerBar);
            Assert.Equal("Radio One", model.GetAttribute(AsxTag.Title));
            // The file mixes upper and lower case in tags and names. The PARAM named station is
            // found under STATION, so Params lookups ignore case, and the next assert shows that
            // params are kept out of Attributes.
            Assert.Equal("r1", model.Params["STATION"]);
            Assert.False(model.Attributes.ContainsKey("station"));

            // ENTRYREF is not counted, so only the two entry elements give entries.
            Assert.Equal(2, model.Entries.Count);
            var show = model.Entries[0];
            Assert.Equal(new[] { "http://127.0.0.1:31313/live", "http://127.0.0.1:31313/backup" }, show.Refs);
            // The title is read with its surrounding spaces trimmed. ClientSkip, an attribute of
            // the Entry element, is read through GetAttribute like a child tag.
            Assert.Equal("Morning show", show.GetAttribute(AsxTag.Title));
            Assert.Equal("http://127.0.0.1/morning", show.GetAttribute(AsxTag.MoreInfo));
            Assert.Equal("no", show.GetAttribute(AsxTag.ClientSkip));
            Assert.Equal("talk", show.Params["genre"]);
            // Lookups ignore case, but the key keeps the spelling from the file, Genre.
            Assert.Equal(new[] { "Genre" }, show.Params.Keys.ToArray());
            Assert.Equal(new[] { "mms://127.0.0.1/news" }, model.Entries[1].Refs);
        }

        [Fact]
        public void LeavesTheModelAsItWasForAFileThatIsNoAsx()
        {
            File.WriteAllText(path, @"<playlist><entry><ref href=""x"" /></entry></playlist>");
            var model = new AsxModel();
            var builder = new AsxPlaylistBuilder { Model = model, Parser = new WmxParser() };

            builder.BuildModelFromFile(path);

            // Nothing is read from a non-asx root, so the defaults stay: no entries, PreviewMode
            // false and BannerBar Auto.
            Assert.Empty(model.Entries);
            Assert.False(model.PreviewMode);
            Assert.Equal(BannerBar.Auto, model.BannerBar);
        }
    }
}
