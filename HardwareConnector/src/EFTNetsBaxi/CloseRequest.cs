/*
 * Handles a close request and sends one Response of type Close over the socket. When the shared
 * BAXI control is open, it can first reconcile the terminal through an AdministrationListener,
 * then closes the control through a CloseListener. Each step takes and releases the shared control
 * reference on its own. If reconciliation throws, control leaves the try block, the close is
 * skipped, and the error is reported in CloseResponse.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using BBS.BAXI;
using Newtonsoft.Json.Linq;
using Serilog;


namespace HardwareConnector.EFTNetsBaxi
{
  public class CloseRequest
  {
    private Request _request;
    private ISocketResponseManager _socketResponseManager;
    public CloseRequest(Request request, ISocketResponseManager socketResponseManager) 
    {
      _request = request;
      _socketResponseManager = socketResponseManager;
    }

    public async Task ExecuteAsync()
    {
      var response = new Response() {
        Type = ResponseType.Close,
        EntryNo = _request.EntryNo
      };

      try
      {
        LoggerHelper.LogRequest("closeRequest", "Executing", $"EftEntryNo: {_request.EntryNo}");

        // Lets close from open BAXI
        if (!BAXIInstance.IsOpen())
        {
          // Return back to caller
          LoggerHelper.LogRequest("closeRequest", "BAXI not open, skipping close", $"EftEntryNo: {_request.EntryNo}");
          // Unlike the administration and get-last paths, a closed instance is not opened here.
          // The request is answered as failed and sent at the end.
          response.CloseResponse = new CloseResponseData()
          {
            Success = false,
            ErrorMessage = "BAXI is not open, skipped close and/or reconciliation"
          };
        } 
        else
        {
          // TerminalReconciliation
          if(_request.CloseParameters.AutoReconcileBeforeClose) 
          {
            LoggerHelper.LogRequest("closeRequest", "Attempting auto reconciliation", $"EftEntryNo: {_request.EntryNo}");
            // The reconciliation result travels in the same response as AdministrationResponse,
            // next to CloseResponse.
            response.AdministrationResponse = await ReconcileTerminal(_request);
          }

          response.CloseResponse = await CloseBaxi(_request);
          LoggerHelper.LogRequest("closeRequest", "close Done", $"EftEntryNo: {_request.EntryNo}");
        }
      } catch (Exception ex) {
        LoggerHelper.LogException("closeRequest", $"EftEntryNo: {_request.EntryNo}",ex);

        // Any exception, from reconciliation or from close, marks CloseResponse as failed and
        // stores the exception message.
        response.CloseResponse = response.CloseResponse ?? new CloseResponseData();
        response.CloseResponse.Success = false;
        response.CloseResponse.ErrorMessage = ex.Message;
      }

      response.CloseResponse.ExecutingAssemblyVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
      _socketResponseManager.InvokeSocket(JObject.FromObject(response));
    }

    private async Task<CloseResponseData> CloseBaxi(Request request)
    {
      var closeListener = new CloseListener();
      var baxi = BAXIInstance.GetBaxiCtrlReference();
      try
      {
        // CloseListener closes synchronously and completes the task with Success true before
        // returning it.
        return await closeListener.Execute(request.CloseParameters, baxi);
      }
      finally 
      {
        // Release reference if it's not already released
        BAXIInstance.ReleaseBaxiCtrlReference();
      }
    }

    private async Task<AdministrationResponseData> ReconcileTerminal(Request request)
    {
			var listener = new AdministrationListener();
      var baxi = BAXIInstance.GetBaxiCtrlReference();
      try
      {
        listener.SubscribeToBaxiInstance();
        // Uses the request's AdministrationParameters, so the administration code and timeout for
        // reconciliation come from there, not from CloseParameters.
        return await listener.Execute(request, baxi);
      }
      finally 
      {
        // Make sure to unsubscribe from the BAXI Events to make sure
        // we have no event handlers hanging around and duplicates registered
        listener.DesubscribeFromBaxiInstance();
        BAXIInstance.ReleaseBaxiCtrlReference();
      }
    }
  }

  public class CloseRequestData 
  {
    /// <summary>
    /// Milliseconds given to CloseListener's timer.
    /// </summary>
    public int TimeoutMs { get; set; }
    public bool AutoReconcileBeforeClose { get; set; }
    public int AutoReconcileTimeoutMs { get; set; }
  }
}
