/*
 * Opens a cash drawer through an OPOS control object for each socket message and sends the outcome
 * back as JSON. DoWork runs open, claim, enable and open-drawer in that order. It stops at the
 * first failing step with a message that names the step and its result code, and then undoes, in
 * reverse order, only the steps that succeeded. The reply is sent on success and on failure, and
 * failures are also logged.
 */
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using Newtonsoft.Json.Linq;
using System;
using OposCashDrawer_CCO;

namespace HardwareConnector.OPOSCashDrawer
{
    public class OPOSCashDrawerHandler : IHandler
    {

        public Task Finalize()
        {
            // This handler does not have destructor
            return Task.CompletedTask;
        }


        public Task InvokeAsync(SocketMessage socketMessage, ISocketResponseManager socketResponseManager, CancellationToken cancellationToken)
        {
            Request request = socketMessage.DeserializeHandlerContent<Request>();
            Response response = DoWork(request);
            if (!response.Success)
            {
                Log.Error(response.ErrorMessage);
            }
            socketResponseManager.InvokeSocket(JObject.FromObject(response));
            return Task.CompletedTask;
        }

        private Response DoWork(Request request)
        {
            // Starting with Success false makes every early return a failure; the device name is
            // echoed back.
            var response = new Response()
            {
                DeviceName = request.DeviceName,
                Success = false
            };

            // Each flag is set once its step passed, just before the next step runs, so cleanup
            // also runs when a later step failed or threw.
            var deviceOpened = false;
            var deviceClaimed = false;
            var deviceEnabled = false;

            OPOSCashDrawerClass opos = null;
            int resultCode;
            try
            {
                // If construction throws, opos stays null, but all flags are still false, so the
                // finally block does not touch it.
                opos = new OPOSCashDrawerClass();

                resultCode = opos.Open(request.DeviceName);
                if (resultCode != (int)OPOS_ResultCode.OPOS_SUCCESS)
                {
                    response.ErrorMessage = $"Could not open device connection, response code {resultCode}";
                    return response;
                }

                deviceOpened = true;
                // TimeoutMs comes from the request and is 2000 ms unless it was set.
                resultCode = opos.ClaimDevice(request.TimeoutMs);
                if (resultCode != (int)OPOS_ResultCode.OPOS_SUCCESS)
                {
                    response.ErrorMessage = $"Could not claim device, response code {resultCode}";
                    return response;
                }

                deviceClaimed = true;
                opos.DeviceEnabled = true;
                // Reading the property back checks that enabling took effect instead of trusting
                // the assignment.
                if (!opos.DeviceEnabled)
                {
                    response.ErrorMessage = "Device is not enabled";
                    return response;
                }

                deviceEnabled = true;
                resultCode = opos.OpenDrawer();
                if (resultCode != (int) OPOS_ResultCode.OPOS_SUCCESS)
                {
                    response.ErrorMessage = $"Could not open cash drawer, response code {resultCode}";
                    return response;
                }

                response.Success = true;
            }
            catch (Exception e)
            {
                // The full exception goes to the log; only its message reaches the client.
                Log.Error(e, "OPOS threw exception");
                response.ErrorMessage = e.Message;
            }
            finally
            {
                // Release and close failures are only logged and do not change the response
                // already built.
                if (deviceEnabled)
                {
                    opos.DeviceEnabled = false;
                }
                if (deviceClaimed)
                {
                    resultCode = opos.ReleaseDevice();
                    if (resultCode != (int) OPOS_ResultCode.OPOS_SUCCESS)
                    {
                        Log.Error($"Could not release device, response code {resultCode}");
                    }
                }
                if (deviceOpened)
                {
                    resultCode = opos.Close();
                    if (resultCode != (int) OPOS_ResultCode.OPOS_SUCCESS)
                    {
                        Log.Error($"Could not close device connection, response code {resultCode}");
                    }
                }
            }
            return response;
        }
    }
}
