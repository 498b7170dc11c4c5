using System;

namespace HardwareConnector.EFTPepper
{
    // Container for the properties we want to share to the outside
    public class InputSelectionCompletedEventArgs : EventArgs
    {
        /// <summary>
        /// Defaults to choice 0 in a selection list, so a response raised without setting XML still
        /// answers the driver.
        /// </summary>
        public string XmlResponse { get; set; } = "<?xml version='1.0' encoding='UTF-8'?>" +
            "<InputCallbackResponse option='SelectionList'>" +
            "<SelectionList choice='0'></SelectionList>" +
            "</InputCallbackResponse>";
    }
}
