/*
 * Cash drawer request: the device name defaults to empty and the claim timeout to 2000 ms.
 */
namespace HardwareConnector.OPOSCashDrawer
{
    public class Request
    {
        public string DeviceName { get; set; } = "";


        public int TimeoutMs { get; set; } = 2000;
    }
}
