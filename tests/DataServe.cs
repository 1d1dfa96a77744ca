/*
 * Starts one `db serve` process for the whole class against the website host, and drives it the
 * way a visitor's site would. Keys are made from the CLI's `--json` output, questions go through
 * WebKit.AskData with a key, and the answers are parsed as JSON. The fixture sets up an SQLite
 * source with a reading and a writing query, a MariaDB source when a server answers, and the image
 * storage. It sets the connection mode to standard with P2pOff, then waits until the website lists
 * every source. Since all tests share this one process and its data, each test makes its own key.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using BelteZa;
using Website;

namespace BelteZa.Tests;

/// <summary>
/// One `belteza db serve` against the website stand-in, with an SQLite database (and a MariaDB
/// one when a server answers) and the image storage switched on, in the connection mode
/// "standard" so no router is searched for.
/// </summary>
public sealed class DataServeFixture : IAsyncLifetime
{
    /// <summary>
    /// Web is built in the field initializer, so its Address exists before InitializeAsync points
    /// Cli at it.
    /// </summary>
    public readonly WebsiteHost Web = new();
    public Cli Cli = null!;
    public string Token = "";
    public readonly string Images = Temp.Folder();
    /// <summary>
    /// Maria stays null when no MariaDB server answers, which changes how many sources are awaited
    /// and what DisposeAsync drops.
    /// </summary>
    public string? Maria;
    private Process? _serve;
    /// <summary>
    /// Collects both output streams of serve under a lock, because the handlers run on other
    /// threads; it is shown only when the startup wait fails.
    /// </summary>
    private readonly StringBuilder _log = new();

    public Account Owner => Web.Site.Accounts[WebsiteHost.Email];

    public async Task InitializeAsync()
    {
        Cli = new Cli(Web.Address);
        Token = await Web.TokenAsync();
        // The website token goes into BELTEZA_TOKEN, so the CLI acts as the owner's account.
        Cli.Env["BELTEZA_TOKEN"] = Token;
        Ok("db", "add", "sqlite", "--name", "shop");
        Ok("db", "sql", "--db", "shop", "CREATE TABLE notes (id INTEGER PRIMARY KEY, title TEXT); INSERT INTO notes (title) VALUES ('first'), ('second')");
        Ok("db", "query", "add", "notes", "--db", "shop", "--sql", "SELECT id, title FROM notes ORDER BY id");
        Ok("db", "query", "add", "add_note", "--db", "shop", "--write", "--sql", "INSERT INTO notes (title) VALUES (@title)");
        AddMaria();
        Ok("files", "folder", Images);
        Ok("files", "on");
        // No UPnP search and no STUN check from a test run.
        var s = DbSettings.Load(Cli.Data);
        s.ConnectionMode = "standard";
        s.P2pOff = true;
        s.Save(Cli.Data);
        _serve = Cli.Start("db", "serve");
        _serve.ErrorDataReceived += (_, e) => { lock (_log) _log.AppendLine(e.Data); };
        _serve.OutputDataReceived += (_, e) => { lock (_log) _log.AppendLine(e.Data); };
        _serve.BeginErrorReadLine();
        // Reading begins only after both handlers are attached, so no early output is lost.
        _serve.BeginOutputReadLine();
        // Waits for 2 sources without MariaDB and 3 with it. If the wait fails, its message shows
        // what serve has printed so far.
        await WebKit.Until(() => Web.Site.SourcesOf(Owner)?.Count == (Maria == null ? 2 : 3), () => { lock (_log) return "db serve said:\n" + _log; });
    }

    /// <summary>A MariaDB database and user of this run, as a MySQL source; none when no server answers.</summary>
    private void AddMaria()
    {
        var name = "bz_" + Guid.NewGuid().ToString("N")[..10];
        // One generated name serves as the database, the user and the password suffix. On any
        // failure the setup stops here and Maria stays null.
        if (CliMariaDb.Run($"CREATE DATABASE {name}; CREATE TABLE {name}.items (id INT PRIMARY KEY, name VARCHAR(20)); " +
                     $"INSERT INTO {name}.items VALUES (1, 'cup'), (2, 'pot'); CREATE USER '{name}'@'%' IDENTIFIED BY 'pw-{name}'; " +
                     $"GRANT SELECT ON {name}.* TO '{name}'@'%';") != 0) return;
        Maria = name;
        Ok("db", "add", "mysql", "--name", "maria", "--host", "127.0.0.1", "--user", name, "--password", "pw-" + name);
        Ok("db", "query", "add", "items", "--db", "maria", "--sql", $"SELECT id, name FROM {name}.items ORDER BY id");
    }

    public CliResult Ok(params string[] args)
    {
        var r = Cli.Run(args);
        // The failure message shows the command and its output.
        Assert.True(r.Code == 0, string.Join(' ', args) + ": " + r.Err + r.Out);
        return r;
    }

    /// <summary>A key made by `db key create` (or `files key create`): its id and secret.</summary>
    public (int Id, string Key) Key(params string[] args)
    {
        // "--json" is appended so that the key's id and secret can be parsed.
        var o = JsonNode.Parse(Ok([.. args, "--json"]).Out)!;
        return ((int)o["id"]!, (string)o["key"]!);
    }

    /// <summary>What a visitor's website is answered, path being "{database}/{query}?values", asserting it was answered.</summary>
    public async Task<JsonObject> Answer(string key, string path, byte[]? image = null)
    {
        using var r = await WebKit.AskData(Web.Address, key, path, image);
        var body = JsonNode.Parse(await r.Content.ReadAsStringAsync())!.AsObject();
        // Fails with the status code and body unless the request succeeded and "ok" is true.
        Assert.True(r.IsSuccessStatusCode && (bool?)body["ok"] == true, $"{path}: {(int)r.StatusCode} {body.ToJsonString()}");
        return body;
    }

    public async Task DisposeAsync()
    {
        // Kill(true) ends the whole process tree. An InvalidOperationException is ignored so that
        // the rest of the cleanup still runs.
        try { _serve?.Kill(true); _serve?.WaitForExit(10_000); } catch (InvalidOperationException) { }
        await Web.DisposeAsync();
        Cli.Dispose();
        // An IOException while deleting the images folder is ignored.
        try { Directory.Delete(Images, true); } catch (IOException) { }
        if (Maria != null) CliMariaDb.Run($"DROP DATABASE {Maria}; DROP USER '{Maria}'@'%';");
    }
}

/// <summary>The jobs of `db serve`: a visitor's website asks this PC's databases and image storage.</summary>
public class DataServe(DataServeFixture f) : IClassFixture<DataServeFixture>
{
    private static byte[] Image(int size = 2000) => DataFileStore.Image(size);

    [Fact]
    public async Task ReadQuestionIsAnsweredAsTheSamplesAsk()
    {
        var (_, key) = f.Key("db", "key", "create", "--label", "my shop", "--query", "notes", "--source", "shop");
        // The key allows only the notes query on shop. format=objects returns each row as an
        // object keyed by column name.
        var rows = (await f.Answer(key, "shop/notes?format=objects"))["rows"]!.AsArray();
        Assert.Equal("{\"id\":1,\"title\":\"first\"}", rows[0]!.ToJsonString());
    }

    [Fact]
    public async Task WriteQuestionThroughAKeyNamingIt()
    {
        var (_, writer) = f.Key("db", "key", "create", "--label", "writer", "--query", "add_note", "--source", "shop");
        var done = await f.Answer(writer, "shop/add_note?title=third");
        // The write's answer begins with 1.
        Assert.Equal(1, (long)done["rows"]![0]![0]!);
        // A key for every reading query (--all) reads what was written.
        var (_, all) = f.Key("db", "key", "create", "--label", "all", "--all", "--source", "shop");
        // A key for all reading queries sees "third", so a write through serve is visible to later
        // reads.
        Assert.Contains((await f.Answer(all, "shop/notes"))["rows"]!.AsArray(), r => (string?)r![1] == "third");
    }

    [Fact]
    public void RevokedKeyShowsInTheList()
    {
        var (id, _) = f.Key("db", "key", "create", "--label", "gone", "--query", "notes", "--source", "shop");
        // A revoked key stays in the list, marked REVOKED.
        f.Ok("db", "key", "revoke", id.ToString());
        Assert.Contains("REVOKED", f.Ok("db", "key", "list").Out);
    }

    [Fact]
    public async Task WebsiteTestOfASourceIsAnswered()
    {
        // What the app's Test button sends (BridgeHost.AskViaWebsiteAsync), answered by db serve.
        using var http = new HttpClient();
        // Posts a "data_ask" action to bridge.php with the owner's bearer token. The built-in
        // version query must finish with status "done" and report the SQLite version.
        var req = new HttpRequestMessage(HttpMethod.Post, f.Web.Address + "/api/bridge.php")
        {
            Content = new StringContent(new JsonObject { ["action"] = "data_ask", ["source"] = "shop", ["query"] = "version", ["params"] = new JsonObject() }.ToJsonString()),
        };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", f.Token);
        var o = JsonNode.Parse(await (await http.SendAsync(req)).Content.ReadAsStringAsync())!;
        Assert.Equal("done", (string?)o["status"]);
        Assert.StartsWith("SQLite ", (string?)o["result"]!["rows"]![0]![0]);
    }

    [CliMariaDbFact]
    public async Task MySqlSourceAnswersAKeysQuestion()
    {
        var (_, key) = f.Key("db", "key", "create", "--label", "maria", "--query", "items", "--source", "maria");
        // The rows come back as arrays in the query's ORDER BY order.
        Assert.Equal("[[1,\"cup\"],[2,\"pot\"]]", (await f.Answer(key, "maria/items"))["rows"]!.ToJsonString());
    }

    // ----- the image storage, each query through a files key -----

    private (int Id, string Key) FilesKey(string label) => f.Key("files", "key", "create", "--label", label);

    [Fact]
    public async Task FilePutStoresTheImageInTheKeysSpace()
    {
        var (id, key) = FilesKey("shop photos");
        var image = Image();
        var put = await f.Answer(key, "files/file_put?tag=front", image);
        Assert.False((bool)put["duplicate"]!);
        Assert.Equal(image.Length, (int)put["size"]!);
        // The image is stored exactly once as "<id>.png" somewhere under the images folder's
        // "files" tree.
        Assert.Single(Directory.GetFiles(Path.Combine(f.Images, "files"), (string)put["id"]! + ".png", SearchOption.AllDirectories));
        // The key's space is named "key" followed by the key id, and it takes the key's label.
        var space = JsonNode.Parse(f.Ok("files", "status", "--json").Out)!["spaces"]!.AsArray().Single(s => (string?)s!["id"] == "key" + id)!;
        Assert.Equal("shop photos", (string?)space["label"]);
        Assert.Equal(image.Length, (long)space["used"]!);
    }

    [Fact]
    public async Task FileGetReadsTheImageBackByteForByte()
    {
        var (_, key) = FilesKey("get");
        var image = Image(50_000);
        var id = (string)(await f.Answer(key, "files/file_put", image))["id"]!;
        using var r = await WebKit.AskData(f.Web.Address, key, "files/file_get?id=" + id);
        // file_get answers with the raw bytes and an image/png content type instead of JSON.
        Assert.Equal("image/png", r.Content.Headers.ContentType?.MediaType);
        Assert.Equal(image, await r.Content.ReadAsByteArrayAsync());
    }

    [Fact]
    public async Task FileListPagesThroughTheSpace()
    {
        var (_, key) = FilesKey("list");
        for (int i = 0; i < 3; i++) await f.Answer(key, "files/file_put", Image());
        var first = await f.Answer(key, "files/file_list?limit=2");
        Assert.Equal(2, first["items"]!.AsArray().Count);
        // The "next" value of the first page is passed back as "after" to get the rest.
        var second = await f.Answer(key, "files/file_list?limit=2&after=" + first["next"]);
        Assert.Single(second["items"]!.AsArray());
        Assert.Null(second["next"]);
    }

    [Fact]
    public async Task FileDeleteRemovesTheImage()
    {
        var (_, key) = FilesKey("delete");
        var id = (string)(await f.Answer(key, "files/file_put", Image()))["id"]!;
        // The answer echoes the deleted id.
        Assert.Equal(id, (string?)(await f.Answer(key, "files/file_delete?id=" + id))["deleted"]);
        Assert.Empty((await f.Answer(key, "files/file_list"))["items"]!.AsArray());
        using var gone = await WebKit.AskData(f.Web.Address, key, "files/file_get?id=" + id);
        // A later get of that id is answered with an error body, not the image.
        Assert.Equal("No such file in this space.", (string?)JsonNode.Parse(await gone.Content.ReadAsStringAsync())!["error"]);
    }

    [Fact]
    public async Task FileStatusShowsTheUseAndTheQuota()
    {
        var (id, key) = FilesKey("status");
        var image = Image();
        await f.Answer(key, "files/file_put", image);
        // The quota set through the CLI applies to the running serve: the next status reports 1
        // MB, that is 1,048,576 bytes.
        f.Ok("files", "quota", "key" + id, "1");
        var status = await f.Answer(key, "files/file_status");
        Assert.Equal(1, (int)status["files"]!);
        Assert.Equal(image.Length, (long)status["used"]!);
        Assert.Equal(1024 * 1024, (long)status["quota"]!);
        // The CLI's status line for that space also shows "of 1 MB".
        Assert.Contains("of 1 MB", f.Ok("files", "status").Out.Split('\n').Single(l => l.Contains("key" + id)));
    }
}
