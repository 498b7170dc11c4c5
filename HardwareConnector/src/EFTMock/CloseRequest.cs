/*
 * Closes the mock terminal and reports the outcome over the socket. TerminalWrapper.TerminalOpen
 * is the shared flag that OpenRequest sets, and a close is attempted only while it is true.
 * Success mirrors the flag afterwards, so closing an already closed terminal still reports
 * success.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace HardwareConnector.EFTMock
{
    public class CloseRequest
    {
        public Task ExecuteAsync(Request request, ISocketResponseManager socketResponseManager)
        {
            var response = new Response() { Type = ResponseType.Close };
            try
            {
                // CloseTerminal returns false while a transaction is active, which leaves the flag
                // true and Success false.
                if (TerminalWrapper.TerminalOpen)
                    TerminalWrapper.TerminalOpen = !Terminal.CloseTerminal();

                response.Success = !TerminalWrapper.TerminalOpen;
                response.ExternalResultReceived = true;
            }
            catch (Exception ex)
            {
                response.ResultString = ex.Message;
                response.Success = false;
            }

            if (response.Success)
                response.AddToLog("EFT Mock integration terminal close: Success");
            else
                response.AddToLog("EFT Mock integration terminal close: Failure (" + response.ResultString + ")");

            response.ExecutingAssemblyVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            socketResponseManager.InvokeSocket(JObject.FromObject(response));

            return Task.CompletedTask;
        }
    }
}
