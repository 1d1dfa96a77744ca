/*
 * Tests the three WebRTC paths inside one process: the loopback timing check, the tunnel from a
 * visitor to the owner's local site, and a database question over a data channel. The visitor is a
 * NativePeer that makes its offer and first candidate, posts them to the website and polls the
 * website for the answer. Edge then speaks the tunnel's binary frames over the opened channel.
 * HostRun sets the process environment, starts BridgeHost and restores the environment when
 * disposed. LocalSite is a small ASP.NET app that the tunnel forwards to. SqliteSettings and
 * KeyAsync build the database and the key that other test classes reuse.
 */
using System.Buffers.Binary;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using BelteZa.Rtc;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;

namespace BelteZa.Tests;

/// <summary>
/// The program reads BELTEZA_SERVER and BELTEZA_DATA from its own process, and the WebRTC peers
/// meet only inside one process, so these tests set both for the test process and run alone.
/// </summary>
[CollectionDefinition("In-process program", DisableParallelization = true)]
public sealed class InProcessProgram;

/// <summary>The three paths that use WebRTC, each with the visitor's peer in this process.</summary>
[Collection("In-process program")]
public class RtcPaths
{
    [Fact]
    public async Task LoopbackCheckAnswersWithTimings()
    {
        var (s, folder) = SqliteSettings();
        try
        {
            var r = await MethodBench.LoopbackRtcAsync(s, 5);
            Assert.True(r.Ok, r.Error);
            Assert.True(r.ConnectMs > 0 && r.AverageMs > 0);
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public async Task VisitorGetAndLargePostPassThroughTheTunnel()
    {
        await using var site = await LocalSite.StartAsync();
        await using var web = new WebsiteHost();
        using var run = await HostRun.StartAsync(web, Temp.Folder());
        using var visitor = new Visitor("tunnel");
        // The start action with the local site's port returns a link code, and the visitor's offer
        // carries that code.
        var link = await WebKit.Post(web.Address + "/api/bridge.php", new JsonObject { ["action"] = "start", ["port"] = site.Port }, await web.TokenAsync());
        await visitor.ConnectAsync(web.Address + "/rtc/offer", new JsonObject { ["link"] = (string?)link["code"] }, null);
        var edge = new Edge(visitor.Channel);

        var get = await edge.RequestAsync(1, "GET", "/hello", null);
        Assert.Equal(200, get.Status);
        Assert.Equal("hello from the site", Encoding.UTF8.GetString(get.Body));

        // 700 × 1024 = 716800 bytes. At 16384 bytes per frame, that is 44 data frames, which needs
        // several credit grants from the host.
        var upload = RandomNumberGenerator.GetBytes(700 * 1024);
        var post = await edge.RequestAsync(3, "POST", "/echo", upload);
        Assert.Equal(200, post.Status);
        // /echo returns the length and the hex SHA-256 of the bytes it got, so any lost or
        // reordered chunk shows up here.
        Assert.Equal(upload.Length + ":" + Convert.ToHexString(SHA256.HashData(upload)), Encoding.UTF8.GetString(post.Body));
        // Connected is 1 after this one visitor.
        Assert.Equal(1, run.Host.Connected);
    }

    [Fact]
    public async Task DatabaseQuestionAnsweredInFramesAndOtherQueryRefused()
    {
        await using var web = new WebsiteHost();
        var (s, folder) = SqliteSettings();
        s.Save(folder);
        using var run = await HostRun.StartAsync(web, folder);
        var key = await KeyAsync(web);
        using var visitor = new Visitor("db");
        await visitor.ConnectAsync(web.Address + "/rtc/data/offer", new JsonObject(), key);

        var frames = Channel.CreateUnbounded<JsonObject>();
        // Each message is parsed into a JSON frame and queued, so frames can be read in the order
        // they arrive.
        visitor.Channel.Message += m => frames.Writer.TryWrite(JsonNode.Parse(m)!.AsObject());
        Send(visitor.Channel, new JsonObject { ["id"] = 7, ["query"] = "first_rows", ["params"] = new JsonObject { ["table"] = "notes" } });
        // The first frame's "parts" value says how many frames to read. The first frame gets 20
        // seconds and each later one gets 5.
        var parts = new List<JsonObject> { await frames.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(20)) };
        while (parts.Count < (int)parts[0]["parts"]!) parts.Add(await frames.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.True(parts.Count > 1);
        // The frames are sorted by "part" before their data strings are joined, and only the
        // joined text is parsed as JSON.
        var answer = JsonNode.Parse(string.Concat(parts.OrderBy(p => (int)p["part"]!).Select(p => (string)p["data"]!)))!;
        Assert.Equal(7, (int)answer["id"]!);
        // 30 rows exist, but first_rows returns 20. Twenty rows of 1000 characters are large
        // enough to need more than one part.
        Assert.Equal(20, answer["rows"]!.AsArray().Count);

        // The key allows first_rows only, so "tables" is refused in a single frame.
        Send(visitor.Channel, new JsonObject { ["id"] = 8, ["query"] = "tables", ["params"] = new JsonObject() });
        var refused = await frames.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(20));
        Assert.Equal("query_not_allowed", (string)JsonNode.Parse((string)refused["data"]!)!["error"]!);
    }

    private static void Send(NativeChannel ch, JsonObject o) => Assert.True(ch.Send(Encoding.UTF8.GetBytes(o.ToJsonString())));

    /// <summary>A database of its own: one SQLite file with a table of long rows, on the standard connection.</summary>
    internal static (DbSettings, string) SqliteSettings()
    {
        var folder = Temp.Folder();
        var file = Path.Combine(folder, "shop.db");
        using (var c = new SqliteConnection("Data Source=" + file))
        {
            c.Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "CREATE TABLE notes (id INTEGER, text TEXT);" + string.Concat(Enumerable.Range(1, 30)
                .Select(i => $"INSERT INTO notes VALUES ({i}, '{new string('x', 1000)}');"));
            cmd.ExecuteNonQuery();
        }
        // Clearing the pools keeps no pooled connection holding shop.db open once this method
        // returns.
        SqliteConnection.ClearAllPools();
        // The settings are not saved here. Callers save them into the folder if the program needs
        // to read them.
        return (new DbSettings
        {
            ConnectionMode = "standard", LongPoll = false,
            Sources = [new DbSource { Name = "shop", Kind = "sqlite", File = file }],
        }, folder);
    }

    /// <summary>A key of the owner's for "first_rows" only, made as the owner makes one.</summary>
    internal static async Task<string> KeyAsync(WebsiteHost web)
    {
        // The key is limited to the shop source and the first_rows query, as the refusal test
        // relies on.
        var r = await WebKit.Post(web.Address + "/api/bridge.php", new JsonObject
        {
            ["action"] = "data_key_create", ["label"] = "shop site", ["source"] = "shop", ["queries"] = new JsonArray("first_rows"),
        }, await web.TokenAsync());
        return (string)r["key"]!;
    }

    /// <summary>The visitor's browser: a peer with one channel that offers, then takes the answer through the website.</summary>
    private sealed class Visitor : IDisposable
    {
        public readonly NativePeer Peer = new(Array.Empty<string>(), "127.0.0.1");
        public readonly NativeChannel Channel;
        /// <summary>
        /// Continuations run asynchronously, so awaiting code never runs on the peer's callback
        /// thread.
        /// </summary>
        private readonly TaskCompletionSource<string> _offer = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly TaskCompletionSource<string> _candidate = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly TaskCompletionSource _open = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public Visitor(string label)
        {
            // Only the first local description and the first candidate are kept. TrySetResult
            // ignores any later ones.
            Peer.LocalDescription += (sdp, _) => _offer.TrySetResult(sdp);
            Peer.LocalCandidate += (c, mid) => _candidate.TrySetResult(new JsonObject { ["candidate"] = c, ["sdpMid"] = mid }.ToJsonString());
            // The channel is created before SetLocalDescription, so the offer includes it.
            Channel = Peer.CreateChannel(label);
            Channel.Opened += () => _open.TrySetResult();
            Peer.SetLocalDescription();
        }

        public async Task ConnectAsync(string url, JsonObject offer, string? key)
        {
            offer["sdp"] = await _offer.Task.WaitAsync(TimeSpan.FromSeconds(5));
            // Only that first candidate is sent with the offer.
            offer["candidates"] = new JsonArray(await _candidate.Task.WaitAsync(TimeSpan.FromSeconds(5)));
            var sid = (string?)(await WebKit.Post(url, offer, key))["sid"];
            Assert.NotNull(sid);
            // The answer is polled on the same site that took the offer, at the part of the url
            // before "/rtc/".
            var site = url[..url.IndexOf("/rtc/")];
            string? answer = null;
            // The test polls until the website returns an answer sdp for this sid.
            await WebKit.Until(() => (answer = (string?)WebKit.Post(site + "/rtc/answer", new JsonObject { ["sid"] = sid }).Result["sdp"]) != null,
                () => "no answer came through the website");
            Peer.SetRemoteDescription(answer!, "answer");
            await _open.Task.WaitAsync(TimeSpan.FromSeconds(10));
        }

        public void Dispose() => Peer.Dispose();
    }

    /// <summary>The visitor's half of RtcTunnel's frames: one request at a time, keeping to the windows.</summary>
    private sealed class Edge
    {
        private readonly NativeChannel _ch;
        private readonly Channel<byte[]> _in = System.Threading.Channels.Channel.CreateUnbounded<byte[]>();

        public Edge(NativeChannel ch)
        {
            _ch = ch;
            ch.Message += m => _in.Writer.TryWrite(m);
        }

        private void Frame(byte type, int id, ReadOnlySpan<byte> payload)
        {
            // Frame layout: 1 type byte, a 4-byte big-endian request id, then the payload.
            var f = new byte[5 + payload.Length];
            f[0] = type;
            BinaryPrimitives.WriteInt32BigEndian(f.AsSpan(1), id);
            payload.CopyTo(f.AsSpan(5));
            Assert.True(_ch.Send(f));
        }

        public async Task<(int Status, byte[] Body)> RequestAsync(int id, string method, string target, byte[]? body)
        {
            var headers = new JsonObject { ["content-type"] = "application/octet-stream" };
            // content-length is sent only when there is a body.
            if (body != null) headers["content-length"] = body.Length.ToString();
            // Type 1 opens the request with its JSON head. Its "body" flag says whether body
            // frames will follow.
            Frame(1, id, Encoding.UTF8.GetBytes(new JsonObject
            { ["method"] = method, ["target"] = target, ["headers"] = headers, ["body"] = body != null }.ToJsonString()));
            // Credit starts at 0, so no body bytes go out until a type-8 frame grants some.
            long credit = 0;
            var sent = 0;
            int status = 0;
            var got = new MemoryStream();
            while (true)
            {
                while (body != null && sent < body.Length && credit > 0)
                {
                    // Each chunk is the smallest of the credit, 16 KiB and what remains. With
                    // 40000 credit that is 16384, 16384 and 7232 bytes, and then the loop waits
                    // for more credit.
                    var n = (int)Math.Min(Math.Min(credit, 16 * 1024), body.Length - sent);
                    Frame(2, id, body.AsSpan(sent, n));
                    sent += n; credit -= n;
                    // Type 3 follows immediately after the last body byte.
                    if (sent == body.Length) Frame(3, id, default);
                }
                var f = await _in.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(20));
                // Every frame must carry this request's id, because only one request is in flight.
                Assert.Equal(id, BinaryPrimitives.ReadInt32BigEndian(f.AsSpan(1)));
                var payload = f.AsSpan(5);
                switch (f[0])
                {
                    // Type 8 adds its big-endian unsigned count to the send credit.
                    case 8: credit += BinaryPrimitives.ReadUInt32BigEndian(payload); break;
                    // Type 4 carries the JSON with the status.
                    case 4: status = (int)JsonNode.Parse(payload.ToArray())!["status"]!; break;
                    case 5:
                        // Type 5 body bytes are kept, and a type-9 frame grants back exactly their
                        // length, so the sender's window reopens.
                        got.Write(payload);
                        var grant = new byte[4];
                        BinaryPrimitives.WriteUInt32BigEndian(grant, (uint)payload.Length);
                        Frame(9, id, grant);
                        break;
                    // Type 6 ends the response.
                    case 6: return (status, got.ToArray());
                    default: Assert.Fail("unexpected frame " + f[0]); break;
                }
            }
        }
    }
}

/// <summary>
/// The program's host as the app and `db serve` run it, signed in to the website, with this
/// process's settings, router and certificate folder set for it and put back afterwards.
/// </summary>
internal sealed class HostRun : IDisposable
{
    private static readonly string[] Names = ["BELTEZA_SERVER", "BELTEZA_DATA", "BELTEZA_UPNP", "XDG_DATA_HOME"];
    /// <summary>
    /// The values are captured when the object is created, before StartAsync changes them, so
    /// Dispose can restore them.
    /// </summary>
    private readonly Dictionary<string, string?> _was = Names.ToDictionary(n => n, Environment.GetEnvironmentVariable);
    private string _data = "";
    public BridgeHost Host = null!;

    public static async Task<HostRun> StartAsync(WebsiteHost web, string data, bool router = false)
    {
        var run = new HostRun { _data = data };
        Environment.SetEnvironmentVariable("BELTEZA_SERVER", web.Address);
        Environment.SetEnvironmentVariable("BELTEZA_DATA", data);
        // The router address points at the site's router only when router is true.
        Environment.SetEnvironmentVariable("BELTEZA_UPNP", router ? "127.0.0.1:" + web.Site.RouterPort : "127.0.0.1:9");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        // The host is signed in with the website's token before Start runs.
        run.Host = new BridgeHost(BridgeApi.FromToken(await web.TokenAsync()));
        run.Host.Start();
        return run;
    }

    /// <summary>Waits for a condition of the running host.</summary>
    public Task UntilAsync(Func<BridgeHost, bool> done, string what)
        => WebKit.Until(() => done(Host), () => what + ": " + Host.ConnState + " / " + Host.ConnText);

    public void Dispose()
    {
        Host.Dispose();
        // Disposing the host first and then restoring the environment leaves no running host that
        // reads the restored values.
        foreach (var (n, v) in _was) Environment.SetEnvironmentVariable(n, v);
        // An IOException is ignored, so a file still held does not fail disposal.
        try { Directory.Delete(_data, true); } catch (IOException) { }
    }
}

/// <summary>The owner's local site the link points at.</summary>
internal sealed class LocalSite : IAsyncDisposable
{
    private WebApplication _app = null!;
    public int Port;
    /// <summary>Completed when /upload starts, and when a request of /stream or /upload is cut off.</summary>
    public readonly TaskCompletionSource UploadStarted = New(), UploadCut = New(), StreamCut = New();

    private static TaskCompletionSource New() => new(TaskCreationOptions.RunContinuationsAsynchronously);

    public static async Task<LocalSite> StartAsync()
    {
        var b = WebApplication.CreateSlimBuilder();
        // Port 0 lets the system choose a free port. The real port is read from Urls after the app
        // starts.
        b.WebHost.UseUrls("http://127.0.0.1:0");
        var s = new LocalSite { _app = b.Build() };
        s._app.MapGet("/hello", () => "hello from the site");
        s._app.MapPost("/echo", async (HttpRequest r) =>
        {
            var m = new MemoryStream();
            await r.Body.CopyToAsync(m);
            return m.Length + ":" + Convert.ToHexString(SHA256.HashData(m.ToArray()));
        });
        s._app.MapGet("/cookies", (HttpResponse r) =>
        {
            // Two Set-Cookie headers, one of which has an expiry containing a comma.
            r.Headers.Append("Set-Cookie", "a=1; expires=Wed, 21 Oct 2037 07:28:00 GMT");
            r.Headers.Append("Set-Cookie", "b=2");
            return "two cookies";
        });
        // The body is 1536 KiB of zero bytes.
        s._app.MapGet("/big", () => Results.Bytes(new byte[1536 * 1024], "application/octet-stream"));
        s._app.MapGet("/stream", async (HttpResponse r, CancellationToken ct) =>
        {
            // The handler writes 4 KiB blocks until the client stops reading. Any exception then
            // marks the stream as cut.
            try { while (true) { await r.Body.WriteAsync(new byte[4096], ct); await r.Body.FlushAsync(ct); } }
            catch (Exception) { s.StreamCut.TrySetResult(); }
        });
        s._app.MapPost("/upload", async (HttpRequest r) =>
        {
            s.UploadStarted.TrySetResult();
            // UploadCut is set and the exception is rethrown, so the request still fails.
            try { await r.Body.CopyToAsync(Stream.Null); return "read"; }
            catch (Exception) { s.UploadCut.TrySetResult(); throw; }
        });
        await s._app.StartAsync();
        // After StartAsync, the first URL holds the port that was actually bound.
        s.Port = new Uri(s._app.Urls.First()).Port;
        return s;
    }

    public ValueTask DisposeAsync() => _app.DisposeAsync();
}
