/*
 * Runs one auxiliary utility operation on the Pepper library and sends back a single
 * AuxiliaryComplete response over the socket. PerformOperation checks the Pepper instance,
 * subscribes to the output-ticket event, calls EftUtility, and copies the result code, the
 * returned XML and any captured receipts into the response. The receipt fields are filled by
 * Callback_RaiseOutputTicketEvent and read only after EftUtility returns, so RegisterCallbacks has
 * to run before the utility call. An exception becomes a FailedWithException response. The
 * response is sent and the handler unsubscribed on every path, including a null instance.
 */
using PepperAssembly;
using Serilog;
using Newtonsoft.Json.Linq;

namespace HardwareConnector.EFTPepper;

public class Auxiliary
{
    /// <summary>
    /// Read once when the object is built. The handler builds a new Auxiliary for each request, so
    /// each request sees the library state current at that moment.
    /// </summary>
    private readonly Pepper? _pepper = PepperInstance.Instance.GetPepperInstance();
    private readonly ISocketResponseManager _socketResponseManager;
    /// <summary>
    /// Both receipts start empty and are set only by the ticket callback, so an operation that
    /// prints no ticket returns empty strings.
    /// </summary>
    private string _receiptOne = string.Empty;
    private string _receiptTwo = string.Empty;
    /// <summary>
    /// Taken from each request in PerformOperation; VerboseLog checks it.
    /// </summary>
    private LogLevel _logLevel;

    public Auxiliary(ISocketResponseManager socketResponseManager)
    {
        _socketResponseManager = socketResponseManager;
    }

    public void PerformOperation(RequestEnvelope request)
    {
        _logLevel = request.LogLevel;
        // An empty AuxResponse is created up front so DoPerformOperation can assign into it and
        // the error path still sends one. ResultCode keeps the envelope default until a step sets
        // it.
        var response = new ResponseEnvelope { Type = ResponseTypes.AuxiliaryComplete, AuxiliaryResponse = new AuxResponse() };

        try
        {
            if (CheckPepperInstance(ref response))
            {
                DoPerformOperation(request, ref response);
            }
        }
        catch (Exception ex)
        {
            SetErrorResponse(request, ref response, ex);
        }

        // Runs after success, the null-instance check or an exception alike, and before
        // unsubscribing.
        SendOperationResponse(response);
        // Also runs when CheckPepperInstance failed and RegisterCallbacks was never called.
        UnregisterCallbacks();
    }

    private void VerboseLog(string message)
    {
        if (_logLevel == LogLevel.Verbose)
        {
            Log.Information(message);
        }
    }

    private void SendOperationResponse(ResponseEnvelope response)
    {
        SendOperationResponse("Response", response);
    }

    private void SendOperationResponse(string context, ResponseEnvelope response)
    {
        // The response is serialized twice: once as a compact JSON string for the log and once as
        // the JObject that goes to the socket.
        VerboseLog($"{context}: {JObject.FromObject(response).ToString(Newtonsoft.Json.Formatting.None)}");
        _socketResponseManager.InvokeSocket(JObject.FromObject(response));
    }

    /// <summary>
    /// Logs the request and the response as they stood before the exception. It then overwrites
    /// only the result fields, so LastOperation still names the step that threw.
    /// </summary>
    private static void SetErrorResponse(RequestEnvelope request, ref ResponseEnvelope response, Exception ex)
    {
        Log.Error($"Request: {JObject.FromObject(request).ToString(Newtonsoft.Json.Formatting.None)}");
        Log.Error($"Response: {JObject.FromObject(response).ToString(Newtonsoft.Json.Formatting.None)}");
        Log.Error(ex, "Caught exception from Transaction: " + ex.Message);

        response.ResultCode = ResponseCodes.FailedWithException;
        response.ResultString = ex.ToString();
        response.Message = ex.Message;
    }

    protected void RegisterCallbacks()
    {
        // When no callback object is available nothing is subscribed, no tickets are captured, and
        // both receipts stay empty.
        var pepperCallback = PepperInstance.Instance.GetPepperCallback();
        if (pepperCallback != null)
        {
            pepperCallback.RaiseOutputTicketEvent += Callback_RaiseOutputTicketEvent;
        }
    }

    protected void UnregisterCallbacks()
    {
        var pepperCallback = PepperInstance.Instance.GetPepperCallback();
        if (pepperCallback != null)
        {
            pepperCallback.RaiseOutputTicketEvent -= Callback_RaiseOutputTicketEvent;
        }
    }

    private bool CheckPepperInstance(ref ResponseEnvelope response)
    {
        if (_pepper == null)
        {
            // Replaces the whole response and sets LastOperation to "GetPepperInstance", so the
            // client can see that the library call was never attempted.
            response = new ResponseEnvelope { Type = ResponseTypes.AuxiliaryComplete, ResultCode = ResponseCodes.PepperIsnull, ResultString = "Terminal must be opened before handling auxiliary operations.", Message = "Terminal must be opened before handling auxiliary operations.", AuxiliaryResponse = new AuxResponse(), LastOperation = "GetPepperInstance" };
            Log.Information($@"Operation [{response.LastOperation}]: returned with result code: {response.ResultCode}");
            return false;
        }

        return true;
    }

    private void DoPerformOperation(RequestEnvelope request, ref ResponseEnvelope response)
    {
        // SetLastOperation also logs, and at this point it logs the default ResultCode because the
        // utility has not run yet.
        response.SetLastOperation($"{request.AuxiliaryRequest.Operation}");
        RegisterCallbacks();

        EftUtilityResult utilityResult;
        // If this string is null, reading Length throws, and the exception is reported through
        // SetErrorResponse by PerformOperation.
        var additionalParametersLength = request.AuxiliaryRequest.XmlAdditionalParameters.Length;
        // With no extra XML the one-argument constructor is used; otherwise the operation's byte
        // value is passed together with the XML.
        if (additionalParametersLength == 0)
        {
            utilityResult = _pepper.EftUtility(new EftUtilityParam(
                (byte)request.AuxiliaryRequest.Operation
            ));
        }

        else
        {
            utilityResult = _pepper.EftUtility(new EftUtilityParam(
                (byte)request.AuxiliaryRequest.Operation,
                request.AuxiliaryRequest.XmlAdditionalParameters
            ));
        }

        response.ResultCode = utilityResult.getResultCode();
        // A null XML string from the library is sent as an empty string.
        response.AuxiliaryResponse.XmlAdditionalParameters = utilityResult.getXmlAdditionalParameters() ?? string.Empty;
        response.AuxiliaryResponse.ReceiptOne = _receiptOne ?? string.Empty;
        response.AuxiliaryResponse.ReceiptTwo = _receiptTwo ?? string.Empty;

    }

    /// <summary>
    /// A Client ticket goes to receipt one and a Merchant ticket to receipt two. A ticket of any
    /// other type goes to receipt one only when both receipts are still empty and the text is
    /// non-empty. For example, a first ticket of type "Journal" with text "X" sets _receiptOne to
    /// "X", and a later Client ticket overwrites it. A parse failure is logged with its payload and
    /// not rethrown.
    /// </summary>
    private void Callback_RaiseOutputTicketEvent(object sender, OutputTicketEventArgs e)
    {
        try
        {
            var ticket = new PepperXmlTicket();
            var receipt = ticket.ParseXmlData(e.XmlRequest);
            if (ticket.ReceiptType.Equals("Client"))
                _receiptOne = receipt;
            if (ticket.ReceiptType.Equals("Merchant"))
                _receiptTwo = receipt;

            if (_receiptOne.Equals(string.Empty) && _receiptTwo.Equals(string.Empty) &&
                !receipt.Equals(string.Empty))
                _receiptOne = receipt;

            VerboseLog("Callback: [OutputTicketEvent] " + receipt);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "OutputTicketEventArgs failed to decode the message received from Pepper." + " Payload:" + e.XmlRequest);
        }
    }
}
