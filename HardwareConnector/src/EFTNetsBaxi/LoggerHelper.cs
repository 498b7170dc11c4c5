/*
 * Static helpers that write BAXI events, requests, invocations, exceptions and info lines to
 * Serilog's static logger, each with a shared prefix.
 */
using System;
using Serilog;

namespace HardwareConnector.EFTNetsBaxi
{
  public static class LoggerHelper
  {
    public static void LogEvent(string eventName, string eventContents)
    {
      Log.Information("BAXI  ->  Event: " + eventName + ": " + eventContents);
    }
    
    public static void LogRequest(string className, string timing, string info)
    {
      // Produces text such as "BAXI  ->  Request  ->  GetLastRequest  ->  Done: EftEntryNo: 5".
      Log.Information($"BAXI  ->  Request  ->  {className}  ->  {timing}: {info}");
    }

    public static void LogBAXIInvocation(string className, string baxiMethod, string parameters)
    {
      Log.Information("BAXI  ->  BAXI Invoke  ->  " + baxiMethod + ", " + parameters);
    }
    
    public static void LogException(string className, string context, Exception exception)
    {
      // Logged at error level with the exception object attached, and the text also repeats its
      // message and stack trace.
      Log.Error(exception, $"BAXI  ->  Exception  ->  {className}: {context}  ->  {exception.Message}, stack: {exception.StackTrace}");
    }

    public static void LogInfo(string info)
    {
      Log.Information("BAXI  ->  Info  ->  " + info);
    }
  }
}
