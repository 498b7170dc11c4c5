/*
 * Lists whether cardholder verification is left open or forced to signature or PIN.
 */
namespace HardwareConnector.EFTNetsFlexiiterm
{
    public enum CardholderVerificationMethod
    {
        NotForced,
        ForcedSignature,
        ForcedPin
    }
}
