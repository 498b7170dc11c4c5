/*
 * Answers a connection check by sending one VerifyHwcConnection response with ResultCode Ok over
 * the socket, completing synchronously without touching Pepper.
 */
using Newtonsoft.Json.Linq;

namespace HardwareConnector.EFTPepper
{
    public class VerifyHwcConnection
    {
        public Task ExecuteAsync(RequestEnvelope request, ISocketResponseManager socketResponseManager)
        {
            var response = new ResponseEnvelope()
            {
                Type = ResponseTypes.VerifyHwcConnection,
                LastOperation = "VerifyHwcConnection",
                ResultCode = ResponseCodes.Ok
            };
            socketResponseManager.InvokeSocket(JObject.FromObject(response));
            return Task.CompletedTask;
        }
    }
}
