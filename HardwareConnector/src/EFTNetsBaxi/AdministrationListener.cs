/*
 * Runs one BAXI administration operation and gathers its events into a single awaited
 * AdministrationResponseData. The caller subscribes the listener to the shared BAXIInstance
 * events, calls Execute, awaits the task and then unsubscribes. While subscribed, incoming events
 * fill _adminResponse, and the TerminalReady event completes the task with it. The task faults
 * instead when the BAXI call is rejected or when the timeout runs out first. Whichever of result,
 * rejection or timeout comes first wins, because later Try* calls on a completed source do
 * nothing.
 */
using System.Threading.Tasks;
using System.Threading;
using BBS.BAXI;

namespace HardwareConnector.EFTNetsBaxi
{
  public class AdministrationListener 
  {
    /// <summary>
    /// Completed once, by whichever of TerminalReady, rejection or timeout comes first. Execute
    /// replaces it, so one listener serves one operation at a time.
    /// </summary>
    private TaskCompletionSource<AdministrationResponseData> _taskSource;
    /// <summary>
    /// Collects event data for the whole operation. It is created with the listener and Execute
    /// does not reset it, so the callers create a new listener for each operation.
    /// </summary>
    private AdministrationResponseData _adminResponse = new AdministrationResponseData();

    public Task<AdministrationResponseData> Execute(Request req, BaxiCtrl baxi)
    {
        _taskSource = new TaskCompletionSource<AdministrationResponseData>();
        // The timer sleeps on a thread-pool thread for TimeoutMs and then tries to fault the task.
        // With 30000 it fires after 30 s unless TerminalReady came first. ContinueWith also runs
        // if the sleep throws on a negative value other than -1. A value of -1 sleeps forever, so
        // there is no timeout.
        Task.Run(() =>
        {
          Thread.Sleep(req.AdministrationParameters.TimeoutMs);
          return;
        })
        .ContinueWith(_ =>
        {
          _taskSource.TrySetException(new TerminalOperationTimeoutException("Timeout"));
        });

        AdministrationArgs adminArgs = BuildAdministrationArgs(req.AdministrationParameters);        
        // Set before the call, so a response built from this object shows the request went out
        // even if the terminal never answers.
        _adminResponse.ExternalRequestSent = true;
        LoggerHelper.LogBAXIInvocation("AdministrationListener", "Administration", req.ToString());

        // Any return value other than 1 counts as a rejection. The reject code and text are read
        // from the control straight after the call.
        var result = baxi.Administration(adminArgs);
        if (result != 1)
          _taskSource.TrySetException(new TerminalOperationErrorException($"({baxi.MethodRejectCode}) {baxi.MethodRejectInfo}"));

        return _taskSource.Task;
    }

    /// <summary>
    /// Must run before Execute, or events raised during the call are lost. The events are static on
    /// BAXIInstance, so every listener subscribed at that moment receives them.
    /// </summary>
    public void SubscribeToBaxiInstance()
    {
        BAXIInstance.LocalModeEventHandler += BAXIInstance_LocalModeEventHandler;
        BAXIInstance.BaxiErrorEventHandler += BAXIInstance_BaxiErrorEventHandler;
        BAXIInstance.DisplayTextEventHandler += BAXIInstance_DisplayTextEventHandler;
        BAXIInstance.PrintTextEventHandler += BAXIInstance_PrintTextEventHandler;
        BAXIInstance.TerminalReadyEventHandler += BAXIInstance_TerminalReadyEventHandler;
    }

    /// <summary>
    /// Removes exactly the handlers that SubscribeToBaxiInstance added. Callers do this in a
    /// finally block so no handler stays attached to the shared events.
    /// </summary>
    public void DesubscribeFromBaxiInstance()
    { 
        BAXIInstance.LocalModeEventHandler -= BAXIInstance_LocalModeEventHandler;
        BAXIInstance.BaxiErrorEventHandler -= BAXIInstance_BaxiErrorEventHandler;
        BAXIInstance.DisplayTextEventHandler -= BAXIInstance_DisplayTextEventHandler;
        BAXIInstance.PrintTextEventHandler -= BAXIInstance_PrintTextEventHandler;
        BAXIInstance.TerminalReadyEventHandler -= BAXIInstance_TerminalReadyEventHandler;
    }

    private void BAXIInstance_PrintTextEventHandler(object sender, PrintTextEventArgs e)
    {
        // The first print text fills Receipt1 and each later one overwrites Receipt2. With three
        // prints, only the first and the last are kept.
        if (string.IsNullOrEmpty(_adminResponse.Receipt1))
          _adminResponse.Receipt1 = e.PrintText;
        else
          _adminResponse.Receipt2 = e.PrintText;
    }

    private void BAXIInstance_DisplayTextEventHandler(object sender, DisplayTextEventArgs e)
    {
        // Display texts are joined in arrival order with no separator.
        _adminResponse.DisplayText += e.DisplayText;
    }

    private void BAXIInstance_BaxiErrorEventHandler(object sender, BaxiErrorEventArgs e)
    {
        // A later error event overwrites an earlier one.
        _adminResponse.ErrorCode = e.ErrorCode;
        _adminResponse.ErrorMessage = e.ErrorString;
    }

    private void BAXIInstance_LocalModeEventHandler(object sender, LocalModeEventArgs e)
    {
        _adminResponse.AccountType = e.AccountType;
        _adminResponse.AccumulatorUpdate = e.AccumulatorUpdate;
        _adminResponse.AcquirerMerchantID = e.AcquirerMerchantID;
        _adminResponse.AED = e.AED;
        _adminResponse.AID = e.AID;
        _adminResponse.ATC = e.ATC;
        _adminResponse.BankAgent = e.BankAgent;
        _adminResponse.CardIssuerName = e.CardIssuerName;
        _adminResponse.EncryptedPAN = e.EncryptedPAN;
        _adminResponse.IAC = e.IAC;
        _adminResponse.IssuerId = e.IssuerId;
        _adminResponse.LocalModeResultData = e.LocalModeResultData;
        _adminResponse.OptionalData = e.OptionalData;
        _adminResponse.OrganisationNumber = e.OrganisationNumber;
        _adminResponse.RejectionReason = e.RejectionReason;
        _adminResponse.RejectionSource = e.RejectionSource;
        _adminResponse.ResponseCode = e.ResponseCode;
        _adminResponse.Result = e.Result;
        _adminResponse.SequenceNumber = e.SequenceNumber;
        _adminResponse.SessionNumber = e.SessionNumber;
        _adminResponse.StanAuth = e.StanAuth;
        _adminResponse.SurchargeAmount = e.SurchargeAmount;
        _adminResponse.TCC = e.TCC;
        _adminResponse.TerminalID = e.TerminalID;
        _adminResponse.Timestamp = e.Timestamp;
        _adminResponse.TipAmount = e.TipAmount;
        _adminResponse.TotalAmount = e.TotalAmount;
        _adminResponse.TruncatedPan = e.TruncatedPan;
        _adminResponse.TSI = e.TSI;
        _adminResponse.TVR = e.TVR;
        _adminResponse.VerificationMethod = e.VerificationMethod;
        _adminResponse.XZCounter = e.XZCounter;
        // Marks that the terminal answered. This handler does not complete the task; TerminalReady
        // does.
        _adminResponse.ExternalResponseReceived = true;
    }

    private void BAXIInstance_TerminalReadyEventHandler(object sender, TerminalReadyEventArgs e)
    {
      _taskSource.TrySetResult(_adminResponse);
    }

    private AdministrationArgs BuildAdministrationArgs(AdministrationRequestData req) {
      var adminArgs = new AdministrationArgs();
      // OperID is a fixed string; only AdmCode and OptionalData come from the request.
      adminArgs.OperID = "0000";
      adminArgs.AdmCode = req.AdmCode;
      adminArgs.OptionalData = req.OptionalData;

      return adminArgs;
    }
  }
}
