/*
 * Checks three hardware handlers. The cash drawer and file print tests go through a TestSocket
 * session, with drawer names given in the OPOS_CASH_DRAWERS environment variable. The RawPrint
 * test calls RawPrintHandler directly. Its fake spooler records the printer and bytes and returns
 * a preset result, and its fake response manager collects each reply, so neither a socket nor a
 * printer is involved.
 */
using HardwareConnector.RawPrint;
using Newtonsoft.Json.Linq;
using Xunit;

namespace HardwareConnector.Tests;

public class PrintAndDrawerTests
{
    [Fact]
    public async Task CashDrawerOpensAKnownDrawerAndRefusesAnEmptyName()
    {
        // Names are separated by semicolons and set before the session starts. The variable stays
        // set for the process, and tests run one after another.
        Environment.SetEnvironmentVariable("OPOS_CASH_DRAWERS", "FrontDrawer;BackDrawer");
        await using var client = new TestSocket();

        var opened = await client.CallAsync("OPOSCashDrawer", new { DeviceName = "BackDrawer" });
        // ErrorMessage is the assertion's message, so a failure shows the handler's own text.
        Assert.True(opened["Success"].Value<bool>(), opened["ErrorMessage"].ToString());
        Assert.Equal("BackDrawer", (string)opened["DeviceName"]);

        var refused = await client.CallAsync("OPOSCashDrawer", new { DeviceName = "" });
        Assert.False(refused["Success"].Value<bool>());
        Assert.Contains("Could not open device connection", refused["ErrorMessage"].ToString());
    }

    [Fact]
    public async Task FilePrintWithSpireRefusesAFileThatIsNotAPdf()
    {
        await using var client = new TestSocket();
        // Base64 of plain text with a .txt extension; with PrintMethod Spire the handler refuses
        // it and reports Printed false.
        var reply = await client.CallAsync("FilePrint", new
        {
            FileData = Convert.ToBase64String("plain text"u8.ToArray()), FileExtension = ".txt",
            PrinterName = "Office", PrintMethod = "Spire"
        });
        Assert.False(reply["Printed"].Value<bool>());
        Assert.Contains("filetype is not supported", reply["ErrorMessage"].ToString());
    }

    private sealed class Spooler : IPrintSpooler
    {
        public (bool success, int errorCode) Result;
        public string Printer;
        public byte[] Bytes;

        /// <summary>
        /// Keeps only the first nLength bytes, so the check sees exactly the length the handler
        /// passed, not the whole buffer.
        /// </summary>
        public (bool success, int errorCode) SendBytesToPrinter(string szPrinterName, byte[] bytes, int nLength)
        {
            Printer = szPrinterName;
            Bytes = bytes[..nLength];
            return Result;
        }
    }

    private sealed class Replies : ISocketResponseManager
    {
        public readonly List<JObject> Sent = new();
        public void InvokeSocket(JObject content) => Sent.Add(content);
    }

    private static async Task<JObject> RawPrintAsync(Spooler spooler, byte[] job)
    {
        // Built as the session would deliver it: PrinterName and the job as base64 in the handler
        // content.
        var message = new SocketMessage
        {
            Id = 1, Context = "c1", Handler = "RawPrint", Type = MessageType.Handler,
            HandlerContent = new HandlerContent
            {
                Content = JObject.FromObject(new { PrinterName = "Receipts", PrintJob = Convert.ToBase64String(job) })
            }
        };
        var replies = new Replies();
        await new RawPrintHandler(spooler).InvokeAsync(message, replies, CancellationToken.None);
        // Fails unless the handler sent exactly one reply.
        return Assert.Single(replies.Sent);
    }

    [Fact]
    public async Task RawPrintSendsTheDecodedBytesAndReportsTheSpoolersFailure()
    {
        var spooler = new Spooler { Result = (true, 0) };
        var ok = await RawPrintAsync(spooler, new byte[] { 0x1B, 0x40, 0x41, 0x0A });
        Assert.True(ok["success"].Value<bool>());
        Assert.Equal("Receipts", spooler.Printer);
        Assert.Equal(new byte[] { 0x1B, 0x40, 0x41, 0x0A }, spooler.Bytes);

        // The spooler's error code is reported as errorText in string form, 1801 as "1801".
        spooler.Result = (false, 1801);
        var failed = await RawPrintAsync(spooler, new byte[] { 0x41 });
        Assert.False(failed["success"].Value<bool>());
        Assert.Equal("1801", (string)failed["errorText"]);
    }
}
