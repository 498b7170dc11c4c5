/*
 * Turns the driver's numeric input request XML into a WorkflowNumpad. The one-argument overload
 * passes "UTF-8" names to the full overload. The full overload deserializes the XML through the
 * nested PepperXml classes and maps the first NumericalInput element's text, min and max. Required
 * is the inverse of the cancelable attribute.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace HardwareConnector.EFTPepper
{
    public class PepperInputNumeric : PepperXmlHelper
    {
        /// <summary>
        /// Source encoding is ignored; only the target selects re-encoding.
        /// </summary>
        public WorkflowNumpad ParseXmlData(string xmlString)
        {
            // Default output encoding is UTF-8
            return ParseXmlData(xmlString, "UTF-8", "UTF-8");
        }

        // Full implementation
        public WorkflowNumpad ParseXmlData(string xmlString, string sourceEncodingName, string targetEncodingName)
        {
            // Empty XML gives a default pad. A missing NumericalInput element throws on index 0.
            if (xmlString.Equals(""))
                return new WorkflowNumpad();

            // A new serializer is created for each parse.
            XmlSerializer serializer = new XmlSerializer(typeof(PepperXml.InputCallbackRequest));
            StringReader reader = new StringReader(xmlString);
            PepperXml.InputCallbackRequest inputCallbackRequest = (PepperXml.InputCallbackRequest)serializer.Deserialize(reader);
            reader.Close();

            // Example: cancelable="true", min="4", max="6" and the text "PIN" give Required false
            // and the Caption "PIN (min=4, max=6)". The text is re-encoded only when the target
            // name is not exactly "UTF-8".
            return new WorkflowNumpad()
            {
                Caption = $"{ChangeEncoding(inputCallbackRequest.SelectionList[0].Explanation, targetEncodingName)} (min={inputCallbackRequest.SelectionList[0].Min}, max={inputCallbackRequest.SelectionList[0].Max})",
                Required = !inputCallbackRequest.Cancelable,
                Min = inputCallbackRequest.SelectionList[0].Min,
                Max = inputCallbackRequest.SelectionList[0].Max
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
                /// A missing attribute deserializes as false, which makes the input required.
                /// </summary>
                [XmlAttribute("cancelable")]
                public bool Cancelable { get; set; }

                /// <summary>
                /// Each NumericalInput element adds one entry, but only the first is mapped.
                /// </summary>
                [XmlElement("NumericalInput")]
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
