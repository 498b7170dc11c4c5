/*
 * Open and close flags shared by OpenRequest and CloseRequest, kept apart from Terminal's own
 * state.
 */
namespace HardwareConnector.EFTMock
{
    public static class TerminalWrapper
    {
        public static bool ConnectionOpen { get; set; } = false;
        public static bool TerminalOpen { get; set; } = false;
    }
}
