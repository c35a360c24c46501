using System.IO;
using System.Xml.Serialization;
using SolbeVex.Common.CuePoints.AlredorCue;
using Xunit;

namespace SolbeVex.Common.Tests
{
    public class CuePointTests
    {
        private const string Cue =
            "<stwcue version='1' xmlns='http://www.solbevex.com/metadata/stwcue-1.0'>" +
            "<mount>/live</mount>" +
            "<cuepoint type=''>" +
            "<attributes>" +
            "<attribute name='track_isrc'>US-RC1-76-07839</attribute>" +
            "<attribute name='record_publish_password'>secret</attribute>" +
            "<attribute name='cue_time_start'>1234567</attribute>" +
            "<attribute name='" + "x123456789x123456789x123456789x123456789x123456789x123456789x123456789" + "'/>" +
            "</attributes>" +
            "</cuepoint>" +
            "</stwcue>";

        private static stwcue Read(string xml)
        {
            return (stwcue) new XmlSerializer(typeof(stwcue)).Deserialize(new StringReader(xml));
        }

        private static string Write(stwcue cue)
        {
            var writer = new StringWriter();
            new XmlSerializer(typeof(stwcue)).Serialize(writer, cue);
            return writer.ToString();
        }

        [Fact]
        public void ValidatedCueFillsItsDefaultsAndSurvivesTheXmlRoundTrip()
        {
            var cue = Read(Cue);
            cue.Validate();

            Assert.True(cue.IsValid);
            Assert.Equal("custom", cue.cuepoint.type);
            Assert.Equal(1234567UL, cue.cuepoint.timestamp);
            Assert.Equal("USRC17607839", cue.cuepoint.attributes["track_isrc"]);
            var password = cue.cuepoint.attributes["record_publish_password"];
            Assert.StartsWith("ALREDOR1:", password);
            Assert.Equal(64, cue.cuepoint.attributes[3].name.Length);
            Assert.Equal(string.Empty, cue.cuepoint.attributes[3].Value);
            Assert.NotNull(cue.cuepoint.attributes["cue_id"]);
            Assert.Equal(string.Empty, cue.cuepoint.attributes["cue_title"]);

            var copy = Read(Write(cue));
            copy.Validate();
            Assert.True(copy.IsValid);
            Assert.Equal("/live", copy.mount);
            Assert.Equal(1234567UL, copy.cuepoint.timestamp);
            Assert.Equal(password, copy.cuepoint.attributes["record_publish_password"]);
            Assert.Equal(cue.cuepoint.attributes["cue_id"], copy.cuepoint.attributes["cue_id"]);
            Assert.Equal(cue.cuepoint.attributes.Count, copy.cuepoint.attributes.Count);
        }

        [Fact]
        public void CueOfAnotherVersionOrWithoutAttributesIsNotValid()
        {
            var other = Read(Cue.Replace("version='1'", "version='2'"));
            other.Validate();
            Assert.False(other.IsValid);

            var bare = Read(Cue);
            bare.cuepoint.attributes = null;
            bare.Validate();
            Assert.False(bare.IsValid);
        }
    }
}
