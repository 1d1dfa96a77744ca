/*
 * Stores image files for named spaces under a root folder, with a SQLite index of what is on disk.
 * HandleJobAsync is the entry the bridge uses: it routes each file_ query to Put, Get, List,
 * Delete or Status, and moves image bytes to and from the website as base64 through its call
 * delegate. Each operation loads FileSettings, validates with Check, and opens a fresh connection
 * through Open, which creates the schema on first use. Put sniffs the format, deduplicates by
 * SHA-256 within a space, enforces quota and free disk, and writes the file before its row. Delete
 * removes the file before its row.
 */
using System.Data.Common;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace BelteZa;

/// <summary>
/// File storage. The website talks to the bridge, the bridge
/// keeps the space list on disk and stores the bytes in the user's own folder.
///
/// Files are stored as given: no re-encoding, no stripping, no thumbnails.
///
///   &lt;root&gt;\index.db                 list, seq, space, size, type, ext, sha, tag
///   &lt;root&gt;\files\ab\cd\abcdef….jpg  ab/cd = two hex pairs of the id (2 levels)
///
/// One connection per call, no pool, so deleting the root folder always
/// releases the file.
/// </summary>
public static class FileStore
{
    /// <summary>
    /// Upper bound on a List page. A limit of zero or less also falls back to it.
    /// </summary>
    public const int MaxListLimit = 100;
    /// <summary>
    /// 500 × 1024 × 1024 = 524,288,000 bytes that Put requires to stay free on the drive after
    /// writing a new file.
    /// </summary>
    public const long MinFreeBytes = 500L * 1024 * 1024;

    /// <summary>
    /// Guards both the one-time SQLite initialisation in Open and the load-modify-save of settings
    /// in WithSpace, so concurrent calls do not both run either.
    /// </summary>
    private static readonly object Gate = new();
    private static bool _init;

    /// <summary>
    /// Matches exactly the 24 lowercase hex characters Put makes from 12 random bytes. Get and
    /// Delete reject anything else before it reaches SQL or a path.
    /// </summary>
    private static readonly Regex IdRx = new("^[0-9a-f]{24}$");
    /// <summary>
    /// Space ids are 1 to 40 lowercase letters, digits, underscores or hyphens, and Check tests
    /// this before every operation.
    /// </summary>
    private static readonly Regex SpaceRx = new("^[a-z0-9_-]{1,40}$");
    /// <summary>
    /// A tag is 1 to 64 of the listed characters. Put allows an empty tag separately, and an empty
    /// tag means no tag.
    /// </summary>
    private static readonly Regex TagRx = new(@"^[A-Za-z0-9_.:\-]{1,64}$");

    /// <summary>The pages this module serves. One block here,
    /// so what a page is told and what it is served can never diverge.</summary>
    public static object[] Queries => new object[]
    {
        new { name = "file_put", description = "Save an image (the request body) in your space; returns its id", @params = new[] { "blob", "space", "label", "tag" } },
        new { name = "file_get", description = "Read an image back by id", @params = new[] { "id", "space" } },
        new { name = "file_list", description = "List the images of your space, 100 at a time (after = the 'next' of the last page)", @params = new[] { "space", "after", "limit", "tag" } },
        new { name = "file_delete", description = "Delete an image by id", @params = new[] { "id", "space" } },
        new { name = "file_status", description = "How much of your storage is used", @params = new[] { "space" } },
    };

    /// <summary>The data source the website registers after pairing:
    /// kind "files", no direct address, no p2p, every query needs
    /// a space.</summary>
    public static object[] RegisterPayload(FileSettings s) =>
        new object[] { new { name = s.Name, kind = "files", queries = Queries, direct = (object?)null, p2p = false } };

    /// <summary>
    /// An ordinal prefix test, so culture rules cannot change the match. It does not tell whether
    /// HandleJobAsync offers that query.
    /// </summary>
    public static bool IsFileQuery(string q) => q.StartsWith("file_", StringComparison.Ordinal);

    /// <summary>The format comes from the bytes, not the name or the Content-Type:
    /// jpg, png, gif and webp only. SVG, HTML and anything else are
    /// refused, because these files are served back to guests.</summary>
    public static (string Ext, string Mime)? Sniff(byte[] b)
    {
        // Each test checks the length first, so a short buffer never indexes past its end. The
        // first match wins, and it decides both the stored extension and the type served back.
        if (b.Length >= 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF) return ("jpg", "image/jpeg");
        if (b.Length >= 8 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47
            && b[4] == 0x0D && b[5] == 0x0A && b[6] == 0x1A && b[7] == 0x0A) return ("png", "image/png");
        if (b.Length >= 6 && b[0] == 'G' && b[1] == 'I' && b[2] == 'F' && b[3] == '8' && (b[4] == '7' || b[4] == '9') && b[5] == 'a')
            return ("gif", "image/gif");
        // Only bytes 0–3 and 8–11 are compared here. Bytes 4–7 are not inspected, so 12 bytes is
        // the minimum.
        if (b.Length >= 12 && b[0] == 'R' && b[1] == 'I' && b[2] == 'F' && b[3] == 'F'
            && b[8] == 'W' && b[9] == 'E' && b[10] == 'B' && b[11] == 'P') return ("webp", "image/webp");
        return null;
    }

    // ----- plumbing -------------------------------------------------------

    private static string Index(FileSettings s) => Path.Combine(s.Root, "index.db");

    private static SqliteConnection Open(FileSettings s)
    {
        lock (Gate)
        {
            if (!_init)
            {
                // Registers the native SQLite provider for Microsoft.Data.Sqlite, once per
                // process.
                SQLitePCL.Batteries_V2.Init();
                _init = true;
            }
        }
        // The root may not exist yet, and SQLite cannot create its database file inside a missing
        // folder.
        Directory.CreateDirectory(s.Root);
        var c = new SqliteConnection(
            new SqliteConnectionStringBuilder { DataSource = Index(s), Pooling = false }.ToString());
        c.Open();
        using var cmd = c.CreateCommand();
        // busy_timeout makes a locked database wait up to 5000 ms before the call fails. The
        // autoincrement seq only ever grows and is List's paging cursor. ix_files_space serves
        // that paging, and ix_files_sha serves Put's duplicate lookup.
        cmd.CommandText =
            "PRAGMA journal_mode=WAL; PRAGMA busy_timeout=5000; " +
            "CREATE TABLE IF NOT EXISTS files (" +
            "seq INTEGER PRIMARY KEY AUTOINCREMENT, id TEXT NOT NULL UNIQUE, space TEXT NOT NULL, " +
            "size INTEGER NOT NULL, type TEXT NOT NULL, ext TEXT NOT NULL, sha TEXT NOT NULL, " +
            "tag TEXT NOT NULL DEFAULT '', created TEXT NOT NULL); " +
            "CREATE INDEX IF NOT EXISTS ix_files_space ON files (space, seq); " +
            "CREATE INDEX IF NOT EXISTS ix_files_sha ON files (space, sha);";
        // A failed setup closes the connection, so the index file is not left open.
        try { cmd.ExecuteNonQuery(); } catch { c.Dispose(); throw; }
        return c;
    }

    /// <summary>
    /// Shards by the first two characters of the id and then the next two. For example, id
    /// 0123456789abcdef01234567 with ext png gives
    /// &lt;root&gt;\files\01\23\0123456789abcdef01234567.png. The id must be at least four
    /// characters long, which IdRx and Put's ids ensure.
    /// </summary>
    private static string PathOf(FileSettings s, string id, string ext) =>
        Path.Combine(s.Root, "files", id[..2], id.Substring(2, 2), id + "." + ext);

    /// <summary>Load the settings, create the space if it does not exist yet.</summary>
    private static FileSettings WithSpace(string folder, string space, string label)
    {
        // Load, change and save all happen under one lock, so two concurrent puts for a new space
        // neither both add it nor overwrite each other's save.
        lock (Gate)
        {
            var s = FileSettings.Load(folder);
            var existing = s.Spaces.FirstOrDefault(x => x.Id == space);
            if (existing == null)
            {
                s.Spaces.Add(new FileSpace { Id = space, Label = label });
                s.Save(folder);
            }
            else if (label.Length > 0 && existing.Label != label)
            {
                // Reached only when the label is non-empty and different, so an empty label never
                // clears a stored one.
                existing.Label = label;
                s.Save(folder);
            }
            // Put goes on with these freshly loaded settings rather than the copy it loaded before
            // the space existed.
            return s;
        }
    }

    /// <summary>
    /// The outcome of one operation. Bytes and Mime are set only by a successful Get.
    /// </summary>
    public sealed record Result(bool Ok, System.Text.Json.Nodes.JsonObject? Data, string? Error, byte[]? Bytes = null, string? Mime = null);

    private static Result Fail(string e) => new(false, null, e);

    /// <summary>
    /// Returns the first failing reason as a user-facing message, or null to proceed. A disabled
    /// store is reported before a bad space name.
    /// </summary>
    private static string? Check(FileSettings s, string space)
    {
        if (!s.Enabled) return "File storage is switched off in BelteZa.";
        if (string.IsNullOrWhiteSpace(s.Root)) return "No storage folder is chosen in BelteZa.";
        if (!SpaceRx.IsMatch(space)) return "Bad storage space.";
        return null;
    }

    // ----- the five operations -------------------------------------------

    public static Result Put(string settingsFolder, string space, string label, byte[] bytes, string tag)
    {
        // The cheap checks all run before anything touches disk, and the space is created only
        // once the bytes pass.
        var s = FileSettings.Load(settingsFolder);
        if (Check(s, space) is { } bad) return Fail(bad);
        if (tag.Length > 0 && !TagRx.IsMatch(tag)) return Fail("A tag may have letters, digits and . _ : - only (64 characters at most).");
        if (bytes.Length == 0) return Fail("The file is empty.");
        // MaxFileMB is in MiB. With 10 the limit is 10,485,760 bytes, and a file of exactly that
        // size is accepted.
        if (bytes.Length > s.MaxFileMB * 1024L * 1024L) return Fail($"The file is larger than {s.MaxFileMB} MB.");
        // The negated positional pattern both rejects null and binds ext and mime for the rest of
        // the method.
        if (Sniff(bytes) is not var (ext, mime)) return Fail("Only images are accepted (jpg, png, gif, webp).");

        s = WithSpace(settingsFolder, space, label);
        var sha = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        try
        {
            using var c = Open(s);

            // Same bytes already here in the same space: hand back the one that is
            // there, store nothing. The quota check comes after.
            using (var cmd = c.CreateCommand())
            {
                // Only rows in the same space count, so identical bytes in two spaces are stored
                // twice. On a duplicate the earlier row is returned as is, and the new tag is not
                // recorded.
                cmd.CommandText = "SELECT id, size, type FROM files WHERE space = $s AND sha = $h LIMIT 1";
                cmd.Parameters.AddWithValue("$s", space);
                cmd.Parameters.AddWithValue("$h", sha);
                using var r = cmd.ExecuteReader();
                // The current ext is used because equal hashes mean equal bytes, and so the same
                // sniffed format. If that file is gone from disk, the row is passed over and a new
                // copy with a new id is stored.
                if (r.Read() && File.Exists(PathOf(s, r.GetString(0), ext)))
                    return new Result(true, new System.Text.Json.Nodes.JsonObject
                    {
                        ["id"] = r.GetString(0), ["size"] = r.GetInt64(1), ["type"] = r.GetString(2), ["duplicate"] = true,
                    }, null);
            }

            // Duplicates return before this point, so re-uploading stored bytes succeeds even when
            // the space is full.
            var used = Used(c, space);
            var quota = s.QuotaOf(space) * 1024L * 1024L;
            // Example: with a 100 MB quota and 95 MB used, a 6 MB file gives 101 MB and is
            // refused. Reaching the quota exactly is allowed.
            if (used + bytes.Length > quota)
                return Fail($"This storage space is full ({Mb(used)} of {Mb(quota)} used). Delete some images or ask the owner for more space.");

            // A truncated disk is a damaged file, discovered too late.
            var free = FreeBytes(s.Root);
            // free is -1 when the drive cannot be queried, and then this check is skipped.
            // Example: with 600 MB free, a 120 MB file would leave 480 MB, under MinFreeBytes, so
            // it is refused.
            if (free >= 0 && free - bytes.Length < MinFreeBytes)
                return Fail("The disk of the computer holding the files is almost full.");

            // 12 random bytes give the 24 lowercase hex characters that IdRx accepts.
            var id = Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();
            var path = PathOf(s, id, ext);

            // Bytes first, then the row that says they are there — written over a
            // temporary name and renamed, so there is never half a file under it.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var tmp = path + ".part";
            // If the process stops here, only a .part file remains and no row points to it.
            File.WriteAllBytes(tmp, bytes);
            File.Move(tmp, path, overwrite: true);

            // If the insert fails, the file just written is removed so that no file without a row
            // is left, and the exception goes on to the outer handler.
            try
            {
                using var cmd = c.CreateCommand();
                cmd.CommandText = "INSERT INTO files (id, space, size, type, ext, sha, tag, created) " +
                                  "VALUES ($id, $s, $n, $t, $e, $h, $g, $c)";
                cmd.Parameters.AddWithValue("$id", id);
                cmd.Parameters.AddWithValue("$s", space);
                // The exact byte count. Used and Status sum this column, not the sizes on disk.
                cmd.Parameters.AddWithValue("$n", bytes.Length);
                cmd.Parameters.AddWithValue("$t", mime);
                cmd.Parameters.AddWithValue("$e", ext);
                cmd.Parameters.AddWithValue("$h", sha);
                cmd.Parameters.AddWithValue("$g", tag);
                cmd.Parameters.AddWithValue("$c", DateTime.UtcNow.ToString("o"));
                cmd.ExecuteNonQuery();
            }
            catch (Exception)
            {
                // A failed cleanup is swallowed so that the insert's exception is the one that
                // reaches the caller.
                try { File.Delete(path); } catch (Exception) { }
                throw;
            }

            return new Result(true, new System.Text.Json.Nodes.JsonObject
            {
                ["id"] = id, ["size"] = bytes.Length, ["type"] = mime, ["duplicate"] = false,
            }, null);
        }
        catch (Exception ex) when (ex is SqliteException or IOException or UnauthorizedAccessException)
        {
            // Only database, I/O and permission errors become a failed Result. Other exceptions
            // propagate.
            return Fail("The file could not be saved on the computer: " + ex.Message);
        }
    }

    public static Result Get(string settingsFolder, string space, string id)
    {
        var s = FileSettings.Load(settingsFolder);
        if (Check(s, space) is { } bad) return Fail(bad);
        if (!IdRx.IsMatch(id)) return Fail("That is not a file id.");
        try
        {
            using var c = Open(s);
            using var cmd = c.CreateCommand();
            // Matching on space as well as id makes an id from another space read as not found.
            cmd.CommandText = "SELECT ext, type, size FROM files WHERE id = $i AND space = $s";
            cmd.Parameters.AddWithValue("$i", id);
            cmd.Parameters.AddWithValue("$s", space);
            using var r = cmd.ExecuteReader();
            if (!r.Read()) return Fail("No such file in this space.");
            var path = PathOf(s, id, r.GetString(0));
            // A row whose file has vanished gets its own message, distinct from an unknown id.
            if (!File.Exists(path)) return Fail("The file is missing on the computer.");
            // The whole file is read into memory. The type comes from the row, as sniffed at
            // upload.
            return new Result(true, new System.Text.Json.Nodes.JsonObject { ["id"] = id, ["type"] = r.GetString(1), ["size"] = r.GetInt64(2) },
                null, File.ReadAllBytes(path), r.GetString(1));
        }
        catch (Exception ex) when (ex is SqliteException or IOException or UnauthorizedAccessException)
        {
            return Fail("The file could not be read: " + ex.Message);
        }
    }

    public static Result List(string settingsFolder, string space, long after, int limit, string tag)
    {
        var s = FileSettings.Load(settingsFolder);
        if (Check(s, space) is { } bad) return Fail(bad);
        // Zero or negative means the maximum, then the value is clamped to 1..MaxListLimit: 0
        // gives 100, 250 gives 100, and 7 stays 7.
        limit = Math.Clamp(limit <= 0 ? MaxListLimit : limit, 1, MaxListLimit);
        try
        {
            using var c = Open(s);
            using var cmd = c.CreateCommand();
            // Keyset paging on seq returns rows after the cursor in insert order, so a delete
            // between pages neither skips nor repeats a row. The tag filter is added only when a
            // tag was given, and it is bound as a parameter.
            cmd.CommandText = "SELECT seq, id, size, type, tag, created FROM files WHERE space = $s AND seq > $a"
                            + (tag.Length > 0 ? " AND tag = $g" : "") + " ORDER BY seq LIMIT $l";
            cmd.Parameters.AddWithValue("$s", space);
            cmd.Parameters.AddWithValue("$a", after);
            cmd.Parameters.AddWithValue("$l", limit + 1);          // one more, to know there is a next page
            if (tag.Length > 0) cmd.Parameters.AddWithValue("$g", tag);

            var items = new System.Text.Json.Nodes.JsonArray();
            // Holds the seq of the last row added, which becomes the next cursor.
            long last = 0;
            var more = false;
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // The extra row is only a signal. With limit 100, up to 101 rows are read; the
                // 101st sets more and stops the loop, and next is the seq of the 100th.
                if (items.Count >= limit) { more = true; break; }
                last = r.GetInt64(0);
                items.Add(new System.Text.Json.Nodes.JsonObject
                {
                    ["id"] = r.GetString(1), ["size"] = r.GetInt64(2), ["type"] = r.GetString(3), ["tag"] = r.GetString(4), ["created"] = r.GetString(5),
                });
            }
            // next is null on the last page. Otherwise the caller passes it back as after to get
            // the following page.
            return new Result(true, new System.Text.Json.Nodes.JsonObject
            {
                ["items"] = items,
                ["next"] = more ? last : (System.Text.Json.Nodes.JsonNode?)null,
            }, null);
        }
        catch (Exception ex) when (ex is SqliteException or IOException)
        {
            return Fail("The list could not be read: " + ex.Message);
        }
    }

    public static Result Delete(string settingsFolder, string space, string id)
    {
        var s = FileSettings.Load(settingsFolder);
        if (Check(s, space) is { } bad) return Fail(bad);
        if (!IdRx.IsMatch(id)) return Fail("That is not a file id.");
        try
        {
            using var c = Open(s);
            using (var find = c.CreateCommand())
            {
                find.CommandText = "SELECT ext, size FROM files WHERE id = $i AND space = $s";
                find.Parameters.AddWithValue("$i", id);
                find.Parameters.AddWithValue("$s", space);
                string? ext = null;
                long size = 0;
                using var r = find.ExecuteReader();
                if (r.Read()) { ext = r.GetString(0); size = r.GetInt64(1); }
                // Closed before the delete runs on the same connection.
                r.Close();
                if (ext == null) return Fail("No such file in this space.");
                // The file goes before the row. If the file is in use, the row stays, the image
                // remains listed, and the delete can be retried. File.Delete does not throw for a
                // missing file, and a missing folder is passed over, so a row whose file has
                // vanished is still removed.
                try { File.Delete(PathOf(s, id, ext)); }
                catch (DirectoryNotFoundException) { }
                catch (IOException) { return Fail("The file is in use. Try again."); }
                using var del = c.CreateCommand();
                del.CommandText = "DELETE FROM files WHERE id = $i AND space = $s";   // the row goes with the file
                del.Parameters.AddWithValue("$i", id);
                del.Parameters.AddWithValue("$s", space);
                del.ExecuteNonQuery();
                // freed is the size recorded in the row, not measured on disk.
                return new Result(true, new System.Text.Json.Nodes.JsonObject { ["deleted"] = id, ["freed"] = size }, null);
            }
        }
        catch (Exception ex) when (ex is SqliteException or IOException or UnauthorizedAccessException)
        {
            return Fail("The file could not be deleted: " + ex.Message);
        }
    }

    public static Result Status(string settingsFolder, string space)
    {
        var s = FileSettings.Load(settingsFolder);
        if (Check(s, space) is { } bad) return Fail(bad);
        try
        {
            using var c = Open(s);
            using var cmd = c.CreateCommand();
            // COALESCE turns the NULL sum of an empty space into 0, so an unknown or empty space
            // reports 0 files and 0 bytes.
            cmd.CommandText = "SELECT COUNT(*), COALESCE(SUM(size), 0) FROM files WHERE space = $s";
            cmd.Parameters.AddWithValue("$s", space);
            using var r = cmd.ExecuteReader();
            r.Read();
            var used = r.GetInt64(1);
            var quota = s.QuotaOf(space) * 1024L * 1024L;
            // left never goes below 0, even when used exceeds the quota.
            return new Result(true, new System.Text.Json.Nodes.JsonObject
            {
                ["files"] = r.GetInt64(0),
                ["used"] = used,
                ["quota"] = quota,
                ["left"] = Math.Max(0, quota - used),
                ["max_file"] = s.MaxFileMB * 1024L * 1024L,
            }, null);
        }
        catch (Exception ex) when (ex is SqliteException or IOException)
        {
            return Fail("The status could not be read: " + ex.Message);
        }
    }

    /// <summary>What the spaces already hold. null space = the whole store.</summary>
    public static long UsedBy(string settingsFolder, string? space)
    {
        var s = FileSettings.Load(settingsFolder);
        // With no root or no index.db yet, returns 0 without calling Open, which would create the
        // folder and the database.
        if (string.IsNullOrWhiteSpace(s.Root) || !File.Exists(Index(s))) return 0;
        using var c = Open(s);
        return Used(c, space);
    }

    /// <summary>
    /// A null space sums the whole table; otherwise only that space is summed.
    /// </summary>
    private static long Used(SqliteConnection c, string? space)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = space == null
            ? "SELECT COALESCE(SUM(size), 0) FROM files"
            : "SELECT COALESCE(SUM(size), 0) FROM files WHERE space = $s";
        if (space != null) cmd.Parameters.AddWithValue("$s", space);
        return Convert.ToInt64(cmd.ExecuteScalar());
    }

    private static long FreeBytes(string root)
    {
        // Uses the drive of the full root path. Any failure returns -1, which Put treats as
        // unknown.
        try { return new DriveInfo(Path.GetFullPath(root)).AvailableFreeSpace; }
        catch (Exception) { return -1; }
    }

    /// <summary>
    /// Binary megabytes with at most one decimal: 1,572,864 bytes gives 1.5 MB, and 104,857,600
    /// gives 100 MB.
    /// </summary>
    private static string Mb(long b) => (b / 1024.0 / 1024.0).ToString("0.#") + " MB";

    /// <summary>
    /// Bridge side of a file query: the website gives a blob
    /// id, the bytes live in this process, so they are fetched from and handed
    /// back to the website as base64 through <paramref name="call"/>.
    /// </summary>
    public static async Task<(bool Ok, System.Text.Json.Nodes.JsonObject? Data, string? Error)> HandleJobAsync(
        string settingsFolder, int jobId, string query, System.Text.Json.Nodes.JsonObject p,
        Func<System.Text.Json.Nodes.JsonObject, Task<(bool Ok, System.Text.Json.Nodes.JsonObject? Data, string? Error)>> call)
    {
        // A missing key becomes an empty string, so a missing space fails Check and a missing id
        // fails IdRx inside the operations.
        string Arg(string k) => (string?)p[k] ?? "";
        var space = Arg("space");

        // For a put, the parameters hold only a blob id, so the bytes are first fetched from the
        // website.
        if (query == "file_put")
        {
            var got = await call(new System.Text.Json.Nodes.JsonObject { ["action"] = "data_blob_get", ["id"] = Arg("blob") });
            // A failed call, or a reply without data_b64, ends the job, with the website's own
            // error used when it sent one.
            if (!got.Ok || got.Data?["data_b64"] is not System.Text.Json.Nodes.JsonValue v)
                return (false, null, got.Error ?? "The image did not arrive from the website.");
            byte[] bytes;
            // Bad base64 is reported as a damaged transfer instead of being thrown.
            try { bytes = Convert.FromBase64String((string)v!); }
            catch (FormatException) { return (false, null, "The image did not arrive intact."); }
            var put = Put(settingsFolder, space, Arg("label"), bytes, Arg("tag"));
            return (put.Ok, put.Data, put.Error);
        }

        if (query == "file_get")
        {
            // For a get the bytes go the other way: they are read here, uploaded as a blob tied to
            // jobId, and the reply carries the blob id instead of the bytes.
            var got = Get(settingsFolder, space, Arg("id"));
            if (!got.Ok) return (false, got.Data, got.Error);
            var stored = await call(new System.Text.Json.Nodes.JsonObject
            {
                ["action"] = "data_blob_put", ["job"] = jobId,
                ["type"] = got.Mime, ["data_b64"] = Convert.ToBase64String(got.Bytes!),
            });
            if (!stored.Ok || stored.Data?["blob"] is not System.Text.Json.Nodes.JsonValue u)
                return (false, null, stored.Error ?? "The image could not be handed to the website.");
            return (true, new System.Text.Json.Nodes.JsonObject
            {
                ["blob"] = (string?)u, ["type"] = got.Mime, ["size"] = got.Bytes!.Length, ["id"] = Arg("id"),
            }, null);
        }

        // The remaining queries move no blobs. A non-numeric after or limit falls back to 0, which
        // List reads as starting from the first row with the largest page.
        var r = query switch
        {
            "file_list" => List(settingsFolder, space,
                              long.TryParse(Arg("after"), out var a) ? a : 0,
                              int.TryParse(Arg("limit"), out var l) ? l : 0,
                              Arg("tag")),
            "file_delete" => Delete(settingsFolder, space, Arg("id")),
            "file_status" => Status(settingsFolder, space),
            _ => Fail("That query is not offered."),
        };
        // Bytes and Mime are dropped here, and only Ok, Data and Error go back to the bridge.
        return (r.Ok, r.Data, r.Error);
    }
}
