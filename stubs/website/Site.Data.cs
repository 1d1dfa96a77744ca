// The website's data area: what `belteza db serve` (or the app) registers and answers, the keys a
// visitor's website asks with, and the images such a website stores on the owner's PC. A visitor's
// question becomes a job queued for the account's program; the program picks it up with data_next
// (plain, or the held request with "wait"), answers with data_result, and the visitor gets that.
//
//   GET {site}/data/{database}/{query}?name=value&...&format=objects   Authorization: Bearer <key>
//   (as the app's samples ask); file_put POSTs the image as the body; file_get answers its bytes.
using System.Net;
using System.Text.Json.Nodes;

namespace Website;

/// <summary>A key a visitor's website asks with, made by data_key_create.</summary>
public sealed class DataKey
{
    public int Id;
    public string Secret = "";
    public Account Owner = null!;
    public string Source = "", Label = "";
    public List<string> Queries = new(), Access = new();
    public int Calls;
    public DateTime? LastUsed;
    public bool Revoked;
}

/// <summary>One question queued for an account's program, finished by its data_result.</summary>
public sealed class DataJob
{
    public int Id;
    public Account Owner = null!;
    /// <summary>The job as data_next hands it out: id, source, query, params.</summary>
    public JsonObject Body = new();
    public bool Taken;
    public readonly TaskCompletionSource<JsonObject> Done = new(TaskCreationOptions.RunContinuationsAsynchronously);
}

public sealed partial class Site
{
    /// <summary>How long a visitor waits for the program's answer.</summary>
    public static readonly TimeSpan VisitorWait = TimeSpan.FromSeconds(20);
    /// <summary>data_ask answers "pending" sooner, inside the program's own 20-second call limit.</summary>
    private static readonly TimeSpan AskWait = TimeSpan.FromSeconds(12);

    private readonly Dictionary<Account, JsonArray> _sources = new();
    private readonly List<DataJob> _jobs = new();
    private readonly HashSet<Account> _holding = new();
    private readonly List<DataKey> _keys = new();
    private readonly Dictionary<string, (Account Owner, byte[] Bytes, string Type)> _blobs = new();
    private int _lastJob, _lastKey;

    partial void MapData(WebApplication app)
    {
        // A Delegate, so the answer is written (a RequestDelegate would drop it).
        app.Map("/data/{database}/{query}", (Delegate)AskWithKey);
        Actions["data_register"] = c =>
        {
            lock (Gate) _sources[c.User!] = c.Body["sources"] is JsonArray s ? (JsonArray)s.DeepClone() : new JsonArray();
            return Task.FromResult(Ok());
        };
        Actions["data_next"] = DataNext;
        Actions["data_result"] = c =>
        {
            DataJob? job;
            lock (Gate) job = _jobs.FirstOrDefault(j => j.Id == ((int?)c.Body["id"] ?? 0) && j.Owner == c.User);
            if (job == null) return Task.FromResult(Fail("No such question: it was answered already or waited too long."));
            job.Done.TrySetResult(new JsonObject
            {
                ["ok"] = (bool?)c.Body["ok"] == true, ["result"] = c.Body["result"]?.DeepClone(), ["error"] = (string?)c.Body["error"],
            });
            return Task.FromResult(Ok());
        };
        Actions["data_ask"] = DataAsk;
        MapKeys();
        MapBlobs();
    }

    /// <summary>The sources the account's program registered last (null before it registered).</summary>
    public JsonArray? SourcesOf(Account a)
    {
        lock (Gate) return _sources.TryGetValue(a, out var s) ? s : null;
    }

    /// <summary>Whether the account's program has a held data_next waiting right now.</summary>
    public bool IsHeld(Account a)
    {
        lock (Gate) return _holding.Contains(a);
    }

    /// <summary>The registered query of a source, or null when the program does not offer it.</summary>
    private JsonObject? OfferedQuery(Account a, string source, string query) =>
        SourcesOf(a)?.OfType<JsonObject>().FirstOrDefault(s => (string?)s["name"] == source)?["queries"] is JsonArray qs
            ? qs.OfType<JsonObject>().FirstOrDefault(q => (string?)q["name"] == query)
            : null;

    // ----- the job queue -----

    /// <summary>
    /// Queues one question for the account's program, wakes its held request and waits for the
    /// data_result: {ok, result | error}, or null when no answer came within the wait.
    /// </summary>
    public async Task<JsonObject?> AskProgramAsync(Account a, string source, string query, JsonObject ps, TimeSpan wait, CancellationToken ct = default)
    {
        // A source registered with a direct port is asked at its /ask, not through the queue.
        if (await AskDirectAsync(a, source, query, ps, ct) is { } direct) return direct;
        var job = new DataJob { Owner = a };
        lock (Gate)
        {
            job.Id = ++_lastJob;
            job.Body = new JsonObject { ["id"] = job.Id, ["source"] = source, ["query"] = query, ["params"] = ps.DeepClone() };
            _jobs.Add(job);
        }
        Wake(a);
        try { return await job.Done.Task.WaitAsync(wait, ct); }
        catch (Exception ex) when (ex is TimeoutException or OperationCanceledException) { return null; }
        finally { lock (Gate) _jobs.Remove(job); }
    }

    /// <summary>What data_next hands out now: the jobs not yet taken, plus what other areas add.</summary>
    private JsonObject NextFor(Account a)
    {
        var jobs = new JsonArray();
        lock (Gate)
            foreach (var j in _jobs.Where(j => j.Owner == a && !j.Taken))
            {
                j.Taken = true;
                jobs.Add(j.Body.DeepClone());
            }
        var answer = new JsonObject { ["jobs"] = jobs };
        DataNextExtras(a, answer);
        return answer;
    }

    private static bool HasWork(JsonObject o) =>
        o["jobs"] is JsonArray { Count: > 0 } || o["rtc"] is JsonArray { Count: > 0 };

    /// <summary>
    /// Plain, it answers at once. With "wait" it is held until something is queued (Wake) or the
    /// wait is over; only one held request per account, a second one is told "busy".
    /// </summary>
    private async Task<IResult> DataNext(Call c)
    {
        var a = c.User!;
        if (c.Body["wait"] is null) return Ok(NextFor(a));
        var wait = Math.Clamp((double?)c.Body["wait"] ?? 0, 0, 15);
        Task woken;
        lock (Gate)
        {
            if (!_holding.Add(a)) return Ok(new JsonObject { ["held"] = 0, ["busy"] = true });
            // Taken before looking, so a job queued right after the look still ends the wait.
            woken = a.Woken.Task;
        }
        var started = DateTime.UtcNow;
        try
        {
            var answer = NextFor(a);
            if (!HasWork(answer))
            {
                await Task.WhenAny(woken, Task.Delay(TimeSpan.FromSeconds(wait), c.Http.RequestAborted));
                answer = NextFor(a);
            }
            answer["held"] = Math.Round((DateTime.UtcNow - started).TotalSeconds, 2);
            return Ok(answer);
        }
        finally { lock (Gate) _holding.Remove(a); }
    }

    /// <summary>The website's own test of a source: the question goes to the program like a visitor's.</summary>
    private async Task<IResult> DataAsk(Call c)
    {
        var (source, query) = ((string?)c.Body["source"] ?? "", (string?)c.Body["query"] ?? "");
        if (OfferedQuery(c.User!, source, query) == null)
            return Fail($"The database \"{source}\" is not registered by this program, or does not offer \"{query}\".");
        var r = await AskProgramAsync(c.User!, source, query, c.Body["params"] as JsonObject ?? new JsonObject(), AskWait, c.Http.RequestAborted);
        if (r == null) return Ok(new JsonObject { ["status"] = "pending" });
        return (bool?)r["ok"] == true
            ? Ok(new JsonObject { ["status"] = "done", ["result"] = r["result"]?.DeepClone() })
            : Ok(new JsonObject { ["status"] = "failed", ["error"] = (string?)r["error"] });
    }

    // ----- keys -----

    private void MapKeys()
    {
        Actions["data_key_create"] = c =>
        {
            var label = ((string?)c.Body["label"] ?? "").Trim();
            var source = (string?)c.Body["source"] ?? "";
            var queries = (c.Body["queries"] as JsonArray ?? new()).Select(q => (string?)q ?? "").Where(q => q != "").ToList();
            if (label.Length == 0 || source.Length == 0 || queries.Count == 0)
                return Task.FromResult(Fail("A key needs a label, a database and at least one query."));
            var k = new DataKey
            {
                Secret = "bzk_" + NewId(24), Owner = c.User!, Source = source, Label = label, Queries = queries,
                Access = (c.Body["access"] as JsonArray ?? new()).Select(e => (string?)e ?? "").Where(e => e != "").ToList(),
            };
            lock (Gate) { k.Id = ++_lastKey; _keys.Add(k); }
            return Task.FromResult(Ok(new JsonObject { ["id"] = k.Id, ["key"] = k.Secret }));
        };
        Actions["data_key_list"] = c =>
        {
            var list = new JsonArray();
            lock (Gate)
                foreach (var k in _keys.Where(k => k.Owner == c.User))
                    list.Add(new JsonObject
                    {
                        ["id"] = k.Id, ["hint"] = k.Secret[..8], ["label"] = k.Label, ["source"] = k.Source,
                        ["queries"] = new JsonArray(k.Queries.Select(q => (JsonNode)q).ToArray()),
                        ["access"] = new JsonArray(k.Access.Select(e => (JsonNode)e).ToArray()),
                        ["calls"] = k.Calls, ["last_used"] = k.LastUsed?.ToString("yyyy-MM-dd HH:mm:ss"), ["revoked"] = k.Revoked,
                    });
            return Task.FromResult(Ok(new JsonObject { ["keys"] = list }));
        };
        Actions["data_key_revoke"] = c =>
        {
            lock (Gate)
            {
                var k = _keys.FirstOrDefault(k => k.Owner == c.User && k.Id == ((int?)c.Body["id"] ?? 0));
                if (k == null) return Task.FromResult(Fail("No such key."));
                k.Revoked = true;
            }
            return Task.FromResult(Ok());
        };
    }

    /// <summary>
    /// Whether a key may ask this query from this caller: the key's refusal and its HTTP status,
    /// or the key itself (its call then counted). "*" opens every reading query; a query that
    /// changes data must be named for the key.
    /// </summary>
    public (DataKey? Key, string? Error, int Status) CheckKey(string? secret, string database, string query, HttpContext h)
    {
        DataKey? k;
        lock (Gate) k = _keys.FirstOrDefault(x => x.Secret == secret);
        if (k == null) return (null, "Unknown key.", 401);
        if (k.Revoked) return (null, "This key was revoked.", 401);
        if (!Allowed(k.Access, h)) return (null, "This key may not be used from here.", 403);
        if (k.Source != database) return (null, $"This key is not for \"{database}\".", 403);
        var q = OfferedQuery(k.Owner, k.Source, query);
        if (q == null) return (null, $"\"{query}\" is not offered by \"{k.Source}\" (or the computer holding it is not online).", 404);
        if (!k.Queries.Contains(query) && !(k.Queries.Contains("*") && (bool?)q["write"] != true))
            return (null, $"This key may not call \"{query}\".", 403);
        lock (Gate) { k.Calls++; k.LastUsed = DateTime.UtcNow; }
        return (k, null, 200);
    }

    /// <summary>The key's allow list: an address, a range, a host name, or the calling site
    /// (https://...) as the browser names it in Origin. An empty list lets anyone in.</summary>
    private static bool Allowed(List<string> access, HttpContext h)
    {
        if (access.Count == 0) return true;
        var ip = h.Connection.RemoteIpAddress;
        if (ip is { IsIPv4MappedToIPv6: true }) ip = ip.MapToIPv4();
        var origin = h.Request.Headers.Origin.ToString().TrimEnd('/');
        foreach (var e in access)
        {
            if (e.StartsWith("http://") || e.StartsWith("https://"))
            {
                if (string.Equals(e.TrimEnd('/'), origin, StringComparison.OrdinalIgnoreCase)) return true;
                continue;
            }
            if (ip == null) continue;
            var parts = e.Split('/', 2);
            if (IPAddress.TryParse(parts[0], out var net))
            {
                var bits = parts.Length == 2 && int.TryParse(parts[1], out var b) ? b : net.GetAddressBytes().Length * 8;
                if (InRange(ip, net, bits)) return true;
                continue;
            }
            try { if (Dns.GetHostAddresses(e).Any(x => x.Equals(ip))) return true; } catch { }
        }
        return false;
    }

    private static bool InRange(IPAddress ip, IPAddress net, int bits)
    {
        var (x, y) = (ip.GetAddressBytes(), net.GetAddressBytes());
        if (x.Length != y.Length) return false;
        for (int i = 0; i < x.Length && bits > 0; i++, bits -= 8)
        {
            var mask = bits >= 8 ? 0xFF : (0xFF << (8 - bits)) & 0xFF;
            if ((x[i] & mask) != (y[i] & mask)) return false;
        }
        return true;
    }

    // ----- images passed between the visitor and the program -----

    private void MapBlobs()
    {
        Actions["data_blob_get"] = c =>
        {
            lock (Gate)
                return Task.FromResult(_blobs.TryGetValue((string?)c.Body["id"] ?? "", out var b) && b.Owner == c.User
                    ? Ok(new JsonObject { ["data_b64"] = Convert.ToBase64String(b.Bytes), ["type"] = b.Type })
                    : Fail("No such upload."));
        };
        Actions["data_blob_put"] = c =>
        {
            byte[] bytes;
            try { bytes = Convert.FromBase64String((string?)c.Body["data_b64"] ?? ""); }
            catch (FormatException) { return Task.FromResult(Fail("The image is not base64.")); }
            var id = NewId();
            lock (Gate)
            {
                if (!_jobs.Any(j => j.Id == ((int?)c.Body["job"] ?? 0) && j.Owner == c.User))
                    return Task.FromResult(Fail("No such question: it was answered already or waited too long."));
                _blobs[id] = (c.User!, bytes, (string?)c.Body["type"] ?? "application/octet-stream");
            }
            return Task.FromResult(Ok(new JsonObject { ["blob"] = id }));
        };
    }

    // ----- the visitor's website -----

    /// <summary>Each files key keeps its images in a space of its own, labelled with the key's label.</summary>
    public static string SpaceOf(DataKey k) => "key" + k.Id;

    /// <summary>
    /// A visitor's website asks, the database and query in the address and the values in its query
    /// string. The answer is the result itself ({"ok", "columns", "rows", ...}); format=objects
    /// gives each row as an object keyed by its columns.
    /// </summary>
    private async Task<IResult> AskWithKey(HttpContext h, string database, string query)
    {
        var auth = h.Request.Headers.Authorization.ToString();
        var (key, error, status) = CheckKey(auth.StartsWith("Bearer ") ? auth[7..] : null, database, query, h);
        if (key == null) return Fail(error!, status);

        // Values reach the program as text, the way the query string gives them.
        var ps = new JsonObject();
        foreach (var (name, v) in h.Request.Query)
            if (name != "format") ps[name] = v.ToString();
        string? upload = null;
        if (query.StartsWith("file_"))
        {
            // The website, not the caller, says which space a key works in.
            ps["space"] = SpaceOf(key);
            if (query == "file_put")
            {
                using var image = new MemoryStream();
                await h.Request.Body.CopyToAsync(image);
                upload = NewId();
                lock (Gate) _blobs[upload] = (key.Owner, image.ToArray(), "");
                ps["blob"] = upload;
                ps["label"] = key.Label;
            }
        }
        var r = await AskProgramAsync(key.Owner, key.Source, query, ps, VisitorWait, h.RequestAborted);
        if (upload != null) lock (Gate) _blobs.Remove(upload);
        if (r == null) return Fail("The computer holding the data did not answer in time.", 504);
        if ((bool?)r["ok"] != true) return Fail((string?)r["error"] ?? "The question failed.");
        // file_get answers the image itself, handed over by the program through data_blob_put.
        if (query == "file_get" && (string?)r["result"]?["blob"] is { } blob)
            lock (Gate)
                return _blobs.Remove(blob, out var b) ? Results.Bytes(b.Bytes, b.Type) : Fail("The image did not arrive.");
        var result = r["result"]?.DeepClone() as JsonObject ?? new JsonObject();
        if (h.Request.Query["format"] == "objects" && result["columns"] is JsonArray cols && result["rows"] is JsonArray rows)
            result["rows"] = new JsonArray(rows.Select(row => (JsonNode)new JsonObject(
                cols.Select((c, i) => KeyValuePair.Create((string)c!, row![i]?.DeepClone())))).ToArray());
        return Ok(result);
    }
}
