/*
 * Declares the WebSocket operations the connector needs; the four methods and State match the
 * signatures of System.Net.WebSockets.WebSocket, so a wrapper can forward each call unchanged.
 */
using System.Net.WebSockets;

namespace HardwareConnector
{
    public interface IClientSocket
    {
        System.Threading.Tasks.Task CloseAsync(System.Net.WebSockets.WebSocketCloseStatus closeStatus, string? statusDescription, System.Threading.CancellationToken cancellationToken);
        System.Threading.Tasks.Task CloseOutputAsync(System.Net.WebSockets.WebSocketCloseStatus closeStatus, string? statusDescription, System.Threading.CancellationToken cancellationToken);
        /// <summary>
        /// Fills the given buffer segment; the result reports how many bytes arrived, the message
        /// type and whether the message ended.
        /// </summary>
        System.Threading.Tasks.Task<System.Net.WebSockets.WebSocketReceiveResult> ReceiveAsync(System.ArraySegment<byte> buffer, System.Threading.CancellationToken cancellationToken);
        System.Threading.Tasks.Task SendAsync(System.ArraySegment<byte> buffer, System.Net.WebSockets.WebSocketMessageType messageType, bool endOfMessage, System.Threading.CancellationToken cancellationToken);
        public WebSocketState State { get; }
    }
}
