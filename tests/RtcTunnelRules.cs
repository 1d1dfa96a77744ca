using System.Buffers.Binary;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using BelteZa.Rtc;

namespace BelteZa.Tests;

/// <summary>RtcTunnel's rules for streams and windows, with the visitor's frames fed in directly.</summary>
public class RtcTunnelRules
{
    private const byte ReqHead = 1, ReqBody = 2, ReqEnd = 3, ResHead = 4, ResBody = 5, ResEnd = 6, Cancel = 7, WinReq = 8, WinRes = 9;

    [Fact]
    public async Task HeadsThatCannotBeServedGetThe502PageAndStrayFramesNothing()
    {
        await using var site = await LocalSite.StartAsync();
        using var t = new Edge("http://127.0.0.1:" + site.Port);
        t.Tunnel.OnMessage(new byte[3]);
        t.In(ReqBody, 9, new byte[10]);
        t.In(ReqHead, 1, Encoding.UTF8.GetBytes("{not json"));
        Assert.Equal((502, "The owner's PC did not answer"), await t.ResponseAsync(1, "The owner's PC did not answer"));
        t.Head(2, "GET", "evil.example/");
        Assert.Equal(502, (await t.ResponseAsync(2, "")).Status);

        // Nothing listens on port 9: the page names the port.
        using var dead = new Edge("http://127.0.0.1:9");
        dead.Head(1, "GET", "/");
        Assert.Equal((502, "port 9"), await dead.ResponseAsync(1, "port 9"));
    }

    [Fact]
    public async Task EachCookieOfAnAnswerStaysWhole()
    {
        await using var site = await LocalSite.StartAsync();
        using var t = new Edge("http://127.0.0.1:" + site.Port);
        t.Head(1, "GET", "/cookies");
        // A cookie's date holds a comma, so the cookies are kept apart by a line break.
        var head = JsonNode.Parse((await t.NextAsync()).Payload)!;
        Assert.Equal("a=1; expires=Wed, 21 Oct 2037 07:28:00 GMT\nb=2", (string?)head["headers"]!["Set-Cookie"]);
    }

    [Fact]
    public async Task ResponseKeepsToTheWindowAndGoesOnWhenGranted()
    {
        await using var site = await LocalSite.StartAsync();
        using var t = new Edge("http://127.0.0.1:" + site.Port);
        t.Head(4, "GET", "/big");
        Assert.Equal(ResHead, (await t.NextAsync()).Type);
        long got = 0;
        while (got < RtcTunnel.WindowSize)
        {
            var f = await t.NextAsync();
            Assert.Equal(ResBody, f.Type);
            Assert.InRange(f.Payload.Length, 1, RtcTunnel.ChunkSize);
            got += f.Payload.Length;
        }
        Assert.Equal(RtcTunnel.WindowSize, got);
        // A grant shorter than four bytes counts for nothing; the stream stays held.
        t.In(WinRes, 4, new byte[2]);
        Assert.False(t.Out.Reader.WaitToReadAsync().AsTask().Wait(300));
        t.In(WinRes, 4, Window(RtcTunnel.WindowSize));
        while ((await t.NextAsync()) is { Type: ResBody } f) got += f.Payload.Length;
        Assert.Equal(1536 * 1024, got);
    }

    [Fact]
    public async Task RequestBodyIsGrantedInWindowsAndCutOffPastOneOrOnCancel()
    {
        await using var site = await LocalSite.StartAsync();
        using var t = new Edge("http://127.0.0.1:" + site.Port);
        // The first grant is a full window; the next ones come in batches of a quarter or more.
        var body = new byte[300 * 1024];
        t.Head(1, "POST", "/echo", body.Length);
        Assert.Equal((WinReq, RtcTunnel.WindowSize), Grant(await t.NextAsync()));
        t.In(ReqBody, 1, body);
        t.In(ReqEnd, 1);
        Assert.Equal((WinReq, body.Length), Grant(await t.NextAsync()));
        Assert.Equal(ResHead, (await t.NextAsync()).Type);
        Assert.StartsWith(body.Length + ":", Encoding.UTF8.GetString((await t.NextAsync()).Payload));

        // More unread request data than one window ends the stream.
        t.Head(2, "POST", "/upload", 4 * RtcTunnel.WindowSize);
        t.In(ReqBody, 2, new byte[512 * 1024]);
        await site.UploadStarted.Task.WaitAsync(TimeSpan.FromSeconds(10));
        t.In(ReqBody, 2, new byte[RtcTunnel.WindowSize + 1]);
        await site.UploadCut.Task.WaitAsync(TimeSpan.FromSeconds(10));

        // The visitor's Cancel stops a response that would never end.
        t.Head(3, "GET", "/stream");
        while ((await t.NextAsync()).Type != ResBody) { }
        t.In(Cancel, 3);
        await site.StreamCut.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    private static byte[] Window(int n)
    {
        var b = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(b, (uint)n);
        return b;
    }

    private static (byte, int) Grant((byte Type, int Id, byte[] Payload) f) => (f.Type, (int)BinaryPrimitives.ReadUInt32BigEndian(f.Payload));

    /// <summary>A tunnel whose frames out are read here and whose frames in are given here.</summary>
    private sealed class Edge : IDisposable
    {
        public readonly Channel<(byte Type, int Id, byte[] Payload)> Out = Channel.CreateUnbounded<(byte, int, byte[])>();
        public readonly RtcTunnel Tunnel;

        public Edge(string site) => Tunnel = new RtcTunnel((f, _) =>
        {
            Out.Writer.TryWrite((f[0], BinaryPrimitives.ReadInt32BigEndian(f.AsSpan(1)), f[5..]));
            return Task.CompletedTask;
        }, site);

        public void In(byte type, int id, byte[]? payload = null)
        {
            var f = new byte[5 + (payload?.Length ?? 0)];
            f[0] = type;
            BinaryPrimitives.WriteInt32BigEndian(f.AsSpan(1), id);
            payload?.CopyTo(f, 5);
            Tunnel.OnMessage(f);
        }

        public void Head(int id, string method, string target, long? length = null)
        {
            var headers = new JsonObject();
            if (length != null) headers["content-length"] = length.ToString();
            In(ReqHead, id, Encoding.UTF8.GetBytes(new JsonObject
            { ["method"] = method, ["target"] = target, ["headers"] = headers, ["body"] = length != null }.ToJsonString()));
        }

        public async Task<(byte Type, int Id, byte[] Payload)> NextAsync() =>
            await Out.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10));

        /// <summary>A whole response of one stream: its status, and the given text when the body holds it.</summary>
        public async Task<(int Status, string Text)> ResponseAsync(int id, string text)
        {
            var head = await NextAsync();
            Assert.Equal((ResHead, id), (head.Type, head.Id));
            var body = new MemoryStream();
            while ((await NextAsync()) is { Type: ResBody } f) body.Write(f.Payload);
            var page = Encoding.UTF8.GetString(body.ToArray());
            return ((int)JsonNode.Parse(head.Payload)!["status"]!, page.Contains(text) ? text : page);
        }

        public void Dispose() => Tunnel.Dispose();
    }
}
