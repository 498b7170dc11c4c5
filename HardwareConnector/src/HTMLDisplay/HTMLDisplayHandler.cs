/*
 * Routes display requests from the socket. A message whose handler content has a "Cancel" key
 * cancels RequestParser.cancelSrc; any other message is queued with its response manager on one
 * static unbounded channel. The channel is created on first use and drained by a single reader
 * task running RequestParser.StartChannelExecution, so that reader gets queued requests in the
 * order they were written. Failures are logged through Serilog and not rethrown, so the caller
 * gets a completed task.
 */
using Newtonsoft.Json;
using System.Threading;
using System;
using System.Threading.Tasks;
using HardwareConnector;
using System.Diagnostics;
using HardwareConnector.HTMLDisplay.Model;
using HardwareConnector.Handlers.Built_in.HTMLDisplay.Model;
using System.Threading.Channels;

namespace HardwareConnector.HTMLDisplay
{
    public class HTMLDisplayHandler : IHandler
    {
        static Channel<Tuple<SocketMessage, ISocketResponseManager>> s_channel;
        public async Task InvokeAsync(SocketMessage socketMessage, ISocketResponseManager socketResponseManager, CancellationToken cancellationToken)
        {
            try
            {
                if (socketMessage.HandlerContent.Content.ContainsKey("Cancel"))
                {
                    // When no cancellation source exists, or it is already cancelled, the cancel
                    // message is dropped without being queued.
                    if (RequestParser.cancelSrc != null && !RequestParser.cancelSrc.IsCancellationRequested)
                    {
                        RequestParser.cancelSrc.Cancel(true);
                        return;
                    }
                }
                else
                {
                    // Must run before the write, because s_channel stays null until the first
                    // non-cancel message arrives.
                    TryStartChannel();

                    await s_channel.Writer.WriteAsync(new Tuple<SocketMessage, ISocketResponseManager>(socketMessage, socketResponseManager));
                }
            }
            catch (Exception exc)
            {
                log("Failure in display handler: " + exc.ToString(), true);
            }
        }

        private static readonly object _lock = new object();
        /// <summary>
        /// The second null check inside the lock stops two concurrent first calls from each
        /// creating a channel and starting a reader, which SingleReader = true relies on.
        /// </summary>
        private static void TryStartChannel()
        {
            if (s_channel == null)
            {
                lock (_lock)
                {
                    if (s_channel == null)
                    {
                        log("Creating channel", false);
                        s_channel = Channel.CreateUnbounded<Tuple<SocketMessage, ISocketResponseManager>>(new UnboundedChannelOptions()
                        {
                            SingleReader = true
                        });
                        Task.Run(() => RequestParser.StartChannelExecution(s_channel.Reader, ""));
                    }
                }
            }
        }

        private static bool s_debug = Debugger.IsAttached;
        /// <summary>
        /// isError picks the Serilog level: Error when true, Information otherwise.
        /// </summary>
        public static void log(string message, bool isError = false)
        {
            if (!isError)
            {
                Serilog.Log.Information( message);
            } else
            {
                Serilog.Log.Error(message);
            }
        }

        public Task Finalize()
        {
            // This handler does not have destructor
            return Task.CompletedTask;
        }
    }
}
