/*
 * Answers a setup check with unconditional success and never touches the terminal, so the check
 * passes even while the terminal is closed; the reply carries only the type, the success flags and
 * the assembly version.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Net.WebSockets;
using Newtonsoft.Json.Linq;
using System.Reflection;

namespace HardwareConnector.EFTMock
{
    public class VerifySetupRequest
    {
        public Task ExecuteAsync(Request request, ISocketResponseManager socketResponseManager)
        {
            var response = new Response() { Type = ResponseType.VerifySetup };

            response.Success = true;

            response.ExternalResultReceived = true;
            response.ExecutingAssemblyVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            socketResponseManager.InvokeSocket(JObject.FromObject(response));

            return Task.CompletedTask;
        }
    }
}
