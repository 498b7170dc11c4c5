/*
 * Passes each invocation to the MockEventCoordinator subscribers and returns whatever task a
 * subscriber stored in Result.
 */
using System.Threading;
using System.Threading.Tasks;

namespace HardwareConnector.Mock
{
    public class MockHandler : IHandler
    {
        public Task Finalize()
        {
            return Task.CompletedTask;
        }

        public Task InvokeAsync(SocketMessage socketMessage, ISocketResponseManager socketResponseManager, CancellationToken cancellationToken)
        {
            MockInvokeEvent eventArgs = new MockInvokeEvent() {SocketMessage = socketMessage, SocketResponseManager = socketResponseManager};
            MockEventCoordinator.OnInvoke(this, eventArgs);
            // If no subscriber sets Result, this returns null instead of a Task.
            return eventArgs.Result;
        }
    }
}
