/*
 * Runs one BAXI administration call for the last-result flow and gathers its events into a
 * GetLastResponseData. It follows the same steps as AdministrationListener: subscribe, call
 * Execute, await, unsubscribe. TerminalReady completes the task, and rejection or timeout faults
 * it. Unlike AdministrationListener, it also listens to LastFinancialResult, which supplies the
 * transaction values, while the local-mode event only records its result code. GetLastRequest runs
 * it twice with different AdmCode values, using a new listener each time.
 */
using System.Threading.Tasks;
using System.Threading;
using BBS.BAXI;

namespace HardwareConnector.EFTNetsBaxi
{
  public class GetLastListener 
  {
    private TaskCompletionSource<GetLastResponseData> _taskSource;
    /// <summary>
    /// All handlers of one operation write into this object. A new listener starts with it empty,
    /// which is why each call uses its own listener.
    /// </summary>
    private GetLastResponseData _getLastResponse = new GetLastResponseData();

    public Task<GetLastResponseData> Execute(GetLastRequestData req, BaxiCtrl baxi)
    {
        _taskSource = new TaskCompletionSource<GetLastResponseData>();
        // Faults the task after TimeoutMs unless it has already completed, in which case
        // TrySetException does nothing.
        Task.Run(() =>
        {
          Thread.Sleep(req.TimeoutMs);
          return;
        })
        .ContinueWith(_ =>
        {
          _taskSource.TrySetException(new TerminalOperationTimeoutException("Timeout"));
        });
        
        // Set before the call, so it is true even when the call is rejected.
        _getLastResponse.ExternalRequestSent = true;

        AdministrationArgs admArgs = BuildAdminArgs(req);
        LoggerHelper.LogBAXIInvocation("GetLastListener", "Administration", req.ToString());
        // Any return value other than 1 faults the task at once with the control's reject code and
        // text.
        var result = baxi.Administration(admArgs);
        if (result != 1)
          _taskSource.TrySetException(new TerminalOperationErrorException($"({baxi.MethodRejectCode}) {baxi.MethodRejectInfo}"));

        return _taskSource.Task;
    }

    public void SubscribeToBaxiInstance()
    {
        BAXIInstance.LocalModeEventHandler += BAXIInstance_LocalModeEventHandler;
        BAXIInstance.BaxiErrorEventHandler += BAXIInstance_BaxiErrorEventHandler;
        BAXIInstance.DisplayTextEventHandler += BAXIInstance_DisplayTextEventHandler;
        BAXIInstance.PrintTextEventHandler += BAXIInstance_PrintTextEventHandler;
        // Adds LastFinancialResult to the events that AdministrationListener uses; it is the only
        // source of the transaction values here.
        BAXIInstance.LastFinancialResultEventHandler += BAXIInstance_LastFinancialResultEventHandler;
        BAXIInstance.TerminalReadyEventHandler += BAXIInstance_TerminalReadyEventHandler;
    }

    public void DesubscribeFromBaxiInstance()
    { 
        BAXIInstance.LocalModeEventHandler -= BAXIInstance_LocalModeEventHandler;
        BAXIInstance.BaxiErrorEventHandler -= BAXIInstance_BaxiErrorEventHandler;
        BAXIInstance.DisplayTextEventHandler -= BAXIInstance_DisplayTextEventHandler;
        BAXIInstance.PrintTextEventHandler -= BAXIInstance_PrintTextEventHandler;
        BAXIInstance.LastFinancialResultEventHandler -= BAXIInstance_LastFinancialResultEventHandler;
        BAXIInstance.TerminalReadyEventHandler -= BAXIInstance_TerminalReadyEventHandler;
    }
    
    /// <summary>
    /// Copies the terminal's record of the last financial transaction. It neither sets
    /// ExternalResponseReceived nor completes the task.
    /// </summary>
    private void BAXIInstance_LastFinancialResultEventHandler(object sender, LastFinancialResultEventArgs e)
    {
        _getLastResponse.AccountType = e.AccountType;
        _getLastResponse.AccumulatorUpdate = e.AccumulatorUpdate;
        _getLastResponse.AcquirerMerchantID = e.AcquirerMerchantID;
        _getLastResponse.AED = e.AED;
        _getLastResponse.AID = e.AID;
        _getLastResponse.ATC = e.ATC;
        _getLastResponse.BankAgent = e.BankAgent;
        _getLastResponse.CardIssuerName = e.CardIssuerName;
        _getLastResponse.EncryptedPAN = e.EncryptedPAN;
        _getLastResponse.IAC = e.IAC;
        _getLastResponse.IssuerId = e.IssuerId;
        _getLastResponse.OptionalData = e.OptionalData;
        _getLastResponse.OrganisationNumber = e.OrganisationNumber;
        _getLastResponse.RejectionReason = e.RejectionReason;
        _getLastResponse.RejectionSource = e.RejectionSource;
        _getLastResponse.ResponseCode = e.ResponseCode;
        _getLastResponse.Result = e.Result;
        _getLastResponse.SequenceNumber = e.SequenceNumber;
        _getLastResponse.SessionNumber = e.SessionNumber;
        _getLastResponse.StanAuth = e.StanAuth;
        _getLastResponse.SurchargeAmount = e.SurchargeAmount;
        _getLastResponse.TCC = e.TCC;
        _getLastResponse.TerminalID = e.TerminalID;
        _getLastResponse.Timestamp = e.Timestamp;
        _getLastResponse.TipAmount = e.TipAmount;
        _getLastResponse.TotalAmount = e.TotalAmount;
        _getLastResponse.TruncatedPan = e.TruncatedPan;
        _getLastResponse.TSI = e.TSI;
        _getLastResponse.TVR = e.TVR;
        _getLastResponse.VerificationMethod = e.VerificationMethod;
    }

    private void BAXIInstance_PrintTextEventHandler(object sender, PrintTextEventArgs e)
    {
        // The first print text fills Receipt1 and later ones overwrite Receipt2.
        if(string.IsNullOrEmpty(_getLastResponse.Receipt1))
          _getLastResponse.Receipt1 = e.PrintText;
        else
          _getLastResponse.Receipt2 = e.PrintText;
    }

    private void BAXIInstance_DisplayTextEventHandler(object sender, DisplayTextEventArgs e)
    {
      // Appends each display text in arrival order.
      _getLastResponse.DisplayText += e.DisplayText;
    }

    private void BAXIInstance_BaxiErrorEventHandler(object sender, BaxiErrorEventArgs e)
    {
      _getLastResponse.ErrorCode = e.ErrorCode;
      _getLastResponse.ErrorMessage = e.ErrorString;
    }

    private void BAXIInstance_LocalModeEventHandler(object sender, LocalModeEventArgs e)
    { 
      // GetLastRequest compares this value with 1 to decide whether to make the second,
      // receipt-printing call.
      _getLastResponse.GetLastResult = e.Result;
      _getLastResponse.ExternalResponseReceived = true;
    }

    private void BAXIInstance_TerminalReadyEventHandler(object sender, TerminalReadyEventArgs e)
    {
      // Completes the task with whatever the earlier events filled in; fields of events that never
      // arrived keep their initial values.
      _taskSource.TrySetResult(_getLastResponse);
    }

    private AdministrationArgs BuildAdminArgs(GetLastRequestData req) {
      var admArgs = new AdministrationArgs();
      // OperID is fixed; AdmCode and OptionalData come from the request data.
      admArgs.OperID = "0000";
      admArgs.AdmCode = req.AdmCode;
      admArgs.OptionalData = req.OptionalData;

      return admArgs;
    }
  }
}
