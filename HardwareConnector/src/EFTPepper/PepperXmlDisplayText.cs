/*
 * Turns the driver's display-text output XML into one CRLF-terminated string. ParseXmlData
 * deserializes an OutputCallbackRequest and reads the first DisplayText element's count into
 * LineCount. It then appends that many Line texts and passes the result through ChangeEncoding.
 * LineCount stays set on the object after the call.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace HardwareConnector.EFTPepper
{
    // Script for xml processing
    public class PepperXmlDisplayText : PepperXmlHelper
    {
        /// <summary>
        /// Each non-empty parse overwrites this value, while empty input leaves it unchanged.
        /// </summary>
        public int LineCount { get; set; }

        /// <summary>
        /// Lines are joined with CRLF and each line keeps a trailing CRLF. Example: two lines give
        /// "A\r\nB\r\n".
        /// </summary>
        public string ParseXmlData(string xmlValue)
        {
            // ChangeEncoding treats an exact "UTF-8" target as a match, so the joined text comes
            // back unchanged.
            return ParseXmlData(xmlValue, "UTF-8");
        }

        // target encoding parameter as HC could ask for different encodings
        public string ParseXmlData(string xmlValue, string targetEncodingName)
        {

            // A null value throws here, since Length is read on it.
            if (xmlValue.Length == 0)
            {
                return "";
            }
            XmlSerializer serializer = new XmlSerializer(typeof(PepperXml.OutputCallbackRequest));
            TextReader reader = new StringReader(xmlValue);
            PepperXml.OutputCallbackRequest outputCallbackRequest = (PepperXml.OutputCallbackRequest)serializer.Deserialize(reader);
            reader.Close();

            // The count attribute drives the loop, so fewer Line elements than stated throws.
            LineCount = outputCallbackRequest.DisplayText[0].LineCount;

            var text = new StringBuilder();
            for (int count = 0; count < LineCount; count++)
            {
                text.Append(outputCallbackRequest.DisplayText[0].DisplayTextLine[count].LineText);
                text.Append("\r\n");
            }

            // Any target other than exactly "UTF-8" round-trips the text through that encoding, so
            // characters it cannot represent may be replaced.
            return ChangeEncoding(text.ToString(), targetEncodingName);
        }

        public class PepperXml
        {
            [XmlRoot("OutputCallbackRequest")]
            public class OutputCallbackRequest
            {
                [XmlAttribute("option")]
                public string Option { get; set; }

                /// <summary>
                /// Only the first DisplayText element is read. If there is none, index 0 throws.
                /// </summary>
                [XmlElement("DisplayText")]
                public Collection<DisplayText> DisplayText { get; set; } = new Collection<DisplayText>();
            }

            public class DisplayText
            {
                [XmlAttribute("count")]
                public int LineCount { get; set; }

                /// <summary>
                /// Line elements are read by position, up to the DisplayText count attribute.
                /// </summary>
                [XmlElement("Line")]
                public Collection<DisplayTextLine> DisplayTextLine { get; set; }

            }

            public class DisplayTextLine
            {
                [XmlText]
                public string LineText { get; set; } = "";

                [XmlAttribute("count")]
                public int LineCount { get; set; }
            };

        }
    }
}
