using Newtonsoft.Json.Linq;
using PepperAssembly;
using Serilog;

namespace HardwareConnector.EFTPepper;

public partial class Workshift
{
    public static ResponseEnvelope PrepareResponse(ResponseTypes type, string operationName)
    {
        return new ResponseEnvelope()
        {
            Type = type,
            LastOperation = operationName,
            StartWorkshiftResponse = new StartWorkshiftResponse()
        };
    }

    protected void SendOperationResponse(string context, ResponseEnvelope response)
    {
        VerboseLog($"{context}: {JObject.FromObject(response).ToString(Newtonsoft.Json.Formatting.None)}");
        _socketResponseManager.InvokeSocket(JObject.FromObject(response));
    }

    protected void SendOperationResponse(ResponseEnvelope response) => SendOperationResponse("", response);

    protected void VerboseLog(string message)
    {
        if (_logLevel == LogLevel.Verbose)
        {
            Log.Information(message);
        }
    }
    public static int CreateErrorResponse(ref ResponseEnvelope response)
    {
        response.StartWorkshiftResponse ??= new StartWorkshiftResponse();
        return response.ResultCode;
    }

    public static void SetErrorResponse(
        RequestEnvelope request,
        ref ResponseEnvelope response,
        Exception ex)
    {
        Log.Error($"Request: {JObject.FromObject(request).ToString(Newtonsoft.Json.Formatting.None)}");
        Log.Error($"Response: {JObject.FromObject(response).ToString(Newtonsoft.Json.Formatting.None)}");
        Log.Error(ex, $"Caught exception from StartWorkshift: {ex}");
        response.Type = ResponseTypes.StartWorkshiftComplete;
        response.ResultCode = ResponseCodes.SYSTEM_ERROR;
        response.ResultString = ex.ToString();
        response.Message = ex.Message;
        response.StartWorkshiftResponse ??= new StartWorkshiftResponse();
    }

    protected void UpdateDisplay(string message)
    {
        var display = new Display() { Message = message };
        VerboseLog(
            $"Update: {JObject.FromObject(display).ToString(Newtonsoft.Json.Formatting.None)}");
        _socketResponseManager?.InvokeSocket(JObject.FromObject(display));
    }
    #region Variables
    protected PepperAssembly.Pepper _pepper = null!;
    protected LogLevel _logLevel = LogLevel.Error;
    protected ISocketResponseManager? _socketResponseManager;
    #endregion
}
