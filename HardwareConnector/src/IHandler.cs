/*
 * Declares handlers taking a socket message, a reply channel and a cancellation token, plus
 * Finalize.
 */
using System.Threading.Tasks;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace HardwareConnector
{
    public interface IHandler
    {
        Task InvokeAsync(SocketMessage socketMessage, ISocketResponseManager socketResponseManager, CancellationToken cancellationToken);
        Task Finalize();
    }
}
