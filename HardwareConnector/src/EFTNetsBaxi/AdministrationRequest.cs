/*
 * Handles an administration request from start to finish and answers it with a Response of type
 * Administration sent through the socket manager. It builds the shared BAXI instance if needed and
 * opens it through OpenRequest if it is closed. It then runs an AdministrationListener against the
 * shared control. Exceptions, including rejection and timeout from the listener, are caught and
 * reported in the response's ErrorMessage instead of being propagated.
 */
using System;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using BBS.BAXI;
using Newtonsoft.Json.Linq;
using Serilog;

namespace HardwareConnector.EFTNetsBaxi
{
  public class AdministrationRequest
  {
    private Request _request;
    private ISocketResponseManager _socketResponseManager;
    public AdministrationRequest(Request request, ISocketResponseManager socketResponseManager) {
        _request = request;
        _socketResponseManager = socketResponseManager;
    }
    
    public async Task ExecuteAsync()
    {
      var response = new Response()
      {
        Type = ResponseType.Administration,
        EntryNo = _request.EntryNo
      };

      try
      {
        LoggerHelper.LogRequest(nameof(AdministrationRequest), "Executing", $"EftEntryNo: {_request.EntryNo}, AdmCode: {_request.AdministrationParameters.AdmCode}");

        // The shared instance is built once per process, also when this is the first request
        if (!BAXIInstance.IsInitialized())
          BAXIInstance.Construct();

        // If the BAXI object is not open we try to open the terminal
        if(!BAXIInstance.IsOpen())
          await new OpenRequest(_request, _socketResponseManager).InvokeTerminal();

        // If the BAXI object is still not open,
        // then we return an error response
        if(!BAXIInstance.IsOpen())
        {
          // The second check is needed because the open attempt can fail without throwing. This
          // path sends its own response, with the version set inline, and returns before the
          // common send at the end.
          LoggerHelper.LogRequest(nameof(AdministrationRequest), "BAXI or terminal not initialized, skipping", $"EftEntryNo: {_request.EntryNo}");
          response.AdministrationResponse = new AdministrationResponseData()
          {
            ExternalRequestSent = false,
            ExternalResponseReceived = false,
            ErrorMessage = "BAXI or terminal not initialized",
            ExecutingAssemblyVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString()
          };

          _socketResponseManager.InvokeSocket(JObject.FromObject(response));
          return;
        }

        var administrationListener = new AdministrationListener();
        // The control reference taken here is released in the finally block whether the listener
        // succeeds, is rejected or times out.
        var baxi = BAXIInstance.GetBaxiCtrlReference();    
        try
        {
          // Subscribing before Execute makes sure events raised during the administration call
          // reach this listener.
          administrationListener.SubscribeToBaxiInstance();  
          response.AdministrationResponse = await administrationListener.Execute(_request, baxi);
        }
        finally 
        {
          // Make sure to unsubscribe from the BAXI Events to make sure
          // we have no event handlers hanging around and duplicates registered
          administrationListener.DesubscribeFromBaxiInstance();
          BAXIInstance.ReleaseBaxiCtrlReference();
        }

        LoggerHelper.LogRequest(nameof(AdministrationRequest), "Done", $"EftEntryNo: {_request.EntryNo}");
      } catch (Exception ex) {

        LoggerHelper.LogException(nameof(AdministrationRequest), $"EftEntryNo: {_request.EntryNo}",ex);

        // Keeps any response already attached and otherwise creates one so the error can be
        // written. ExternalRequestSent is reported as true for every exception, including ones
        // thrown before the call.
        response.AdministrationResponse = response.AdministrationResponse ?? new AdministrationResponseData();
        response.AdministrationResponse.ExternalResponseReceived = false;
        response.AdministrationResponse.ExternalRequestSent = true;
        response.AdministrationResponse.ErrorMessage = ex.Message;
      }

      // Set on both the success path and the catch path before the single send.
      response.AdministrationResponse.ExecutingAssemblyVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
      _socketResponseManager.InvokeSocket(JObject.FromObject(response));
    }

    public override string ToString()
    {
      var sb = new StringBuilder();
      // Formats the administration parameters as three lines: timeout, code and optional data.
      sb.AppendLine($"Timeout: {_request.AdministrationParameters.TimeoutMs}");
      sb.AppendLine($"AdmCode: {_request.AdministrationParameters.AdmCode}");
      sb.AppendLine($"OptionalData: {_request.AdministrationParameters.OptionalData}");
      return sb.ToString();
    }
  }

  public class AdministrationRequestData {
    /// <summary>
    /// Milliseconds given to AdministrationListener's timer. The task faults with a timeout once
    /// this time has passed.
    /// </summary>
    public int TimeoutMs { get; set; }
    public int AdmCode { get; set; }
    /// <summary>
    /// Defaults to empty, so a request that leaves it out passes an empty string to the terminal.
    /// </summary>
    public string OptionalData { get; set; } = "";
  }
}
