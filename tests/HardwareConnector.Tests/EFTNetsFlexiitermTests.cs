/*
 * Runs the EFTNetsFlexiiterm handler over a TestSocket session against a FlexiiTerm terminal that
 * works on a fresh temporary folder. WithTerminal starts the terminal and hands a client and the
 * folder to one test. Afterwards it cancels the terminal, waits for it and deletes the folder,
 * even when the test throws. Each transaction test sends StartTransaction with that folder and
 * answers only the prompts it awaits. It ends with CommitAsync, which reads TransactionResult,
 * sends TransactionResultCommitted for the same EntryNo and checks that TransactionCompleted
 * carries the same ReceiptNo.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace HardwareConnector.Tests;

/// <summary>
/// Transactions from the till through the EFTNetsFlexiiterm handler to the FlexiiTerm stand-in
/// running on a temporary folder.
/// </summary>
public class EFTNetsFlexiitermTests
{
    /// <summary>
    /// Handler name that every message sent in this class is addressed to.
    /// </summary>
    const string Handler = "EFTNetsFlexiiterm";

    static async Task WithTerminal(Func<TestSocket, string, Task> test)
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        using var stop = new CancellationTokenSource();
        // Not awaited here: the terminal runs alongside the test until stop is cancelled in the
        // finally block.
        var terminal = FlexiiTerm.Terminal.RunAsync(folder, stop.Token);
        try
        {
            // The client is disposed inside the try, so its session ends before the terminal is
            // stopped and the folder removed.
            await using var client = new TestSocket();
            await test(client, folder);
        }
        finally
        {
            stop.Cancel();
            // Waiting for the terminal after cancelling lets it finish before its folder is
            // deleted recursively.
            await terminal;
            Directory.Delete(folder, true);
        }
    }

    static async Task<JObject> CommitAsync(TestSocket client, int entryNo)
    {
        var result = await client.NextAsync("TransactionResult");
        // The commit must name the EntryNo the transaction was started with.
        client.Send(Handler, new { Type = "TransactionResultCommitted", EntryNo = entryNo });
        Assert.Equal((string)result["ReceiptNo"], (string)(await client.NextAsync("TransactionCompleted"))["ReceiptNo"]);
        return result;
    }

    [Fact]
    public Task ApprovedTransactionRunsToCompletedWithItsPromptsAnswered() => WithTerminal(async (client, folder) =>
    {
        client.Send(Handler, new
        {
            Type = "StartTransaction", Folder = folder, EntryNo = 1, Amount = 125.50m, Tips = 5m,
            RegisterNo = "12", ReceiptNo = "3456", VerificationMethod = "ForcedSignature", TransactionType = "ForcedOffline"
        });
        Assert.Equal("457112345600", (string)(await client.NextAsync("CardData"))["CardPan"]);
        // The confirm text must show the amount as sent, 125.50, with the tips not added.
        Assert.Contains("125.50", (string)(await client.NextAsync("RequestPhoneApproval"))["TextConfirm"]);
        client.Send(Handler, new { Type = "PhoneApprovalResult", EntryNo = 1, PhoneAuthResult = "Input", ApprovalCode = "777" });
        await client.NextAsync("RequestGenericConfirm");
        client.Send(Handler, new { Type = "GenericConfirmResult", EntryNo = 1, Confirmed = true });

        var receipt = (await client.NextAsync("ReceiptData"))["ReceiptData"].ToObject<string[]>();
        // The ApprovalCode given in PhoneApprovalResult, 777, comes back as a receipt line.
        Assert.Contains("Approval code 777", receipt);
        // A reply the transaction does not wait for is only logged; the session stays open.
        client.Send(Handler, new { Type = "ReceiptDataCommitted", EntryNo = 1 });
        var result = await CommitAsync(client, 1);
        Assert.Equal("", (string)result["ErrorText"]);
        // Amount 125.50 plus Tips 5 gives the 130.50 asserted as captured.
        Assert.Equal(130.50m, (decimal)result["CapturedAmount"]);
    });

    [Fact]
    public Task AmountAboveTheLimitIsDeclined() => WithTerminal(async (client, folder) =>
    {
        // No prompt is awaited: a 6000 amount goes straight to a result with nothing captured.
        client.Send(Handler, new { Type = "StartTransaction", Folder = folder, EntryNo = 2, Amount = 6000m, RegisterNo = "12", ReceiptNo = "3457" });
        var result = await CommitAsync(client, 2);
        Assert.StartsWith("Declined", (string)result["ErrorText"]);
        Assert.Equal(0m, (decimal)result["CapturedAmount"]);
    });

    [Fact]
    public Task RequestAbortCancelsTheRunningTransaction() => WithTerminal(async (client, folder) =>
    {
        client.Send(Handler, new { Type = "StartTransaction", Folder = folder, EntryNo = 3, Amount = 10m, RegisterNo = "12", ReceiptNo = "3458", TransactionType = "ForcedOffline" });
        await client.NextAsync("RequestPhoneApproval");
        // The abort is sent while the transaction waits for phone approval; the result then
        // reports Cancelled.
        client.Send(Handler, new { Type = "RequestAbort", EntryNo = 3 });
        Assert.Equal("Cancelled", (string)(await CommitAsync(client, 3))["ErrorText"]);
    });

    [Fact]
    public Task FilesLeftByAnEarlierTransactionAreClearedFirst() => WithTerminal(async (client, folder) =>
    {
        // These files are written before StartTransaction, yet the transaction still ends with an
        // empty ErrorText.
        File.WriteAllText(Path.Combine(folder, "fejl.txt"), "Cancelled");
        File.WriteAllText(Path.Combine(folder, "slet.txt"), "");
        client.Send(Handler, new { Type = "StartTransaction", Folder = folder, EntryNo = 5, Amount = 10m, RegisterNo = "12", ReceiptNo = "3459" });
        Assert.Equal("", (string)(await CommitAsync(client, 5))["ErrorText"]);
    });

    [Fact]
    public async Task MissingFolderIsReportedAsTheResult()
    {
        await using var client = new TestSocket();
        // No terminal runs and the folder is a random path that is never created, so only
        // TransactionResult is awaited and nothing is committed.
        client.Send(Handler, new { Type = "StartTransaction", Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()), EntryNo = 4, Amount = 10m });
        Assert.Contains("not found", (string)(await client.NextAsync("TransactionResult"))["ErrorText"]);
    }
}
