/*
 * Carries the raw JSON text of the terminal's reply to store registration.
 */
namespace HardwareConnector.EFTNetsBaxi
{
    public class RegisterStoreboxStoreResponseData
    {
        public string StoreboxResponse { get; set; } = "";   
    }
}
