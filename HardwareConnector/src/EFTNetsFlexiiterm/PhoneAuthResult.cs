/*
 * Lists the three outcomes of a phone authorisation prompt: cancel, skip, input.
 */
namespace HardwareConnector.EFTNetsFlexiiterm
{
    public enum PhoneAuthResult
    {
        Cancel,
        Skip,
        Input
    }
}
