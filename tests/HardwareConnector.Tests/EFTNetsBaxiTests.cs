using HardwareConnector.EFTNetsBaxi;
using Newtonsoft.Json.Linq;
using Xunit;

namespace HardwareConnector.Tests;

/// <summary>
/// The EFTNetsBaxi jobs from the till through the socket session to the BBS.BAXI stand-in. The BAXI
/// control is process-wide, so each test starts from a shut-down one (Finalize) as after a start.
/// </summary>
public class EFTNetsBaxiTests
{
    const string Handler = "EFTNetsBaxi";
    /// <summary>
    /// AdmCode sent in the reconciliation requests, both alone and as the reconcile step of a
    /// Close.
    /// </summary>
    const int Reconciliation = 0x3130;

    /// <summary>
    /// Connection settings reused by every request. The BAXI log file goes to the temp folder.
    /// </summary>
    static readonly object Open = new
    {
        OpenTimeoutMs = 3000, HostIpAddress = "127.0.0.1", HostPort = 9670, TerminalID = "T-4711",
        CurrencyCode = "EUR", EnableStoreBox = 1, LogFilePath = Path.Combine(Path.GetTempPath(), "baxi-test-log")
    };

    /// <summary>
    /// A new handler's Finalize is enough to shut the shared control down. The admin test shows
    /// that after Finalize, BAXIInstance.IsInitialized() is false.
    /// </summary>
    static async Task<TestSocket> Start()
    {
        await new EFTNetsBaxiHandler().Finalize();
        return new TestSocket();
    }

    /// <summary>
    /// The amount doubles as EntryNo. The context tags the request, and RequestAbort sends the same
    /// context to reach this transaction.
    /// </summary>
    static void Transaction(TestSocket client, int amount, string context = "c1", bool storebox = false) =>
        client.Send(Handler, new
        {
            Type = "Transaction", EntryNo = amount, OpenParameters = Open,
            TransactionParameters = new { Amount1 = amount, Type1 = 0x30, GetStoreboxToken = storebox }
        }, context);

    [Fact]
    public async Task OpenThenTransactionThenGetLastResult()
    {
        await using var client = await Start();
        // Open is copied into a JObject so the store-registration fields can be added only for
        // this request.
        var open = JObject.FromObject(Open);
        open["RegisterStoreboxStoreAfterOpen"] = true;
        open["StoreboxStoreToken"] = "S-1";
        client.Send(Handler, new { Type = "Open", EntryNo = 1, OpenParameters = open });
        // Gives the open time to reach its store registration before the closes are sent.
        await Task.Delay(1000);
        for (var entryNo = 10; entryNo <= 11; entryNo++) // the open keeps the terminal while it registers the store
        {
            client.Send(Handler, new { Type = "Close", EntryNo = entryNo, CloseParameters = new { TimeoutMs = 3000 } });
            // Each close is refused while the open still holds the terminal. The open's own reply
            // only comes after both.
            Assert.False((bool)(await client.NextAsync("Close"))["CloseResponse"]["Success"]);
        }
        var opened = (await client.NextAsync("Open"))["OpenResponse"];
        Assert.True((bool)opened["Success"], (string)opened["ErrorMessage"]);

        Transaction(client, 12550, storebox: true);
        var displays = new List<string>();
        JObject reply;
        // Collects display texts until the first message that is not a DisplayUpdate, which is the
        // transaction's reply.
        while ((string)(reply = await client.NextAsync())["Type"] == "DisplayUpdate")
            displays.Add((string)reply["DisplayUpdateResponse"]["Text"]);
        var trx = reply["TransactionResponse"];
        // The amount 12550 is in minor units, so the first display reads "Amount 125.50 EUR".
        Assert.Equal(new[] { "Amount 125.50 EUR", "Insert card", "PIN OK", "Approved" }, displays);
        Assert.Equal(1, (int)trx["Result"]);
        Assert.Equal(12550, (int)trx["TotalAmount"]);
        Assert.StartsWith("MERCHANT COPY", (string)trx["Receipt1"]);
        Assert.StartsWith("CUSTOMER COPY", (string)trx["Receipt2"]);
        Assert.Contains("Amount 125.50 EUR", (string)trx["Receipt2"]);
        // StoreboxPayload is a JSON string. Its asset holds the amount as the string "12550" and
        // the store token "S-1" given at open.
        var asset = JObject.Parse((string)trx["StoreboxPayload"])["da"]["ra2dam"]["getasset"];
        Assert.Equal("12550", (string)asset["amount"]);
        Assert.Equal("S-1", (string)asset["store"]);

        client.Send(Handler, new { Type = "GetLastResult", EntryNo = 2, GetLastResultParameters = new { TimeoutMs = 3000 } });
        var last = (await client.NextAsync("GetLastResult"))["GetLastResultResponse"];
        Assert.Equal(1, (int)last["GetLastResult"]);
        Assert.Equal(12550, (int)last["TotalAmount"]);
        // GetLastResult returns the same StanAuth and customer receipt as the transaction just
        // done.
        Assert.Equal((string)trx["StanAuth"], (string)last["StanAuth"]);
        Assert.Equal((string)trx["Receipt2"], (string)last["Receipt2"]);
    }

    [Fact]
    public async Task AdministrationAndGetLastResultOpenTheTerminalAsFirstRequest()
    {
        await using var client = await Start();
        client.Send(Handler, new { Type = "GetLastResult", EntryNo = 1, OpenParameters = Open, GetLastResultParameters = new { TimeoutMs = 3000 } });
        var last = (await client.NextAsync("GetLastResult"))["GetLastResultResponse"];
        Assert.True((bool)last["ExternalResponseReceived"], (string)last["ErrorMessage"]);
        Assert.Equal(2, (int)last["GetLastResult"]); // a fresh terminal has no last transaction

        // Shuts the control down again, so the Administration request must open the terminal
        // itself too.
        await new EFTNetsBaxiHandler().Finalize();
        client.Send(Handler, new
        {
            Type = "Administration", EntryNo = 2, OpenParameters = Open,
            AdministrationParameters = new { TimeoutMs = 3000, AdmCode = Reconciliation }
        });
        var admin = (await client.NextAsync("Administration"))["AdministrationResponse"];
        Assert.True((bool)admin["ExternalResponseReceived"], (string)admin["ErrorMessage"]);
        Assert.Equal(1, (int)admin["Result"]);
        Assert.StartsWith("RECONCILIATION", (string)admin["Receipt1"]);
        // The terminal stays open after the administration; only the Finalize below closes it.
        Assert.True(BAXIInstance.IsOpen());

        await new EFTNetsBaxiHandler().Finalize(); // shutdown closes the open terminal
        Assert.False(BAXIInstance.IsInitialized());
    }

    [Fact]
    public async Task CloseWithReconcileReportsTheTotalsAndCloses()
    {
        await using var client = await Start();
        Transaction(client, 700);
        Assert.Equal(1, (int)(await client.NextAsync("Transaction"))["TransactionResponse"]["Result"]);

        // With AutoReconcileBeforeClose, the Close runs the reconciliation first. Its reply then
        // carries an AdministrationResponse beside the CloseResponse, here totalling the single
        // 700 transaction.
        client.Send(Handler, new
        {
            Type = "Close", EntryNo = 2, CloseParameters = new { TimeoutMs = 3000, AutoReconcileBeforeClose = true },
            AdministrationParameters = new { TimeoutMs = 3000, AdmCode = Reconciliation }
        });
        var close = await client.NextAsync("Close");
        Assert.True((bool)close["CloseResponse"]["Success"], (string)close["CloseResponse"]["ErrorMessage"]);
        Assert.Equal(700, (int)close["AdministrationResponse"]["TotalAmount"]);
        Assert.Contains("Transactions 1", (string)close["AdministrationResponse"]["Receipt1"]);
        Assert.False(BAXIInstance.IsOpen());
    }

    [Fact]
    public async Task TransactionForceAbortedByANewOneGivesTheTerminalBackWhenDone()
    {
        await using var client = await Start();
        Transaction(client, 700);
        // Waits until the first transaction is in its card wait, so the second one arrives while
        // the terminal is busy.
        await client.NextAsync(m => (string)m["DisplayUpdateResponse"]?["Text"] == "Insert card");
        Transaction(client, 300, "c2");
        // The new one's refusal and the first one's approval may come in either order.
        var seen = new HashSet<string>();
        // Ends once both a Transaction reply and the first transaction's "Approved" display are
        // seen. seen.Add is true only for a type's first arrival, so only the first Transaction
        // reply is checked for an ErrorMessage.
        while (seen.Count < 2)
        {
            var reply = await client.NextAsync(m => (string)m["Type"] == "Transaction" || (string)m["DisplayUpdateResponse"]?["Text"] == "Approved");
            if (seen.Add((string)reply["Type"]) && (string)reply["Type"] == "Transaction")
                Assert.NotEqual("", (string)reply["TransactionResponse"]["ErrorMessage"]);
        }
        // Leaves time for the first transaction to finish and give the terminal back before the
        // close.
        await Task.Delay(500);

        client.Send(Handler, new { Type = "Close", EntryNo = 3, CloseParameters = new { TimeoutMs = 3000 } });
        var close = (await client.NextAsync("Close"))["CloseResponse"];
        Assert.True((bool)close["Success"], (string)close["ErrorMessage"]);
    }

    [Fact]
    public async Task TerminalEventsGoOnAfterTheTillLeavesDuringATransaction()
    {
        var left = await Start();
        Transaction(left, 700);
        await left.NextAsync(m => (string)m["DisplayUpdateResponse"]?["Text"] == "Amount 7.00 EUR");
        // The session is gone while the transaction still runs its card wait and approval.
        await left.DisposeAsync(); // its later display texts can no longer be sent
        await Task.Delay(4500); // the card wait and the rest of the transaction

        await using var client = new TestSocket();
        // A close from a new session succeeds, so the transaction ended and freed the terminal
        // even though its display texts had nowhere to go.
        client.Send(Handler, new { Type = "Close", EntryNo = 2, CloseParameters = new { TimeoutMs = 3000 } });
        var close = (await client.NextAsync("Close"))["CloseResponse"];
        Assert.True((bool)close["Success"], (string)close["ErrorMessage"]);
    }

    [Fact]
    public async Task RequestAbortCancelsTheRunningTransaction()
    {
        await using var client = await Start();
        Transaction(client, 4200, "trx");
        await client.NextAsync(m => (string)m["DisplayUpdateResponse"]?["Text"] == "Insert card");
        // Sent with the transaction's own "trx" context while it waits for the card.
        client.Send(Handler, new { Type = "RequestAbort" }, "trx");

        var trx = (await client.NextAsync("Transaction"))["TransactionResponse"];
        Assert.True((bool)trx["ReceivedExternalResponse"]);
        // The abort gives a response from the terminal with Result 2, the reason "Cancelled" and
        // no amount taken.
        Assert.Equal(2, (int)trx["Result"]);
        Assert.Equal("Cancelled", (string)trx["RejectionReason"]);
        Assert.Equal(0, (int)trx["TotalAmount"]);
    }

    [Fact]
    public async Task CloseWhenNothingIsOpenFails()
    {
        await using var client = await Start();
        // Start left nothing open and this Close carries no OpenParameters, so it fails with a
        // "not open" message.
        client.Send(Handler, new { Type = "Close", EntryNo = 1, CloseParameters = new { TimeoutMs = 3000 } });
        var close = (await client.NextAsync("Close"))["CloseResponse"];
        Assert.False((bool)close["Success"]);
        Assert.Contains("not open", (string)close["ErrorMessage"]);
    }
}
