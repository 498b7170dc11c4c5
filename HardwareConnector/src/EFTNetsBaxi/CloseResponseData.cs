/*
 * Carries the outcome of a close: a success flag, the error text and the version of the assembly
 * that sent it.
 */
namespace HardwareConnector.EFTNetsBaxi
{
  public class CloseResponseData 
  {
    public bool Success { get; set; }
    public string ErrorMessage { get; set; } = "";
    public string ExecutingAssemblyVersion { get; set; } = "";
  }
}
