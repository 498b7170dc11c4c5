using Newtonsoft.Json.Linq;

namespace HardwareConnector
{
    /// <summary>
    /// Sends a JSON message back to the client that made the request.
    /// </summary>
    public interface ISocketResponseManager
    {
        /// <summary>
        /// Invokes the socket.
        /// </summary>
        /// <param name="content">The content.</param>
        void InvokeSocket(JObject content);

    }
}
