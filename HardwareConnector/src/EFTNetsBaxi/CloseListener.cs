using System.Threading.Tasks;
using System.Threading;
using BBS.BAXI;

namespace HardwareConnector.EFTNetsBaxi
{
  /// <summary>
  /// Closes the terminal with a synchronous call. The returned task is normally already complete by
  /// the time it is handed back.
  /// </summary>
  class CloseListener 
  {
    private TaskCompletionSource<CloseResponseData> _taskSource;
    
    public Task < CloseResponseData > Execute(CloseRequestData req, BaxiCtrl baxi) 
    {
      _taskSource = new TaskCompletionSource < CloseResponseData > ();
      Task.Run(() => 
          {
            // The timer outlives the call. Its later timeout is ignored because the result is
            // already set.
            Thread.Sleep(req.TimeoutMs);
            return;
          })
        .ContinueWith(_ => 
        {
          _taskSource.TrySetException(new TerminalOperationTimeoutException("Timeout"));
        });

      LoggerHelper.LogBAXIInvocation("CloseListener", "Close", "");
      // Note: We don't want to use the async version of the close method, because we need a synchronous call to the
      // method so we can get rid of the terminal lock before continuing. This gets important if we've had problems
      // talking to the terminal and are trying to reset.
      baxi.Close();
      // Resolve the task
      _taskSource.TrySetResult(new CloseResponseData() {Success = true});
      return _taskSource.Task;
    }
  }
}
