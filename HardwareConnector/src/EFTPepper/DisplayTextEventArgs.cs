using System;

namespace HardwareConnector.EFTPepper
{
    // Container for the properties we want to share to the outside
    public class DisplayTextEventArgs : EventArgs
    {
        /// <summary>
        /// Driver event, option and instance ids, passed through from the callback unchanged.
        /// </summary>
        public uint EventId { get; set; }
        public uint OptionId { get; set; }
        public uint InstanceId { get; set; }
        public string XmlRequest { get; set; }
    }
}
