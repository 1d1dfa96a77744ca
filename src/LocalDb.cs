using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using MySqlConnector;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace BelteZa;

public static class LocalDb
{
    /// <summary>A plain name (database or table) that may be pasted into a query's text.</summary>
    private static readonly Regex Ident = new("^[A-Za-z0-9_$]{1,64}$");

    /// <summary>The built-in queries for MySQL.</summary>
    public static readonly NamedQuery[] Catalog =
    {
        new("version", "The database's version", "SELECT VERSION() AS version", Array.Empty<string>(), false),
        new("databases", "The databases on this server", "SHOW DATABASES", Array.Empty<string>(), false),
        new("tables", "The tables of a database",
            "SELECT table_name AS `table`, table_rows AS `rows` FROM information_schema.tables " +
            "WHERE table_schema = @db ORDER BY table_name", new[] { "db" }, false),
        new("columns", "The columns of a table",
            "SELECT column_name AS `column`, column_type AS type, is_nullable AS nullable " +
            "FROM information_schema.columns WHERE table_schema = @db AND table_name = @table " +
            "ORDER BY ordinal_position", new[] { "db", "table" }, false),
        new("first_rows", "The first rows of a table", "SELECT * FROM `{db}`.`{table}` LIMIT 20", new[] { "db", "table" }, false),
    };

    /// <summary>The same things, written the way SQLite says them. There is no "show
    /// databases" and no database name to pass (the connection already picked the file).</summary>
    public static readonly NamedQuery[] SqliteCatalog =
    {
        new("version", "The database's version", "SELECT 'SQLite ' || sqlite_version() AS version", Array.Empty<string>(), false),
        new("tables", "The tables of the database",
            "SELECT name AS \"table\" FROM sqlite_master WHERE type = 'table' " +
            "AND name NOT LIKE 'sqlite_%' ORDER BY name", Array.Empty<string>(), false),
        new("columns", "The columns of a table",
            "SELECT name AS \"column\", type, CASE WHEN \"notnull\" = 1 THEN 'NO' ELSE 'YES' END " +
            "AS nullable FROM pragma_table_info(@table) ORDER BY cid", new[] { "table" }, false),
        new("first_rows", "The first rows of a table", "SELECT * FROM \"{table}\" LIMIT 20", new[] { "table" }, false),
    };

    public static NamedQuery[] CatalogFor(DbSource s) => s.IsSqlite ? SqliteCatalog : Catalog;

    /// <summary>
    /// Both catalogs are checked, so a custom query can never take a built-in name of either kind,
    /// e.g. "databases" for an SQLite source.
    /// </summary>
    public static bool IsBuiltIn(string name) =>
        Catalog.Any(k => k.Name == name) || SqliteCatalog.Any(k => k.Name == name);

    /// <summary>
    /// A lowercase letter first, then up to 39 lowercase letters, digits or _. That is 40
    /// characters at most.
    /// </summary>
    private static readonly Regex CustomName = new("^[a-z][a-z0-9_]{0,39}$");

    /// <summary>A value in a query is written as @name in its text.</summary>
    private static readonly Regex ParamName = new("(?<![@\\w])@([A-Za-z_][A-Za-z0-9_]*)");

    /// <summary>Words that a query others can call must never contain, whether it reads or writes.</summary>
    private const string NeverWords =
        "drop|alter|create|truncate|grant|revoke|call|" +
        "exec|execute|lock|unlock|load_file|load_extension|outfile|dumpfile|" +
        "sleep|benchmark|prepare|kill|shutdown|flush|get_lock|handler|attach|detach|pragma|vacuum|" +
        "reindex|rename";

    /// <summary>A reading query may not contain any word that writes or changes the database.</summary>
    private static readonly Regex Forbidden = new(
        @"\b(insert|update|delete|replace|into|set|" + NeverWords + @")\b",
        RegexOptions.IgnoreCase);

    /// <summary>A writing query may add, change or remove rows, but never change tables,
    /// touch files or lock things.</summary>
    private static readonly Regex ForbiddenInWrite = new(
        @"\b(" + NeverWords + @")\b",
        RegexOptions.IgnoreCase);

    public static string[] ParamsOf(string sql) =>
        ParamName.Matches(sql).Select(m => m.Groups[1].Value).Distinct().ToArray();

    private static string? CommonChecks(string t)
    {
        if (t.Length == 0) return "Write the statement.";
        if (t.Length > 4000) return "Too long (4000 characters at most).";
        if (t.Contains(';')) return "One statement only: no ; inside.";
        if (t.Contains("--") || t.Contains("/*") || t.Contains('#'))
            return "No comments (--, /* */, #) please.";
        // { would turn part of the text into a name place, and @@ reads server variables. Both are
        // refused.
        if (t.Contains('{') || t.Contains("@@"))
            return "{ } and @@ are not allowed. Use @name for values.";
        // This counts distinct names, so @id used twice counts once.
        if (ParamsOf(t).Length > 16) return "16 values (@names) at most.";
        return null;
    }

    private static string Trimmed(string sql)
    {
        var t = sql.Trim();
        // Trailing semicolons are removed first, so "SELECT 1 ;;" becomes "SELECT 1" and passes
        // the no-; rule. A ; anywhere else still fails.
        while (t.EndsWith(';'))
            t = t.Substring(0, t.Length - 1).TrimEnd();
        return t;
    }

    public static string? ValidateSql(string sql)
    {
        var trimmed = Trimmed(sql);
        var fault = CommonChecks(trimmed);
        // Only the empty-text message is reworded. Other faults pass through as they are.
        if (fault != null) return fault == "Write the statement." ? "Write the SELECT statement." : fault;
        if (!Regex.IsMatch(trimmed, "^(select|with)\\b", RegexOptions.IgnoreCase))
            return "It must start with SELECT (or WITH).";
        // Words match only whole, so a column like updated_at or offset passes, while a bare "set"
        // or "into" fails.
        var word = Forbidden.Match(trimmed);
        if (word.Success)
            return "\"" + word.Value + "\" is not allowed in a query that others can call. Only reading is. " +
                   "(If it is a text value, pass it as @name. To change data, tick \"Changes data\".)";
        return null;
    }

    /// <summary>A query that changes data must start with INSERT, UPDATE, DELETE or REPLACE.</summary>
    private static readonly Regex WriteStart = new("^(insert|update|delete|replace)\\b", RegexOptions.IgnoreCase);

    public static string? ValidateWriteSql(string sql)
    {
        var trimmed = Trimmed(sql);
        var fault = CommonChecks(trimmed);
        if (fault != null) return fault == "Write the statement." ? "Write the INSERT, UPDATE or DELETE statement." : fault;
        var start = WriteStart.Match(trimmed);
        if (!start.Success)
            return "It must start with INSERT, UPDATE, DELETE or REPLACE.";
        var word = ForbiddenInWrite.Match(trimmed);
        if (word.Success)
            return "\"" + word.Value + "\" is not allowed in a query that others can call. " +
                   "Change tables yourself with Run SQL; a query only adds, changes or removes rows.";
        // Without a WHERE an UPDATE or DELETE would hit the whole table in one call.
        var verb = start.Value.ToLowerInvariant();
        // Any whole word WHERE anywhere in the text is enough to satisfy this.
        if ((verb == "update" || verb == "delete") && !Regex.IsMatch(trimmed, "\\bwhere\\b", RegexOptions.IgnoreCase))
            return "An UPDATE or DELETE needs a WHERE (for example WHERE id = @id), so one call cannot change or empty the whole table.";
        return null;
    }

    public static string? Validate(CustomQuery q) =>
        q.Write ? ValidateWriteSql(q.Sql) : ValidateSql(q.Sql);

    /// <summary>The most rows one answer carries.</summary>
    public const int MaxRows = 500;

    /// <summary>The built-ins for this kind of database, followed by the owner's own valid queries.</summary>
    public static NamedQuery[] All(DbSource s) =>
        CatalogFor(s).Concat(
            s.CustomQueries.Where(c => CustomName.IsMatch(c.Name) && !IsBuiltIn(c.Name)
                                       && Validate(c) == null)
             .GroupBy(c => c.Name).Select(g => g.First())
             .Select(c => new NamedQuery(c.Name,
                 string.IsNullOrWhiteSpace(c.Description) ? (c.Write ? "Your query (changes data)" : "Your query") : c.Description.Trim(),
                 Trimmed(c.Sql), ParamsOf(c.Sql), c.Write)))
           .ToArray();

    public static NamedQuery[] All(DbSettings s) => All(s.Primary);

    public static bool IsValidCustomName(string name) => CustomName.IsMatch(name);

    /// <summary>What this program offers: each switched-on database with its queries (and the
    /// direct port and pin when given, so the other side can connect back).</summary>
    public static object? RegisterPayload(DbSettings s, string? pin = null, bool p2pReady = true)
        => s.Databases
            .Where(d => d.Enabled)
            .GroupBy(d => d.Name).Select(g => g.First())
            .Take(9)      // only the first nine are offered
            .Select(d => new
            {
                name = d.Name, kind = d.Kind,
                queries = All(d).Select(q => new { name = q.Name, description = q.Description, @params = q.Params, write = q.Write }).ToArray(),
                direct = s.DirectEnabled && !string.IsNullOrEmpty(pin) && !string.IsNullOrEmpty(s.DirectKey)
                    ? new { port = s.DirectPort, pin, key = s.DirectKey } : null,
                p2p = !s.P2pOff && p2pReady,
            })
           .ToArray();

    /// <summary>Asks the database for its version to see whether it answers.</summary>
    public static async Task<(bool Ok, string Text)> TestAsync(DbSource s)
    {
        // "version" exists in both catalogs and takes no values, so this works for either kind.
        var (ok, answer, error) = await RunAsync(s, "version", new JsonObject());
        if (!ok) return (false, error ?? "Could not connect.");
        var rows = answer!["rows"] as JsonArray;
        // The message shows the first cell of the first row, or nothing if there are no rows.
        return (true, "Connected. " + (rows is { Count: > 0 } ? (string?)rows[0]![0] : ""));
    }

    public static Task<(bool Ok, string Text)> TestAsync(DbSettings s) => TestAsync(s.Primary);

    public static Task<(bool ok, JsonObject? answer, string? error)> RunAsync(
        DbSettings s, string queryName, JsonObject values) => RunAsync(s.Primary, queryName, values);

    /// <summary>Runs a query on the database the caller named.</summary>
    public static async Task<(bool ok, JsonObject? answer, string? error)> RunAsync(
        DbSettings s, string source, string queryName, JsonObject values)
    {
        var db = s.Find(source);
        if (db == null)
            return (false, null, string.IsNullOrEmpty(source)
                ? "No database is switched on."
                : "The database \"" + source + "\" is not offered (switched off or removed).");
        return await RunAsync(db, queryName, values);
    }

    /// <summary>Runs one offered query on one database. Values go in as parameters; only
    /// {name} places take a value into the text, and then only a plain name.</summary>
    public static async Task<(bool ok, JsonObject? answer, string? error)> RunAsync(
        DbSource s, string queryName, JsonObject values)
    {
        // All() drops custom queries that fail validation, have a bad or built-in name, or repeat
        // an earlier name. Only what it returns can be run.
        var query = All(s).FirstOrDefault(x => x.Name == queryName);
        if (query == null) return (false, null, "That query is not offered.");

        var sql = query.Sql;
        var binds = new Dictionary<string, string>();
        foreach (var key in query.Params)
        {
            // A number or true/false (as JSON often carries an id) is taken as its text; reading
            // it as a string would throw and leave the caller without an answer.
            var value = values[key] is JsonValue v && v.GetValueKind() == JsonValueKind.String ? (string?)v : values[key]?.ToJsonString();
            // Null is always refused. An empty string is accepted only by a writing query, and
            // only for a value bound as a parameter; a {name} place or a reading query needs a
            // non-empty value.
            if (value == null || value.Length == 0 && (!query.Write || sql.Contains("{" + key + "}")))
                return (false, null, "The query needs a value for \"" + key + "\".");

            // Each {key} is replaced before the next key is handled, and CommonChecks refuses { in
            // custom queries, so only the built-ins have these places.
            if (sql.Contains("{" + key + "}"))
            {
                // A name cannot be a parameter, so it goes into the text, but only as a plain name.
            if (!Ident.IsMatch(value))
                return (false, null, "\"" + key + "\" must be a plain name (letters, digits, _ or $).");
            // Ident allows only letters, digits, _ and $ (1 to 64 of them), so no quote, backtick
            // or space can reach the text through this replacement.
            sql = sql.Replace("{" + key + "}", value);
            }
            else binds[key] = value;
        }

        // Values the query does not take are refused.
        foreach (var key in values.Select(x => x.Key))
            if (!query.Params.Contains(key))
                return (false, null, "\"" + key + "\" is not a value this query takes.");

        return s.IsSqlite
            ? await RunSqliteAsync(s, sql, binds, query.Write)
            : await RunMySqlAsync(s, sql, binds, query.Write);
    }

    private static async Task<(bool ok, JsonObject? answer, string? error)> RunMySqlAsync(
        DbSource s, string sql, Dictionary<string, string> binds, bool write)
    {
        try
        {
            await using var conn = new MySqlConnection(s.ConnectionString);
            // One 15-second token covers opening, the read-only switch and reading. CommandTimeout
            // (10 s) limits the statement itself.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            await conn.OpenAsync(cts.Token);
            if (!write)
            {
                // Read queries run in a read-only session, so the server itself refuses a write
                // even if one passes the word checks. This must happen before the command is
                // created and run on the same connection.
                await using var readOnly = new MySqlCommand("SET SESSION TRANSACTION READ ONLY", conn);
                await readOnly.ExecuteNonQueryAsync(cts.Token);
            }
            await using var cmd = new MySqlCommand(sql, conn) { CommandTimeout = 10 };
            foreach (var (key, value) in binds)
                cmd.Parameters.AddWithValue("@" + key, value);
            var answer = await ReadAnswer(cmd, write, () => cmd.LastInsertedId, cts.Token);
            return (true, answer, null);
        }
        catch (MySqlException ex)
        {
            return (false, null, Plain(ex));
        }
        catch (Exception ex) when (ex is OperationCanceledException or TimeoutException)
        {
            // Both the token running out and the driver's own timeout end up here.
            return (false, null, "The database did not answer in time. Is it running?");
        }
        catch (Exception ex)
        {
            return (false, null, ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>The SQLite native library is set up once, on first use.</summary>
    private static readonly object SqliteGate = new();
    /// <summary>
    /// This is set inside the lock and only after Init returns, so two first callers run Init once.
    /// </summary>
    private static bool _sqliteReady;

    private static void SqliteInit()
    {
        lock (SqliteGate)
        {
            if (_sqliteReady) return;
            SQLitePCL.Batteries_V2.Init();
            _sqliteReady = true;
        }
    }

    /// <summary>Opens an SQLite file: read-only unless writing, and created only when asked.</summary>
    internal static SqliteConnection OpenSqlite(DbSource s, bool write, bool create = false)
    {
        SqliteInit();
        // A missing file is reported plainly here instead of as an SQLite open error. A file is
        // created only when create is true.
        if (!create && !File.Exists(s.File))
            throw new FileNotFoundException("The database file was not found: " + s.File);
        // With pooling off, disposing the connection closes the file.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = s.File,
            Mode = create ? SqliteOpenMode.ReadWriteCreate : write ? SqliteOpenMode.ReadWrite : SqliteOpenMode.ReadOnly,
            Pooling = false,
            DefaultTimeout = 10,
        };
        var conn = new SqliteConnection(builder.ToString());
        conn.Open();
        return conn;
    }

    private static async Task<(bool ok, JsonObject? answer, string? error)> RunSqliteAsync(
        DbSource s, string sql, Dictionary<string, string> binds, bool write)
    {
        try
        {
            // OpenSqlite is synchronous, so this token only limits the reading.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            await using var conn = OpenSqlite(s, write);
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            cmd.CommandTimeout = 10;
            foreach (var (key, value) in binds)
                cmd.Parameters.AddWithValue("@" + key, value);
            // last_insert_rowid() belongs to the connection, so it must be asked on the same one
            // that ran the write.
            var answer = await ReadAnswer(cmd, write, () =>
            {
                using var look = conn.CreateCommand();
                look.CommandText = "SELECT last_insert_rowid()";
                return Convert.ToInt64(look.ExecuteScalar());
            }, cts.Token);
            return (true, answer, null);
        }
        catch (FileNotFoundException ex)
        {
            return (false, null, ex.Message);
        }
        catch (SqliteException ex)
        {
            return (false, null, PlainSqlite(ex));
        }
        catch (Exception ex) when (ex is OperationCanceledException or TimeoutException)
        {
            return (false, null, "The database did not answer in time.");
        }
        catch (Exception ex)
        {
            return (false, null, ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>Reads the answer as columns and rows (at most MaxRows). A write without
    /// a result set answers with the number of changed rows and the last inserted id.</summary>
    private static async Task<JsonObject> ReadAnswer(
        DbCommand cmd, bool write, Func<long> lastId, CancellationToken ct)
    {
        var columns = new JsonArray();
        var rows = new JsonArray();
        bool truncated = false;
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        for (int i = 0; i < reader.FieldCount; i++)
            columns.Add(reader.GetName(i));
        // A statement without a result set has FieldCount 0, so no rows are read.
        while (reader.FieldCount > 0 && await reader.ReadAsync(ct))
        {
            // This checks before adding, so a 501st row sets truncated and stops. Exactly 500 rows
            // give truncated false.
            if (rows.Count >= MaxRows) { truncated = true; break; }
            var row = new JsonArray();
            for (int i = 0; i < reader.FieldCount; i++)
                row.Add(Normalise(reader.IsDBNull(i) ? null : reader.GetValue(i)));
            rows.Add(row);
        }
        // This is -1 for a plain SELECT, so it is clamped to 0 below.
        var affected = reader.RecordsAffected;
        // A write that also returns rows gives those rows instead of the affected/last_id summary.
        if (write && columns.Count == 0)
            return new JsonObject
            {
                ["columns"] = new JsonArray("affected", "last_id"),
                ["rows"] = new JsonArray(new JsonArray((long)Math.Max(0, affected), lastId())),
                ["truncated"] = false,
            };
        return new JsonObject { ["columns"] = columns, ["rows"] = rows, ["truncated"] = truncated };
    }

    /// <summary>The folder where new SQLite files are kept.</summary>
    public static string SqliteFolder(string? folder = null) =>
        Path.Combine(DbSettings.DataFolder(folder), "databases");

    /// <summary>The folder where new SQLite files are kept, as the app shows it.</summary>
    public static string Folder => SqliteFolder();

    /// <summary>The file a new SQLite database of this name gets: the cleaned name, as the source
    /// itself is named, so the file and the name in the address always match.</summary>
    public static string PathForName(string name, string? folder = null) =>
        Path.Combine(SqliteFolder(folder), DbSource.CleanName(name) + ".sqlite");

    /// <summary>Why a typed name cannot name a new database, or null when it can. Names already in
    /// the list are the caller's to check; these are the rules that hold for any list.</summary>
    public static string? NameProblem(string name, string? folder = null)
    {
        var clean = DbSource.CleanName(name);
        if (clean.Length == 0) return "The name needs at least one letter or digit.";
        // Keys name their source by this name, so a database may not share it with the image
        // storage (the command line's "db add" keeps the same rule).
        if (clean == FileSettings.Load(folder).Name) return $"'{clean}' is the name of the image storage: choose another.";
        return null;
    }

    /// <summary>Makes a new, empty SQLite file in WAL mode.</summary>
    public static string? CreateSqlite(string path)
    {
        try
        {
            if (File.Exists(path))
                return "A file with that name already exists.";
            // The path must include a folder part. The null-forgiving ! assumes that it does.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using var conn = OpenSqlite(new DbSource { Kind = "sqlite", File = path }, write: true, create: true);
            using var cmd = conn.CreateCommand();
            // WAL mode is stored in the file, so setting it once at creation lasts for later
            // connections.
            cmd.CommandText = "PRAGMA journal_mode=WAL;";
            cmd.ExecuteNonQuery();
            return null;
        }
        catch (Exception ex)
        {
            return "Could not make the file: " + ex.Message;
        }
    }

    /// <summary>Runs any statement the owner writes in Run SQL, with no fence.</summary>
    public static async Task<(bool ok, string message, JsonObject? answer)> OwnerSqlAsync(
        DbSource s, string sql)
    {
        if (string.IsNullOrWhiteSpace(sql))
            return (false, "Write a statement.", null);
        try
        {
            if (s.IsSqlite)
            {
                await using var conn = OpenSqlite(s, write: true);
                await using var cmd = conn.CreateCommand();
                cmd.CommandText = sql;
                cmd.CommandTimeout = 30;
                // Owner SQL always counts as a write, so statements without rows report changed
                // rows.
                var r = await ReadAnswer(cmd, write: true, () =>
                {
                    using var h = conn.CreateCommand();
                    h.CommandText = "SELECT last_insert_rowid()";
                    return Convert.ToInt64(h.ExecuteScalar());
                }, CancellationToken.None);
                return CountsOf(r);
            }
            // User variables are enabled so the owner's @var statements reach the server instead
            // of being treated as missing parameters.
            var builder = new MySqlConnectionStringBuilder(s.ConnectionString) { AllowUserVariables = true };
            await using var conn2 = new MySqlConnection(builder.ConnectionString);
            await conn2.OpenAsync();
            await using var cmd2 = new MySqlCommand(sql, conn2) { CommandTimeout = 30 };
            var r2 = await ReadAnswer(cmd2, write: true, () => cmd2.LastInsertedId, CancellationToken.None);
            return CountsOf(r2);
        }
        catch (MySqlException ex) { return (false, Plain(ex), null); }
        catch (SqliteException ex) { return (false, PlainSqlite(ex), null); }
        catch (FileNotFoundException ex) { return (false, ex.Message, null); }
        catch (Exception ex) { return (false, ex.Message, null); }
    }

    /// <summary>Says in words what an answer holds: changed rows, or the rows it returned.</summary>
    internal static (bool ok, string message, JsonObject? answer) CountsOf(JsonObject r)
    {
        var columns = r["columns"]!.AsArray().Select(c => (string?)c).ToArray();
        // This matches only the exact two-column summary that ReadAnswer builds for writes.
        if (columns is [ "affected", "last_id" ])
        {
            var row = r["rows"]![0]!.AsArray();
            return (true, $"Done. {(long)row[0]!} row(s) changed.", null);
        }
        return (true, $"{r["rows"]!.AsArray().Count} row(s)" +
               (((bool?)r["truncated"]) == true ? " (cut off at " + MaxRows + ")" : "") + ".", r);
    }

    /// <summary>
    /// This turns each value into JSON the other side can read the same way everywhere.
    /// </summary>
    private static JsonNode? Normalise(object? v) => v switch
    {
        null => null,
        bool b => JsonValue.Create(b),
        sbyte or byte or short or ushort or int or uint or long => JsonValue.Create(Convert.ToInt64(v)),
        ulong u when u <= long.MaxValue => JsonValue.Create((long)u),
        ulong u => JsonValue.Create(u.ToString()),
        float f => JsonValue.Create((double)f),
        double d => JsonValue.Create(d),
        decimal m => JsonValue.Create(m.ToString(CultureInfo.InvariantCulture)),
        DateTime dt => JsonValue.Create(DateTime.SpecifyKind(dt, DateTimeKind.Utc).ToString("o", CultureInfo.InvariantCulture)),
        MySqlDateTime mdt => JsonValue.Create(mdt.IsValidDateTime ? mdt.GetDateTime().ToString("o", CultureInfo.InvariantCulture) : null),
        TimeSpan ts => JsonValue.Create(ts.ToString()),
        byte[] bytes => JsonValue.Create(Convert.ToBase64String(bytes.Length > 4096 ? bytes[..4096] : bytes)),
        _ => JsonValue.Create(v.ToString()),
    };

    /// <summary>
    /// Only these error codes get plain words. Every other error shows the driver's own message.
    /// </summary>
    private static string Plain(MySqlException ex) => ex.ErrorCode switch
    {
        MySqlErrorCode.AccessDenied => "The database refused the user name or password.",
        MySqlErrorCode.UnableToConnectToHost => "Cannot reach the database. Is MySQL running (XAMPP Control Panel)?",
        MySqlErrorCode.UnknownDatabase => "That database does not exist.",
        MySqlErrorCode.NoSuchTable => "That table does not exist.",
        _ => ex.Message,
    };

    /// <summary>
    /// "SQLite Error 19: " is removed so constraint messages read as sentences.
    /// </summary>
    private static string PlainSqlite(SqliteException ex) => ex.SqliteErrorCode switch
    {
        SQLitePCL.raw.SQLITE_BUSY => "The database file is busy (another program is writing). Try again.",
        SQLitePCL.raw.SQLITE_READONLY => "This database file is read-only here (check the file's permissions).",
        SQLitePCL.raw.SQLITE_CANTOPEN => "The database file could not be opened.",
        SQLitePCL.raw.SQLITE_CONSTRAINT => "Not stored: " + ex.Message.Replace("SQLite Error 19: ", ""),
        SQLitePCL.raw.SQLITE_NOTADB => "That file is not an SQLite database.",
        _ => ex.Message.Replace("SQLite Error ", "Error "),
    };
}
