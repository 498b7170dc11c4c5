/*
 * Lets a running handler push messages to the client. Each instance is bound to one handler name,
 * context, session, send channel and cancellation token. InvokeSocket wraps a JObject as a
 * Handler-type SocketMessage carrying those values and hands it to
 * SocketSession.AppendToSendQueue, which numbers it and queues it for the send loop.
 */
using System.Threading.Channels;
using Newtonsoft.Json.Linq;
using Serilog;
using Serilog.Context;

namespace HardwareConnector
{
    public class SocketResponseManager : ISocketResponseManager
    {
        private string _handler;

        private string _context;

        private SocketSession _socketSession;

        private ChannelWriter<SocketMessage> _channelWriter;
        
        private CancellationToken _cancellationToken;

        public SocketResponseManager(string handler, string context, SocketSession socketSession,
            ChannelWriter<SocketMessage> channelWriter, CancellationToken cancellationToken)
        {
            _handler = handler;
            _context = context;
            _socketSession = socketSession;
            _channelWriter = channelWriter;
            _cancellationToken = cancellationToken;
        }

        /// <summary>
        /// This method allows a handler to invoke custom data towards the tablet at any time
        /// during its invocation. Perfect for progress updates.
        /// </summary>
        public void InvokeSocket(JObject content)
        {
            using var _ = LogContext.PushProperty("Handler", this._handler);
            using var __ = LogContext.PushProperty("Context", this._context);

            Log.Information("Handler invoked socket with response data");

            try
            {
                // Id stays at zero here because AppendToSendQueue assigns the next outgoing id
                // under its send lock.
                var socketMessage = new SocketMessage()
                {
                    Handler = this._handler,
                    Context = this._context,
                    Type = MessageType.Handler,
                    HandlerContent = new HandlerContent
                    {
                        Content = content
                    }
                };
                // Once the session token is cancelled this throws OperationCanceledException; it
                // is logged and rethrown into the calling handler.
                this._socketSession.AppendToSendQueue(socketMessage, this._channelWriter, this._cancellationToken);
            }
            catch (Exception e)
            {
                Log.Error(e, "Error when handler invoked socket");
                throw;
            }
        }
    }
}
