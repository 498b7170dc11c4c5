/*
 * Event data for a mock invocation. Subscribers set Result to the task that InvokeAsync returns.
 */
using System;
using System.Threading.Tasks;

namespace HardwareConnector.Mock
{
    public class MockInvokeEvent : EventArgs
    {
        public SocketMessage SocketMessage { get; set; }
        public ISocketResponseManager SocketResponseManager { get; set; }
        public Task Result { get; set; }
    }
}
