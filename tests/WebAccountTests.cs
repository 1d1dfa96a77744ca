/*
 * Runs the command-line program's sign-in, status and sign-out against a local test website, and
 * checks exit codes and printed text. The first test types answers through a Python script holding
 * a pseudo-terminal, so input arrives as if from a keyboard, and checks that the password never
 * appears in the output. The second test signs in with a token given on the command line, then
 * with one taken from the environment. Each test builds its own WebsiteHost and Cli and disposes
 * them, so no state carries from one test to the next.
 */
using System.Diagnostics;

namespace BelteZa.Tests;

public class WebAccountTests
{
    // Types at a terminal (a pseudo-terminal): each answer only once the program reads keys
    // without echo, so a hidden password could not show up in the output.
    private const string Keyboard = """
        import os, pty, select, sys, termios
        pid, fd = pty.fork()
        if pid == 0: os.execvp(sys.argv[1], sys.argv[1:])
        out = b""
        def read():
            global out
            if not select.select([fd], [], [], 30)[0]: sys.exit(90)
            try: data = os.read(fd, 1024)
            except OSError: data = b""
            out += data
            return data
        for prompt, answer in ((b"Email: ", "BZ_EMAIL"), (b"Password: ", "BZ_PASS")):
            while prompt not in out:
                if not read(): sys.exit(91)
            while termios.tcgetattr(fd)[3] & termios.ECHO: select.select([], [], [], 0.02)
            os.write(fd, os.environ[answer].encode() + b"\r")
        while read(): pass
        sys.stdout.write(out.decode())
        sys.exit(os.waitstatus_to_exitcode(os.waitpid(pid, 0)[1]))
        """;

    [Fact]
    public async Task LoginAtTheKeyboardStatusAndLogout()
    {
        await using var web = new WebsiteHost();
        using var cli = new Cli(web.Address);
        // Answers piped on standard input end with exit code 2, so the sign-in itself is only
        // reached through the pseudo-terminal run below.
        Assert.Equal(2, cli.RunWith("owner@example.com\nsecret-pass\n", "login").Code);

        // Starts python3 with -c and the script; the arguments after the script become
        // sys.argv[1:], which execvp runs in the child, so the program's login is the process
        // behind the pseudo-terminal.
        async Task<(int Code, string Out)> Typed(string password)
        {
            var psi = new ProcessStartInfo("python3") { RedirectStandardOutput = true };
            foreach (var a in new[] { "-c", Keyboard, "dotnet", Path.Combine(AppContext.BaseDirectory, "belteza.dll"), "login" })
                psi.ArgumentList.Add(a);
            // Applies the Cli's environment to the child: a null value removes the variable, and
            // any other value sets it.
            foreach (var (k, v) in cli.Env)
                if (v == null) psi.Environment.Remove(k); else psi.Environment[k] = v;
            // The script reads these two variables to answer the Email and Password prompts.
            psi.Environment["BZ_EMAIL"] = WebsiteHost.Email;
            psi.Environment["BZ_PASS"] = password;
            using var p = Process.Start(psi)!;
            // Output is read to its end within 60 seconds, while the script itself exits with 90
            // after 30 silent seconds and with 91 if the terminal closes before a prompt shows.
            var o = await p.StandardOutput.ReadToEndAsync().WaitAsync(TimeSpan.FromSeconds(60));
            await p.WaitForExitAsync();
            return (p.ExitCode, o);
        }
        // A rejected sign-in ends with exit code 3.
        Assert.Equal(3, (await Typed("not-it")).Code);
        var (code, typed) = await Typed(WebsiteHost.Password);
        Assert.Equal(0, code);
        Assert.Contains($"Signed in as {WebsiteHost.Email} (plan: free).", typed);
        // The password was written only after echo went off, so the captured terminal output must
        // not hold it.
        Assert.DoesNotContain(WebsiteHost.Password, typed);

        var status = cli.Run("status");
        Assert.Equal(0, status.Code);
        Assert.Contains($"Signed in as {WebsiteHost.Email}. Plan: free.", status.Out);
        Assert.Contains("Links: 0. Names ready to use: none.", status.Out);
        Assert.Contains("BelteZa app: not running", status.Out);

        Assert.Contains("Signed out", cli.Run("logout").Out);
        Assert.Equal(3, cli.Run("status").Code);
        // Status now fails with 3 and the website keeps no tokens, so logout also removed the
        // token from the website.
        Assert.Empty(web.Site.Tokens);
    }

    [Fact]
    public async Task LoginWithATokenAndTheTokenFromTheEnvironment()
    {
        await using var web = new WebsiteHost();
        using var cli = new Cli(web.Address);
        // A 64-character token the website does not know ends with 3, while a too short one is a
        // usage error with 2.
        Assert.Equal(3, cli.Run("login", "--token", new string('a', 64)).Code);
        Assert.Equal(2, cli.Run("login", "--token", "short").Code);

        // The test endpoint issues a token for the email directly, without any typed password.
        var token = (string)(await WebKit.Post(web.Address + "/test/token", new() { ["email"] = WebsiteHost.Email }))["token"]!;
        var login = cli.Run("login", "--token", token);
        Assert.Equal(0, login.Code);
        Assert.Contains("Signed in (plan: free).", login.Out);
        // After a token login, status --json names the user by the token's label instead of an
        // email.
        Assert.Equal("signed in by WELVALIO Fleet", (string?)WebKit.Json(cli.Run("status", "--json"))["user"]);

        // SignedIn returns a Cli whose token is only in BELTEZA_TOKEN, and status then shows the
        // user as "(token)".
        using var build = await WebKit.SignedIn(web);
        var st = WebKit.Json(build.Run("status", "--json"));
        Assert.Equal("(token)", (string?)st["user"]);
        Assert.Equal("free", (string?)st["plan"]);
        Assert.Equal(0, (int?)st["links"]);
        Assert.False((bool?)st["app_running"]);
        // Swapping the variable for an unknown token makes the next status fail with 3, so the
        // token is read from the environment on each run.
        build.Env["BELTEZA_TOKEN"] = new string('b', 64);
        Assert.Equal(3, build.Run("status").Code);
    }
}
