/*
 * Base for the cue point converters, giving them a settable Logger and a helper that re-indents
 * XML for debug logging.
 */
using System.IO;
using System.Xml;
using SolbeVex.Common.Logging.Logger;

namespace SolbeVex.MediaProxy.CuepointConverters
{
    public class CuepointConverter
    {
        public ILogger Logger { get; set; }

        /// <summary>
        /// Reparses the string and writes it back out indented. With withXmlDeclaration false,
        /// MoveToContent skips the declaration so output starts at the root element. Malformed XML
        /// throws XmlException.
        /// </summary>
        protected string GetIndentedXml(string xmlString, bool withXmlDeclaration)
        {
            var reader = new XmlTextReader(new StringReader(xmlString)) {XmlResolver = null};
            if (!withXmlDeclaration)
            {
                reader.MoveToContent();
            }

            var sw = new StringWriter();
            var xw = new XmlTextWriter(sw) {Formatting = Formatting.Indented};
            xw.WriteNode(reader, false);
            xw.Close();

            return sw.ToString();
        }
    }
}
