using System;

namespace HardwareConnector.EFTPepper
{
    // Container for the properties we want to share to the outside
    public class OutputTicketEventArgs : EventArgs
    {
        /// <summary>
        /// Receipt callback data; XmlRequest holds the ticket XML after re-decoding.
        /// </summary>
        public uint EventId { get; set; }
        public uint OptionId { get; set; }
        public uint InstanceId { get; set; }
        public string XmlRequest { get; set; }
    }
}
