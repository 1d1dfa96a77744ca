/*
 * Tests the direct listener's admission rules end to end, and the IpAllow entry parser and matcher
 * on their own. The first test starts DirectServer on a free port over a settings folder and talks
 * to it over HTTPS, trusting only the listener's key pin. Between requests it edits the saved
 * settings, and the assertions show each edit already applies to the next request. The other two
 * tests call IpAllow.Parse and IpAllow.Allows directly with fixed entries, and for names with a
 * resolver passed in.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;

namespace BelteZa.Tests;

/// <summary>Who the direct listener lets in: its list, the probe word, the bearer key; and the list's entries.</summary>
public class DirectGate
{
    [Fact]
    public async Task GateRefusesTheUnlistedAdmitsOneProbeOnceAndAskWantsTheKey()
    {
        var (s, folder) = RtcPaths.SqliteSettings();
        // SqliteSettings returns standard mode, so the mode and key must be set and saved before
        // StartAsync reads the folder.
        s.ConnectionMode = "direct";
        s.DirectKey = "key-1";
        s.Save(folder);
        var port = WebKit.FreePort();
        // StartAsync gives either a server or a problem text, and the assert shows that text when
        // srv is null.
        var (srv, problem) = await DirectServer.StartAsync(port, folder);
        Assert.True(srv != null, problem);
        await using var _ = srv;
        // The listener is trusted by its pin alone, as the website does.
        var handler = new SocketsHttpHandler();
        // The certificate passes only when the base64 SHA-256 of its SubjectPublicKeyInfo equals
        // srv.SpkiPin. Any other certificate fails the TLS handshake, so SendAsync throws instead
        // of returning a status.
        handler.SslOptions.RemoteCertificateValidationCallback = (_, c, _, _) =>
            c is X509Certificate2 c2 && Convert.ToBase64String(SHA256.HashData(c2.PublicKey.ExportSubjectPublicKeyInfo())) == srv.SpkiPin;
        using var http = new HttpClient(handler) { BaseAddress = new Uri($"https://127.0.0.1:{port}") };
        // Only the status code comes back. /ping is sent as a GET with no body, and every other
        // path as a POST whose body defaults to the version query.
        async Task<int> Send(string path, string? word = null, string? auth = null, string body = "{\"query\":\"version\"}")
        {
            using var req = new HttpRequestMessage(path == "/ping" ? HttpMethod.Get : HttpMethod.Post, path);
            if (path != "/ping") req.Content = new StringContent(body);
            if (word != null) req.Headers.Add("X-WELVALIO-Probe", word);
            // TryAddWithoutValidation sends the value as written, so the lower-case scheme below
            // reaches the server unchanged.
            if (auth != null) req.Headers.TryAddWithoutValidation("Authorization", auth);
            using var r = await http.SendAsync(req);
            return (int)r.StatusCode;
        }
        // Load, edit, then Save, so the listener sees the change only through the saved file.
        void Change(Action<DbSettings> change) { var x = DbSettings.Load(folder); change(x); x.Save(folder); }

        // The allow list is empty and no probe word is expected yet, so even /ping is refused.
        Assert.Equal(403, await Send("/ping"));
        // The word opens /ping alone, only when it is the expected one, and only once.
        DirectServer.ExpectProbe("word-1");
        // The expected word and the right key still get 403 on /ask, because the word opens /ping
        // alone.
        Assert.Equal(403, await Send("/ask", "word-1", "Bearer key-1"));
        Assert.Equal(403, await Send("/ping", "word-2"));
        // The first right word succeeds and, as the next line reads back, puts the caller's
        // address into DirectAllow.
        Assert.Equal(200, await Send("/ping", "word-1"));
        Assert.Equal(["127.0.0.1"], DbSettings.Load(folder).DirectAllow);
        Change(x => x.DirectAllow.Clear());
        // With the list cleared, the same word is refused again because it was used up on the
        // first success.
        Assert.Equal(403, await Send("/ping", "word-1"));

        // Listed, /ask still wants the key, spelled exactly.
        Change(x => x.DirectAllow.Add("127.0.0.0/8"));
        Assert.Equal(401, await Send("/ask"));
        Assert.Equal(401, await Send("/ask", auth: "Bearer key-2"));
        // The scheme must be "Bearer" with that exact case. "bearer" is refused like a wrong key.
        Assert.Equal(401, await Send("/ask", auth: "bearer key-1"));
        // The right key with a body that is not JSON gets 400, not 401.
        Assert.Equal(400, await Send("/ask", auth: "Bearer key-1", body: "not json"));
        Assert.Equal(200, await Send("/ask", auth: "Bearer key-1"));
        // Standard mode shuts the door on the listed too.
        Change(x => x.ConnectionMode = "standard");
        // Standard mode refuses even a listed address, on /ping as well.
        Assert.Equal(403, await Send("/ping"));
        Directory.Delete(folder, true);
    }

    [Fact]
    public void EntriesParseToOneSpellingOrNothing()
    {
        // Entries are trimmed and kept in one canonical spelling.
        Assert.Equal("10.0.0.0/8", IpAllow.Parse(" 10.0.0.0/8 "));
        // A long IPv6 form collapses to its short form.
        Assert.Equal("::1", IpAllow.Parse("0:0:0:0:0:0:0:1"));
        // Names are lowercased.
        Assert.Equal("example.com", IpAllow.Parse("Example.COM"));
        // An IPv4 prefix longer than 32 bits makes the entry invalid, so Parse gives null.
        Assert.Null(IpAllow.Parse("10.0.0.0/33"));
        Assert.Null(IpAllow.Parse("10.0.0.0/8/1"));
        Assert.Null(IpAllow.Parse("a b"));
        Assert.Null(IpAllow.Parse(""));
        // An entry of 201 characters is refused.
        Assert.Null(IpAllow.Parse(new string('a', 201)));
    }

    [Fact]
    public void AddressesSubnetsAndNamesLetInWhatTheyCover()
    {
        // The first entry cannot be parsed. The checks below still pass, so such an entry is
        // skipped and does not void the list.
        string[] list = ["not an entry", "203.0.113.5", "2001:db8::1", "198.51.96.0/20"];
        bool In(string ip) => IpAllow.Allows(IPAddress.Parse(ip), list);
        Assert.True(In("203.0.113.5"));
        // An IPv4-mapped IPv6 caller matches a plain IPv4 entry.
        Assert.True(In("::ffff:203.0.113.5"));
        Assert.False(In("203.0.113.6"));
        // The bare IPv6 entry 2001:db8::1 admits 2001:db8::ffff, which shares its first 64 bits.
        // 2001:db8:0:1::1 differs in the fourth group and is refused.
        Assert.True(In("2001:db8::ffff"));
        Assert.False(In("2001:db8:0:1::1"));
        Assert.True(In("198.51.111.255"));
        Assert.False(In("198.51.112.0"));
        // A null caller address is refused.
        Assert.False(IpAllow.Allows(null, list));
        // An IPv4 address or subnet may be written in its IPv6 form.
        Assert.True(IpAllow.Allows(IPAddress.Parse("192.0.2.9"), ["::ffff:192.0.2.9"]));
        Assert.False(IpAllow.Allows(IPAddress.Parse("192.0.2.10"), ["::ffff:192.0.2.9"]));
        Assert.True(IpAllow.Allows(IPAddress.Parse("192.0.2.9"), ["::ffff:192.0.2.0/120"]));
        Assert.False(IpAllow.Allows(IPAddress.Parse("192.0.3.9"), ["::ffff:192.0.2.0/120"]));

        // A name is looked up when asked; a lookup that fails lets nobody in.
        var name = "site-" + Guid.NewGuid().ToString("N")[..8] + ".test";
        // The name is random per run and the resolver is passed in, so only that resolver's answer
        // decides the result.
        Assert.True(IpAllow.Allows(IPAddress.Parse("192.0.2.9"), [name], _ => [IPAddress.Parse("192.0.2.9")]));
        var broken = "gone-" + Guid.NewGuid().ToString("N")[..8] + ".test";
        // A resolver that throws SocketException makes Allows return false and does not throw.
        Assert.False(IpAllow.Allows(IPAddress.Parse("192.0.2.9"), [broken], _ => throw new SocketException()));
    }
}
