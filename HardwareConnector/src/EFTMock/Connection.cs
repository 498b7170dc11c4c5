/*
 * Enumerates the two link kinds, USB and Ethernet, used under EFTMock.
 */
namespace HardwareConnector.EFTMock
{
    public enum Connection
    {
        USB,
        Ethernet
    }
}
