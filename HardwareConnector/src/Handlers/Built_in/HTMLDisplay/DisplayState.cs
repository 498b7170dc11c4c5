/*
 * Four display states; CLOSED is value zero, the default.
 */
namespace HardwareConnector.Handlers.Built_in.HTMLDisplay;

public enum DisplayState
{
    CLOSED,
    OPEN,
    CUSTOMER_DISPLAY,
    WEBSITE
}
