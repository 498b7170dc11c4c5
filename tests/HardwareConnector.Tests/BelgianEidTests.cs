using System.Diagnostics;
using System.Runtime.InteropServices;
using Newtonsoft.Json.Linq;
using Xunit;

namespace HardwareConnector.Tests;

/// <summary>
/// eID requests through the socket session to "BelgianEid", with SoftHSM2 tokens made by
/// stubs/beid-token.sh as the card: one holding the card's data, one with no card in the reader.
/// </summary>
public class BelgianEidTests
{
    private static readonly byte[] s_photo = Enumerable.Range(0, 300).Select(i => (byte)(i * 7)).ToArray();
    private static readonly Lazy<string> s_card = new(() => MakeToken("firstnames=Anna Maria ", "surname=Peeters",
        "card_number=592123456789", "address_street_and_number=Kerkstraat 12", "address_zip=2000",
        "address_municipality=Antwerpen", "DATA_FILE=identity-bytes", "ADDRESS_FILE=address-bytes", "PHOTO_FILE=@photo"));
    private static readonly Lazy<string> s_noCard = new(() => MakeToken());

    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    /// <summary>
    /// Makes a token in a temp folder and links the program folder's beidpkcs11.dll to its module.
    /// Returns its SoftHSM2 config.
    /// </summary>
    private static string MakeToken(params string[] values) => MakeToken(Directory.CreateTempSubdirectory("beid").FullName, values);

    /// <summary>Makes the token in the given folder.</summary>
    private static string MakeToken(string dir, string[] values)
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs", "beid-token.sh")))
            root = Path.GetDirectoryName(root);
        File.WriteAllBytes(Path.Combine(dir, "photo"), s_photo);
        var start = new ProcessStartInfo("sh") { WorkingDirectory = dir };
        foreach (var arg in new[] { Path.Combine(root, "stubs", "beid-token.sh"), dir }.Concat(values))
            start.ArgumentList.Add(arg.Replace("@photo", "@" + Path.Combine(dir, "photo")));
        using (var script = Process.Start(start))
        {
            script.WaitForExit();
            Assert.Equal(0, script.ExitCode);
        }

        var link = Path.Combine(AppContext.BaseDirectory, "beidpkcs11.dll");
        File.Delete(link);
        File.CreateSymbolicLink(link, Path.Combine(dir, "lib", "beidpkcs11.dll"));
        return Path.Combine(dir, "softhsm2.conf");
    }

    /// <summary>SoftHSM2 reads its config from the native environment when the module loads.</summary>
    private static void InsertCard(Lazy<string> token) => setenv("SOFTHSM2_CONF", token.Value, 1);

    [Fact]
    public async Task ReadAnswersUpdateThenTheCardData()
    {
        InsertCard(s_card);
        await using var client = new TestSocket();
        client.Send("BelgianEid", new { CardAction = "Read", PosStoreCode = "S1", CancelTimeout = 5 });

        Assert.Equal("Update", (string)(await client.NextAsync())["RspType"]);
        var data = await client.NextAsync();
        Assert.Equal("Success", (string)data["RspType"]);
        Assert.Equal("S1", (string)data["PosStoreCode"]);
        Assert.Equal("Anna Maria", (string)data["FirstName"]);
        Assert.Equal("Peeters", (string)data["LastName"]);
        Assert.Equal("592123456789", (string)data["IdCardNumber"]);
        Assert.Equal("Kerkstraat 12", (string)data["Street"]);
        Assert.Equal("2000", (string)data["PostalCode"]);
        Assert.Equal("Antwerpen", (string)data["Municipality"]);
        Assert.Equal("identity-bytes", System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(data["IdentityFile"].ToString())));
        Assert.Equal("address-bytes", System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(data["AddressFile"].ToString())));
        Assert.Equal(s_photo, Convert.FromBase64String(data["PictureFile"].ToString()));
    }

    [Fact]
    public async Task ReadWithNoCardWaitsThenCancelsAfterCancelTimeout()
    {
        InsertCard(s_noCard);
        await using var client = new TestSocket();
        var watch = Stopwatch.StartNew();
        client.Send("BelgianEid", new { CardAction = "Read", CancelTimeout = 1 });

        Assert.Equal("TokenWait", (string)(await client.NextAsync())["RspType"]);
        Assert.Equal("Cancel", (string)(await client.NextAsync())["RspType"]);
        Assert.True(watch.ElapsedMilliseconds >= 1000);
        // The wait thread releases the module just after it answers.
        await Task.Delay(1000);
    }

    [Fact]
    public async Task AWaitWhoseSessionClosedEndsAtItsTimeoutWithoutHarm()
    {
        InsertCard(s_noCard);
        await using (var client = new TestSocket())
        {
            client.Send("BelgianEid", new { CardAction = "Read", CancelTimeout = 1 });
            Assert.Equal("TokenWait", (string)(await client.NextAsync())["RspType"]);
        }
        // The wait's timeout comes after the session has closed; the next session is served.
        await Task.Delay(2000);
        await using var next = new TestSocket();
        Assert.Equal("Unknown", (string)(await next.CallAsync("BelgianEid", new { CardAction = 9 }))["RspType"]);
    }

    [Fact]
    public async Task RequestCancelEndsTheWaitWithOneCancel()
    {
        // SoftHSM2 reads its tokens only when its module loads, so the reader is left without a
        // module until the card is made.
        var dir = Directory.CreateTempSubdirectory("beid").FullName;
        setenv("SOFTHSM2_CONF", Path.Combine(dir, "softhsm2.conf"), 1);
        File.Delete(Path.Combine(AppContext.BaseDirectory, "beidpkcs11.dll"));
        await using var client = new TestSocket();
        client.Send("BelgianEid", new { CardAction = "Read", CancelTimeout = 6 });
        Assert.Equal("TokenWait", (string)(await client.NextAsync())["RspType"]);

        client.Send("BelgianEid", new { CardAction = "RequestCancel" });
        Assert.Equal("Cancel", (string)(await client.NextAsync())["RspType"]);
        // A card put in the same reader after the cancel is not read, and the cancelled wait sends
        // nothing more when its own timeout comes.
        MakeToken(dir, new[] { "firstnames=Jan", "surname=Janssens" });
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => client.NextAsync(timeoutMs: 8000));
    }

    [Fact]
    public async Task ReadOfACardWithoutAPhotoAnswersOnlyAnError()
    {
        setenv("SOFTHSM2_CONF", MakeToken("firstnames=Jan", "surname=Janssens", "card_number=591000000001",
            "address_street_and_number=Markt 1", "address_zip=9000", "address_municipality=Gent",
            "DATA_FILE=identity-bytes", "ADDRESS_FILE=address-bytes"), 1);
        await using var client = new TestSocket();
        client.Send("BelgianEid", new { CardAction = "Read", CancelTimeout = 5 });

        Assert.Equal("Update", (string)(await client.NextAsync())["RspType"]);
        Assert.Equal("Error", (string)(await client.NextAsync())["RspType"]);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => client.NextAsync(timeoutMs: 2000));
    }

    [Fact]
    public async Task CardActionWithoutACaseIsAnsweredAsUnknown()
    {
        await using var client = new TestSocket();
        var reply = await client.CallAsync("BelgianEid", new { CardAction = 9, PosStoreCode = "S1" });

        Assert.Equal("Unknown", (string)reply["RspType"]);
        Assert.Equal("S1", (string)reply["PosStoreCode"]);
    }
}
