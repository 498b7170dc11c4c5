/*
 * Runs the EFTPepper handler through workshifts, transactions, auxiliary operations and installs,
 * each answered by a reply whose Type names its completion. NewDllPath lays out a driver folder in
 * a temp directory, and Start opens a shift on it. Trx wraps a transaction operation, End closes
 * the shift, and CallAsync sends one request and waits for a reply of the given Type. The tests
 * keep an order: a shift is started before transactions, and each transaction is committed or
 * aborted before end of day. Otherwise end of day is refused and the next start asks for recovery.
 * ResultCode is compared as a number, 10 wherever the operation is expected to go through.
 */
using System.IO.Compression;
using Newtonsoft.Json.Linq;
using Xunit;

namespace HardwareConnector.Tests;

public class EFTPepperTests
{
    /// <summary>
    /// Sent with most requests; the approved transaction's ResultString comes back as the Ok
    /// caption given here.
    /// </summary>
    private static readonly object Captions = new
    {
        LblOkTransactionResultText = "Approved", LblDeclineTransactionResultText = "Declined"
    };

    /// <summary>A driver folder as an install leaves it: the config file and a configuration folder.</summary>
    private static string NewDllPath()
    {
        var dir = Directory.CreateTempSubdirectory("pepper").FullName;
        // The config names the config folder made next, which is where the start test later finds
        // trxHeader.txt.
        File.WriteAllText(Path.Combine(dir, "pepper_config.xml"), "<Config><JournalPath>config</JournalPath></Config>");
        Directory.CreateDirectory(Path.Combine(dir, "config"));
        return dir;
    }

    /// <summary>
    /// ConfigurationFileFolder is relative to DllPath, and with OverwriteClientHeaderAndFooterFiles
    /// set, TrxHeaderData is expected in config/trxHeader.txt.
    /// </summary>
    private static object Start(string dllPath) => new
    {
        Type = "StartWorkshift", Captions,
        StartWorkshiftRequest = new
        {
            Operation = "BeginStartWorkshift", DllPath = dllPath, ConfigurationFileFolder = "./config",
            TrxHeaderData = "Shop 12", OverwriteClientHeaderAndFooterFiles = true, OperatorNbr = 7,
            ConfigDriver = new { ComPort = 1, CashRegisterNbr = 3 }
        }
    };

    /// <summary>
    /// TrxType defaults to 10, and the recovery test passes 0. An empty amount makes the terminal
    /// ask the teller for one.
    /// </summary>
    private static object Trx(string operation, uint trxType = 10, string amount = "") => new
    {
        Type = "Transaction", Captions,
        TransactionRequest = new { Operation = operation, TrxType = trxType, Amount = amount, Currency = "EUR", MbxPosRefNbr = "POS-1" }
    };

    private static object End() => new
    {
        Type = "EndWorkshift", EndWorkshiftRequest = new { Operation = "BeginEndWorkshift" }
    };

    /// <summary>
    /// NextAsync with a type skips every reply of another Type until one matches, so progress
    /// messages in between are passed over.
    /// </summary>
    private static async Task<JObject> CallAsync(TestSocket client, object content, string type)
    {
        client.Send("EFTPepper", content);
        return await client.NextAsync(type);
    }

    [Fact]
    public async Task WorkshiftTransactionWithTellerPromptCommitAndEndOfDay()
    {
        await using var client = new TestSocket();
        var dllPath = NewDllPath();

        var start = await CallAsync(client, Start(dllPath), "StartWorkshiftComplete");
        Assert.Equal(10, (int)start["ResultCode"]);
        Assert.Contains("SHIFT OPENED", start["StartWorkshiftResponse"]["OpenReceipt"].ToString());
        Assert.Equal("Shop 12", File.ReadAllText(Path.Combine(dllPath, "config", "trxHeader.txt")));

        // No amount: the terminal asks the teller for it.
        client.Send("EFTPepper", Trx("BeginTransaction"));
        // The transaction stops at a TellerRequest instead of completing until the teller answers.
        var prompt = await client.NextAsync("TellerRequest");
        Assert.Equal("NumPad", (string)prompt["TellerRequest"]["Type"]);
        Assert.StartsWith("Enter amount", prompt["TellerRequest"]["NumPad"]["caption"].ToString());
        // The answer carries only the TellerResponse operation. The value 1250 becomes Amount
        // "1250" and prints as "12.50 EUR", so the amount is in hundredths.
        client.Send("EFTPepper", new
        {
            Type = "Transaction", TransactionRequest = new { Operation = "TellerResponse" },
            TellerResponse = new { Type = "NumPad", NumPad = new { value = "1250" } }
        });
        var trx = await client.NextAsync("TransactionComplete");
        Assert.Equal(10, (int)trx["ResultCode"]);
        Assert.Equal("Approved", (string)trx["ResultString"]);
        Assert.Equal("1250", (string)trx["TransactionResponse"]["TrxResult"]["Amount"]);
        // The MbxPosRefNbr from the request comes back inside the AdditionalParameters XML.
        Assert.Contains("<MbxPosRefNbr>POS-1</MbxPosRefNbr>", trx["TransactionResponse"]["TrxResult"]["AdditionalParameters"].ToString());
        Assert.Contains("12.50 EUR", trx["TransactionResponse"]["ReceiptOne"].ToString());
        Assert.Contains("MERCHANT COPY", trx["TransactionResponse"]["ReceiptTwo"].ToString());

        Assert.Equal(10, (int)(await CallAsync(client, Trx("CommitTransaction"), "CommitComplete"))["ResultCode"]);

        var end = await CallAsync(client, End(), "EndWorkshiftComplete");
        Assert.Equal(10, (int)end["ResultCode"]);
        Assert.Contains("SHIFT CLOSED", end["EndWorkshiftResponse"]["CloseReceipt"].ToString());
        // The end-of-day receipt counts the one committed transaction, (1), with its 12.50 net.
        Assert.Matches(@"EUR net \(1\)\s+12\.50", end["EndWorkshiftResponse"]["EndOfDayReceipt"].ToString());
    }

    [Fact]
    public async Task AuxiliaryOperationReturnsItsXmlResult()
    {
        await using var client = new TestSocket();
        Assert.Equal(10, (int)(await CallAsync(client, Start(NewDllPath()), "StartWorkshiftComplete"))["ResultCode"]);

        var aux = await CallAsync(client, new
        {
            Type = "AuxiliaryOperation", AuxiliaryRequest = new { Operation = "SystemInfo" }
        }, "AuxiliaryComplete");
        Assert.Equal(10, (int)aux["ResultCode"]);
        Assert.Contains("<State>1051</State>", aux["AuxiliaryResponse"]["XmlAdditionalParameters"].ToString());

        Assert.Equal(10, (int)(await CallAsync(client, End(), "EndWorkshiftComplete"))["ResultCode"]);
    }

    [Fact]
    public async Task UncommittedTransactionIsReportedAtNextStartAndRecovered()
    {
        await using var client = new TestSocket();
        var dllPath = NewDllPath();
        await CallAsync(client, Start(dllPath), "StartWorkshiftComplete");
        Assert.Equal(10, (int)(await CallAsync(client, Trx("BeginTransaction", amount: "500"), "TransactionComplete"))["ResultCode"]);

        // No commit: the end of day is refused and the next start asks for recovery.
        Assert.Equal(-50, (int)(await CallAsync(client, End(), "EndWorkshiftComplete"))["ResultCode"]);
        // Starting again on the same DllPath reports the uncommitted transaction through
        // RecoveryRequired.
        var start = await CallAsync(client, Start(dllPath), "StartWorkshiftComplete");
        Assert.Equal(10, (int)start["ResultCode"]);
        Assert.True(start["StartWorkshiftResponse"]["RecoveryRequired"].Value<bool>());

        // TrxType 0 with no amount recovers the pending transaction. It returns ResultCode 30 and
        // the earlier amount 500, after which end of day is accepted.
        var recovery = await CallAsync(client, Trx("BeginTransaction", trxType: 0), "TransactionComplete");
        Assert.Equal(30, (int)recovery["ResultCode"]);
        Assert.Equal("500", (string)recovery["TransactionResponse"]["TrxResult"]["Amount"]);
        Assert.Equal(10, (int)(await CallAsync(client, End(), "EndWorkshiftComplete"))["ResultCode"]);
    }

    [Fact]
    public async Task StartAndEndWorkshiftAbortsAreAnsweredWhileTheyRun()
    {
        // Each abort is sent once the operation shows it is running; a first exchange warms the
        // session up so that its replies arrive while the operation still runs.
        await using var client = new TestSocket();
        await CallAsync(client, new { Type = "VerifyHwcConnection" }, "VerifyHwcConnection");
        client.Send("EFTPepper", Start(NewDllPath()));
        // Any reply content carrying a Message field counts as the sign that the start is running,
        // whatever its Type.
        await client.NextAsync(c => c["Message"] != null);
        client.Send("EFTPepper", new { Type = "StartWorkshift", StartWorkshiftRequest = new { Operation = "AbortStartWorkshift" } });
        Assert.Equal(10, (int)(await client.NextAsync("AbortComplete"))["ResultCode"]);
        // The start's own completion still arrives after the abort has been answered.
        await client.NextAsync("StartWorkshiftComplete");

        client.Send("EFTPepper", End());
        await client.NextAsync(c => c["Message"] != null);
        client.Send("EFTPepper", new { Type = "EndWorkshift", EndWorkshiftRequest = new { Operation = "AbortEndWorkshift" } });
        Assert.Equal(10, (int)(await client.NextAsync("AbortComplete"))["ResultCode"]);
        await client.NextAsync("EndWorkshiftComplete");
    }

    [Fact]
    public async Task AbortedTransactionIsRolledBackBeforeEndOfDay()
    {
        await using var client = new TestSocket();
        await CallAsync(client, Start(NewDllPath()), "StartWorkshiftComplete");
        Assert.Equal(10, (int)(await CallAsync(client, Trx("BeginTransaction", amount: "700"), "TransactionComplete"))["ResultCode"]);
        // Aborting instead of committing lets end of day go through with 10 and no EUR net line,
        // unlike the uncommitted case that gets -50.
        Assert.Equal(10, (int)(await CallAsync(client, Trx("AbortTransaction"), "AbortComplete"))["ResultCode"]);

        var end = await CallAsync(client, End(), "EndWorkshiftComplete");
        Assert.Equal(10, (int)end["ResultCode"]);
        Assert.DoesNotContain("EUR net", end["EndWorkshiftResponse"]["EndOfDayReceipt"].ToString());
    }

    [Fact]
    public async Task PrepareAndInstallFromBase64Zip()
    {
        await using var client = new TestSocket();
        // DllPath is a pepper subfolder that does not exist yet, so the install has to create it.
        var dllPath = Path.Combine(Directory.CreateTempSubdirectory("pepperinstall").FullName, "pepper");
        var zip = new MemoryStream();
        // leaveOpen keeps the stream open, and the archive is only complete once this block
        // disposes it, so ToArray must come after the block.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        {
            using (var writer = new StreamWriter(archive.CreateEntry("pepper_config.xml").Open()))
                writer.Write("<Config/>");
            // An entry ending in a slash is a directory entry; the install is expected to produce
            // the config folder from it.
            archive.CreateEntry("config/");
        }

        // PrepareForInstall answers with a DownloadFileRequest naming DownloadToPath. The test
        // writes the archive there as base64 text, and InstallPepper reads it back through
        // SourceFile.
        var prepare = await CallAsync(client, new
        {
            Type = "InstallPepper", Captions, InstallRequest = new { Operation = "PrepareForInstall", DllPath = dllPath }
        }, "DownloadFileRequest");
        Assert.Equal(10, (int)prepare["ResultCode"]);
        var download = prepare["InstallResponse"]["DownloadToPath"].ToString();
        File.WriteAllText(download, Convert.ToBase64String(zip.ToArray()));

        var installRequest = new
        {
            Type = "InstallPepper", Captions, InstallRequest = new { Operation = "InstallPepper", DllPath = dllPath, SourceFile = download }
        };
        var install = await CallAsync(client, installRequest, "InstallComplete");
        Assert.Equal(10, (int)install["ResultCode"]);
        Assert.True(Directory.Exists(Path.Combine(dllPath, "config")));

        Assert.Equal(10, (int)(await CallAsync(client, Start(dllPath), "StartWorkshiftComplete"))["ResultCode"]);
        Assert.Equal(10, (int)(await CallAsync(client, End(), "EndWorkshiftComplete"))["ResultCode"]);

        // An archive whose extraction fails after its first file leaves the installed version in place.
        zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        {
            // Both entries carry the same name, pepper_config.xml. The install is expected to
            // report -959 and leave "<Config/>" and the config folder as they were.
            for (var i = 0; i < 2; i++)
                using (var writer = new StreamWriter(archive.CreateEntry("pepper_config.xml").Open()))
                    writer.Write("<New/>");
        }
        File.WriteAllText(download, Convert.ToBase64String(zip.ToArray()));
        Assert.Equal(-959, (int)(await CallAsync(client, installRequest, "InstallComplete"))["ResultCode"]);
        Assert.Equal("<Config/>", File.ReadAllText(Path.Combine(dllPath, "pepper_config.xml")));
        Assert.True(Directory.Exists(Path.Combine(dllPath, "config")));
    }

    [Fact]
    public async Task VerifyAnswersAndStartWithMissingDllPathFails()
    {
        await using var client = new TestSocket();
        Assert.Equal(10, (int)(await CallAsync(client, new { Type = "VerifyHwcConnection" }, "VerifyHwcConnection"))["ResultCode"]);

        // A DllPath that does not exist fails at GetPepperInstance with -953. Message names both
        // that operation and the code.
        var start = await CallAsync(client, Start(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())), "StartWorkshiftComplete");
        Assert.Equal(-953, (int)start["ResultCode"]);
        Assert.Equal("GetPepperInstance", (string)start["LastOperation"]);
        Assert.Equal("Operation GetPepperInstance failed with code -953", (string)start["Message"]);
    }
}
