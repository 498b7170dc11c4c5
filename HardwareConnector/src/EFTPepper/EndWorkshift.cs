/*
 * Closes the terminal session for an EndWorkshift request and sends one EndWorkshiftComplete
 * response, using state and helpers inherited from Workshift. DoEndWorkshift fetches the current
 * Pepper instance, subscribes to tickets, calls EftClose, optionally runs EftEndOfDay and
 * optionally unloads the library. It stops at the first failing step through CreateErrorResponse.
 * The ticket callback writes into one shared _receiptText, which each step clears before its
 * library call and reads afterwards, so the close and end-of-day receipts stay apart only because
 * of this order. AbortWorkshift calls no library function; it logs and replies Ok.
 */
using PepperAssembly;
using Serilog;
using System;
using EndWorkshiftResponse = HardwareConnector.EFTPepper.EndWorkshiftResponse;

namespace HardwareConnector.EFTPepper;

public class EndWorkshift : Workshift
{
    /// <summary>
    /// A single buffer for the current step's ticket; each ticket overwrites it, so only the last
    /// one parsed is kept.
    /// </summary>
    private string _receiptText = string.Empty;

    public EndWorkshift(ISocketResponseManager socketResponseManager)
    {
        _socketResponseManager = socketResponseManager;
    }

    public void CloseWorkshift(RequestEnvelope request)
    {
        _logLevel = request.LogLevel;
        var response = PrepareResponse(ResponseTypes.EndWorkshiftComplete, "EndWorkshift");

        try
        {
            DoEndWorkshift(request, ref response);
        }
        catch (Exception ex)
        {
            SetErrorResponse(request, ref response, ex);
        }

        // Sent after success or exception alike, then the handler is unsubscribed even if
        // RegisterCallbacks never ran.
        SendOperationResponse(response);
        UnregisterCallbacks();
    }

    public void AbortWorkshift(RequestEnvelope request)
    {
        var response = PrepareResponse(ResponseTypes.AbortComplete, "EftAbort");

        try
        {
            Log.Information("Abort request received.");
            response.ResultCode = ResponseCodes.Ok;
        }
        catch (Exception ex)
        {
            SetErrorResponse(request, ref response, ex);
        }

        SendOperationResponse("AbortResponse", response);
    }

    private int DoEndWorkshift(RequestEnvelope request, ref ResponseEnvelope response)
    {
        // Read at close time rather than at construction, so a library opened after this object
        // was created is still seen.
        _pepper = PepperInstance.Instance.GetPepperInstance();
        if (!CheckPepperInstance(ref response))
        {
            return response.ResultCode;
        }

        RegisterCallbacks();

        // A failed close skips both end of day and unloading; the reply carries the close result
        // code.
        if (EftClose(ref response) != ResponseCodes.EftClose.Ok)
        {
            return CreateErrorResponse(ref response);
        }

        if (EndOfDay(request, ref response) != ResponseCodes.EftEndOfDay.Ok)
        {
            return CreateErrorResponse(ref response);
        }

        // The unload result is not checked here; it becomes the final ResultCode. With neither
        // option set, the final code is ResponseCodes.EftEndOfDay.Ok.
        UnloadPepper(request, ref response);

        return response.ResultCode;
    }

    private bool CheckPepperInstance(ref ResponseEnvelope response)
    {
        if (_pepper == null)
        {
            response = new ResponseEnvelope { Type = ResponseTypes.EndWorkshiftComplete, ResultCode = ResponseCodes.PepperIsnull, ResultString = "Terminal must be opened before it can be closed.", Message = "Terminal must be opened before it can be closed.", EndWorkshiftResponse = new EndWorkshiftResponse { CloseReceipt = string.Empty, EndOfDayReceipt = string.Empty }, LastOperation = "GetPepperInstance" };
            Log.Information($@"Operation [{response.LastOperation}]: returned with result code: {response.ResultCode}");
            
            return false;
        }

        return true;
    }

    private int EftClose(ref ResponseEnvelope response)
    {
        // The logged result code is the one from before the close, because SetLastOperation logs
        // before EftClose runs.
        response.SetLastOperation("EftClose");
        UpdateDisplay(response.LastOperation);
        _receiptText = string.Empty;
        var closeResult = _pepper!.EftClose();

        response.ResultCode = closeResult.getResultCode();
        // Since we've already logged off, we don't want to flunk the operation.  The original result code would be -50, and we convert that to 10 - operation succeeded.
        if (response.ResultCode == ResponseCodes.EftClose.StateMachineError)
            response.ResultCode = ResponseCodes.EftClose.Ok;

        response.EndWorkshiftResponse.CloseReceipt = _receiptText ?? string.Empty;

        return response.ResultCode;
    }

    private int EndOfDay(RequestEnvelope request, ref ResponseEnvelope response)
    {
        // A request without EndWorkshiftRequest throws here; CloseWorkshift catches it.
        if (request.EndWorkshiftRequest.WithEndOfDayHandling)
        {
            response.SetLastOperation("EftEndOfDay");
            UpdateDisplay("End of day...");
            // Cleared first, so if end of day prints no ticket its receipt is empty.
            _receiptText = string.Empty;
            var endOfDayResult = _pepper.EftEndOfDay(request.EndWorkshiftRequest.GetEftEndOfDayParam());

            response.ResultCode = endOfDayResult.getResultCode();
            response.EndWorkshiftResponse.EndOfDayReceipt = _receiptText ?? string.Empty;
        }
        else
        {
            response.ResultCode = ResponseCodes.EftEndOfDay.Ok;
        }

        return response.ResultCode;
    }

    private int UnloadPepper(RequestEnvelope request, ref ResponseEnvelope response)
    {
        if (request.EndWorkshiftRequest.WithFinalizeLibrary)
        {
            response.SetLastOperation("UnloadLibrary");
            UpdateDisplay("Unloading Pepper Library.");
            // The value returned by UnloadPepper is stored directly as the result code.
            response.ResultCode = PepperInstance.Instance.UnloadPepper();

            Log.Information($"Operation: [{response.LastOperation}] returned with result code: {response.ResultCode}");
        }

        return response.ResultCode;
    }

    /// <summary>
    /// Any ticket, whatever its type, replaces the buffer.
    /// </summary>
    protected override void Callback_RaiseOutputTicketEvent(object sender, OutputTicketEventArgs e)
    {
        var ticket = new PepperXmlTicket();
        _receiptText = ticket.ParseXmlData(e.XmlRequest);
        VerboseLog("Callback: [OutputTicketEvent] " + _receiptText);
    }
}
