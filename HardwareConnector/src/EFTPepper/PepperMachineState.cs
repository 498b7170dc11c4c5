/*
 * Decodes the Pepper machine state XML into an integer state code. Also defines the codes that the
 * unload logic compares against, plus negative codes for when no state can be read.
 */
using System.IO;
using System.Xml.Serialization;

namespace HardwareConnector.EFTPepper
{
    public class PepperMachineState
    {
        // State Values 
        public const int PowerUp = 1011;
        public const int ClosedOrRecoveryNeeded = 1021;
        public const int OpenOrRecoveryNeeded = 1031;
        public const int Closed = 1041;
        public const int Open = 1051;
        public const int InvalidXml = -9999;
        public const int NotInitialized = -9998;
        public const int NoXml = -9997;

        /// <summary>
        /// An empty string yields NoXml; otherwise the PepperState element is returned as is, e.g.
        /// &lt;xml&gt;&lt;PepperState&gt;1051&lt;/PepperState&gt;&lt;/xml&gt; gives Open. Malformed
        /// XML makes Deserialize throw.
        /// </summary>
        public int GetPepperState(string pepperStateAsXml)
        {
            // No object, likely we are not initialized
            if (pepperStateAsXml.Length == 0)
                return NoXml;

            XmlSerializer serializer = new XmlSerializer(typeof(PepperXml.PepperStateMachineXML));

            TextReader reader = new System.IO.StringReader(pepperStateAsXml);
            PepperXml.PepperStateMachineXML machineStateXML = (PepperXml.PepperStateMachineXML)serializer.Deserialize(reader);
            reader.Close();

            // Return state
            return machineStateXML.PepperState;
        }


        //XML Serialization
        //<xml>
        //  <PepperState>1051</PepperState>
        //</xml>

        public class PepperXml
        {
            [XmlRoot("xml")]
            public class PepperStateMachineXML
            {
                [XmlElement("PepperState")]
                public int PepperState { get; set; }
            }
        }
    }
}
