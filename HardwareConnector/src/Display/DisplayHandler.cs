using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;


namespace HardwareConnector.Display
{
    //is simial to cloud display. Made so that this could show
    //on the secondary monitor while the main display can show whatever 
    public class DisplayHandler : IHandler
    {
        static object _lock = new object();
        static bool debug = Debugger.IsAttached;
        /// <summary>
        /// One channel for the whole process; created lazily and never replaced.
        /// </summary>
        static Channel<SecondaryMonitorReq> channel;


        public async Task InvokeAsync(SocketMessage socketMessage, ISocketResponseManager socketResponseManager, CancellationToken cancellationToken)
        {
            try
            {
                //if the channel doesn't exist yet, create it
                TryStartChannel();

                //get the request from the socket message
                var input = socketMessage.DeserializeHandlerContent<SecondaryMonitorReq>();

                // Logs the cleaned request with line breaks kept, then queues it.
                log("WriteQueue request: " + input
                    .SanitiseInput()
                    .ToString(
                        preserveLineBreaks: true), false); //while doing this, the newlines are removed so we don't have to parse them

                // The channel is unbounded, so this write does not wait for the monitor loop to
                // catch up.
                await channel.Writer.WriteAsync(input.SanitiseInput()); // adds the request to the channel
            }
            catch (Exception ex)
            {
                // Errors are logged only; the caller gets no reply either way.
                log("Failure in display handler: " +ex.ToString(), true);
            }
        }


        //This is so that we only call this if needed
        //because this creates multiple unbounded buffers
        //which are a bit slow to create
        private static void TryStartChannel()
        {
            // Check, lock, check again, so concurrent first calls create only one channel and one
            // reader loop.
            if (channel == null)
            {
                lock (_lock) //lock so we can't create multiple channels
                {
                    if (channel == null)
                    {

                        log("Creating channel");

                        // Create a new unbounded channel
                        channel = Channel.CreateUnbounded<SecondaryMonitorReq>(
                            new UnboundedChannelOptions
                            {
                                SingleReader = true, //this allows for optimization
                            });

                        // Starts the single reader that matches SingleReader = true; starting a
                        // second reader would break that promise.
                        Task.Run(() => 
                        SecondaryMonitorReqHandler.StartExecutionLoop(channel.Reader, "")); //send the reader to the handler so it can read actions 
                    }
                   
                }
            }
        }

        /// <summary>
        /// Sends to Serilog, and also to the debug output when a debugger was attached at startup.
        /// </summary>
        public static void log(string message, bool isError = false)
        {
            if (!isError)
                Serilog.Log.Information(message);
            else
                Serilog.Log.Error(message);

            if(debug)
                Debug.WriteLine(message);
        }

        public Task Finalize()
        {
            return Task.CompletedTask;
        }
    }
}
