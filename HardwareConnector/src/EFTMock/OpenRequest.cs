/*
 * Opens the mock terminal and reports whether both the connection flag and the terminal flag in
 * TerminalWrapper are now set. Each step runs only while its flag is false. A repeated open
 * therefore skips Terminal.OpenTerminal, which would throw on an already open terminal, and
 * reports success.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace HardwareConnector.EFTMock
{
    public class OpenRequest
    {
        public Task ExecuteAsync(Request request, ISocketResponseManager socketResponseManager)
        {
            var response = new Response() { Type = ResponseType.Open };

            try
            {
                if (!TerminalWrapper.ConnectionOpen)
                    TerminalWrapper.ConnectionOpen = true;

                if (!TerminalWrapper.TerminalOpen)
                    TerminalWrapper.TerminalOpen = Terminal.OpenTerminal();

                response.Success = TerminalWrapper.ConnectionOpen && TerminalWrapper.TerminalOpen;
                response.ExternalResultReceived = true;
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.ResultString = ex.Message;
            }

            if (response.Success)
                response.AddToLog($"EFT Mock Integration terminal open: Success");
            else
                response.AddToLog("EFT Mock Integration terminal open: Failure (" + response.ResultString + ")");

            response.ExecutingAssemblyVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            socketResponseManager.InvokeSocket(JObject.FromObject(response));

            return Task.CompletedTask;
        }
    }
}
