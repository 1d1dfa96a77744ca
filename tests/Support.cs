using System.Diagnostics;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Website;

namespace BelteZa.Tests;

/// <summary>What one run of belteza printed and returned.</summary>
public sealed record CliResult(int Code, string Out, string Err);

/// <summary>
/// Runs belteza as a user does: its own Main in a process of its own, with its own settings
/// folder (BELTEZA_DATA) and home (where the sign-in is kept), so runs do not meet.
/// </summary>
public sealed class Cli : IDisposable
{
    public readonly string Data = Temp.Folder();
    public readonly string Home = Temp.Folder();
    public readonly Dictionary<string, string?> Env = new();

    public Cli(string? server = null)
    {
        Env["BELTEZA_DATA"] = Data;
        Env["HOME"] = Home;
        // .NET names no application data folder on Linux until it exists (the sign-in and the key
        // ring would land in the working folder, shared by every run).
        Directory.CreateDirectory(Path.Combine(Home, ".config"));
        Directory.CreateDirectory(Path.Combine(Home, ".local", "share"));
        Env["XDG_CONFIG_HOME"] = null;
        Env["XDG_DATA_HOME"] = null;
        Env["BELTEZA_SERVER"] = server ?? "http://127.0.0.1:9";
        Env["PATH"] = Path.Combine(Temp.Root, "..", "..", "..", "..", "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
    }

    public CliResult Run(params string[] args) => RunWith(null, args);

    /// <summary>Runs one command, its standard input given (or closed when null).</summary>
    public CliResult RunWith(string? input, params string[] args)
    {
        using var p = Start(args);
        if (input != null) p.StandardInput.Write(input);
        p.StandardInput.Close();
        var o = p.StandardOutput.ReadToEndAsync();
        var e = p.StandardError.ReadToEndAsync();
        if (!p.WaitForExit(60_000)) { p.Kill(true); throw new TimeoutException(string.Join(' ', args)); }
        return new CliResult(p.ExitCode, o.Result, e.Result);
    }

    /// <summary>Starts a command that keeps running (share, db serve); the caller reads and stops it.</summary>
    public Process Start(params string[] args)
    {
        // python3 puts Ctrl+C (SIGINT) back to its default first: a test run started in the
        // background of a shell has it ignored, and the program would inherit that.
        var psi = new ProcessStartInfo("python3")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        foreach (var a in new[] { "-c", "import os, signal, sys; signal.signal(signal.SIGINT, signal.SIG_DFL); os.execvp('dotnet', sys.argv[1:])", "dotnet" })
            psi.ArgumentList.Add(a);
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "belteza.dll"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        foreach (var (k, v) in Env)
            if (v == null) psi.Environment.Remove(k); else psi.Environment[k] = v;
        return Process.Start(psi)!;
    }

    public void Dispose()
    {
        try { Directory.Delete(Data, true); } catch { }
        try { Directory.Delete(Home, true); } catch { }
    }
}

public static class Temp
{
    public static string Root => AppContext.BaseDirectory;

    public static string Folder()
    {
        var d = Path.Combine(Path.GetTempPath(), "belteza-test-" + Guid.NewGuid().ToString("N")[..12]);
        Directory.CreateDirectory(d);
        return d;
    }
}

/// <summary>The website stand-in, run in the test's process on a free loopback port.</summary>
public sealed class WebsiteHost : IAsyncDisposable
{
    public readonly Site Site = new();
    private readonly WebApplication _app;
    public const string Email = "owner@example.com", Password = "secret-pass";

    public WebsiteHost()
    {
        Site.Accounts[Email] = new Account { Email = Email, Password = Password };
        _app = Site.Build(0);
        _app.StartAsync().GetAwaiter().GetResult();
    }

    public string Address => Site.Address;

    /// <summary>A sign-in token for the account, as login hands one out.</summary>
    public async Task<string> TokenAsync() => (string)(await WebKit.Post(Address + "/api/bridge.php",
        new JsonObject { ["action"] = "login", ["email"] = Email, ["password"] = Password }))["token"]!;

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}
