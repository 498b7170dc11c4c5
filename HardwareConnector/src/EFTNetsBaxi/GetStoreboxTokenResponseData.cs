/*
 * Carries the raw JSON text of the terminal's storebox reply, empty until set.
 */
namespace HardwareConnector.EFTNetsBaxi
{
    public class GetStoreboxTokenResponseData
    {
        public string StoreboxPayload { get; set; } = "";   
    }
}
