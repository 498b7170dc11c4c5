/*
 * Turns a Pepper output ticket XML request into plain text, one CRLF-terminated line per ticket
 * line, and records the ticket type and line count on the instance as a side effect. Parsing goes
 * through XmlSerializer into the nested PepperXml classes, and the text then passes through the
 * shared ChangeEncoding helper.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace HardwareConnector.EFTPepper
{
    // Script for xml processing
    public class PepperXmlTicket : PepperXmlHelper
    {
        public string ReceiptType { get; set; }

        public int LineCount
        {
            get; set;
        }

        public string ParseXmlData(string xmlString)
        {
            return ParseXmlData(xmlString, "UTF-8");
        }

        // target encoding parameter as HC could ask for different encodings
        private string ParseXmlData(string xmlString, string targetEncodingName)
        {

            // Empty input returns empty text and leaves ReceiptType and LineCount as any previous
            // call set them.
            if (xmlString.Length == 0)
            {
                return "";
            }
            XmlSerializer serializer = new XmlSerializer(typeof(PepperXml.OutputCallbackRequest));
            TextReader reader = new StringReader(xmlString);
            PepperXml.OutputCallbackRequest outputCallbackRequest = (PepperXml.OutputCallbackRequest)serializer.Deserialize(reader);
            reader.Close();

            // Only the first Ticket element is read; a request with no Ticket makes this index
            // throw.
            ReceiptType = outputCallbackRequest.Ticket[0].Type;
            LineCount = outputCallbackRequest.Ticket[0].LineCount;

            var text = new StringBuilder();
            // The linecount attribute, not the number of Line elements, drives the loop, so it
            // must not exceed them; e.g. lines "A" and "B" with linecount 2 give "A\r\nB\r\n".
            for (int count = 0; count < LineCount; count++)
            {
                text.Append(outputCallbackRequest.Ticket[0].TicketLine[count].LineText);
                text.Append("\r\n");
            }

            // With the UTF-8 target from the public overload, target and source encodings match,
            // so the text is returned unchanged.
            return ChangeEncoding(text.ToString(), targetEncodingName);
        }

        public class PepperXml
        {
            [XmlRoot("OutputCallbackRequest")]
            public class OutputCallbackRequest
            {
                [XmlAttribute("option")]
                public string Option { get; set; }

                [XmlElement("Ticket")]
                public Collection<Ticket> Ticket { get; set; } = new Collection<Ticket>();
            }

            public class Ticket
            {
                [XmlAttribute("type")]
                public string Type { get; set; } = "";

                [XmlAttribute("linecount")]
                public int LineCount { get; set; }

                [XmlAttribute("width")]
                public int Width { get; set; }

                /// <summary>
                /// Each Line element becomes one entry, and its inner text is what ParseXmlData
                /// outputs.
                /// </summary>
                [XmlElement("Line")]
                public Collection<TicketLine> TicketLine { get; set; }
            }
            public class TicketLine
            {

                [XmlAttribute("alignment")]
                public string Alignment { get; set; }

                [XmlAttribute("height")]
                public string Height { get; set; }

                [XmlAttribute("id")]
                public int Id { get; set; }

                [XmlAttribute("style")]
                public string Style { get; set; }
                [XmlAttribute("type")]
                public string Type { get; set; }
                [XmlAttribute("width")]
                public string Width { get; set; }
                [XmlText]
                public string LineText { get; set; } = "";
            }
        }
    }
}
