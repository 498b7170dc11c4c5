/*
 * Tests SocketSession through TestSocket: acknowledgements, repeated ids, re-sending unacked
 * replies, closing, and the Echo, File and Mock handlers. It also calls HeaderWhitelistHandler
 * statically on Origin headers without any session. Replies are read with NextAsync. Everything
 * the session sent is inspected in client.Sent under its lock, because SendAsync adds to that list
 * under the same lock.
 */
using System.Net.WebSockets;
using HardwareConnector.Mock;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace HardwareConnector.Tests;

public class ServiceTests
{
    [Fact]
    public async Task HandlerMessageIsAckedAndARepeatedIdIsAckedButSkipped()
    {
        await using var client = new TestSocket();
        client.Send("Echo", new { text = "first" }, id: 5);
        Assert.Equal("first", (string)(await client.NextAsync())["text"]);

        // Id 5 is repeated, so that message is acked but not handled. The next reply read is
        // therefore the one for id 6.
        client.Send("Echo", new { text = "again" }, id: 5);
        client.Send("Echo", new { text = "next" }, id: 6);
        Assert.Equal("next", (string)(await client.NextAsync())["text"]);

        lock (client.Sent)
        {
            var acked = client.Sent.Where(m => m["Type"].ToString() == "Acknowledgement")
                .Select(m => m["AcknowledgeId"].Value<int>()).ToList();
            // Each incoming handler message is acked, the repeated one included, in order of
            // arrival.
            Assert.Equal(new[] { 5, 5, 6 }, acked);
            Assert.DoesNotContain(client.Sent, m => m["Type"].ToString() == "Handler" && m["HandlerContent"]["text"].ToString() == "again");
        }
    }

    [Fact]
    public async Task ReplyIsResentUntilAcked()
    {
        // With auto-ack off, no reply is acked until the test does it by hand.
        await using var client = new TestSocket(autoAck: false);
        client.Send("Echo", new { text = "x" });
        await client.NextAsync();
        // The test expects at least one re-sent copy of the unacked reply within 700 ms.
        await Task.Delay(700);
        int Copies() { lock (client.Sent) return client.Sent.Count(m => m["Type"].ToString() == "Handler"); }
        var beforeAck = Copies();
        Assert.True(beforeAck >= 2);

        // Acking the first copy's Id must stop re-sends. The count taken 500 ms after the ack must
        // not grow over the next 500 ms.
        client.Ack(client.Sent.First(m => m["Type"].ToString() == "Handler")["Id"].Value<int>());
        await Task.Delay(500);
        var afterAck = Copies();
        await Task.Delay(500);
        Assert.Equal(afterAck, Copies());
    }

    [Fact]
    public async Task MessageWithoutHandlerEndsTheSession()
    {
        // Not disposed: the session is expected to end on its own.
        var client = new TestSocket();
        // A Handler message without Handler or HandlerContent.
        client.SendRaw(new JObject { ["Id"] = 1, ["Context"] = "c1", ["Type"] = "Handler" });
        // WhenAny returns the session task only if the session ends within 5 s.
        Assert.Same(client.Session, await Task.WhenAny(client.Session, Task.Delay(5000)));
        Assert.Equal(WebSocketCloseStatus.InternalServerError, client.CloseStatus);
    }

    [Theory]
    [InlineData("https://shop.dynamics.com", true)]
    [InlineData("https://evil.example.org", false)]
    public void OriginCheckAcceptsOnlyWhitelistedHosts(string origin, bool accepted)
    {
        var context = new DefaultHttpContext();
        context.Request.Headers["Origin"] = origin;
        Assert.Equal(accepted, HeaderWhitelistHandler.IsWhitelisted(context.Request));
    }

    [Fact]
    public void WhitelistLineAcceptsItsHostAndSubdomainsOnly()
    {
        // The list file sits in the parent of the entry assembly's folder. It is deleted right
        // after loading, so the hosts must be kept in memory.
        var file = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location), "..", "url_whitelist.txt");
        File.WriteAllText(file, "shop.example\n");
        try
        {
            HeaderWhitelistHandler.LoadCustomDomainWhiteList();
        }
        finally
        {
            File.Delete(file);
        }

        // myshop.example ends with the same text but is not a subdomain, so it is refused.
        foreach (var (origin, accepted) in new[] { ("https://shop.example", true), ("https://till.shop.example", true), ("https://myshop.example", false) })
        {
            var context = new DefaultHttpContext();
            context.Request.Headers["Origin"] = origin;
            Assert.Equal(accepted, HeaderWhitelistHandler.IsWhitelisted(context.Request));
        }
    }

    [Fact]
    public async Task ClientCloseIsAnsweredWithACloseFrame()
    {
        var client = new TestSocket();
        await client.CallAsync("Echo", new { text = "x" });
        // DisposeAsync writes an empty frame that TestSocket reports as a Close, and the session
        // answers with NormalClosure.
        await client.DisposeAsync();
        Assert.Equal(WebSocketCloseStatus.NormalClosure, client.CloseStatus);
    }

    [Fact]
    public async Task EchoSendsTheContentBack()
    {
        await using var client = new TestSocket();
        var reply = await client.CallAsync("Echo", new { a = 1, b = new[] { "x" } });
        Assert.Equal(1, (int)reply["a"]);
        Assert.Equal("x", (string)reply["b"][0]);
    }

    [Fact]
    public async Task FileOperationsAndBatch()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var path = Path.Combine(dir, "a.txt");
        await using var client = new TestSocket();

        Assert.True((await client.CallAsync("File", new { operation = "writeText", path, contents = "hello" }))["success"].Value<bool>());
        Assert.Equal("hello", (string)(await client.CallAsync("File", new { operation = "readText", path }))["text"]);
        Assert.True((await client.CallAsync("File", new { operation = "exists", path }))["exists"].Value<bool>());

        var sub = Path.Combine(dir, "sub");
        // The batch runs its operations in order and answers with one merged reply. Its contents
        // list holds the single file copied into sub.
        var batch = await client.CallAsync("File", new
        {
            operation = "batch",
            batch = new object[]
            {
                new { operation = "directory.create", path = sub },
                new { operation = "copy", source = path, destination = Path.Combine(sub, "b.txt") },
                new { operation = "directory.getContents", path = sub },
                new { operation = "exists", path },
                new { operation = "exists", path = Path.Combine(sub, "b.txt") }
            }
        });
        Assert.True(batch["success"].Value<bool>());
        Assert.True(batch["exists"].Value<bool>());
        Assert.Single(batch["contents"]["files"]);

        // A failed read reports success false and an errorText naming the file.
        var missing = await client.CallAsync("File", new { operation = "readText", path = Path.Combine(dir, "none.txt") });
        Assert.False(missing["success"].Value<bool>());
        Assert.Contains("none.txt", missing["errorText"].ToString());
    }

    [Fact]
    public async Task MockSubscriberGetsTheMessageAndItsReplyReachesTheSocket()
    {
        // Clearing subscribers first drops any left by other runs; the finally block clears them
        // again.
        MockEventCoordinator.ResetEventHandler();
        MockEventCoordinator.Invoke += (_, e) =>
        {
            // The subscriber answers through the SocketResponseManager passed in the event and
            // marks its work done by setting Result.
            e.SocketResponseManager.InvokeSocket(new JObject { ["got"] = e.SocketMessage.HandlerContent.Content["ask"] });
            e.Result = Task.CompletedTask;
        };
        try
        {
            await using var client = new TestSocket();
            Assert.Equal("ping", (string)(await client.CallAsync("Mock", new { ask = "ping" }))["got"]);
        }
        finally
        {
            MockEventCoordinator.ResetEventHandler();
        }
    }
}
