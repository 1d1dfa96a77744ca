/*
 * Keeps one background polling loop for each enabled, valid pull source. Each loop long-polls the
 * source address for a batch of items, runs every item against files under the source's folder,
 * and posts the per-item results back in one acknowledgement. Apply compares the loaded settings
 * with the running loops, cancelling loops whose source is gone and starting loops for new ones.
 * The Id string ties together a loop, its cancellation source and its entry in States. Handle
 * confines every server-given path with Inside and every transfer URL with SameHost before it
 * touches files or the network.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace BelteZa;

/// <summary>
/// Pulls work from a dashboard behind NAT: nothing listens on the
/// machine, the agent connects out, long-polls for commands, runs them
/// only inside one chosen folder, and posts results back.
/// </summary>
public static class PullService
{
    /// <summary>
    /// Cap for one uploaded or saved file: 512 × 1024 × 1024 = 536,870,912 bytes.
    /// </summary>
    public const long MaxBytes = 512L * 1024 * 1024;

    /// <summary>
    /// One client serves polls, acks and transfers, so the 30-minute timeout bounds large file
    /// transfers as well as the long poll.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(30) };
    /// <summary>
    /// Running loops keyed by Id; only Apply reads or changes this, under a lock on the dictionary
    /// itself.
    /// </summary>
    static readonly Dictionary<string, CancellationTokenSource> Loops = new();
    /// <summary>
    /// Per-loop status: the text is waiting, working or an error, at is the local time of the
    /// change, and done counts the items handled since the loop started.
    /// </summary>
    public static readonly ConcurrentDictionary<string, (string text, DateTime at, int done)> States = new();

    public static Action<string>? Log;

    /// <summary>
    /// Starts the loops that should run and stops the ones that should not.
    /// </summary>
    public static void Apply()
    {
        var s = PullSettings.Load();
        lock (Loops)
        {
            // Keys are copied with ToList so entries can be removed while iterating. Editing any
            // field that goes into Id makes a new Id, so the old loop is cancelled here and a new
            // one is started below.
            foreach (var k in Loops.Keys.ToList())
                if (!s.Sources.Any(x => x.Enabled && Id(x) == k))
                {
                    // Cancel only signals the token; the loop stops at its next await or check,
                    // possibly after Apply has returned.
                    Loops[k].Cancel();
                    Loops.Remove(k);
                    States.TryRemove(k, out _);
                }
            // Disabled or invalid sources get no loop, and ContainsKey keeps two sources with the
            // same Id from starting two loops.
            foreach (var src in s.Sources.Where(x => x.Enabled && Valid(x) == null))
            {
                var id = Id(src);
                if (Loops.ContainsKey(id)) continue;
                var cts = new CancellationTokenSource();
                Loops[id] = cts;
                // The task is not awaited, so Loop has to catch its own exceptions, which it does
                // once per round.
                _ = Task.Run(() => Loop(src, id, cts.Token));
            }
        }
    }

    public static string Id(PullSource s) => s.Name + "|" + s.Address + "|" + s.Key + "|" + s.Folder;

    /// <summary>Why a source cannot run, or null when it can.</summary>
    public static string? Valid(PullSource s)
    {
        if (!Uri.TryCreate(s.Address, UriKind.Absolute, out var u)
            || (u.Scheme != Uri.UriSchemeHttps
                && !(u.IsLoopback && u.Scheme == Uri.UriSchemeHttp)))
            return "The address must start with https://";
        // Counted after trimming, matching the trimmed key sent in Req: " abc1234 " is 7
        // characters and is refused.
        if (s.Key.Trim().Length < 8) return "The key is too short";
        if (string.IsNullOrWhiteSpace(s.Folder)) return "Choose a folder";
        return null;
    }

    /// <summary>
    /// Each round marks the loop waiting and long-polls. An empty batch leads to a 300 ms pause.
    /// Otherwise items run at most two at a time, are counted, and all their results are posted in
    /// one acknowledgement.
    /// </summary>
    static async Task Loop(PullSource src, string id, CancellationToken ct)
    {
        var done = 0;
        // Delay in milliseconds after a failed round, doubled each time and capped: 2000, 4000,
        // 8000, 16000, 32000, 60000. Any successful poll resets it.
        var backoff = 2000;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                States[id] = ("waiting", DateTime.Now, done);
                var items = await Next(src, ct);
                backoff = 2000;
                // The pause keeps a server that answers at once with nothing from turning this
                // into a tight request loop.
                if (items.Count == 0) { await Task.Delay(300, ct); continue; }

                States[id] = ("working", DateTime.Now, done);
                var acks = new JsonArray();
                // Results finish in any order, so acks is filled under a lock and its order need
                // not match the order of items.
                var gate = new SemaphoreSlim(2);
                await Task.WhenAll(items.Select(async it =>
                {
                    await gate.WaitAsync(ct);
                    try
                    {
                        var ack = await Handle(src, it, ct);
                        lock (acks) acks.Add(ack);
                    }
                    finally { gate.Release(); }
                }).ToList());
                // Failed items are counted too, because Handle turns most failures into results.
                done += items.Count;
                // The acknowledgement is sent only after every item has finished. If it fails, the
                // items have still been carried out, and the round goes to the error handler.
                await Ack(src, acks, ct);
            }
            // Only the loop's own token ends it. A request that ran past the client's timeout is
            // an error like any other, and the loop goes on after the backoff.
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                // The state keeps at most 120 characters of the message, while Log receives it
                // whole.
                States[id] = ("error: " + Short(ex.Message), DateTime.Now, done);
                Log?.Invoke("push " + src.Name + ": " + ex.Message);
                try { await Task.Delay(backoff, ct); }
                catch (OperationCanceledException) { break; }
                backoff = Math.Min(backoff * 2, 60000);
            }
        }
    }

    /// <summary>
    /// Keeps the first 120 characters, so a 300-character message becomes 120.
    /// </summary>
    static string Short(string t) => t.Length > 120 ? t[..120] : t;

    /// <summary>
    /// Every request carries the trimmed key as a bearer token plus a marker header. A fresh
    /// message is built for each call because an HttpRequestMessage cannot be sent twice.
    /// </summary>
    static HttpRequestMessage Req(PullSource src, HttpMethod m, string url,
        HttpContent? c = null)
    {
        var req = new HttpRequestMessage(m, url) { Content = c };
        req.Headers.Authorization =
            new AuthenticationHeaderValue("Bearer", src.Key.Trim());
        req.Headers.TryAddWithoutValidation("X-BelteZa", "push");
        return req;
    }

    static async Task<List<JsonObject>> Next(PullSource src, CancellationToken ct)
    {
        var url = src.Address + (src.Address.Contains('?') ? "&" : "?") + "wait=20";
        using var resp = await Http.SendAsync(Req(src, HttpMethod.Get, url), ct);
        if (!resp.IsSuccessStatusCode)
            throw new IOException("the website answered " + (int)resp.StatusCode);
        // A body that is not an object, or that lacks an items array, gives an empty list, and
        // entries that are not objects are dropped. Invalid JSON throws and fails the round.
        var json = JsonNode.Parse(await resp.Content.ReadAsStringAsync(ct)) as JsonObject;
        var list = new List<JsonObject>();
        if (json?["items"] is JsonArray arr)
            foreach (var n in arr)
                if (n is JsonObject o) list.Add(o);
        return list;
    }

    static async Task Ack(PullSource src, JsonArray acks, CancellationToken ct)
    {
        if (acks.Count == 0) return;
        // Posts {"ack":[...]} to the same address that was polled.
        var payload = new JsonObject { ["ack"] = acks }.ToJsonString();
        using var resp = await Http.SendAsync(Req(src, HttpMethod.Post, src.Address,
            new StringContent(payload, System.Text.Encoding.UTF8, "application/json")), ct);
        // A refused acknowledgement is an error of the round, as a refused poll is.
        if (!resp.IsSuccessStatusCode)
            throw new IOException("the website answered " + (int)resp.StatusCode);
    }

    /// <summary>
    /// The only way a path from the server is honoured: it must point inside
    /// the chosen folder, so "../../Windows/x" resolves to a rejected path.
    /// </summary>
    public static string? Inside(string folder, string rel)
    {
        // Backslashes become slashes and leading slashes are dropped, so "\x\y" is read as "x/y"
        // under the folder. Any colon, such as a drive letter, and any ".." segment are refused
        // outright.
        if (string.IsNullOrWhiteSpace(rel)) return null;
        rel = rel.Replace('\\', '/').TrimStart('/');
        if (rel.Contains(':') || rel.Split('/').Any(p => p == "..")) return null;

        // The resolved path must start with the root plus one separator, compared without regard
        // to case. With the root C:\data, C:\data2\x is refused, and so is "/", which resolves to
        // the root itself.
        var root = Path.GetFullPath(folder);
        var full = Path.GetFullPath(Path.Combine(root, rel));
        if (!full.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar)
                + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            return null;
        return full;
    }

    /// <summary>
    /// Uploads and downloads may only go to the site the key belongs to,
    /// otherwise a stolen key could ship arbitrary data anywhere.
    /// </summary>
    static bool SameHost(PullSource src, string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return false;
        if (u.Scheme != Uri.UriSchemeHttps
            && !(u.IsLoopback && u.Scheme == Uri.UriSchemeHttp)) return false;
        return string.Equals(u.Host, new Uri(src.Address).Host,
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// One entry of the acknowledgement; size is 0 unless a transfer succeeded.
    /// </summary>
    static JsonObject Result(string id, bool ok, string error = "", long size = 0)
        => new() { ["id"] = id, ["ok"] = ok, ["error"] = error, ["size"] = size };

    static async Task<JsonObject> Handle(PullSource src, JsonObject it, CancellationToken ct)
    {
        // An item without an id is still answered, with an empty id.
        var id = it["id"]?.ToString() ?? "";
        // Any other failure becomes a failed result for this item, so one bad job does not stop
        // the batch, a timed-out transfer included. Cancellation of the loop is rethrown to end it.
        try
        {
            var op = it["op"]?.ToString() ?? "";
            var rel = it["path"]?.ToString() ?? "";
            var path = Inside(src.Folder, rel);
            if (path == null) return Result(id, false, "that path is not allowed");

            if (op == "delete")
            {
                // Deleting a file that is already absent still reports success.
                if (File.Exists(path)) File.Delete(path);
                return Result(id, true);
            }

            if (op == "send")
            {
                var url = it["url"]?.ToString() ?? "";
                if (!SameHost(src, url))
                    return Result(id, false, "the upload address is not on the same site");
                if (!File.Exists(path)) return Result(id, false, "no such file");
                // The size is read before the upload, and this is the value reported on success.
                long size = new FileInfo(path).Length;
                if (size > MaxBytes) return Result(id, false, "file too large");
                await using var body = File.OpenRead(path);
                using (var resp = await Http.SendAsync(Req(src, HttpMethod.Put, url, new StreamContent(body)), ct))
                    return resp.IsSuccessStatusCode
                        ? Result(id, true, size: size)
                        : Result(id, false, "the website answered " + (int)resp.StatusCode);
            }

            if (op == "save")
            {
                // Creates any missing parent folders for nested paths.
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // The data goes to a sibling name, the target plus ".part-" and eight hex
                // characters, and is moved over the target only after every check passes, so a
                // failed transfer leaves the old file alone. The finally removes the temporary
                // file on every exit path.
                var tmp = path + ".part-" + Guid.NewGuid().ToString("N")[..8];
                try
                {
                    long size;
                    if (it["b64"] is JsonNode b64)
                    {
                        // Invalid base64 throws and becomes a failed result in the outer catch.
                        var bytes = Convert.FromBase64String(b64.ToString());
                        if (bytes.Length > MaxBytes) return Result(id, false, "too large");
                        await File.WriteAllBytesAsync(tmp, bytes, ct);
                        size = bytes.Length;
                    }
                    else
                    {
                        var url = it["url"]?.ToString() ?? "";
                        if (!SameHost(src, url))
                            return Result(id, false, "the download address is not on the same site");
                        using var resp = await Http.SendAsync(
                            Req(src, HttpMethod.Get, url), HttpCompletionOption.ResponseHeadersRead, ct);
                        if (!resp.IsSuccessStatusCode)
                            return Result(id, false, "the website answered " + (int)resp.StatusCode);
                        // A declared length over the cap is refused before anything is read; a
                        // missing length passes here and is caught by the check after copying.
                        if ((resp.Content.Headers.ContentLength ?? 0) > MaxBytes)
                            return Result(id, false, "too large");
                        await using (var outFs = File.Create(tmp))
                            await resp.Content.CopyToAsync(outFs, ct);
                        size = new FileInfo(tmp).Length;
                    }
                    if (size > MaxBytes) return Result(id, false, "too large");
                    // The size field is optional: a numeric value must match exactly, and a
                    // non-numeric one is ignored.
                    if (it["size"] is JsonNode want && long.TryParse(want.ToString(), out var wantSize)
                        && wantSize != size)
                        return Result(id, false, "the size does not match");

                    var sha = it["sha256"]?.ToString();
                    if (!string.IsNullOrEmpty(sha))
                    {
                        await using var check = File.OpenRead(tmp);
                        var hash = await SHA256.HashDataAsync(check, ct);
                        // Convert.ToHexString gives uppercase hex, so the comparison ignores case
                        // and lowercase digests also match.
                        if (!string.Equals(Convert.ToHexString(hash), sha, StringComparison.OrdinalIgnoreCase))
                            return Result(id, false, "the hash does not match");
                    }
                    // Replaces any existing file at the target.
                    File.Move(tmp, path, overwrite: true);
                    return Result(id, true, size: size);
                }
                finally { try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } }
            }

            // Any other op, or a missing one, is answered as a failure.
            return Result(id, false, "unknown op");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) { return Result(id, false, Short(ex.Message)); }
    }
}
