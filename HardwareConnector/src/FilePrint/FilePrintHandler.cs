/*
 * Prints a base64-encoded file sent over the socket and always answers with a FilePrintResponse.
 * PrintFile picks SpireHandler for the Spire method and OSDefaultFileHandler for any other method,
 * checks the file type, and then prints. Any exception, including one thrown by the type check, is
 * turned into Printed false with a detailed error message.
 */
using System;
using System.Drawing.Printing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Serilog;
using Spire.License;
using Spire.Pdf;

namespace HardwareConnector.FilePrint;

public class FilePrintHandler : IHandler
{
    public Task InvokeAsync(SocketMessage socketMessage, ISocketResponseManager socketResponseManager, CancellationToken cancellationToken)
    {
        var request = socketMessage.DeserializeHandlerContent<FilePrintRequest>();

        var response = new FilePrintResponse();
        try
        {
            PrintFile(request);
            response.Printed = true;
        }
        catch (Exception e)
        {
            response.Printed      = false;
            // Joins the message, the inner exception (empty when there is none) and the stack
            // trace.
            response.ErrorMessage = e.Message + "\n\n" + e.InnerException + "\n\n" + e.StackTrace;
            Log.Warning(e, "Error from windows print spooler, printer name: " + request.PrinterName);
        }

        socketResponseManager.InvokeSocket(JObject.FromObject(response));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Normalises the extension only for the support check: ".pdf" becomes "PDF", which
    /// SpireHandler accepts. The handler's Print still gets the extension as sent. The data is
    /// decoded only after the check, so an unsupported type fails before any decoding.
    /// </summary>
    private void PrintFile(FilePrintRequest request)
    {
        IFilePrintHandler printHandler;
        switch (request.PrintMethod)
        {
            case FilePrintMethod.Spire:
                printHandler = new SpireHandler();
                break;
            default:
                printHandler = new OSDefaultFileHandler();
                break;
        }
        
        // A null FileExtension throws here; InvokeAsync reports that as a failed print.
        if (!printHandler.SupportedFileType(request.FileExtension.ToUpper().TrimStart('.')))
            throw new NotSupportedException("filetype is not supported by handler");
        
        printHandler.Print(Convert.FromBase64String(request.FileData), request.FileExtension, request.PrinterName, request.ExternalLibLicenseKey);
    }

    public Task Finalize()
    {
        return Task.CompletedTask;
    }
}

public class FilePrintRequest
{
    public string          FileData              { get; set; }
    public string          FileExtension         { get; set; }
    public string          PrinterName           { get; set; }
    public string          ExternalLibLicenseKey { get; set; }
    public FilePrintMethod PrintMethod           { get; set; }
}

public class FilePrintResponse
{
    public bool   Printed      { get; set; }
    public string ErrorMessage { get; set; }
}
