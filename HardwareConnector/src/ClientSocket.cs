/*
 * Delegates each IClientSocket member straight to a wrapped WebSocket, so session code can work
 * against an interface instead of the concrete socket type. The wrapper keeps no state, locking or
 * buffering of its own: State and the close, receive and send calls forward their arguments and
 * return the WebSocket's own task unchanged.
 */
namespace HardwareConnector;

using System.Net.WebSockets;

/// <summary>
/// This class is just a wrapper around System.Net.WebSockets.WebSocket to manage unsafe/IO
/// operations.
/// </summary>
internal class ClientSocket : IClientSocket
{
    private WebSocket _websocket;

    public WebSocketState State => _websocket.State;

    /// <summary>
    /// The socket is stored as given, with no null check, so a null argument only fails on the
    /// first member that uses it.
    /// </summary>
    public ClientSocket(WebSocket webSocket)
    {
        _websocket = webSocket;
    }

    public Task CloseAsync(WebSocketCloseStatus closeStatus, string statusDescription, CancellationToken cancellationToken)
    {
        return this._websocket.CloseAsync(closeStatus, statusDescription, cancellationToken);
    }

    public Task CloseOutputAsync(WebSocketCloseStatus closeStatus, string statusDescription, CancellationToken cancellationToken)
    {
        return this._websocket.CloseOutputAsync(closeStatus, statusDescription, cancellationToken);
    }

    public Task<WebSocketReceiveResult> ReceiveAsync(ArraySegment<byte> buffer, CancellationToken cancellationToken)
    {
        return this._websocket.ReceiveAsync(buffer, cancellationToken);
    }

    public Task SendAsync(ArraySegment<byte> buffer, WebSocketMessageType messageType, bool endOfMessage, CancellationToken cancellationToken)
    {
        return this._websocket.SendAsync(buffer, messageType, endOfMessage, cancellationToken);
    }
}
