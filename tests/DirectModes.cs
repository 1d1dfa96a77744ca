/*
 * Runs the program's host, or the CLI's `db serve`, against the in-process website with its router
 * and checks what each connection mode does to the router's port mappings and to the listener.
 * Settings writes a database folder with a free direct port and P2pOff set. HostRun then points
 * the process environment at the site and starts BridgeHost. Mapped reads the router's mappings
 * and Listening tries a TCP connect, so the tests can check afterwards that no mapping and no open
 * port remain. The class shares the in-process collection because those environment variables
 * belong to the whole process.
 */
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace BelteZa.Tests;

/// <summary>The connection modes of a database that is on, with the router stand-in in the website stand-in.</summary>
[Collection("In-process program")]
public class DirectModes
{
    [Fact]
    public async Task AutoGoesBackToStandardWhenTheProbeFails()
    {
        await using var web = new WebsiteHost();
        // With the probe blocked, auto mode's reachability check fails.
        web.Site.ProbeBlocked = true;
        var (port, folder) = Settings("auto");
        using var run = await HostRun.StartAsync(web, folder, router: true);
        // The test waits for the host's own fallback message and then checks that falling back
        // left no mapping and nothing listening.
        await run.UntilAsync(h => h.ConnText.Contains("did not work"), "auto did not give up");
        Assert.Equal("standard", run.Host.ConnState);
        Assert.Contains($"Nothing answered on port {port}", run.Host.ConnText);
        Assert.Empty(Mapped(web));
        Assert.False(Listening(port));
    }

    [Fact]
    public async Task ManualDirectListensWithoutTheRouterAndPassesTheProbe()
    {
        await using var web = new WebsiteHost();
        var (port, folder) = Settings("direct");
        // The router is available here, yet manual direct mode creates no mapping, as the Empty
        // check below shows.
        using var run = await HostRun.StartAsync(web, folder, router: true);
        await run.UntilAsync(h => h.ConnState == "direct", "direct did not start");
        Assert.Equal("listening", run.Host.DirectState);
        Assert.Contains($"listening on port {port}", run.Host.ConnText);
        Assert.Empty(Mapped(web));
        // ProbeAsync gives a success flag and a text that names the address and port reached.
        var (ok, text) = await run.Host.ProbeAsync();
        Assert.True(ok, text);
        Assert.Contains("127.0.0.1:" + port, text);
    }

    [Fact]
    public async Task DbServeTurnsDirectAnswersAtAskAndLeavesNoMappingAfterCtrlC()
    {
        await using var web = new WebsiteHost();
        using var cli = new Cli(web.Address);
        // The CLI child process gets the token and the router address only through its
        // environment.
        cli.Env["BELTEZA_TOKEN"] = await web.TokenAsync();
        cli.Env["BELTEZA_UPNP"] = "127.0.0.1:" + web.Site.RouterPort;
        Assert.Equal(0, cli.Run("db", "add", "sqlite", "--name", "shop").Code);
        Assert.Equal(0, cli.Run("db", "sql", "--db", "shop", "CREATE TABLE notes (id INTEGER); INSERT INTO notes VALUES (1), (2)").Code);
        var s = DbSettings.Load(cli.Data);
        // These settings change the saved file, so the `db serve` started next reads them.
        s.DirectPort = WebKit.FreePort();
        s.LongPoll = false;
        s.P2pOff = true;
        s.Save(cli.Data);

        using var serve = cli.Start("db", "serve");
        var log = new System.Text.StringBuilder();
        // Stderr lines arrive on another thread, so they are appended under the lock, and Log
        // copies the text under the same lock.
        serve.ErrorDataReceived += (_, e) => { lock (log) log.AppendLine(e.Data); };
        serve.BeginErrorReadLine();
        string Log() { lock (log) return log.ToString(); }
        await WebKit.Until(() => Log().Contains("Connection: direct. Fast connection active."), Log);
        // Unlike the host in manual direct mode, `db serve` maps the TCP port on the router.
        Assert.Contains(("TCP", s.DirectPort), Mapped(web));

        // A key's question goes straight to the listener's /ask.
        using var r = await WebKit.AskData(web.Address, await RtcPaths.KeyAsync(web), "shop/first_rows?table=notes");
        Assert.Equal(2, JsonNode.Parse(await r.Content.ReadAsStringAsync())!["rows"]!.AsArray().Count);
        // DirectAnswers counts the questions the site sent to the direct listener, so 1 shows that
        // the key's question went that way.
        Assert.Equal(1, web.Site.DirectAnswers);

        // SIGINT is sent as Ctrl+C would send it. An exit code of 0 and an empty mapping list show
        // that shutdown removed the mapping.
        System.Diagnostics.Process.Start("kill", ["-INT", serve.Id.ToString()])!.WaitForExit();
        Assert.True(serve.WaitForExit(20_000));
        Assert.Equal(0, serve.ExitCode);
        Assert.Empty(Mapped(web));
    }

    private static List<(string, int)> Mapped(WebsiteHost web)
    {
        // The keys are copied under web.Site.Gate, so the caller gets a snapshot.
        lock (web.Site.Gate) return web.Site.Mappings.Keys.ToList();
    }

    private static bool Listening(int port)
    {
        // A connect succeeds only if something listens on the port. A refused connect throws
        // SocketException, which means false here.
        try { using var c = new TcpClient(); c.Connect("127.0.0.1", port); return true; }
        catch (SocketException) { return false; }
    }

    /// <summary>A database that is on, in the given mode, with a free port for the listener.</summary>
    internal static (int Port, string Folder) Settings(string mode)
    {
        // SqliteSettings already gives standard mode with LongPoll off. Here only the port, the
        // mode and P2pOff are overridden before saving.
        var (s, folder) = RtcPaths.SqliteSettings();
        s.DirectPort = WebKit.FreePort();
        s.ConnectionMode = mode;
        s.P2pOff = true;
        s.Save(folder);
        return (s.DirectPort, folder);
    }
}
