/*
 * Reply to an open request: success flag, error code and text, and the running assembly version.
 */
namespace HardwareConnector.EFTNetsBaxi
{
    public class OpenResponseData
    {
        public bool Success { get; set; }
        public int ErrorCode { get; set; }
        public string ErrorMessage { get; set; } = "";
        public string ExecutingAssemblyVersion { get; set; } = "";
    }
}
