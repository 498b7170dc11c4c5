/*
 * Cash drawer result sent back as JSON; when there is no error, ErrorMessage stays empty.
 */
namespace HardwareConnector.OPOSCashDrawer
{
    public class Response
    {
        public bool Success { get; set; }
        public string DeviceName { get; set; } = "";

        public string ErrorMessage { get; set; } = "";
    }
}
