/*
 * Echoes each message's handler content back over the socket response manager unchanged; it keeps
 * no state, and Finalize has nothing to release.
 */
using System.Threading;
using System.Threading.Tasks;

namespace HardwareConnector.Echo
{
    public class EchoHandler : IHandler
    {
        public Task Finalize()
        {
            return Task.CompletedTask;
        }

        public Task InvokeAsync(SocketMessage socketMessage, ISocketResponseManager socketResponseManager, CancellationToken cancellationToken)
        {
            socketResponseManager.InvokeSocket(socketMessage.HandlerContent.Content);
            return Task.CompletedTask;
        }
    }
}
