/*
 * Turns a cue point that already arrives as stwcue XML into an stwcue object through
 * XmlSerializer, and can first log the input re-indented.
 */
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using SolbeVex.Common.CuePoints.AlredorCue;
using SolbeVex.Common.Logging;

namespace SolbeVex.MediaProxy.CuepointConverters
{
    internal class AlredorCueXmlToAlredorCueConverter : CuepointConverter
    {
        #region ICuepointConverter Members

        public stwcue Convert(string cuepointString, bool log)
        {
            if (log)
            {
                Logger.LogMessage("CuePoint : AlredorCue Format Received.", LogMessageType.Information);
                Logger.LogMessage(GetIndentedXml(cuepointString, withXmlDeclaration: true), LogMessageType.Debug);
            }

            stwcue deserializedCuePoint;
            // Malformed XML or XML that does not match stwcue throws out of this method, because
            // nothing here catches it; the Logger property must be set whenever log is true.
            using (var cuepointReader = new XmlTextReader(new StringReader(cuepointString)) {XmlResolver = null})
            {
                var serializer = new XmlSerializer(typeof (stwcue));
                deserializedCuePoint = (stwcue) serializer.Deserialize(cuepointReader);
            }
            return deserializedCuePoint;
        }

        #endregion
    }
}
