/*
 * Lists the two socket message kinds: acknowledgement and handler message.
 */
using Newtonsoft.Json;

namespace HardwareConnector
{
    public enum MessageType
    {
        Acknowledgement,
        Handler
    }
}
