/*
 * Display plugins; VirtualKeyboard is the only one, with value zero.
 */
namespace HardwareConnector.Handlers.Built_in.HTMLDisplay.Model;

public enum Plugin
{
    VirtualKeyboard
}
