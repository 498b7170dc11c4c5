using System;

namespace HardwareConnector.EFTPepper
{
    // Container for the properties we want to share to the outside
    public class InputSelectionEventArgs : EventArgs
    {
        /// <summary>
        /// Same ids as the driver callback; XmlRequest holds the re-decoded prompt XML.
        /// </summary>
        public uint EventId { get; set; }
        public uint OptionId { get; set; }
        public uint InstanceId { get; set; }
        public string XmlRequest { get; set; }
    }
}
