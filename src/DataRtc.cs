/*
 * Serves database questions from a browser over a peer-to-peer data channel, with connection setup
 * carried through a caller-supplied signalling function. ServeAsync checks the offer and claims a
 * slot from a shared session counter. It then answers the browser's offer and alternates posting
 * its own candidates with applying the browser's until connected or SetupTimeout. Each channel
 * message runs through AnswerAsync on a worker task, and Frames splits the JSON answer into
 * numbered pieces sent back on the same channel. Active and Answered are process-wide counters
 * shared by every session.
 */
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using BelteZa.Rtc;

namespace BelteZa;

public static class DataRtc
{
    /// <summary>
    /// ServeAsync increments the counter first and undoes it on overflow, so a ninth concurrent
    /// session sees 9 and is turned away.
    /// </summary>
    public const int MaxSessions = 8;
    /// <summary>
    /// Measured in UTF-8 bytes before parsing, so 8192 bytes at most, whatever the character count.
    /// </summary>
    public const int MaxQueryBytes = 8 * 1024;
    /// <summary>
    /// Counted in string characters: a 30,000-character answer goes out as pieces of 12,000, 12,000
    /// and 6,000.
    /// </summary>
    public const int PieceChars = 12_000;
    public static readonly TimeSpan SetupTimeout = TimeSpan.FromSeconds(25);
    /// <summary>
    /// Measured from the last received message, not from the last answer sent.
    /// </summary>
    public static readonly TimeSpan IdleTimeout = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Changed only through Interlocked and read through Active, so concurrent sessions see a
    /// consistent count.
    /// </summary>
    private static int _active;
    /// <summary>
    /// A public field so Interlocked.Increment can take it by reference; it counts only successful
    /// answers.
    /// </summary>
    public static long Answered;
    public static int Active => Volatile.Read(ref _active);

    /// <summary>One signalling round-trip: sends <paramref name="body"/> and
    /// returns whether it succeeded together with the response body.</summary>
    public delegate Task<(bool Ok, JsonObject Body)> Call(JsonObject body);

    /// <summary>A browser candidate line: a bare candidate, or the full JSON the
    /// browser's onicecandidate handler sends. null when it is empty, unreadable
    /// or an end-of-candidates marker.</summary>
    public static (string Line, string Mid)? ParseCandidate(string text)
    {
        text = text.Trim();
        if (text.Length == 0) return null;
        try
        {
            // Only text starting with a brace is read as JSON; a malformed JSON form returns null,
            // while bare text skips to the final return.
            if (text.StartsWith('{'))
            {
                var obj = JsonNode.Parse(text)!.AsObject();
                var c = (string?)obj["candidate"];
                // An empty candidate is the end-of-candidates marker.
                if (string.IsNullOrEmpty(c)) return null;
                // Strips an "a=" prefix so "a=candidate:1 ..." becomes "candidate:1 ...", and
                // defaults the mid to "0".
                return (c.StartsWith("a=") ? c[2..] : c, (string?)obj["sdpMid"] ?? "0");
            }
        }
        catch { return null; }
        return (text.StartsWith("a=") ? text[2..] : text, "0");
    }

    /// <summary>An HTTP answer as transport-sized frames, each
    /// {"id":7,"part":0,"parts":3,"data":"..."}.</summary>
    public static IEnumerable<string> Frames(int id, string json)
    {
        // Ceiling division: 12,001 characters gives (12001+11999)/12000 = 2 parts, and empty JSON
        // still yields one frame with empty data.
        var parts = Math.Max(1, (json.Length + PieceChars - 1) / PieceChars);
        for (var i = 0; i < parts; i++)
            yield return new JsonObject
            { ["id"] = id, ["part"] = i, ["parts"] = parts,
              ["data"] = json.Substring(i * PieceChars, Math.Min(PieceChars, json.Length - i * PieceChars)) }.ToJsonString();
    }

    /// <summary>Run one question and build its JSON answer. Every failure comes
    /// back as an envelope rather than an exception, so one bad question never
    /// takes a session with it.</summary>
    public static async Task<(int Id, string Answer, string Query, bool Ok)> AnswerAsync(
        DbSettings s, IReadOnlyCollection<string> allowed, string request, string? source = null)
    {
        // Declared outside the try so the error envelope carries whatever id and query were parsed
        // before a failure, or 0 and "?".
        int id = 0;
        var query = "?";
        try
        {
            if (System.Text.Encoding.UTF8.GetByteCount(request) > MaxQueryBytes)
                throw new InvalidOperationException("The question is too large.");
            var body = JsonNode.Parse(request)!.AsObject();
            id = (int?)body["id"] ?? 0;
            query = (string?)body["query"] ?? "";
            var p = new JsonObject();
            // Only scalar parameter values are kept, each converted to a string; nested objects
            // and arrays are dropped.
            if (body["params"] is JsonObject raw)
                foreach (var q in raw)
                    if (q.Value is JsonValue v) p[q.Key] = v.ToString();

            // Checked on every question with freshly loaded settings, so switching off also
            // refuses questions on sessions already open.
            if (s.P2pOff)
                return (id, Error(id, "not_allowed",
                    "Peer-to-peer connections are switched off."), query, false);
            // The allowed set comes from the offer; an empty set refuses every query.
            if (!allowed.Contains(query))
                return (id, Error(id, "query_not_allowed", "This key may not call that query."), query, false);

            var (ok, result, err) = await LocalDb.RunAsync(s, source, query, p);
            if (!ok)
                return (id, Error(id, "database_error", err ?? "failed"), query, false);
            // Columns and rows are deep-cloned because a JSON node can belong to only one parent;
            // truncated is false unless the result says true.
            return (id, new JsonObject
            {
                ["id"] = id, ["ok"] = true,
                ["columns"] = result["columns"]?.DeepClone(),
                ["rows"] = result["rows"]?.DeepClone(),
                ["truncated"] = (bool?)result["truncated"] == true,
            }.ToJsonString(), query, true);
        }
        catch (Exception ex)
        {
            // Oversize input, malformed JSON and any other exception all end here as bad_request.
            return (id, Error(id, "bad_request", ex.Message), query, false);
        }
    }

    private static string Error(int id, string code, string message) => new JsonObject
    {
        ["id"] = id, ["ok"] = false, ["error"] = code, ["message"] = message
    }.ToJsonString();

    /// <summary>The agent's side of one connection: answer the browser, take its
    /// candidates, then answer questions over the channel until it closes.
    /// Signalling goes through <paramref name="call"/>.</summary>
    public static async Task ServeAsync(Call call, DbSettings s, JsonObject offer, Action<string> log,
        CancellationToken ct, string? bindAddress = null, Func<DbSettings>? reload = null)
    {
        var sid = (string?)offer["sid"] ?? "";
        var sdp = (string?)offer["sdp"] ?? "";
        var allowed = offer["queries"] is JsonArray qa
            ? qa.Select(x => (string?)x ?? "").ToHashSet() : new HashSet<string>();
        // A missing sid or sdp ends quietly before any slot is taken.
        if (sid.Length == 0 || sdp.Length == 0) return;

        var source = (string?)offer["source"];
        if (s.P2pOff || s.Find(source) == null)
        {
            log("A peer-to-peer connection was turned away (switched off or not this database).");
            return;
        }
        if (Interlocked.Increment(ref _active) > MaxSessions)
        {
            Interlocked.Decrement(ref _active);
            log("A peer-to-peer connection was turned away: too many open.");
            return;
        }
        NativePeer? peer = null;
        var connected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Filled on the peer's callback thread and read by the setup loop, hence the lock.
        var own = new List<string>();                       // our candidate lines, for the other side
        var lastQuestion = DateTime.UtcNow;
        void OnLocalCandidate(string cand, string mid)
        {
            lock (own) own.Add(System.Text.Json.JsonSerializer.Serialize(new { candidate = cand.StartsWith("a=") ? cand[2..] : cand, sdpMid = mid }));
        }
        void OnState(NativeState st)
        {
            if (st == NativeState.Connected) connected.TrySetResult();
            // A closing state also cancels connected, so the setup loop stops and the success
            // check below fails.
            if (st is NativeState.Disconnected or NativeState.Failed or NativeState.Closed) { closed.TrySetResult(); connected.TrySetCanceled(); }
        }
        void OnChannel(NativeChannel ch)
        {
            ch.Closed += () => closed.TrySetResult();
            ch.Message += data =>
            {
                // Written on arrival, so a slow query does not count as idle time.
                lastQuestion = DateTime.UtcNow;
                var text = System.Text.Encoding.UTF8.GetString(data);
                // Off the callback thread: a query can take a while and the peer
                // keeps delivering candidates meanwhile.
                _ = Task.Run(async () =>
                {
                    var (id, answer, q, ok) = await AnswerAsync(reload != null ? reload() : DbSettings.Load(), allowed, text, source);
                    foreach (var frame in Frames(id, answer))
                        if (!ch.IsOpen || !ch.Send(System.Text.Encoding.UTF8.GetBytes(frame))) break;
                    // Counted when the answer was built, even if sending it stopped early.
                    if (ok) Interlocked.Increment(ref Answered);
                    log(ok ? $"Peer to peer: question \"{q}\" answered." : $"Peer to peer: question \"{q}\" refused or failed.");
                });
            };
        }

        try
        {
            var stun = offer["ice"] is JsonArray ia && ia.Count > 0
                ? ia.Select(x => (string)x!).ToArray() : ["stun:stun.l.google.com:19302"];
            peer = new NativePeer(stun, bindAddress);
            var answerTask = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Handlers are attached before SetRemoteDescription so the answer and early candidates
            // are not missed.
            peer.LocalDescription += (txt, type) => { if (type == "answer") answerTask.TrySetResult(txt); };
            peer.LocalCandidate += OnLocalCandidate;
            peer.StateChanged += OnState;
            peer.DataChannel += OnChannel;
            peer.SetRemoteDescription(sdp, "offer");
            // Highest browser candidate id seen so far; each exchange sends it so only newer
            // candidates come back.
            var after = 0L;
            void Apply(JsonArray? list)
            {
                if (list == null) return;
                foreach (var c in list.OfType<JsonObject>())
                {
                    after = Math.Max(after, (long?)c["id"] ?? 0);
                    var p = ParseCandidate((string?)c["candidate"] ?? "");
                    // A candidate the peer rejects is skipped without ending setup.
                    if (p != null) try { peer.AddRemoteCandidate(p.Value.Line, p.Value.Mid); } catch { }
                }
            }
            Apply(offer["candidates"] as JsonArray);

            // A 10-second timeout throws and is logged by the general catch; cancellation ends the
            // session without a log.
            var answerText = await answerTask.Task.WaitAsync(TimeSpan.FromSeconds(10), ct);

            // A refused answer ends the setup at once and says so, instead of waiting it out.
            var posted = await call(new JsonObject { ["action"] = "data_rtc_answer", ["sid"] = sid, ["sdp"] = answerText });
            if (!posted.Ok) { log("A peer-to-peer connection failed: the website did not take the answer."); return; }
            var deadline = DateTime.UtcNow + SetupTimeout;
            var gathered = 0;
            // Pump until connected or the time runs out: each round posts what we
            // gathered and collects what the browser produced since.
            while (!connected.Task.IsCompleted && DateTime.UtcNow < deadline && !ct.IsCancellationRequested)
            {
                string[] mine;
                // gathered marks lines already posted: with 5 collected and 3 posted, this round
                // sends 2.
                lock (own) { mine = own.Skip(gathered).ToArray(); gathered = own.Count; }
                var r = await call(new JsonObject
                {
                    ["action"] = "data_rtc_exchange", ["sid"] = sid,
                    ["candidates"] = new JsonArray(mine.Select(x => (JsonNode?)JsonValue.Create(x)).ToArray()), ["after"] = after,
                });
                // A failed exchange round is not fatal; the next round retries after up to 500 ms.
                if (r.Ok) Apply(r.Body?["candidates"] as JsonArray);
                await Task.WhenAny(connected.Task, Task.Delay(500, ct));
            }
            if (!connected.Task.IsCompletedSuccessfully) { log("A peer-to-peer connection could not be made (the networks could not reach each other)."); return; }
            log("A peer-to-peer connection is open.");

            // A silent connection is dropped rather than held forever.
            while (!closed.Task.IsCompleted && !ct.IsCancellationRequested && DateTime.UtcNow - lastQuestion < IdleTimeout)
                await Task.WhenAny(closed.Task, Task.Delay(1000, ct));
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { log("A peer-to-peer connection failed: " + ex.Message); }
        finally
        {
            // Dispose errors are swallowed so the slot is always released, including on the early
            // returns after setup began.
            try { peer?.Dispose(); } catch { }
            Interlocked.Decrement(ref _active);
        }
    }
}
