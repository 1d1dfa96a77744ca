using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace BelteZa;

/// <summary>
/// Sign-in with Google in the system browser, as Google asks of desktop programs: the browser
/// comes back to a listener on 127.0.0.1 with an authorisation code, and PKCE ties that code to
/// this run, so the code alone is worth nothing to anyone who sees it. The website exchanges the
/// code (BridgeApi.GoogleLogin), so no client secret lives in the program.
/// </summary>
public sealed class GoogleSignIn : IDisposable
{
    public sealed record Result(string Code, string RedirectUri, string Verifier);

    public sealed class GoogleSignInException(string message) : Exception(message);

    /// <summary>Long enough to pick an account and type a password, short enough that a tab the
    /// user closed does not leave the sign-in button waiting forever.</summary>
    public static readonly TimeSpan TimeLimit = TimeSpan.FromMinutes(5);

    readonly HttpListener _listener = new();
    readonly string _verifier = Random64();
    readonly string _state = Random64();

    /// <summary>Where Google sends the browser back: this run's listener.</summary>
    public string RedirectUri { get; }

    /// <summary>The page the browser opens at Google.</summary>
    public string AuthUrl { get; }

    public GoogleSignIn(string clientId)
    {
        // The system picks a free port; Google accepts any port on the loopback address.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        RedirectUri = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(RedirectUri);
        _listener.Start();

        var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(_verifier)));
        AuthUrl = "https://accounts.google.com/o/oauth2/v2/auth?response_type=code" +
                  "&client_id=" + Uri.EscapeDataString(clientId) +
                  "&redirect_uri=" + Uri.EscapeDataString(RedirectUri) +
                  "&scope=" + Uri.EscapeDataString("openid email profile") +
                  "&code_challenge=" + challenge + "&code_challenge_method=S256" +
                  "&state=" + _state + "&prompt=select_account";
    }

    /// <summary>Opens Google's page in the system browser and waits for it to come back.</summary>
    public static async Task<Result> RunAsync(string clientId, CancellationToken ct)
    {
        using var signIn = new GoogleSignIn(clientId);
        // The same way the command line opens a link (Program.cs, share --open).
        try { Process.Start(new ProcessStartInfo(signIn.AuthUrl) { UseShellExecute = true }); }
        catch (Exception ex) { throw new GoogleSignInException("The browser could not be opened: " + ex.Message.Trim()); }
        return await signIn.WaitAsync(ct);
    }

    /// <summary>Waits, within the time limit, for the browser to come back with a code or an
    /// error. Other requests to the listener (a favicon, a stale tab) are turned away.</summary>
    public async Task<Result> WaitAsync(CancellationToken ct)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(TimeLimit);
        // Stopping the listener is the only way to end a pending GetContextAsync.
        using var stop = limit.Token.Register(() => { try { _listener.Stop(); } catch { } });
        while (true)
        {
            HttpListenerContext c;
            try { c = await _listener.GetContextAsync(); }
            catch when (limit.IsCancellationRequested)
            {
                ct.ThrowIfCancellationRequested();
                throw new GoogleSignInException("Google sign-in took too long. Try again.");
            }
            var q = c.Request.QueryString;
            // A request without this run's state did not come from the page this run opened.
            if (c.Request.Url?.AbsolutePath != "/" || q["state"] != _state)
            {
                Answer(c, 404, "Not found.");
                continue;
            }
            if (q["error"] is { } error)
            {
                Answer(c, 200, "Sign-in was not finished. You can close this tab.");
                throw new GoogleSignInException(error == "access_denied"
                    ? "Google sign-in was cancelled."
                    : "Google sign-in did not work (" + error + "). Try again, or use your email and password.");
            }
            if (q["code"] is { Length: > 0 } code)
            {
                Answer(c, 200, "Signed in. You can close this tab and go back to BelteZa.");
                return new Result(code, RedirectUri, _verifier);
            }
            Answer(c, 400, "Google sent no answer.");
        }
    }

    static void Answer(HttpListenerContext c, int status, string text)
    {
        try
        {
            var body = Encoding.UTF8.GetBytes("<!doctype html><meta charset=\"utf-8\"><title>BelteZa</title>" +
                "<p style=\"font:16px system-ui,Segoe UI,sans-serif;margin:40px\">" + WebUtility.HtmlEncode(text) + "</p>");
            c.Response.StatusCode = status;
            c.Response.ContentType = "text/html; charset=utf-8";
            c.Response.ContentLength64 = body.Length;
            c.Response.OutputStream.Write(body);
            c.Response.Close();
        }
        catch { }
    }

    // 32 random bytes: 43 characters, inside PKCE's 43 to 128.
    static string Random64() => Base64Url(RandomNumberGenerator.GetBytes(32));

    static string Base64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public void Dispose()
    {
        try { _listener.Close(); } catch { }
    }
}
