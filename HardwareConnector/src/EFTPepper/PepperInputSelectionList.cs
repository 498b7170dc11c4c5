using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace HardwareConnector.EFTPepper
{
    public class PepperInputSelectionList : PepperXmlHelper
    {
        public WorkflowOptionsMenu ParseXmlData(string xmlString)
        {
            // Default output encoding is UTF-8
            return ParseXmlData(xmlString, "UTF-8", "UTF-8");
        }

        // Full implementation
        public WorkflowOptionsMenu ParseXmlData(string xmlString, string sourceEncodingName, string targetEncodingName)
        {
            var menu = new WorkflowOptionsMenu();

            if (xmlString.Equals(""))
                return menu;

            XmlSerializer serializer = new XmlSerializer(typeof(PepperXml.InputCallbackRequest));
            StringReader reader = new StringReader(xmlString);
            PepperXml.InputCallbackRequest inputCallbackRequest = (PepperXml.InputCallbackRequest)serializer.Deserialize(reader);
            reader.Close();

            // Assign the caption + the list of options
            menu.Title = inputCallbackRequest.SelectionList[0].Explanation;

            var optionsCount = inputCallbackRequest.SelectionList[0].Count;

            for (int idx = 0; idx < optionsCount; idx++)
            {
                // Id, Caption, Description + all values
                menu.Options.Add(new WorkflowOptionsMenu.Option()
                {
                    Id = (uint)inputCallbackRequest.SelectionList[0].Option[idx].id,
                    Caption = $"{ChangeEncoding(inputCallbackRequest.SelectionList[0].Option[idx].Text, targetEncodingName)} - {ChangeEncoding(inputCallbackRequest.SelectionList[0].Option[idx].Description, targetEncodingName)}"
                }); ;
            }
            return menu;
        }

        // For XML serialization and deserialization
        public class PepperXml
        {
            [XmlRoot("InputCallbackRequest")]
            public class InputCallbackRequest
            {
                [XmlAttribute("option")]
                public string Option { get; set; }

                [XmlElement("SelectionList")]
                public List<SelectionList> SelectionList { get; set; } = new List<SelectionList>();
            }

            /// <summary>
            /// Count comes from the XML attribute and is not checked against the list length.
            /// </summary>
            public class SelectionList
            {
                [XmlAttribute("count")]
                public int Count { get; set; }

                [XmlAttribute("explanation")]
                public string Explanation { get; set; } = "";

                // Could be multiple selections when used with an Xslt file
                // This can easily be ignored if no XSLT file was assigned as no repetitive items will be found
                // By design the interface uses only one selection
                [XmlElement("Selection")]
                public List<Option> Option { get; set; }
            }

            public class Option
            {
                [XmlAttribute("id")]
                public int id { get; set; }

                [XmlAttribute("text")]
                public string Text { get; set; } = "";

                [XmlText]
                public string Description { get; set; } = "";
            }
        }
    }
}
