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
    public readonly WebsiteHost Web = new();
    public Cli Cli = null!;
    public string Token = "";
    public readonly string Images = Temp.Folder();
    public string? Maria;
    private Process? _serve;
    private readonly StringBuilder _log = new();
    private static readonly HttpClient Http = new();

    public Account Owner => Web.Site.Accounts[WebsiteHost.Email];

    public async Task InitializeAsync()
    {
        Cli = new Cli(Web.Address);
        Token = await Web.TokenAsync();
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
        _serve.BeginOutputReadLine();
        await Until(() => Web.Site.SourcesOf(Owner)?.Count == (Maria == null ? 2 : 3), "the sources registered");
    }

    /// <summary>A MariaDB database and user of this run, as a MySQL source; none when no server answers.</summary>
    private void AddMaria()
    {
        var name = "bz_" + Guid.NewGuid().ToString("N")[..10];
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
        Assert.True(r.Code == 0, string.Join(' ', args) + ": " + r.Err + r.Out);
        return r;
    }

    /// <summary>A key made by `db key create` (or `files key create`): its id and secret.</summary>
    public (int Id, string Key) Key(params string[] args)
    {
        var o = JsonNode.Parse(Ok([.. args, "--json"]).Out)!;
        return ((int)o["id"]!, (string)o["key"]!);
    }

    public async Task Until(Func<bool> done, string what)
    {
        var end = DateTime.UtcNow.AddSeconds(40);
        while (!done())
        {
            if (DateTime.UtcNow > end) lock (_log) throw new TimeoutException(what + " did not happen. db serve said:\n" + _log);
            await Task.Delay(50);
        }
    }

    /// <summary>What a visitor's website sends: a query asked with a key.</summary>
    public async Task<HttpResponseMessage> Visit(string key, string query, JsonObject? ps = null, byte[]? image = null)
    {
        var body = new JsonObject { ["query"] = query, ["params"] = ps ?? new JsonObject() };
        if (image != null) body["data_b64"] = Convert.ToBase64String(image);
        var req = new HttpRequestMessage(HttpMethod.Post, Web.Address + "/api/data") { Content = new StringContent(body.ToJsonString()) };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        return await Http.SendAsync(req);
    }

    public async Task<(int Status, JsonObject Body)> Ask(string key, string query, JsonObject? ps = null, byte[]? image = null)
    {
        using var r = await Visit(key, query, ps, image);
        return ((int)r.StatusCode, JsonNode.Parse(await r.Content.ReadAsStringAsync())!.AsObject());
    }

    /// <summary>The answer's result, asserting the question was answered.</summary>
    public async Task<JsonObject> Answer(string key, string query, JsonObject? ps = null, byte[]? image = null)
    {
        var (status, body) = await Ask(key, query, ps, image);
        Assert.True(status == 200 && (bool?)body["ok"] == true, $"{query}: {status} {body.ToJsonString()}");
        return body["result"]!.AsObject();
    }

    public async Task DisposeAsync()
    {
        try { _serve?.Kill(true); _serve?.WaitForExit(10_000); } catch (InvalidOperationException) { }
        await Web.DisposeAsync();
        Cli.Dispose();
        try { Directory.Delete(Images, true); } catch (IOException) { }
        if (Maria != null) CliMariaDb.Run($"DROP DATABASE {Maria}; DROP USER '{Maria}'@'%';");
    }
}

/// <summary>The jobs of `db serve`: a visitor's website asks this PC's databases and image storage.</summary>
public class DataServe(DataServeFixture f) : IClassFixture<DataServeFixture>
{
    private static byte[] Image(int size = 2000) => DataFileStore.Image(size);

    private JsonObject KeyOf(int id) =>
        JsonNode.Parse(f.Ok("db", "key", "list", "--json").Out)!["keys"]!.AsArray().OfType<JsonObject>().Single(k => (int)k["id"]! == id);

    [Fact]
    public async Task ReadQuestionIsAnsweredAndCounted()
    {
        var (id, key) = f.Key("db", "key", "create", "--label", "my shop", "--query", "notes", "--source", "shop");
        var rows = (await f.Answer(key, "notes"))["rows"]!.AsArray();
        Assert.Equal("[1,\"first\"]", rows[0]!.ToJsonString());
        var listed = KeyOf(id);
        Assert.Equal(1, (int)listed["calls"]!);
        Assert.NotNull((string?)listed["last_used"]);
    }

    [Fact]
    public async Task WriteQuestionOnlyThroughAKeyNamingIt()
    {
        var (_, all) = f.Key("db", "key", "create", "--label", "all", "--all", "--source", "shop");
        var refused = await f.Ask(all, "add_note", new JsonObject { ["title"] = "third" });
        Assert.Equal(403, refused.Status);
        var (_, writer) = f.Key("db", "key", "create", "--label", "writer", "--query", "add_note", "--source", "shop");
        var done = await f.Answer(writer, "add_note", new JsonObject { ["title"] = "third" });
        Assert.Equal(1, (long)done["rows"]![0]![0]!);
        var rows = (await f.Answer(all, "notes"))["rows"]!.AsArray();
        Assert.Contains(rows, r => (string?)r![1] == "third");
    }

    [Fact]
    public async Task RefusedQuestions()
    {
        var (_, other) = f.Key("db", "key", "create", "--label", "other", "--query", "notes", "--source", "shop");
        Assert.Equal(403, (await f.Ask(other, "first_rows", new JsonObject { ["table"] = "notes" })).Status);
        var (_, elsewhere) = f.Key("db", "key", "create", "--label", "elsewhere", "--query", "notes", "--allow", "10.9.8.7", "--source", "shop");
        Assert.Equal(403, (await f.Ask(elsewhere, "notes")).Status);
        var (_, here) = f.Key("db", "key", "create", "--label", "here", "--query", "notes", "--allow", "127.0.0.0/8", "--source", "shop");
        await f.Answer(here, "notes");
        var (id, gone) = f.Key("db", "key", "create", "--label", "gone", "--query", "notes", "--source", "shop");
        f.Ok("db", "key", "revoke", id.ToString());
        Assert.Equal(401, (await f.Ask(gone, "notes")).Status);
        Assert.Contains("REVOKED", f.Ok("db", "key", "list").Out);
    }

    [Fact]
    public async Task WebsiteTestOfASourceIsAnswered()
    {
        // What the app's Test button sends (BridgeHost.AskViaWebsiteAsync), answered by db serve.
        using var http = new HttpClient();
        var req = new HttpRequestMessage(HttpMethod.Post, f.Web.Address + "/api/bridge.php")
        {
            Content = new StringContent(new JsonObject { ["action"] = "data_ask", ["source"] = "shop", ["query"] = "version", ["params"] = new JsonObject() }.ToJsonString()),
        };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", f.Token);
        var o = JsonNode.Parse(await (await http.SendAsync(req)).Content.ReadAsStringAsync())!;
        Assert.Equal("done", (string?)o["status"]);
        Assert.StartsWith("SQLite ", (string?)o["result"]!["rows"]![0]![0]);
    }

    [Fact]
    public async Task HeldRequestPicksAQuestionUp()
    {
        var (_, key) = f.Key("db", "key", "create", "--label", "held", "--query", "notes", "--source", "shop");
        await f.Until(() => f.Web.Site.IsHeld(f.Owner), "a held data_next");
        Assert.Equal(2, (await f.Answer(key, "notes"))["columns"]!.AsArray().Count);
    }

    [Fact]
    public async Task MySqlSourceAnswersAKeysQuestion()
    {
        if (f.Maria == null) return;   // no MariaDB server answers here
        var (_, key) = f.Key("db", "key", "create", "--label", "maria", "--query", "items", "--source", "maria");
        Assert.Equal("[[1,\"cup\"],[2,\"pot\"]]", (await f.Answer(key, "items"))["rows"]!.ToJsonString());
    }

    // ----- the image storage, each query through a files key -----

    private (int Id, string Key) FilesKey(string label) => f.Key("files", "key", "create", "--label", label);

    [Fact]
    public async Task FilePutStoresTheImageInTheKeysSpace()
    {
        var (id, key) = FilesKey("shop photos");
        var image = Image();
        var put = await f.Answer(key, "file_put", new JsonObject { ["tag"] = "front" }, image);
        Assert.False((bool)put["duplicate"]!);
        Assert.Equal(image.Length, (int)put["size"]!);
        Assert.Single(Directory.GetFiles(Path.Combine(f.Images, "files"), (string)put["id"]! + ".png", SearchOption.AllDirectories));
        var space = JsonNode.Parse(f.Ok("files", "status", "--json").Out)!["spaces"]!.AsArray().Single(s => (string?)s!["id"] == "key" + id)!;
        Assert.Equal("shop photos", (string?)space["label"]);
        Assert.Equal(image.Length, (long)space["used"]!);
    }

    [Fact]
    public async Task FileGetReadsTheImageBackByteForByte()
    {
        var (_, key) = FilesKey("get");
        var image = Image(50_000);
        var id = (string)(await f.Answer(key, "file_put", null, image))["id"]!;
        using var r = await f.Visit(key, "file_get", new JsonObject { ["id"] = id });
        Assert.Equal("image/png", r.Content.Headers.ContentType?.MediaType);
        Assert.Equal(image, await r.Content.ReadAsByteArrayAsync());
    }

    [Fact]
    public async Task FileListPagesThroughTheSpace()
    {
        var (_, key) = FilesKey("list");
        for (int i = 0; i < 3; i++) await f.Answer(key, "file_put", null, Image());
        var first = await f.Answer(key, "file_list", new JsonObject { ["limit"] = 2 });
        Assert.Equal(2, first["items"]!.AsArray().Count);
        var second = await f.Answer(key, "file_list", new JsonObject { ["limit"] = 2, ["after"] = first["next"]!.DeepClone() });
        Assert.Single(second["items"]!.AsArray());
        Assert.Null(second["next"]);
    }

    [Fact]
    public async Task FileDeleteRemovesTheImage()
    {
        var (_, key) = FilesKey("delete");
        var id = (string)(await f.Answer(key, "file_put", null, Image()))["id"]!;
        Assert.Equal(id, (string?)(await f.Answer(key, "file_delete", new JsonObject { ["id"] = id }))["deleted"]);
        Assert.Empty((await f.Answer(key, "file_list"))["items"]!.AsArray());
        var (_, gone) = await f.Ask(key, "file_get", new JsonObject { ["id"] = id });
        Assert.Equal("No such file in this space.", (string?)gone["error"]);
    }

    [Fact]
    public async Task FileStatusShowsTheUseAndTheQuota()
    {
        var (id, key) = FilesKey("status");
        var image = Image();
        await f.Answer(key, "file_put", null, image);
        f.Ok("files", "quota", "key" + id, "1");
        var status = await f.Answer(key, "file_status");
        Assert.Equal(1, (int)status["files"]!);
        Assert.Equal(image.Length, (long)status["used"]!);
        Assert.Equal(1024 * 1024, (long)status["quota"]!);
        Assert.Contains("of 1 MB", f.Ok("files", "status").Out.Split('\n').Single(l => l.Contains("key" + id)));
    }
}
