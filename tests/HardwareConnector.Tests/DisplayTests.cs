/*
 * Drives the HTMLDisplay and Display handlers through a TestSocket session and checks what reaches
 * disk, the replies and the log. Window steps fail in this environment, so each HTMLDisplay test
 * asserts on the failure text and on what was done before it, such as media and index.html written
 * under MediaHandler.MediaPath. The Display tests send without waiting for a reply. They then
 * poll, with Eventually, either a capture sink swapped in for the global Serilog logger or the
 * media folder, until the handler's queued work shows up.
 */
using System.Collections.Concurrent;
using System.Text;
using HardwareConnector.Handlers.Built_in.HTMLDisplay.Model;
using HardwareConnector.HTMLDisplay;
using Newtonsoft.Json.Linq;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Xunit;

namespace HardwareConnector.Tests;

// The display window is WinForms: here every window step fails with "could not load
// System.Windows.Forms", which the replies below carry as their error.
public class DisplayTests
{
    /// <summary>
    /// Every test here reads and writes the same folder, including index.html. xUnit runs the tests
    /// of one class one after another, so they see each other's leftovers but never race on them.
    /// </summary>
    private static string Media(string name) => Path.Combine(MediaHandler.MediaPath, name);
    private static string B64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Tries the check up to 100 times, 50 ms apart, which is about 5 s. It then returns one last
    /// check, so a condition that became true during the final delay still passes.
    /// </summary>
    private static async Task<bool> Eventually(Func<bool> check)
    {
        for (var i = 0; i < 100 && !check(); i++)
            await Task.Delay(50);
        return check();
    }

    [Fact]
    public async Task V0OpenWritesMediaBeforeTheWindowStepAndEveryV0ReplyIsAResponseV0()
    {
        await using var client = new TestSocket();
        // The image's "AQID" content comes back below as the bytes 1, 2, 3, and the HTML goes to
        // index.html.
        var open = await client.CallAsync("HTMLDisplay", new
        {
            DisplayAction = 0,
            LocalMediaInfo = new { Images = new[] { new { Name = "a.png", Base64Content = "AQID" } }, Base64Html = B64("<p>v0</p>") }
        });
        // These files exist although the open itself fails, which shows the media is written
        // before the window step.
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Media("a.png")));
        Assert.Equal("<p>v0</p>", File.ReadAllText(Media("index.html")));
        Assert.False(open["IsSuccessfull"].Value<bool>());
        Assert.Contains("System.Windows.Forms", open["Error"].ToString());
        // Only the presence of the JSON key is checked, not its value.
        Assert.True(open.ContainsKey("JSON"));

        // A Close has no page JSON either; the reader still answers it.
        var close = await client.CallAsync("HTMLDisplay", new { DisplayAction = 1 });
        Assert.False(close["IsSuccessfull"].Value<bool>());
        Assert.Contains("System.Windows.Forms", close["Error"].ToString());
    }

    [Fact]
    public async Task V1OpenWritesTheHtmlPageBeforeTheWindowStep()
    {
        await using var client = new TestSocket();
        var reply = await client.CallAsync("HTMLDisplay", new
        {
            Version = 1, DisplayAction = 0, LocalMediaInfo = new { Base64Html = B64("<p>v1</p>") }
        });
        Assert.Equal("<p>v1</p>", File.ReadAllText(Media("index.html")));
        // A Version 1 request gets a reply that carries Version 1 back.
        Assert.Equal(1, reply["Version"].Value<int>());
        Assert.False(reply["IsSuccessfull"].Value<bool>());
        Assert.Contains("System.Windows.Forms", reply["Error"].ToString());
    }

    [Fact]
    public async Task LoadWebsiteWithTheKeyboardPluginReadsItsScript()
    {
        // The plugin's script is read directly, since the LoadWebsite call below fails at the
        // window step before any page could run it.
        Assert.Contains("focusin", Plugin.VirtualKeyboard.Script());

        await using var client = new TestSocket();
        var reply = await client.CallAsync("HTMLDisplay", new
        {
            Version = 1, DisplayAction = 4, Website = "https://example.org/", Plugins = new[] { "VirtualKeyboard" }
        });
        Assert.Contains("System.Windows.Forms", reply["Error"].ToString());
    }

    [Fact]
    public async Task UnparsableRequestsAreAnsweredAndAV1CancelRunsAsASendJs()
    {
        await using var client = new TestSocket();
        // After a Version 0 request, a Version 1 request that never parsed is still answered in the Version 1 shape.
        await client.CallAsync("HTMLDisplay", new { DisplayAction = 1 });
        // "Nope" is no DisplayAction value, so the request never parses. The reply is still a
        // failure in the Version 1 shape.
        var nope = await client.CallAsync("HTMLDisplay", new { Version = 1, DisplayAction = "Nope" });
        Assert.False(nope["IsSuccessfull"].Value<bool>());
        Assert.Equal(1, nope["Version"]?.Value<int>());
        // A Version 1 request with no DisplayAction at all is answered as a failure as well.
        Assert.False((await client.CallAsync("HTMLDisplay", new { Version = 1 }))["IsSuccessfull"].Value<bool>());

        var sendJs = await client.CallAsync("HTMLDisplay", new { Version = 1, DisplayAction = 2, JsParameter = "{}" });
        var cancel = await client.CallAsync("HTMLDisplay", new { Version = 1, DisplayAction = 5 });
        Assert.Equal(1, cancel["Version"].Value<int>());
        Assert.False(cancel["IsSuccessfull"].Value<bool>());
        // The cancel (action 5) fails with exactly the error of the SendJs (action 2), which is
        // how the test shows that it takes the SendJs path.
        Assert.Equal(sendJs["Error"].ToString(), cancel["Error"].ToString());
    }

    /// <summary>
    /// Keeps each rendered message in a concurrent queue, because the test reads Lines while the
    /// handler's loop may still be logging.
    /// </summary>
    private sealed class LogCapture : ILogEventSink
    {
        public ConcurrentQueue<string> Lines { get; } = new();
        public void Emit(LogEvent logEvent) => Lines.Enqueue(logEvent.RenderMessage());
    }

    [Fact]
    public async Task DisplayRequestIsSanitisedQueuedAndRunByTheLoop()
    {
        var capture = new LogCapture();
        var previous = Log.Logger;
        // The global logger is replaced for this test only and restored in the finally block, so
        // later tests log as before.
        Log.Logger = new LoggerConfiguration().WriteTo.Sink(capture).CreateLogger();
        try
        {
            await using var client = new TestSocket();
            // The receipt mixes "\r\n" and a lone "\r". The log line checked below shows both
            // turned into "\n": "a\r\nb\rc" becomes "a\nb\nc".
            client.Send("Display", new { DisplayAction = "ShowReceipt", ReceiptText = "a\r\nb\rc", ReceiptPlacement = "Right" });

            // The failure line is the last step of the loop's run, so once it appears, the queue
            // and execute lines checked next are already logged.
            Assert.True(await Eventually(() => capture.Lines.Any(l => l.StartsWith("Action failed with:") && l.Contains("System.Windows.Forms"))));
            Assert.Contains(capture.Lines, l => l.StartsWith("WriteQueue request: ShowReceipt") && l.Contains("receipt (Right): a\nb\nc"));
            Assert.Contains("Executing Action: ShowReceipt from channel", capture.Lines);
        }
        finally
        {
            Log.Logger = previous;
        }
    }

    [Fact]
    public async Task DisplayDownloadsWriteIntoTheMediaFolder()
    {
        // Old d.bin and index.html files, the latter also written by the HTMLDisplay tests, are
        // removed so the wait cannot pass on leftovers.
        Directory.CreateDirectory(MediaHandler.MediaPath);
        File.Delete(Media("d.bin"));
        File.Delete(Media("index.html"));
        await using var client = new TestSocket();
        client.Send("Display", new { DisplayAction = "DownloadFiles", Files = new[] { new { Name = "d.bin", Base64Content = "BAU=" } } });
        client.Send("Display", new { DisplayAction = "DownloadHtmlFile", Content = B64("<p>display</p>") });

        // Each message is handed to its handler on its own, so the two may be queued in either order.
        Assert.True(await Eventually(() => File.Exists(Media("d.bin")) && File.Exists(Media("index.html"))
            && File.ReadAllBytes(Media("d.bin")).Length == 2 && File.ReadAllText(Media("index.html")).Length > 0));
        // The wait also required d.bin to hold 2 bytes and index.html to be non-empty, so these
        // reads do not meet a half-written file. "BAU=" decodes to the bytes 4, 5.
        Assert.Equal(new byte[] { 4, 5 }, File.ReadAllBytes(Media("d.bin")));
        Assert.Equal("<p>display</p>", File.ReadAllText(Media("index.html")));
    }
}
