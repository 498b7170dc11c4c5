/*
 * Turns the driver's alphanumeric input request XML into a WorkflowStringpad for text entry. The
 * one-argument overload passes "UTF-8" for both encoding names to the full overload. The full
 * overload deserializes the XML through the nested PepperXml classes and maps the first
 * AlphanumericalInput element's text, min and max. Required is the inverse of the cancelable
 * attribute.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace HardwareConnector.EFTPepper
{
    public class PepperInputAlphanumeric : PepperXmlHelper
    {
        /// <summary>
        /// Source encoding is ignored. With target UTF-8 the caption text is not re-encoded.
        /// </summary>
        public WorkflowStringpad ParseXmlData(string xmlString)
        {
            // Default output encoding is UTF-8
            return ParseXmlData(xmlString, "UTF-8", "UTF-8");
        }

        // Full implementation
        public WorkflowStringpad ParseXmlData(string xmlString, string sourceEncodingName, string targetEncodingName)
        {

            // Empty XML gives a default pad. An XML document with no AlphanumericalInput element
            // throws on index 0.
            if (xmlString.Equals(""))
                return new WorkflowStringpad();

            // The serializer is built anew on each call.
            XmlSerializer serializer = new XmlSerializer(typeof(PepperXml.InputCallbackRequest));
            StringReader reader = new StringReader(xmlString);
            PepperXml.InputCallbackRequest inputCallbackRequest = (PepperXml.InputCallbackRequest)serializer.Deserialize(reader);
            reader.Close();

            // Example: cancelable="false", min="1", max="20" and the text "Enter name" give
            // Required true and the Caption "Enter name (min=1, max=20)".
            return new WorkflowStringpad()
            {
                Required = !inputCallbackRequest.Cancelable,
                Min = inputCallbackRequest.SelectionList[0].Min,
                Max = inputCallbackRequest.SelectionList[0].Max,
                Caption = $"{ChangeEncoding(inputCallbackRequest.SelectionList[0].Explanation, targetEncodingName)} (min={inputCallbackRequest.SelectionList[0].Min}, max={inputCallbackRequest.SelectionList[0].Max})"
            };
        }

        // For XML serialization and deserialization
        public class PepperXml
        {
            [XmlRoot("InputCallbackRequest")]
            public class InputCallbackRequest
            {
                [XmlAttribute("option")]
                public string Option { get; set; }

                /// <summary>
                /// When the attribute is missing, this stays false, so Required becomes true.
                /// </summary>
                [XmlAttribute("cancelable")]
                public bool Cancelable { get; set; }

                /// <summary>
                /// Each AlphanumericalInput element adds one entry, but the parser reads only index
                /// 0.
                /// </summary>
                [XmlElement("AlphanumericalInput")]
                public List<InputDescription> SelectionList { get; set; } = new List<InputDescription>();
            }

            public class InputDescription
            {
                [XmlText]
                public string Explanation { get; set; } = "";

                /// <summary>
                /// A missing min or max attribute leaves 0.
                /// </summary>
                [XmlAttribute("min")]
                public int Min { get; set; }

                [XmlAttribute("max")]
                public int Max { get; set; }
            }
        }
    }
}
