/*
 * Base class for workshift operations. It holds the Pepper instance, log level and socket manager
 * that subclasses fill in, plus shared helpers that build responses, log and send them, push
 * Display updates and report errors. RegisterCallbacks and UnregisterCallbacks attach and detach
 * the subclass's OutputTicketEvent handler on the shared Pepper callback object. If that object is
 * null, both do nothing.
 */
using Newtonsoft.Json.Linq;
using PepperAssembly;
using Serilog;

namespace HardwareConnector.EFTPepper;

public abstract class Workshift
{
    public static ResponseEnvelope PrepareResponse(ResponseTypes type, string operationName)
    {
        return new ResponseEnvelope()
        {
            Type = type,
            LastOperation = operationName,
            StartWorkshiftResponse = new StartWorkshiftResponse(),
            EndWorkshiftResponse = new EndWorkshiftResponse()
        };
    }

    protected void SendOperationResponse(string context, ResponseEnvelope response)
    {
        VerboseLog($"{context}: {JObject.FromObject(response).ToString(Newtonsoft.Json.Formatting.None)}");
        _socketResponseManager.InvokeSocket(JObject.FromObject(response));
    }

    /// <summary>
    /// With an empty context the verbose log line starts with ": " followed by the JSON.
    /// </summary>
    protected void SendOperationResponse(ResponseEnvelope response) => SendOperationResponse("", response);

    protected void VerboseLog(string message)
    {
        if (_logLevel == LogLevel.Verbose)
        {
            Log.Information(message);
        }
    }

    /// <summary>
    /// Keeps the failing step's ResultCode and LastOperation and builds the message from them. For
    /// example, LastOperation EftOpen with code 5 gives "Operation EftOpen failed with code 5". It
    /// returns the code so callers can return it directly.
    /// </summary>
    public static int CreateErrorResponse(ref ResponseEnvelope response)
    {
        response.StartWorkshiftResponse ??= new StartWorkshiftResponse();
        response.Message = $"Operation {response.LastOperation} failed with code {response.ResultCode}";
        Serilog.Log.Error(response.Message);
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
        response.ResultCode = ResponseCodes.FailedWithException;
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
    protected void RegisterCallbacks()
    {
        var pepperCallbackObject = PepperInstance.Instance.GetPepperCallback();

        // Register Callbacks for Event Raising
        if (pepperCallbackObject != null)
        {
            // Bind the callback event to the handler
            pepperCallbackObject.RaiseOutputTicketEvent += Callback_RaiseOutputTicketEvent;
        }
    }

    protected void UnregisterCallbacks()
    {
        var pepperCallbackObject = PepperInstance.Instance.GetPepperCallback();

        if (pepperCallbackObject != null)
        {
            pepperCallbackObject.RaiseOutputTicketEvent -= Callback_RaiseOutputTicketEvent;
        }
    }

    protected abstract void Callback_RaiseOutputTicketEvent(object sender, OutputTicketEventArgs e);

    #region Variables
    /// <summary>
    /// Assigned by a subclass, as StartWorkshift.GetPepperInstance does; null! only satisfies the
    /// nullability check until then.
    /// </summary>
    protected PepperAssembly.Pepper _pepper = null!;
    protected LogLevel _logLevel = LogLevel.Normal;
    protected ISocketResponseManager? _socketResponseManager;
    #endregion
}
