using PepperAssembly;
using System;
using System.Text;
using System.Threading.Tasks;

namespace HardwareConnector.EFTPepper
{
    // This is a callback implementation of the CallbackInterface class inherited from PepperAssembly. The implementation needs to be
    // defined in the HC as well as the event registration instance and the callback instance
    public class PepperCallback : CallbackInterface
    {
        /// <summary>
        /// These hide the base class events with new, so subscribers of the base type's events are
        /// never raised by this class.
        /// </summary>
        public new event EventHandler<DisplayTextEventArgs> RaiseDisplayTextEvent;
        public new event EventHandler<OutputTicketEventArgs> RaiseOutputTicketEvent;
        public new event EventHandler<InputSelectionEventArgs> RaiseInputSelectionEvent;
        protected event EventHandler<InputSelectionCompletedEventArgs> RaiseInputSelectionCompletedEvent;

        // Implementation of the callback expected by the library, for output and input requests
        public override string Callback(uint uEventId, uint uOptionId, uint uInstanceId, string strXmlRequest)
        {
            // Stays empty when the request is empty; the Length check throws on a null request.
            var xmlRequest = string.Empty;

            // Make the additional code pages available
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            try
            {
                if (strXmlRequest.Length > 0)
                {
                    // Turns the string back into ANSI-code-page bytes and decodes them as UTF-8.
                    // This recovers UTF-8 text that had been widened byte by byte.
                    var codePageBytes = Encoding.GetEncoding(NativeMethods.GetActiveCodePage()).GetBytes(strXmlRequest);
                    xmlRequest = Encoding.UTF8.GetString(codePageBytes);
                }
            }
            catch (Exception ex)
            {
                // If this fallback also fails, the exception escapes the callback.
                Serilog.Log.Error(ex, $"The Pepper receipt encoding could not be loaded. Reverting to default encoding UTF-8.");
                var defaultBytes = Encoding.Default.GetBytes(strXmlRequest);
                xmlRequest = Encoding.UTF8.GetString(defaultBytes);
            }

            // Output events return an empty string at once. Any other event id is treated as an
            // input prompt that waits for the teller.
            if (uEventId == (int)EventIDs.EVENT_OUTPUT)
            {
                if (uOptionId == (int)OptionIDs.OPTION_OUTPUT_DISPLAY_TEXT)
                {
                    // Fire default implementation of Display Text event
                    var args = new DisplayTextEventArgs { EventId = uEventId, OptionId = uOptionId, InstanceId = uInstanceId, XmlRequest = xmlRequest };
                    RaiseDisplayTextEvent?.Invoke(this, args);
                }

                if (uOptionId == (int)OptionIDs.OPTION_OUTPUT_TICKET)
                {
                    // Fire default implementation of Output Ticket event
                    var args = new OutputTicketEventArgs { EventId = uEventId, OptionId = uOptionId, InstanceId = uInstanceId, XmlRequest = xmlRequest };
                    RaiseOutputTicketEvent?.Invoke(this, args);
                }

                // Throws back into the driver for loyalty output. The display and ticket handlers
                // have already run for other options.
                if (uOptionId == (int)OptionIDs.OPTION_OUTPUT_LOYALTY_INFORMATION)
                {
                    // Not supported currently
                    throw new NotImplementedException("OPTION_OUTPUT_LOYALTY_INFORMATION not implemented.");
                }
                return "";
            }
            else
            {
                // Fire default implementation of Input Selection event
                var args = new InputSelectionEventArgs { EventId = uEventId, OptionId = uOptionId, InstanceId = uInstanceId, XmlRequest = xmlRequest };

                // Try to asynchronously fetch the user response for a maximum of 5 mins
                var tellerResponse = AskForTellerResponse(args);
                // 300000 ms is 5 minutes. On timeout an empty string goes back to the driver while
                // the task stays pending.
                tellerResponse.Wait(300000);

                // Result is read only after completion, so it does not block again.
                if (tellerResponse.IsCompleted)
                    return tellerResponse.Result;
                else
                    return "";
            }
        }

        // Helper function for handling the asynchronous cross thread responses to our callback
        public Task<string> AskForTellerResponse(InputSelectionEventArgs inputSelectionEventArgs)
        {
            // Create a task. Set the result of the task once the teller has responded (see below).
            var tcs = new TaskCompletionSource<string>();

            // When the teller responds, resume the task and drop the handler.
            EventHandler<InputSelectionCompletedEventArgs> handler = null;
            handler = (sender, eventarg) =>
            {
                RaiseInputSelectionCompletedEvent -= handler;
                // TrySetResult makes a repeat response harmless to a task that has already
                // completed.
                tcs.TrySetResult(eventarg.XmlResponse);
            };
            RaiseInputSelectionCompletedEvent += handler;

            // Fire an event to outside world
            this.RaiseInputSelectionEvent?.Invoke(this, inputSelectionEventArgs);

            // Return the task (within reach of the caller above)
            return tcs.Task;
        }

        // Helper function to unlock the internally awaiting task handler
        public void TellerResponse(InputSelectionCompletedEventArgs inputSelectionCompletedEventArgs)
        {
            // Trigger event to externally known consumers
            RaiseInputSelectionCompletedEvent?.Invoke(this, inputSelectionCompletedEventArgs);
        }
    }
}
