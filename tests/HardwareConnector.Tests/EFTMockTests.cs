/*
 * Exercises the static EFTMock terminal through a TestSocket session: open, transactions, lookup,
 * reprint, void, cancel and close. A transaction's progress arrives as UpdateDisplay messages
 * taken from its captions, followed by one Transaction reply, so tests read replies by message
 * type. Every test opens the terminal first and closes it at the end, because the terminal's state
 * outlives a test. Each test uses its own entry numbers (9101 to 9106), so Void, retries and
 * lookups only ever meet that test's transactions.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace HardwareConnector.Tests;

/// <summary>
/// The simulated terminal is static: each test opens it, uses its own entry numbers and closes it.
/// </summary>
public class EFTMockTests
{
    /// <summary>
    /// Display texts the terminal sends come from these captions. For example, "started" and
    /// "approved" are asserted in the first test, and passing null instead makes the request fail.
    /// </summary>
    private static readonly object Captions = new
    {
        TransactionStarted = "started", TransactionSuccess = "approved", TimeoutReached = "timeout",
        CancelStarted = "cancelling", CancelSuccess = "cancelled", CancelError = "cancel failed",
        TerminalIsClosed = "closed", ForceClosing = "force closing"
    };

    /// <summary>
    /// EntryNo identifies the transaction later: Void finds it by OriginalRequestEntryNo, and a new
    /// request on the same entry number is a retry.
    /// </summary>
    private static object Trx(int amount, int entryNo, object captions) => new
    {
        Type = "Transaction", AmountIn = amount, EntryNo = entryNo, Timeout = 15000, CancelTimeout = 5000,
        Captions = captions
    };

    /// <summary>
    /// Returns the Close reply's Success flag instead of asserting it, so the failed-transaction
    /// test can poll until closing works.
    /// </summary>
    private static async Task<bool> CloseAsync(TestSocket client)
    {
        client.Send("EFTMock", new { Type = "Close" });
        return (await client.NextAsync("Close"))["Success"].Value<bool>();
    }

    private static async Task OpenAsync(TestSocket client) =>
        Assert.True((await client.CallAsync("EFTMock", new { Type = "Open" }))["Success"].Value<bool>());

    [Fact]
    public async Task ApprovedTransactionIsLookedUpReprintedVoidedAndTerminalCloses()
    {
        await using var client = new TestSocket();
        await OpenAsync(client);

        client.Send("EFTMock", Trx(250, 9101, Captions));
        Assert.Equal("started", (string)(await client.NextAsync("UpdateDisplay"))["DisplayLine"]);
        Assert.Equal("approved", (string)(await client.NextAsync("UpdateDisplay"))["DisplayLine"]);
        var trx = await client.NextAsync("Transaction");
        Assert.True(trx["Success"].Value<bool>());
        Assert.Equal(10, (int)trx["ResultCode"]);
        Assert.Equal(250, (int)trx["AmountOut"]);
        // The reference from the approved reply is the key for the lookups below.
        var reference = trx["ExternalReferenceNo"].ToString();

        var lookup = await client.CallAsync("EFTMock", new { Type = "Lookup", OriginalExternalReferenceNo = reference });
        Assert.True(lookup["OriginalSuccess"].Value<bool>());
        Assert.Equal(250, (int)lookup["AmountOut"]);

        var reprint = await client.CallAsync("EFTMock", new { Type = "Reprint" });
        Assert.Equal(trx["Receipt"].ToString(), reprint["Receipt"].ToString());

        // Void finds the transaction by its entry number. The lookup afterwards still finds it by
        // reference, now with ResultCode 40 and OriginalSuccess false.
        var voided = await client.CallAsync("EFTMock", new { Type = "Void", OriginalRequestEntryNo = 9101 });
        Assert.Equal("VOIDED", (string)voided["ResultString"]);
        var afterVoid = await client.CallAsync("EFTMock", new { Type = "Lookup", OriginalExternalReferenceNo = reference });
        Assert.Equal(40, (int)afterVoid["ResultCode"]);
        Assert.False(afterVoid["OriginalSuccess"].Value<bool>());

        Assert.True(await CloseAsync(client));
        var closed = await client.CallAsync("EFTMock", new { Type = "Lookup", OriginalExternalReferenceNo = reference });
        // Once the terminal is closed, even a lookup of a known reference fails.
        Assert.False(closed["Success"].Value<bool>());
    }

    [Fact]
    public async Task DeclinedTransactionReportsTheDeclineAndARetryOnItsEntryIsApproved()
    {
        await using var client = new TestSocket();
        await OpenAsync(client);

        // An amount of 667 is answered here as a decline: ResultCode 30 and AmountOut 0.
        client.Send("EFTMock", Trx(667, 9102, Captions));
        var trx = await client.NextAsync("Transaction");
        Assert.False(trx["Success"].Value<bool>());
        Assert.Equal(30, (int)trx["ResultCode"]);
        Assert.Equal(0, (int)trx["AmountOut"]);

        // The same entry number 9102 with 250 is approved, so a declined entry can be retried.
        client.Send("EFTMock", Trx(250, 9102, Captions));
        Assert.True((await client.NextAsync("Transaction"))["Success"].Value<bool>());
        Assert.True(await CloseAsync(client));
    }

    [Fact]
    public async Task RequestCancelEndsTheRunningTransactionAsDeclined()
    {
        await using var client = new TestSocket();
        await OpenAsync(client);

        client.Send("EFTMock", Trx(300, 9103, Captions));
        await client.NextAsync("UpdateDisplay");
        // Timing starts at the first display update. The cancel must end the transaction in under
        // 4 s, well before its 15000 Timeout.
        var started = DateTime.UtcNow;
        client.Send("EFTMock", new { Type = "RequestCancel" });

        var trx = await client.NextAsync("Transaction");
        Assert.False(trx["Success"].Value<bool>());
        Assert.Equal("DECLINED", (string)trx["ResultString"]);
        Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(4));
        Assert.True(await CloseAsync(client));
    }

    [Fact]
    public async Task FailedTransactionLeavesTheTerminalFreeToClose()
    {
        await using var client = new TestSocket();
        await OpenAsync(client);

        // Without captions the request fails after the terminal started; it unsubscribes and cancels.
        client.Send("EFTMock", Trx(100, 9104, null));
        Assert.False((await client.NextAsync("Transaction"))["Success"].Value<bool>());

        var closed = false;
        // Close is retried up to 20 times, 100 ms apart (about 2 s). The failed request's own
        // unsubscribe and cancel may finish after its reply.
        for (var i = 0; i < 20 && !closed; i++)
        {
            await Task.Delay(100);
            closed = await CloseAsync(client);
        }
        Assert.True(closed);
    }

    [Fact]
    public async Task TwoTransactionsAtOnceEachReportTheirOwnResult()
    {
        await using var client = new TestSocket();
        await OpenAsync(client);

        client.Send("EFTMock", Trx(250, 9105, Captions));
        client.Send("EFTMock", Trx(260, 9106, Captions));
        var first = await client.NextAsync("Transaction");
        var second = await client.NextAsync("Transaction");
        // The two replies may come in either order, so the amounts are sorted before they are
        // compared.
        Assert.Equal(new[] { 250, 260 }, new[] { (int)first["AmountOut"], (int)second["AmountOut"] }.Order());
        foreach (var trx in new[] { first, second })
        {
            // Each reference looks up its own amount, which shows the two concurrent transactions
            // did not overwrite each other's records.
            var lookup = await client.CallAsync("EFTMock", new { Type = "Lookup", OriginalExternalReferenceNo = trx["ExternalReferenceNo"].ToString() });
            Assert.Equal((int)trx["AmountOut"], (int)lookup["AmountOut"]);
        }
        Assert.True(await CloseAsync(client));
    }
}
