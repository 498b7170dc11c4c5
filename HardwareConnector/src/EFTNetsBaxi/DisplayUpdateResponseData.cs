/*
 * Holds a single nullable text for a display update response.
 */
namespace HardwareConnector.EFTNetsBaxi
{
  public class DisplayUpdateResponseData 
  {
    public string? Text { get; set; }
  }
}
