/*
 * Lazily creates one unbounded channel and starts the BeIdListener loop to read it, then queues
 * each deserialized request with its response manager. Requests thus run one at a time, in arrival
 * order. Messages are logged through Serilog, and also to the Debug output when a debugger was
 * attached at startup.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace HardwareConnector.BelgianEid
{
    /// <summary>
    /// Queues eID card requests on one channel so the listener's single loop handles them in order.
    /// </summary>
    public class BeIdHandler : IHandler
    {
        /// <summary>
        /// Shared by every handler instance; it stays null until the first request arrives.
        /// </summary>
        static Channel<Tuple<BeIdRequest, ISocketResponseManager>> s_channel;

        public async Task InvokeAsync(SocketMessage socketMessage, ISocketResponseManager socketResponseManager, CancellationToken cancellationToken)
        {
            try
            {
                // Must run before the write below, since the channel does not exist until then.
                TryStartChannel();

                var request = socketMessage.DeserializeHandlerContent<BeIdRequest>();

                log("WriteQueue request:", JObject.FromObject(request));

                // The response manager travels with the request so the loop can answer the right
                // socket; an unbounded channel means the write does not wait on the loop.
                await s_channel.Writer.WriteAsync(new Tuple<BeIdRequest, ISocketResponseManager>(request, socketResponseManager));
            }
            catch (Exception exc)
            {
                // Failures are only logged and not rethrown, so the caller's task still completes.
                log("Failure in eID handler: " + exc.ToString(), true);
            }
        }

        private static readonly object _lock = new object();
        /// <summary>
        /// Double-checked locking, so only one channel and one listener loop are ever created.
        /// </summary>
        private static void TryStartChannel()
        {
            if (s_channel == null)
            {
                lock (_lock)
                {
                    if (s_channel == null)
                    {
                        log("Creating channel");
                        // SingleReader fits the single listener loop started below.
                        s_channel = Channel.CreateUnbounded<Tuple<BeIdRequest, ISocketResponseManager>>(new UnboundedChannelOptions()
                        {
                            SingleReader = true
                        });
                        // The loop runs for the life of the process; this call does not wait for it.
                        Task.Run(() => BeIdListener.StartExecutionLoop(s_channel.Reader, ""));
                    }
                }
            }
        }

        /// <summary>
        /// Read once when the type initializes; attaching a debugger later has no effect.
        /// </summary>
        private static bool s_debug = Debugger.IsAttached;
        public static void log(string message, bool isError = false)
        {
            if (!isError)
                Serilog.Log.Information(message);
            else
                Serilog.Log.Error(message);

            if (s_debug)
                Debug.WriteLine(message);
        }

        public static void log(string message, JObject data)
        {
            log(message + " " + data.ToString(Formatting.None));
        }

        /// <summary>
        /// Nothing to release: the channel and its loop outlive any one handler.
        /// </summary>
        public Task Finalize()
        {
            return Task.CompletedTask;
        }
    }
}
