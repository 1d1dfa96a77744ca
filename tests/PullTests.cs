/*
 * Tests PullService. PullService polls a board on the website for items that save, send or delete
 * files in a local folder, and it posts an ack for each item. PullDash seeds a board through the
 * site's /test/dash endpoint, writes the sources to pull.json and calls PullService.Apply. It then
 * polls the board until its acks, uploads or count of held polls meet a condition. Each test ends
 * with an Apply that has no sources, in a finally block, so the process-wide loops are stopped
 * even when an assertion fails. Valid is checked directly, without the website.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace BelteZa.Tests;

/// <summary>
/// PullService against the dashboard stand-in (stubs/website/Site.Pull.cs). Its loops are one set
/// for the whole process, so these tests share a collection and run one after another.
/// </summary>
[Collection("PullService")]
public class PullJob
{
    [Fact]
    public async Task SaveSendAndDeleteAreCarriedOutAndAcknowledged()
    {
        await using var web = new WebsiteHost();
        var folder = Temp.Folder();
        File.WriteAllText(Path.Combine(folder, "report.txt"), "monthly report");
        File.WriteAllText(Path.Combine(folder, "old.txt"), "old");
        // The item ids come back as the ids of the acks. The send item uploads to the board's own
        // /up path.
        await PullDash.Add(web, "job", new JsonArray(
            PullDash.Save("1", "in/new.txt", "hello"),
            new JsonObject { ["id"] = "2", ["op"] = "send", ["path"] = "report.txt", ["url"] = web.Address + "/dash/job/up/report.txt" },
            new JsonObject { ["id"] = "3", ["op"] = "delete", ["path"] = "old.txt" }));
        try
        {
            PullDash.Apply(PullDash.Source(web, "job", folder));
            // The test waits until all three items are acked, because the loop carries them out in
            // its own time.
            var board = await PullDash.WaitFor(web, "job", b => b["acks"]!.AsArray().Count == 3);

            Assert.All(board["acks"]!.AsArray(), a => Assert.True((bool)a!["ok"]!, a.ToJsonString()));
            Assert.Equal("hello", File.ReadAllText(Path.Combine(folder, "in", "new.txt")));
            // Uploads hold the received bytes as base64, keyed by file name.
            Assert.Equal("monthly report", Encoding.UTF8.GetString(Convert.FromBase64String((string)board["uploads"]!["report.txt"]!)));
            Assert.False(File.Exists(Path.Combine(folder, "old.txt")));
        }
        finally { PullDash.Apply(); }
    }
}

[Collection("PullService")]
public class PullRules
{
    [Fact]
    public async Task ItemsAgainstTheRulesAreRefusedAndTouchNothing()
    {
        await using var web = new WebsiteHost();
        var root = Temp.Folder();
        var folder = Path.Combine(root, "share");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "secret.txt"), "secret");
        File.WriteAllText(Path.Combine(folder, "kept.txt"), "old");
        var other = web.Address.Replace("127.0.0.1", "localhost");
        // This save has no b64 and fetches kept.txt from the board's files, which hold "new". Its
        // sha256 is of "not this", so the bytes fail the check and the old file must stay.
        var wrongHash = PullDash.Save("5", "kept.txt", null);
        wrongHash["url"] = web.Address + "/dash/rules/files/kept.txt";
        wrongHash["sha256"] = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("not this")));
        var wrongSize = PullDash.Save("4", "sized.txt", "abc");
        // The content is 3 bytes, but 99 is claimed.
        wrongSize["size"] = 99;
        await PullDash.Add(web, "rules", new JsonArray(
            PullDash.Save("1", "../escaped.txt", "x"),
            PullDash.Save("2", "C:/escaped.txt", "x"),
            new JsonObject { ["id"] = "3", ["op"] = "send", ["path"] = "secret.txt", ["url"] = other + "/dash/rules/up/secret.txt" },
            wrongSize, wrongHash), new JsonObject { ["kept.txt"] = Convert.ToBase64String(Encoding.UTF8.GetBytes("new")) });
        try
        {
            PullDash.Apply(PullDash.Source(web, "rules", folder));
            var board = await PullDash.WaitFor(web, "rules", b => b["acks"]!.AsArray().Count == 5);

            // Errors are keyed by item id, so each refusal is checked against the item that caused
            // it.
            var errors = board["acks"]!.AsArray().ToDictionary(a => (string)a!["id"]!, a => (string)a!["error"]!);
            Assert.Equal("that path is not allowed", errors["1"]);
            Assert.Equal("that path is not allowed", errors["2"]);
            Assert.Equal("the upload address is not on the same site", errors["3"]);
            Assert.Equal("the size does not match", errors["4"]);
            Assert.Equal("the hash does not match", errors["5"]);
            // No uploads means secret.txt never left the folder.
            Assert.Empty(board["uploads"]!.AsObject());
            Assert.Equal("old", File.ReadAllText(Path.Combine(folder, "kept.txt")));
            // Nothing was written outside the folder, and no half-written file is left inside it.
            Assert.Equal(new[] { "share" }, Directory.GetFileSystemEntries(root).Select(x => Path.GetFileName(x)));
            // Only the two original files remain, so the size and hash failures left no partly
            // written file. The names are sorted for the comparison.
            Assert.Equal(new[] { "kept.txt", "secret.txt" }, Directory.GetFiles(folder).Select(x => Path.GetFileName(x)).Order());
        }
        finally { PullDash.Apply(); }
    }

    [Fact]
    public void ValidSaysWhyASourceCannotRun()
    {
        // The key is valid after trimming: "  12345678  " trims to 8 characters.
        var ok = new PullSource { Name = "a", Address = "https://dash.example/pull", Key = "  12345678  ", Folder = "/tmp/x" };
        Assert.Null(PullService.Valid(ok));
        // Plain http is accepted for 127.0.0.1.
        Assert.Null(PullService.Valid(new PullSource { Address = "http://127.0.0.1:5/pull", Key = ok.Key, Folder = ok.Folder }));
        Assert.Equal("The address must start with https://", PullService.Valid(new PullSource { Address = "http://dash.example/pull", Key = ok.Key, Folder = ok.Folder }));
        // " 1234567 " is 9 characters but trims to 7, so the length is checked after trimming.
        Assert.Equal("The key is too short", PullService.Valid(new PullSource { Address = ok.Address, Key = " 1234567 ", Folder = ok.Folder }));
        Assert.Equal("Choose a folder", PullService.Valid(new PullSource { Address = ok.Address, Key = ok.Key, Folder = " " }));
    }

    [Fact]
    public async Task SwitchingASourceOffStopsItsLoop()
    {
        await using var web = new WebsiteHost();
        await PullDash.Add(web, "off", new JsonArray());
        var src = PullDash.Source(web, "off", Temp.Folder());
        try
        {
            PullDash.Apply(src);
            // A waiting count of 1 means the source's loop is holding a poll open on the board.
            await PullDash.WaitFor(web, "off", b => (int)b["waiting"]! == 1);
            // States is keyed by PullService.Id of the source.
            Assert.True(PullService.States.ContainsKey(PullService.Id(src)));

            src.Enabled = false;
            PullDash.Apply(src);
            // Apply with the source disabled removes its state before Apply returns.
            Assert.False(PullService.States.ContainsKey(PullService.Id(src)));
            // The held poll is closed rather than left to run out.
            await PullDash.WaitFor(web, "off", b => (int)b["waiting"]! == 0);
        }
        finally { PullDash.Apply(); }
    }
}

/// <summary>Talks to the dashboard stand-in's test side and saves the sources PullService runs.</summary>
internal static class PullDash
{
    /// <summary>
    /// The same key is sent when the board is made and set on every source, so the board accepts
    /// the source's polls.
    /// </summary>
    public const string Key = "board-key-123";
    /// <summary>
    /// A single client is shared by all helper calls.
    /// </summary>
    private static readonly HttpClient Http = new();
    /// <summary>
    /// This lock makes sure only one Apply at a time swaps the process-wide BELTEZA_DATA.
    /// </summary>
    private static readonly object EnvGate = new();

    public static PullSource Source(WebsiteHost web, string board, string folder)
        => new() { Name = board, Address = web.Address + "/dash/" + board, Key = Key, Folder = folder };

    public static JsonObject Save(string id, string path, string? text)
    {
        var o = new JsonObject { ["id"] = id, ["op"] = "save", ["path"] = path };
        // Without text there is no b64, and the item must then get its bytes from a url that the
        // caller adds.
        if (text != null) o["b64"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        return o;
    }

    /// <summary>
    /// A null files value is sent as JSON null.
    /// </summary>
    public static async Task Add(WebsiteHost web, string board, JsonArray items, JsonObject? files = null)
    {
        var r = await Http.PostAsync(web.Address + "/test/dash/" + board, new StringContent(
            new JsonObject { ["key"] = Key, ["items"] = items, ["files"] = files }.ToJsonString()));
        r.EnsureSuccessStatusCode();
    }

    /// <summary>The board's acks, uploads and held polls, once they meet the condition.</summary>
    public static async Task<JsonObject> WaitFor(WebsiteHost web, string board, Func<JsonObject, bool> done)
    {
        JsonObject b = null!;
        // b keeps the last board read, so both the condition and the failure message use the same
        // snapshot. .Result blocks inside the synchronous callback.
        await WebKit.Until(() => done(b = Http.GetFromJsonAsync<JsonObject>(web.Address + "/test/dash/" + board).Result!), () => b.ToJsonString());
        return b;
    }

    /// <summary>
    /// Saves the sources in pull.json and applies them, as the app does. PullSettings finds its
    /// folder only through BELTEZA_DATA, which is one for the whole process, so it is set just for
    /// this and then put back.
    /// </summary>
    public static void Apply(params PullSource[] sources)
    {
        lock (EnvGate)
        {
            var old = Environment.GetEnvironmentVariable("BELTEZA_DATA");
            // Each Apply uses a fresh folder, so pull.json holds exactly these sources.
            var data = Temp.Folder();
            Environment.SetEnvironmentVariable("BELTEZA_DATA", data);
            try
            {
                new PullSettings { Sources = sources.ToList() }.Save();
                // Apply must run while BELTEZA_DATA still points at the new folder.
                PullService.Apply();
            }
            finally
            {
                Environment.SetEnvironmentVariable("BELTEZA_DATA", old);
                // The folder is deleted as soon as Apply returns, so Apply must have read the
                // sources by then.
                Directory.Delete(data, true);
            }
        }
    }
}
