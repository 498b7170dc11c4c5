using System;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using BBS.BAXI;
using Newtonsoft.Json.Linq;
using Serilog;

namespace HardwareConnector.EFTNetsBaxi
{
  /// <summary>
  /// Fetches the last transaction and, only if that succeeds, runs a second command whose receipts
  /// replace those from the fetch.
  /// </summary>
  public class GetLastRequest
  { 
    private Request _request;
    private ISocketResponseManager _socketResponseManager;
    
    public GetLastRequest(Request request, ISocketResponseManager socketResponseManager)
    {
      _request = request;
      _socketResponseManager = socketResponseManager;
    }

    public async Task ExecuteAsync()
    {
      var response = new Response()
      {
        Type = ResponseType.GetLastResult,
        EntryNo = _request.EntryNo
      };

      try
      {
        LoggerHelper.LogRequest("GetLastRequest", "Executing", $"EftEntryNo: {_request.EntryNo}");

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
          LoggerHelper.LogRequest("GetLastRequest", "BAXI or terminal not initialized, skipping", $"EftEntryNo: {_request.EntryNo}");
          response.GetLastResultResponse = new GetLastResponseData()
          {
            ExternalRequestSent = false,
            ExternalResponseReceived = false,
            ErrorMessage = "BAXI or terminal not initialized"
          };
        } else {
          response.GetLastResultResponse = await GetLastTrx();
          // A result of 1 triggers the print step. Any other value returns the fetch data without
          // receipts.
          if (response.GetLastResultResponse.GetLastResult == 1) {
            // Prints last transaction if result = ok
            var lastTrx = await PrintLastTrx();
            response.GetLastResultResponse.Receipt1 = lastTrx.Receipt1;
            response.GetLastResultResponse.Receipt2 = lastTrx.Receipt2;
          }

          LoggerHelper.LogRequest("GetLastRequest", "GetLast Done", $"EftEntryNo: {_request.EntryNo}");
        }
      } catch (Exception ex) {
        LoggerHelper.LogException(nameof(GetLastRequest), $"EftEntryNo: {_request.EntryNo}",ex);

        response.GetLastResultResponse = response.GetLastResultResponse ?? new GetLastResponseData();
        response.GetLastResultResponse.ExternalResponseReceived = false;
        response.GetLastResultResponse.ExternalRequestSent = true;
        response.GetLastResultResponse.ErrorMessage = ex.Message;
      }

      response.GetLastResultResponse.ExecutingAssemblyVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
      _socketResponseManager.InvokeSocket(JObject.FromObject(response));
    }

    private async Task<GetLastResponseData> GetLastTrx()
    {
      var getLastListener = new GetLastListener();
      var baxi = BAXIInstance.GetBaxiCtrlReference();

      try
      {
        getLastListener.SubscribeToBaxiInstance();
        // AdmCode is written into the shared request parameters, so the code from the client is
        // always overridden.
        _request.GetLastResultParameters.AdmCode = 12605;
        return await getLastListener.Execute(_request.GetLastResultParameters, baxi);
      }
      finally 
      {
        // Make sure to unsubscribe from the BAXI Events to make sure
        // we have no event handlers hanging around and duplicates registered
        getLastListener.DesubscribeFromBaxiInstance();
        BAXIInstance.ReleaseBaxiCtrlReference();
      }
    }

    private async Task<GetLastResponseData> PrintLastTrx()
    {
      var getLastListener = new GetLastListener();
      var baxi = BAXIInstance.GetBaxiCtrlReference();

      try
      {
        getLastListener.SubscribeToBaxiInstance();
        // This overwrites the code set by GetLastTrx on the same parameter object. The fetch and
        // print steps must therefore run one after the other, never at the same time.
        _request.GetLastResultParameters.AdmCode = 12604;
        return await getLastListener.Execute(_request.GetLastResultParameters, baxi);
      }
      finally 
      {
        // Make sure to unsubscribe from the BAXI Events to make sure
        // we have no event handlers hanging around and duplicates registered
        getLastListener.DesubscribeFromBaxiInstance();
        BAXIInstance.ReleaseBaxiCtrlReference();
      }
    }
  }

  /// <summary>
  /// The command code is set inside GetLastRequest, so any value sent by the client is ignored.
  /// </summary>
  public class GetLastRequestData 
  {
    public int TimeoutMs { get; set; }
    public int AdmCode { get; set; }
    public string OptionalData { get; set; } = "";
    
    public override string ToString()
    {
      var sb = new StringBuilder();
      sb.AppendLine($"Timeout: {TimeoutMs}");
      sb.AppendLine($"AdmCode: {AdmCode}");
      sb.AppendLine($"OptionalData: {OptionalData}");
      return sb.ToString();
    }
  }
}
