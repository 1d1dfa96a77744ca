/*
 * Serves one local folder over HTTP on the loopback address. It offers a built-in browsing page,
 * JSON list and stat endpoints, and file downloads with single byte ranges; when writable, it also
 * takes uploads (whole or in pieces), folder creation, delete and move. The constructor picks a
 * port and starts the HttpListener, then Loop hands each request to HandleAsync on its own task.
 * Reads go through Resolve, which walks each path segment from the root and refuses hidden,
 * system, device and link entries. Writes go through WriteAsync, which checks Writable and
 * CrossSite before using ResolveNew for target names, and each completed change goes through
 * Record into a capped, locked, newest-first log and the Changed event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BelteZa;

/// <summary>
/// Each instance owns one listener and one background accept loop, which run until Dispose.
/// </summary>
public sealed class FolderShareServer : IDisposable
{
    /// <summary>
    /// Reported as "version" by /api/info.
    /// </summary>
    public const int ApiVersion = 1;
    /// <summary>
    /// Used as the target of the page's "Get the helper" link.
    /// </summary>
    public const string HelperDownload = "https://helper-downloads.example/get.php?platform=bridge-folder-windows";

    /// <summary>
    /// Full path with any trailing separator trimmed, so Resolve can test for _root plus a
    /// separator: "D:\Share2\x" then does not pass as inside "D:\Share".
    /// </summary>
    readonly string _root;
    readonly string _title;
    readonly HttpListener _listener = new();
    /// <summary>
    /// Cancelled by Dispose; Loop checks it only between accepted requests.
    /// </summary>
    readonly CancellationTokenSource _stop = new();

    // Turning this off makes Delete remove things for good rather than into the Recycle Bin, which keeps
    // them recoverable.
    public bool DeleteToRecycleBin { get; set; } = true;

    /// <summary>
    /// The port actually bound, which may differ from the preferred one when that was busy.
    /// </summary>
    public int Port { get; }
    public string Root => _root;
    /// <summary>
    /// Fixed at construction; when false, WriteAsync answers every PUT and POST with 403.
    /// </summary>
    public bool Writable { get; }

    /// <summary>
    /// Newest entry first, trimmed to 1000 by Record, and read and written only under a lock on
    /// itself because requests run concurrently.
    /// </summary>
    readonly LinkedList<Change> _changes = new();
    /// <summary>
    /// Returns a copy taken under the lock, so a caller can enumerate it while requests keep
    /// recording.
    /// </summary>
    public IReadOnlyList<Change> Changes { get { lock (_changes) return _changes.ToList(); } }
    /// <summary>
    /// Raised on the request's worker task after the entry is in the log; exceptions from handlers
    /// are swallowed.
    /// </summary>
    public event Action<Change>? Changed;

    /// <summary>
    /// At is local time, Who comes from the request header, What is a short verb phrase, and Item
    /// is a relative path or "from  →  to".
    /// </summary>
    public sealed record Change(DateTime At, string Who, string What, string Item);

    void Record(HttpListenerContext c, string what, string item)
    {
        // A missing header becomes "" and then falls through to "Someone".
        var h = c.Request.Headers["X-WELVALIO-Who"] ?? "";
        // Control characters are dropped so a header value cannot carry a line break into the log.
        h = new string(h.Trim().Where(ch => !char.IsControl(ch)).ToArray());
        // Example: "  Ann " becomes "Ann", an all-space value becomes "Someone", and a
        // 100-character name keeps its first 80.
        if (h.Length == 0) h = "Someone"; else if (h.Length > 80) h = h[..80];
        var e = new Change(DateTime.Now, h, what, item);
        // AddFirst keeps the newest at the front, so trimming from the end drops the oldest beyond
        // 1000.
        lock (_changes) { _changes.AddFirst(e); while (_changes.Count > 1000) _changes.RemoveLast(); }
        // The file change has already happened, so a failing subscriber must not turn the request
        // into a 500.
        try { Changed?.Invoke(e); } catch { }
    }

    /// <summary>
    /// preferredPort 0 lets the system pick any free port.
    /// </summary>
    public FolderShareServer(string folder, string? title = null, bool writable = false, int preferredPort = 0)
    {
        Writable = writable;
        // Example: "D:\Docs\" becomes "D:\Docs".
        var full = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
        if (!Directory.Exists(full)) throw new DirectoryNotFoundException("The folder is not there: " + full);
        // A root that is itself a link is refused, matching the rule Skip applies to every entry
        // below it.
        if ((File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidOperationException("That folder is a link to somewhere else. Share the real folder instead.");
        _root = full;
        // The title falls back to the folder's own name, or to the full path when that name is
        // empty.
        _title = string.IsNullOrWhiteSpace(title) ? (Path.GetFileName(full) is { Length: > 0 } n ? n : full) : title!;

        // The address has to stay the same from one run to the next, or a bookmark saved earlier goes
        // nowhere. If the port is busy we fall back to any free one, so the share still starts, just at
        // a new address.
        System.Net.Sockets.TcpListener s;
        // The TcpListener probe finds a port to use; a SocketException on the preferred one
        // retries with 0 so the system assigns one.
        try { s = new(IPAddress.Loopback, preferredPort); s.Start(); }
        catch (System.Net.Sockets.SocketException) { s = new(IPAddress.Loopback, 0); s.Start(); }
        // The probe is stopped so the HttpListener can take the port it found.
        Port = ((IPEndPoint)s.LocalEndpoint).Port; s.Stop();
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _listener.Start();
        // Not awaited: the constructor returns at once while the loop accepts requests in the
        // background.
        _ = Task.Run(Loop);
    }

    async Task Loop()
    {
        while (!_stop.IsCancellationRequested)
        {
            HttpListenerContext c;
            // After Dispose closes the listener, the pending GetContextAsync throws and the loop
            // ends here.
            try { c = await _listener.GetContextAsync(); } catch { break; }
            // Each request runs on its own task, so a long download does not hold up accepting the
            // next one.
            _ = Task.Run(() => HandleAsync(c));
        }
    }

    async Task HandleAsync(HttpListenerContext c)
    {
        try
        {
            // AbsolutePath keeps percent escapes; the /f/ route unescapes its own part.
            var path = c.Request.Url?.AbsolutePath ?? "/";
            // no-store makes the browser fetch listings and files fresh after any change.
            c.Response.AddHeader("Cache-Control", "no-store");
            c.Response.AddHeader("X-Content-Type-Options", "nosniff");

            // Writes are routed before the method check and refuse themselves when the share is
            // read-only or another website's page sends them.
            if (c.Request.HttpMethod is "PUT" or "POST") { await WriteAsync(c, path); return; }
            if (c.Request.HttpMethod is not "GET" and not "HEAD") { c.Response.StatusCode = 405; return; }

            // HEAD gets only the headers, because SendBytes skips the body for it.
            if (path is "/" or "/index.html") { SendBytes(c, "text/html; charset=utf-8", System.Text.Encoding.UTF8.GetBytes(Page())); return; }
            // The same flag is sent both as read_only and as writable.
            if (path == "/api/info") { SendJson(c, new { name = _title, version = ApiVersion, read_only = !Writable, writable = Writable }); return; }

            if (path is "/api/list" or "/api/stat")
            {
                // p is relative to the root with / separators; if it is missing, the root is
                // listed.
                var rel = c.Request.QueryString["p"] ?? "";
                var full = Resolve(rel);
                if (full is null) { Fail(c, 404, "Not found."); return; }
                // Stat also accepts the root, which Describe reports under the title.
                if (path == "/api/stat") { var one = Describe(full); if (one is null) Fail(c, 404, "Not found."); else SendJson(c, one); return; }
                if (!Directory.Exists(full)) { Fail(c, 404, "That is not a folder."); return; }
                var items = new List<object>();
                // Entries Skip rejects are left out, the same ones Resolve refuses, so a listed
                // name can always be opened.
                foreach (var e in new DirectoryInfo(full).EnumerateFileSystemInfos())
                {
                    if (Skip(e)) continue;
                    items.Add(Item(e));
                    // At most 20000 entries in enumeration order; the page sorts them itself.
                    if (items.Count >= 20000) break;
                }
                SendJson(c, new { items });
                return;
            }

            if (path.StartsWith("/f/"))
            {
                // Example: "/f/My%20Docs/a.txt" gives "My Docs/a.txt".
                var rel = Uri.UnescapeDataString(path[3..]);
                var full = Resolve(rel);
                // Folders give 404 here; only files are streamed.
                if (full is null || !File.Exists(full)) { Fail(c, 404, "Not found."); return; }
                await SendFileAsync(c, full);
                return;
            }

            Fail(c, 404, "Not found.");
        }
        catch (Exception) { try { c.Response.StatusCode = 500; } catch { } }
        finally { try { c.Response.Close(); } catch { } }
    }

    /// <summary>
    /// raw is the undecoded request path, and any exception thrown here reaches HandleAsync's catch
    /// as a 500.
    /// </summary>
    async Task WriteAsync(HttpListenerContext c, string raw)
    {
        // The read-only check comes first, so a read-only share gives the same 403 whatever the
        // origin.
        if (!Writable) { Fail(c, 403, "This folder is shared read-only."); return; }
        if (CrossSite(c.Request)) { Fail(c, 403, "Another website's page may not change this folder."); return; }

        if (c.Request.HttpMethod == "PUT" && raw.StartsWith("/f/"))
        {
            // Clean turns backslashes into slashes and strips outer slashes before ResolveNew
            // checks the name.
            var rel = Clean(Uri.UnescapeDataString(raw[3..]));
            var full = ResolveNew(rel);
            // A file may not replace a folder of the same name.
            if (full is null || Directory.Exists(full)) { Fail(c, 400, "That name cannot be used here."); return; }
            var upload = c.Request.Headers["X-WELVALIO-Upload"];
            // An upload id header switches to the piecewise path in PartAsync.
            if (upload is not null) { await PartAsync(c, rel, full, upload); return; }
            // Read before the move, so the log can tell "added" from "changed".
            var existed = File.Exists(full);
            // Write the whole file to a hidden temporary name beside it first, unique per upload.
            // The final Move puts it in place in one step.
            var temp = Path.Combine(Path.GetDirectoryName(full)!, "." + Path.GetFileName(full) + ".welvalio-" + Guid.NewGuid().ToString("N")[..8]);
            try
            {
                // CreateNew fails if the name somehow already exists, and FileShare.None keeps
                // others out while the body is written.
                await using (var fs = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.Asynchronous))
                {
                    // Hidden makes Skip drop the temporary file from listings and makes ResolveNew
                    // refuse its name.
                    File.SetAttributes(temp, FileAttributes.Hidden);
                    await c.Request.InputStream.CopyToAsync(fs);
                }
                // The header is milliseconds since the Unix epoch; a missing, unparseable or
                // non-positive value leaves the write time as it is.
                if (long.TryParse(c.Request.Headers["X-WELVALIO-Modified"], out var ms) && ms > 0)
                    File.SetLastWriteTimeUtc(temp, DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime);
                // The Hidden flag is cleared before the move so the final file shows up in
                // listings.
                File.SetAttributes(temp, FileAttributes.Normal);
                // overwrite replaces an existing file; if the copy or the move throws, the finally
                // removes the temporary file and nothing is recorded.
                File.Move(temp, full, overwrite: true);
            }
            finally { try { if (File.Exists(temp)) File.Delete(temp); } catch (Exception) { } }
            Record(c, existed ? "changed" : "added", rel);
            SendJson(c, new { ok = true });
            return;
        }
        if (c.Request.HttpMethod != "POST") { Fail(c, 405, "Not allowed."); return; }

        if (raw == "/api/mkdir")
        {
            // The new folder's parent has to exist already, since ResolveNew resolves it with
            // Resolve.
            var rel = Clean(c.Request.QueryString["p"] ?? "");
            var full = ResolveNew(rel);
            // A file with that name already taken gives 400.
            if (full is null || File.Exists(full)) { Fail(c, 400, "That name cannot be used here."); return; }
            // A folder that already exists still answers ok but is not recorded again.
            if (!Directory.Exists(full)) { Directory.CreateDirectory(full); Record(c, "made the folder", rel); }
            SendJson(c, new { ok = true });
            return;
        }
        if (raw == "/api/delete")
        {
            var rel = Clean(c.Request.QueryString["p"] ?? "");
            // An empty path becomes null and is then reported as already gone, never as the root.
            var full = rel.Length == 0 ? null : Resolve(rel);
            // A missing item, and the root itself, get ok with gone true and nothing is touched,
            // so repeating a delete does no harm.
            if (full is null || full == _root) { SendJson(c, new { ok = true, gone = true }); return; }
            // Checked before deleting, because afterwards the path no longer exists.
            var isFolder = Directory.Exists(full);
            if (DeleteToRecycleBin) Recycle(full);
            else if (isFolder) Directory.Delete(full, recursive: true); else File.Delete(full);
            Record(c, isFolder ? "deleted the folder" : "deleted", rel);
            SendJson(c, new { ok = true });
            return;
        }
        if (raw == "/api/move")
        {
            var from = Clean(c.Request.QueryString["from"] ?? "");
            var to = Clean(c.Request.QueryString["to"] ?? "");
            var src = from.Length == 0 ? null : Resolve(from);
            var dst = to.Length == 0 ? null : ResolveNew(to);
            // The source must exist and must not be the root; the target must be a new valid name
            // in an existing folder.
            if (src is null || src == _root || dst is null) { Fail(c, 400, "That cannot be renamed or moved."); return; }
            if (Directory.Exists(src))
            {
                // Path.Exists covers both files and folders, so a folder never lands on any
                // existing name.
                if (Path.Exists(dst)) { Fail(c, 409, "Something with that name is already there."); return; }
                // Example: moving "D:\S\a" to "D:\S\a\b" is refused, but "D:\S\ab" is allowed,
                // because the trailing separators are compared.
                if ((dst + Path.DirectorySeparatorChar).StartsWith(src + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                { Fail(c, 400, "A folder cannot go inside itself."); return; }
                Directory.Move(src, dst);
            }
            else
            {
                // A file may replace another file but not a folder.
                if (Directory.Exists(dst)) { Fail(c, 409, "A folder with that name is already there."); return; }
                File.Move(src, dst, overwrite: true);
            }
            // Example: "x/a.txt" to "x/b.txt" has the same parent and is logged as "renamed";
            // "x/a.txt" to "y/a.txt" is logged as "moved".
            Record(c, Path.GetDirectoryName(from.Replace('/', '\\')) == Path.GetDirectoryName(to.Replace('/', '\\')) ? "renamed" : "moved", from + "  →  " + to);
            SendJson(c, new { ok = true });
            return;
        }
        Fail(c, 404, "Not found.");
    }

    // One piece of an upload that did not fit in one request. Several clients on the same share can send
    // different files at the same time, so every piece carries its own upload id and the server keeps a
    // part file per upload, under a name it hides but the client never lists. The piece at offset 0 is
    // the first one and starts that file afresh. Pieces after it have to arrive in order, and if one
    // does not the client gets a 409 and starts that file again from the beginning. A dropped
    // connection therefore costs at most one piece, and one bad upload can neither mix into nor delete
    // another one that is still in progress.
    async Task PartAsync(HttpListenerContext c, string rel, string full, string upload)
    {
        long offset, total;
        // The id must be exactly 32 lowercase hex digits so it is safe inside a file name.
        // Example: offset 0 with total 10 passes, while offset 11 with total 10 gives 400.
        if (!System.Text.RegularExpressions.Regex.IsMatch(upload, "^[0-9a-f]{32}$")
            || !long.TryParse(c.Request.Headers["X-WELVALIO-Offset"], out offset)
            || !long.TryParse(c.Request.Headers["X-WELVALIO-Total"], out total) || offset < 0 || total < 0 || offset > total)
        { Fail(c, 400, "Bad upload piece."); return; }

        var dir = Path.GetDirectoryName(full)!;
        // The part file is hidden by its leading dot and Hidden flag, and it is named per upload
        // id so uploads do not collide.
        var part = Path.Combine(dir, "." + Path.GetFileName(full) + ".welvalio-up-" + upload);

        // Only the first piece sweeps this folder for part files that are more than an hour past
        // their last write.
        if (offset == 0)
        {
            // A part file nobody has finished is dead once it is old enough.
            foreach (var stale in Directory.EnumerateFiles(dir, ".*.welvalio-up-*"))
                try { if (DateTime.UtcNow - File.GetLastWriteTimeUtc(stale) > TimeSpan.FromHours(1)) File.Delete(stale); }
                catch (Exception) { }
        }
        else if (!File.Exists(part) || new FileInfo(part).Length != offset)
        { Fail(c, 409, "The upload was interrupted. It starts again."); return; }

        long length;
        // Create truncates any earlier part for the first piece, and later pieces append.
        await using (var fs = new FileStream(part, offset == 0 ? FileMode.Create : FileMode.Append, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.Asynchronous))
        {
            if (offset == 0) File.SetAttributes(part, FileAttributes.Hidden);
            await c.Request.InputStream.CopyToAsync(fs);
            // The part file's full length so far, which is compared with the declared total below.
            length = fs.Length;
        }

        // Example: total 100, 60 already held, a piece of 50 gives 110, so the part is deleted and
        // the client gets 400.
        if (length > total)
        { File.Delete(part); Fail(c, 400, "The upload is larger than it said."); return; }
        // have tells the client the offset for its next piece, here 60.
        if (length < total) { SendJson(c, new { ok = true, have = length }); return; }

        // The finishing steps below mirror the whole-file path: set the time, clear Hidden, move
        // into place, log.
        var existed = File.Exists(full);
        try
        {
            if (long.TryParse(c.Request.Headers["X-WELVALIO-Modified"], out var modified) && modified > 0)
                File.SetLastWriteTimeUtc(part, DateTimeOffset.FromUnixTimeMilliseconds(modified).UtcDateTime);
            File.SetAttributes(part, FileAttributes.Normal);
            File.Move(part, full, overwrite: true);
        }
        finally { try { if (File.Exists(part)) File.Delete(part); } catch (Exception) { } }
        Record(c, existed ? "changed" : "added", rel);
        SendJson(c, new { ok = true });
    }

    /// <summary>
    /// A page of another website that the sharer opens could post to this port. Browsers mark such
    /// a request in Sec-Fetch-Site, or else in an Origin that is not this server's own. Requests
    /// without either (the link's helper, the website's relay) are not a browser's cross-site
    /// request.
    /// </summary>
    static bool CrossSite(HttpListenerRequest r)
    {
        // Sec-Fetch-Site takes precedence: only "same-origin" and "none" pass, and "same-site" or
        // "cross-site" are refused.
        var site = r.Headers["Sec-Fetch-Site"];
        if (site != null) return site is not ("same-origin" or "none");
        var origin = r.Headers["Origin"];
        return origin != null && !(Uri.TryCreate(origin, UriKind.Absolute, out var o)
            && string.Equals(o.Authority, r.Headers["Host"], StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Example: "\a\b\" gives "a/b".
    /// </summary>
    static string Clean(string rel) => rel.Replace('\\', '/').Trim('/');

    // The place a new file or folder would go, checked to be inside this share.
    public string? ResolveNew(string rel)
    {
        rel = Clean(rel);
        if (rel.Length == 0 || rel.Length > 1000) return null;
        var cut = rel.LastIndexOf('/');
        // Example: "docs/new.txt" resolves the parent "docs" and names "new.txt", while "new.txt"
        // alone uses the root.
        var folder = Resolve(cut < 0 ? "" : rel[..cut]);
        var name = cut < 0 ? rel : rel[(cut + 1)..];
        if (folder is null || !Directory.Exists(folder)) return null;
        // Trailing dots and spaces, reserved characters and names over 255 characters are refused.
        if (name.Length == 0 || name is "." or ".." || name.IndexOfAny(InvalidNameChars) >= 0 || name.EndsWith('.') || name.EndsWith(' ') || name.Length > 255) return null;
        var full = Path.Combine(folder, name);
        // An existing entry that Skip rejects cannot be targeted, so a write never replaces a
        // hidden or part file.
        if (Path.Exists(full))
        {
            var e = Directory.Exists(full) ? (FileSystemInfo)new DirectoryInfo(full) : new FileInfo(full);
            if (Skip(e)) return null;
        }
        return full;
    }

    static void Recycle(string full)
    {
        // From is a list of paths ending in an empty entry, hence the two NUL characters after the
        // path.
        var op = new ShFileOp { Func = 3, From = full + '\0' + '\0', Flags = 0x0454 };
        var r = SHFileOperationW(ref op);
        // A nonzero result or an aborted operation becomes an IOException, which gives a 500 with
        // nothing recorded.
        if (r != 0 || op.Aborted != 0)
            throw new IOException("Could not move it to the Recycle Bin (" + r + ").");
    }

    // ---- shell32, for the Recycle Bin ------------------------------------------------------------

    [System.Runtime.InteropServices.DllImport("shell32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, EntryPoint = "SHFileOperationW")]
    static extern int SHFileOperationW(ref ShFileOp op);

    /// <summary>
    /// Sequential layout with Unicode strings, for passing by reference to SHFileOperationW.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    struct ShFileOp
    { public nint Hwnd; public uint Func; public string From, To; public ushort Flags; public int Aborted; public nint Mappings; public string Title; }

    /// <summary>
    /// Returns null unless every segment exists and passes Skip, so the path cannot run through
    /// hidden entries or links.
    /// </summary>
    public string? Resolve(string rel)
    {
        rel = rel.Replace('\\', '/').Trim('/');
        // An empty path means the root itself.
        if (rel.Length == 0) return _root;
        if (rel.Length > 1000) return null;
        var p = _root;
        foreach (var seg in rel.Split('/'))
        {
            // Empty, "." and ".." segments are refused, so a path can never climb out of the root.
            if (seg.Length == 0 || seg is "." or ".." || seg.IndexOfAny(InvalidNameChars) >= 0 || seg.EndsWith('.') || seg.EndsWith(' ')) return null;
            p = Path.Combine(p, seg);
            var e = Directory.Exists(p) ? (FileSystemInfo)new DirectoryInfo(p) : new FileInfo(p);
            // Checked one segment at a time: "a/b.txt" tests "a" first, then "a\b.txt".
            if (!e.Exists || Skip(e)) return null;
        }
        var full = Path.GetFullPath(p);
        // A strict prefix test; the root only comes back through the empty-path case above.
        if (!full.StartsWith(_root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return null;
        return full;
    }

    /// <summary>
    /// Used by listing, Resolve and ResolveNew alike, so all three agree on what the share
    /// contains.
    /// </summary>
    static bool Skip(FileSystemInfo e) => (e.Attributes & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.Device | FileAttributes.ReparsePoint)) != 0;

    /// <summary>
    /// Short keys keep large listings small: folders report size 0, and m is milliseconds since the
    /// Unix epoch.
    /// </summary>
    static object Item(FileSystemInfo e) => new
    {
        n = e.Name,
        d = e is DirectoryInfo,
        s = e is FileInfo f ? f.Length : 0L,
        m = new DateTimeOffset(e.LastWriteTimeUtc).ToUnixTimeMilliseconds(),
    };

    object? Describe(string full)
    {
        // The root is described with the share's title rather than its folder name.
        if (full == _root) return new { n = _title, d = true, s = 0L, m = new DateTimeOffset(Directory.GetLastWriteTimeUtc(full)).ToUnixTimeMilliseconds() };
        var e = Directory.Exists(full) ? (FileSystemInfo)new DirectoryInfo(full) : new FileInfo(full);
        return e.Exists ? Item(e) : null;
    }

    static async Task SendFileAsync(HttpListenerContext c, string full)
    {
        // The sharing flags let other processes write to or delete the file while it is being
        // sent.
        var fs = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 65536, FileOptions.SequentialScan | FileOptions.Asynchronous);
        try
        {
        var size = fs.Length;
        // The default is the whole file, bytes 0 to size-1.
        long start = 0, end = size - 1;
        var range = c.Request.Headers["Range"];
        var partial = false;
        // Only one range is served; a multi-range or malformed header falls through to a full 200
        // response.
        if (!string.IsNullOrEmpty(range) && range.StartsWith("bytes=") && !range.Contains(','))
        {
            var parts = range[6..].Split('-');
            if (parts.Length == 2)
            {
                // For a size of 1000: "-100" gives 900-999, "100-" gives 100-999, "100-5000" is
                // clamped to 100-999, and "1000-" leads to 416.
                if (parts[0].Length == 0 && long.TryParse(parts[1], out var suffix)) start = Math.Max(0, size - suffix);
                else if (long.TryParse(parts[0], out start) && parts[1].Length > 0 && long.TryParse(parts[1], out var e)) end = Math.Min(e, size - 1);
                if (start >= size || start > end)
                { c.Response.StatusCode = 416; c.Response.AddHeader("Content-Range", $"bytes */{size}"); return; }
                partial = true;
            }
        }

        var name = Path.GetFileName(full);
        c.Response.ContentType = Mime(name);
        c.Response.AddHeader("Accept-Ranges", "bytes");
        // A link with dl=1 is for saving rather than viewing, and gets the original file name back.
        if (c.Request.QueryString["dl"] == "1") c.Response.AddHeader("Content-Disposition", "attachment; filename*=UTF-8''" + Uri.EscapeDataString(name));
        if (partial) { c.Response.StatusCode = 206; c.Response.AddHeader("Content-Range", $"bytes {start}-{end}/{size}"); }
        // For an empty file, end is -1, so the length is forced to 0.
        var length = size == 0 ? 0 : end - start + 1;
        c.Response.ContentLength64 = length;
        if (c.Request.HttpMethod == "HEAD" || length == 0) return;
        fs.Position = start;
        var buffer = new byte[64 * 1024];
        var left = length;
        while (left > 0)
        {
            var n = await fs.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, left)));
            // Ends early if the file shrank while being sent.
            if (n == 0) break;
            await c.Response.OutputStream.WriteAsync(buffer.AsMemory(0, n));
            left -= n;
        }
        }
        finally { await fs.DisposeAsync(); }
    }

    /// <summary>
    /// Unlisted extensions are sent as a generic binary type, and the nosniff header keeps browsers
    /// from guessing another one.
    /// </summary>
    static string Mime(string name) => Path.GetExtension(name).ToLowerInvariant() switch
    {
        ".txt" or ".log" or ".csv" or ".md" => "text/plain; charset=utf-8",
        ".pdf" => "application/pdf", ".jpg" or ".jpeg" => "image/jpeg", ".png" => "image/png", ".gif" => "image/gif", ".webp" => "image/webp",
        ".mp4" or ".m4v" => "video/mp4", ".webm" => "video/webm", ".mp3" => "audio/mpeg", ".m4a" => "audio/mp4", ".wav" => "audio/wav",
        _ => "application/octet-stream",
    };

    static void SendBytes(HttpListenerContext c, string type, byte[] body)
    {
        // ContentLength64 is set even for HEAD, so the headers still tell the size.
        c.Response.ContentType = type; c.Response.ContentLength64 = body.Length;
        if (c.Request.HttpMethod != "HEAD") c.Response.OutputStream.Write(body);
    }
    static void SendJson(HttpListenerContext c, object v) => SendBytes(c, "application/json; charset=utf-8", JsonSerializer.SerializeToUtf8Bytes(v));
    /// <summary>
    /// Errors are always a JSON object with an error field, which the page shows in place of an
    /// empty folder.
    /// </summary>
    static void Fail(HttpListenerContext c, int status, string error) { c.Response.StatusCode = status; SendJson(c, new { error }); }

    /// <summary>
    /// The page script keeps the current folder in the location hash, fetches api/list for it, and
    /// sorts folders first and then by name with numeric order; names are escaped before they go
    /// into HTML.
    /// </summary>
    string Page()
    {
        // The title is HTML-encoded because it goes into both the title tag and the bar.
        var t = System.Net.WebUtility.HtmlEncode(_title);
        return "<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">"
            + "<title>" + t + "</title><style>html,body{margin:0;background:#0e171d;color:#e8f1f6;font:15px system-ui,Segoe UI,sans-serif}#bar{position:sticky;top:0;display:flex;align-items:center;gap:10px;padding:10px 16px;background:#13202a;border-bottom:1px solid #22323e}#bar b{font-weight:600}#crumbs{flex:1;overflow:hidden;text-overflow:ellipsis;white-space:nowrap;color:#9fb3c2}#crumbs a{color:#5cc8e8;text-decoration:none}main{max-width:960px;margin:0 auto;padding:8px 16px 40px}.row{display:flex;align-items:center;gap:12px;padding:9px 6px;border-bottom:1px solid #1b2a35}.row a{color:#e8f1f6;text-decoration:none;flex:1;min-width:0;overflow:hidden;text-overflow:ellipsis;white-space:nowrap}.row a:hover{color:#5cc8e8}.ic{width:22px;text-align:center}.meta{color:#86a0b2;font-size:13px;white-space:nowrap}.dl{color:#5cc8e8;font-size:13px;text-decoration:none}#empty{color:#86a0b2;padding:24px 6px}@media(max-width:560px){.meta.m{display:none}}"
            + "#ex{display:flex;flex-wrap:wrap;align-items:center;gap:10px 14px;padding:10px 16px;background:#0f2a35;border-bottom:1px solid #22323e;font-size:14px}#ex[hidden]{display:none}#ex span{flex:1;min-width:220px;color:#cfe3ee}#ex a{padding:7px 14px;border-radius:6px;text-decoration:none;font-weight:600;white-space:nowrap}#exopen{background:#5cc8e8;color:#0e171d}#exget{background:#1d2a33;color:#e8f1f6}#exhint{flex-basis:100%;color:#f3c969}</style></head><body>"
            + "<div id=\"bar\"><b>" + t + "</b><span id=\"crumbs\"></span></div>"
            + "<div id=\"ex\" hidden><span>Open this folder in Explorer on this PC. Files come over only when you open them.</span><a id=\"exopen\" href=\"#\">Open in Explorer</a><a id=\"exget\" href=\"" + HelperDownload + "\" target=\"_blank\" rel=\"noopener\">Get the helper</a><span id=\"exhint\" hidden>Nothing opened? Download the helper, run it once, then press Open in Explorer again.</span></div>"
            + "<main></main><script>var cur='';"
            + "function esc(s){return s.replace(/[&<>\"]/g,function(c){return{'&':'&amp;','<':'&lt;','>':'&gt;','\"':'&quot;'}[c]})}"
            + "function size(n){if(n<1024)return n+' B';var u=['KB','MB','GB','TB'],i=-1;do{n/=1024;i++}while(n>=1024&&i<3);return n.toFixed(n<10?1:0)+' '+u[i]}"
            + "function enc(p){return p.split('/').map(encodeURIComponent).join('/')}"
            + "function go(p){cur=p;location.hash=p?'#'+enc(p):'';fetch('api/list?p='+encodeURIComponent(p)).then(function(r){return r.json()}).then(show)}"
            + "function show(j){var c=document.getElementById('crumbs'),h='<a href=\"#\" data-p=\"\">Top</a>',acc='';cur.split('/').filter(Boolean).forEach(function(s){acc+=(acc?'/':'')+s;h+=' / <a href=\"#\" data-p=\"'+esc(acc)+'\">'+esc(s)+'</a>'});c.innerHTML=h;"
            + "var items=(j.items||[]).sort(function(a,b){return a.d!==b.d?(a.d?-1:1):a.n.localeCompare(b.n,undefined,{numeric:true})}),m=document.querySelector('main');"
            + "if(!items.length){m.innerHTML='<div id=\"empty\">'+(j.error?esc(j.error):'This folder is empty.')+'</div>';return}"
            + "m.innerHTML=items.map(function(it){var p=(cur?cur+'/':'')+it.n,d=new Date(it.m).toLocaleString();"
            + "return it.d?'<div class=\"row\"><span class=\"ic\">&#128193;</span><a href=\"#\" data-p=\"'+esc(p)+'\">'+esc(it.n)+'</a><span class=\"meta m\">'+d+'</span></div>'"
            + ":'<div class=\"row\"><span class=\"ic\">&#128196;</span><a target=\"_blank\" href=\"f/'+esc(enc(p))+'\">'+esc(it.n)+'</a><span class=\"meta m\">'+d+'</span><span class=\"meta\">'+size(it.s)+'</span><a class=\"dl\" href=\"f/'+esc(enc(p))+'?dl=1\">Download</a></div>'}).join('')}"
            + "document.addEventListener('click',function(e){var a=e.target.closest('a[data-p]');if(a){e.preventDefault();go(a.getAttribute('data-p'))}});go(decodeURIComponent(location.hash.slice(1)));"
            // On Windows, offer to open a folder shared over the internet as an Explorer window on this PC.
            // The helper handles the belteza-folder:// link. Whether the helper is there is only known
            // by asking it, so the fallback notice appears after a pause.
            + "if(/Windows NT/.test(navigator.userAgent)&&!/Mobile|Xbox/.test(navigator.userAgent)){var ex=document.getElementById('ex'),hint=document.getElementById('exhint');ex.hidden=false;var me='';try{me=window.top.location.href}catch(x){}if(!/^https?:/.test(me))me=document.referrer||location.href;me=me.split('#')[0].replace(/[?&]__welvalio_shell=[^&]*/,'');document.getElementById('exopen').onclick=function(e){e.preventDefault();hint.hidden=true;var left=false;function b(){left=true}window.addEventListener('blur',b);var a=document.createElement('a');a.href='belteza-folder://open?link='+encodeURIComponent(me);document.body.appendChild(a);a.click();a.remove();setTimeout(function(){window.removeEventListener('blur',b);if(!left&&document.hasFocus())hint.hidden=false},2500)}}</script></body></html>";
    }

    /// <summary>
    /// Cancelling first and then closing the listener ends the pending accept, so Loop exits.
    /// </summary>
    public void Dispose() { _stop.Cancel(); try { _listener.Close(); } catch { } }

    /// <summary>
    /// Adds ':', '\', '/', '*' and '?' to the platform's list, since that list differs between
    /// operating systems.
    /// </summary>
    static readonly char[] InvalidNameChars = Path.GetInvalidFileNameChars().Concat(new[] { ':', '\\', '/', '*', '?' }).Distinct().ToArray();
}
