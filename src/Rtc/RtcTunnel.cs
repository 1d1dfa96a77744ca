using System.Buffers.Binary;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace BelteZa.Rtc;

// The local half of the RTC tunnel. Each DataChannel message is one frame:
// a 5-byte header — type (1), stream id (4, big-endian) — then the payload.
//
// Every HTTP request is its own stream, and the response streams back as it
// is read from the site.
public sealed class RtcTunnel : IDisposable
{
    // Frame types — these have to match the other side's constants.
    private const byte ReqHead = 1;   // edge -> here, JSON: {method,target,headers,body}
    private const byte ReqBody = 2;   // edge -> here, payload
    private const byte ReqEnd = 3;    // edge -> here, end of the request body
    private const byte ResHead = 4;   // here -> edge, JSON: {status,headers}
    private const byte ResBody = 5;   // here -> edge, payload
    private const byte ResEnd = 6;    // here -> edge, end of the response
    private const byte Cancel = 7;    // either way
    private const byte WinReq = 8;    // here -> edge, uint32: "send N more"
    private const byte WinRes = 9;    // edge -> here, uint32: "send N more"

    // One window per direction, per stream.
    public const int WindowSize = 1 << 20;
    private readonly Func<byte[], CancellationToken, Task> _send;
    private readonly string _baseUrl;
    /// <summary>
    /// No decompression, so bytes and content-encoding pass through as the site sent them. No
    /// cookie container, so each visitor's cookie header is forwarded as given.
    /// </summary>
    private readonly HttpClient _http = new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,               // the browser must see its own redirects
        AutomaticDecompression = DecompressionMethods.None,
        UseCookies = false,
    })
    {
        // No overall timeout, so long streamed responses run until the stream's token is
        // cancelled.
        Timeout = Timeout.InfiniteTimeSpan,
    };

    private readonly Dictionary<int, Stream> _streams = new();
    private readonly CancellationTokenSource _closed = new();

    public RtcTunnel(Func<byte[], CancellationToken, Task> send, string baseUrl)
    {
        _send = send;
        _baseUrl = baseUrl.TrimEnd('/');
    }

    // A response data piece is at most this long.
    public static int ChunkSize = 15 * 1024;
    /// <summary>
    /// Connection-level headers, dropped from both requests and responses.
    /// </summary>
    private static readonly HashSet<string> NotForwarded = new(StringComparer.OrdinalIgnoreCase)
    {
        "host",
        "connection",
        "transfer-encoding",
        "keep-alive",
        "upgrade",
        "proxy-connection",
    };

    // One frame from the edge. Returns fast — work on a stream happens in its
    // own task, so a slow upload never holds up another stream's reads.
    public void OnMessage(byte[] data)
    {
        // Anything shorter than the 5-byte header is dropped without a reply.
        if (data.Length < 5) return;
        var type = data[0];
        var id = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(1, 4));
        var payload = data.AsMemory(5);

        if (type == ReqHead)
        {
            var s = new Stream(_closed.Token);
            lock (_streams)
            {
                // A duplicate id, or a session already at MaxConcurrent, drops the head with no
                // reply, so the edge gets no ResHead for that stream.
                if (_streams.ContainsKey(id) || _streams.Count >= MaxConcurrent) return;
                _streams[id] = s;
            }
            // The handler gets its own copy of the head, separate from the received array.
            var head = payload.ToArray();
            _ = Task.Run(() => HandleAsync(id, s, head));
            return;
        }

        Stream? existing;
        lock (_streams) _streams.TryGetValue(id, out existing);
        if (existing is null) return; // already gone — a late frame, ignore it

        switch (type)
        {
            case ReqBody:
                // Unread request data can never exceed one window when the
                // edge keeps to the grants; past that the stream is ended.
                if (Interlocked.Add(ref existing.Buffered, payload.Length) > WindowSize)
                {
                    existing.Cts.Cancel();
                    existing.Body.Writer.TryComplete();
                    break;
                }
                existing.Body.Writer.TryWrite(payload.ToArray());
                break;
            case ReqEnd:
                existing.Body.Writer.TryComplete();
                break;
            case Cancel:
                // The stream's handler may have just ended and disposed its token source.
                try { existing.Cts.Cancel(); } catch (ObjectDisposedException) { }
                existing.Body.Writer.TryComplete();
                break;
            case WinRes: // the edge's window for our response opened
                // Shorter payloads are ignored. The uint32 is added as a long, so large grants
                // cannot wrap.
                if (payload.Length >= 4) existing.ResponseCredit.Add(BinaryPrimitives.ReadUInt32BigEndian(payload.Span));
                break;
        }
    }

    private async Task HandleAsync(int id, Stream s, byte[] headJson)
    {
        var ct = s.Cts.Token;
        var headSent = false;
        try
        {
            // A malformed head or a missing property throws before any head is sent, so the
            // browser gets the 502 page.
            using var head = JsonDocument.Parse(headJson);
            var root = head.RootElement;
            var method = root.GetProperty("method").GetString() ?? "GET";
            var target = root.GetProperty("target").GetString() ?? "/";
            if (!target.StartsWith('/'))
            {
                // Only paths on the configured site are reachable.
                throw new InvalidOperationException("bad target");
            }

            using var request = new HttpRequestMessage(new HttpMethod(method), _baseUrl + target);
            // Content headers have to go on the body. content-length is not
            // copied as a header: a valid one is reported through the body's
            // own computed length instead.
            var contentHeaders = new List<KeyValuePair<string, string>>();
            foreach (var h in root.GetProperty("headers").EnumerateObject())
            {
                var value = h.Value.GetString() ?? "";
                if (NotForwarded.Contains(h.Name)) continue;
                if (h.Name.StartsWith("content-", StringComparison.OrdinalIgnoreCase))
                    contentHeaders.Add(new(h.Name, value));
                else
                    request.Headers.TryAddWithoutValidation(h.Name, value);
            }
            // A missing or false "body" sends the request with no content at all.
            if (root.TryGetProperty("body", out var hasBody) && hasBody.GetBoolean())
            {
                // For example, "content-length: 42" gives 42; a missing or unparsable value gives
                // null.
                long? knownLength = contentHeaders.Any(h => h.Key.Equals("content-length", StringComparison.OrdinalIgnoreCase) && long.TryParse(h.Value, out _))
                    ? long.Parse(contentHeaders.First(h => h.Key.Equals("content-length", StringComparison.OrdinalIgnoreCase)).Value)
                    : null;
                request.Content = new TunnelBody(this, id, s, knownLength);
                foreach (var h in contentHeaders)
                    if (!h.Key.Equals("content-length", StringComparison.OrdinalIgnoreCase))
                        request.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
            }

            // ResponseHeadersRead: the headers come back before the body is
            // done, which is what lets the response stream.
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);

            var headers = new Dictionary<string, string>();
            // Repeated values are joined with ", ", and Set-Cookie values by line breaks, because a
            // cookie's date holds a comma. A name present in both header sets keeps the content
            // header's value.
            foreach (var h in response.Headers.Concat(response.Content.Headers))
                if (!NotForwarded.Contains(h.Key))
                    headers[h.Key] = string.Join(h.Key.Equals("Set-Cookie", StringComparison.OrdinalIgnoreCase) ? "\n" : ", ", h.Value);

            await SendAsync(ResHead, id, JsonSerializer.SerializeToUtf8Bytes(new
            {
                status = (int)response.StatusCode,
                headers,
            }), ct);
            // From here on a failure cannot send another head, so the error path sends Cancel
            // instead of the 502 page.
            headSent = true;

            await using var body = await response.Content.ReadAsStreamAsync(ct);
            var buffer = new byte[ChunkSize];
            while (true)
            {
                var read = await body.ReadAsync(buffer.AsMemory(), ct);
                if (read == 0) break;
            // A piece may not be longer than the window it has paid for.
            var offset = 0;
                    while (offset < read)
                    {
                        // Each send is capped by the remaining credit. For example, 15360 bytes
                        // read with 4096 credit left go out as 4096 now and 11264 once the edge
                        // grants more.
                        var allowed = await s.ResponseCredit.TakeAsync(read - offset, ct);
                        await SendAsync(ResBody, id, buffer.AsMemory(offset, allowed), ct);
                        offset += allowed;
                    }
            }
            await SendAsync(ResEnd, id, ReadOnlyMemory<byte>.Empty, ct);
        }
        catch (Exception) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception)
        {
            // Cancellation of this stream or the session ends it silently above; any other error
            // reaches here.
            try
            {
                if (!headSent)
                {
                    // No answer from the site at all (nothing listening on the
                    // configured port). A 502 gives the browser somewhere to
                    // land instead of a hung connection.
                    var page = $"<!doctype html><meta charset=utf-8><body style=\"font-family:system-ui;padding:2em\"><h2>The owner's PC did not answer</h2><p>BelteZa could not reach <b>{WebUtility.HtmlEncode(_baseUrl.Replace("http://127.0.0.1", "port ").Replace("port :", "port "))}</b> on the owner's PC. The site may not be running, or the port number in BelteZa may be wrong.</p>";
                    // These frames use the session token, so only disposing the tunnel stops them.
                    await SendAsync(ResHead, id, JsonSerializer.SerializeToUtf8Bytes(new
                    {
                        status = 502,
                        headers = new Dictionary<string, string> { ["content-type"] = "text/html; charset=utf-8" },
                    }), _closed.Token);
                    var bytes = Encoding.UTF8.GetBytes(page);
                    await SendAsync(ResBody, id, bytes, _closed.Token);
                    await SendAsync(ResEnd, id, ReadOnlyMemory<byte>.Empty, _closed.Token);
                }
                else
                {
                    await SendAsync(Cancel, id, ReadOnlyMemory<byte>.Empty, _closed.Token);
                }
            }
            catch (Exception) { }
        }
        finally
        {
            // Removing the id makes later frames for it fall through as unknown, and frees a slot
            // under MaxConcurrent.
            lock (_streams) _streams.Remove(id);
            s.Cts.Dispose();
        }
    }

    // Concurrent streams at once, per session. Past this cap a new stream's
    // head is dropped.
    private const int MaxConcurrent = 64;

    private Task SendAsync(byte type, int id, ReadOnlyMemory<byte> payload, CancellationToken ct)
    {
        // Header then payload; id 258 is written as 00 00 01 02.
        var frame = new byte[5 + payload.Length];
        frame[0] = type;
        BinaryPrimitives.WriteInt32BigEndian(frame.AsSpan(1, 4), id);
        payload.CopyTo(frame.AsMemory(5));
        return _send(frame, ct);
    }

    private static byte[] WindowBytes(int n)
    {
        var b = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(b, (uint)n);
        return b;
    }

    public void Dispose()
    {
        // Cancelling first stops every stream's pending work. Completing the channels wakes bodies
        // waiting for request data.
        _closed.Cancel();
        lock (_streams)
        {
            foreach (var s in _streams.Values) s.Body.Writer.TryComplete();
        }
        _http.Dispose();
    }

    // One request on the host: the request body arriving from the edge, and
    // ResponseCredit for the response being sent back out.
    private sealed class Stream
    {
        /// <summary>
        /// Linked to the session token, so disposing the tunnel cancels every stream.
        /// </summary>
        public readonly CancellationTokenSource Cts;
        public readonly Channel<byte[]> Body = Channel.CreateUnbounded<byte[]>();
        // Request bytes received from the edge and not yet read by the site.
        public long Buffered;
        // What the edge allows us to send. Starts at the full window and only
        // runs dry when the edge stops granting more.
        public readonly Credit ResponseCredit = new(WindowSize);

        public Stream(CancellationToken parent)
        {
            Cts = CancellationTokenSource.CreateLinkedTokenSource(parent);
        }
    }

    // Counts down what may be sent; a transfer waits here when it runs out.
    private sealed class Credit
    {
        private long _left;
        private TaskCompletionSource? _wake;
        private readonly object _lock;

        public Credit(long start) { _left = start; _lock = new object(); }

        public void Add(long n)
        {
            lock (_lock)
            {
                _left += n;
                _wake?.TrySetResult();
                _wake = null;
            }
        }

        // Blocks until there is something to send. Never hands back 0.
        public async Task<int> TakeAsync(int most, CancellationToken ct)
        {
            while (true)
            {
                Task wait;
                lock (_lock)
                {
                    if (_left > 0)
                    {
                        // most must be positive; with 0 this returns 0.
                        var n = (int)Math.Min(_left, most);
                        _left -= n;
                        return n;
                    }
                    // Continuations run asynchronously, so a waiter never resumes inside Add while
                    // the lock is held.
                    _wake ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    wait = _wake.Task;
                }
                // Add completes the shared task for every waiter at once. Each one loops back and
                // retakes the lock, so only those that still find credit go on.
                await wait.WaitAsync(ct);
            }
        }
    }

    // The request body the site pulls on demand. The edge may only send as
    // much as the windows granted here with WinReq frames.
    private sealed class TunnelBody : HttpContent
    {
        private readonly RtcTunnel _tunnel;
        private readonly int _id;
        private readonly Stream _stream;
        private readonly long? _knownLength;

        public TunnelBody(RtcTunnel tunnel, int id, Stream stream, long? knownLength)
        {
            _tunnel = tunnel;
            _id = id;
            _stream = stream;
            _knownLength = knownLength;
        }

        protected override bool TryComputeLength(out long length)
        {
            // Without a parsed content-length the body reports its length as unknown.
            length = _knownLength ?? 0;
            return _knownLength.HasValue;
        }

        protected override async Task SerializeToStreamAsync(System.IO.Stream target, TransportContext? context)
        {
            var ct = _stream.Cts.Token;
            // Grant the first full window before anything flows.
            await _tunnel.SendAsync(WinReq, _id, WindowBytes(WindowSize), ct);
            var reader = _stream.Body.Reader;
            var unacked = 0;
            while (true)
            {
                while (reader.TryRead(out var piece))
                {
                    // Lowered when a piece leaves the channel, before the site has taken it.
                    Interlocked.Add(ref _stream.Buffered, -piece.Length);
                    await target.WriteAsync(piece, ct);
                    unacked += piece.Length;
                    // Grants go out in batches of at least a quarter window (262144 bytes), not
                    // one WinReq per piece.
                    if (unacked >= WindowSize / 4)
                    {
                        await _tunnel.SendAsync(WinReq, _id, WindowBytes(unacked), ct);
                        unacked = 0;
                    }
                }
                // False once the writer is completed by ReqEnd, Cancel, overflow or Dispose; the
                // body then ends.
                if (!await reader.WaitToReadAsync(ct)) break;
            }
        }
    }
}
