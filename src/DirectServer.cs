using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;

namespace BelteZa;

/// <summary>
/// Direct access. A second HTTPS listener on its own port, answering with a certificate of its
/// own. The certificate's key fingerprint is handed out, so a caller can check that the
/// listener it reached is the one it was given before it sends its key.
///
/// The certificate lives in a file, and its location is the thing to protect.
/// </summary>
public sealed class DirectServer : IAsyncDisposable
{
    private readonly WebApplication _app;
    public int Port { get; }
    public string SpkiPin { get; }
    /// <summary>One-shot phrase the bridge makes you type, to put the caller's address on the list.</summary>
    private static volatile string? _probeWord;

    static public event Action<string>? OnAllowed;
    static public event Action<string, bool, string>? OnAnswered;
    static public event Action<string>? OnRefused;
    private DirectServer(WebApplication app, int port, string pin)
    {
        _app = app; Port = port; SpkiPin = pin;
    }

    public static string CertPath(string? folder = null) =>
        Path.Combine(folder ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelteZa"),
            "direct.pfx");

    /// <summary>
    /// Loads the certificate, or makes one and saves it. The returned string is the key's
    /// fingerprint, the only part of this that needs to leave the computer.
    /// </summary>
    public static (X509Certificate2 Cert, string SpkiPin) LoadOrCreateCertificate(string? folder = null)
    {
        var path = CertPath(folder);
        X509Certificate2? cert = null;
        if (File.Exists(path))
        {
            // A file that does not load as a PFX, for example because it is damaged or has a
            // password, is replaced by a new certificate. That changes the pin, so callers holding
            // the old one will refuse this listener.
            try { cert = new X509Certificate2(File.ReadAllBytes(path), (string?)null, X509KeyStorageFlags.Exportable); }
            catch (CryptographicException) { cert = null; }
        }
        if (cert is null)
        {
            using var rsa = RSA.Create(2048);
            var req = new CertificateRequest("CN=BelteZa direct access", rsa,
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Validity starts a day back so a caller whose clock is somewhat behind still accepts
            // the certificate.
            using var raw = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
            // Re-imported from PFX so the key outlives the RSA object and stays exportable.
            cert = new X509Certificate2(raw.Export(X509ContentType.Pfx), (string?)null, X509KeyStorageFlags.Exportable);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Written beside the target and then moved over it, so an interrupted write never
            // leaves a half-written direct.pfx that the next start would discard and replace.
            var tmp = path + ".tmp";
            File.WriteAllBytes(tmp, cert.Export(X509ContentType.Pfx));
            File.Move(tmp, path, overwrite: true);
        }
        // SHA-256 of the SubjectPublicKeyInfo is 32 bytes, which is 44 Base64 characters. It
        // depends only on the key, so it stays the same for as long as this file is kept.
        var pin = Convert.ToBase64String(SHA256.HashData(cert.PublicKey.ExportSubjectPublicKeyInfo()));
        return (cert, pin);
    }

    /// <summary>Starts the listener. A taken port is the expected way for this to fail, so it comes back null rather than throwing.</summary>
    public static async Task<(DirectServer? Server, string? Problem)> StartAsync(int port, string? certFolder = null)
    {
        WebApplication? app = null;
        try
        {
            var (cert, pin) = LoadOrCreateCertificate(certFolder);

            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
            builder.Logging.ClearProviders();
            // Every interface, HTTPS only; no plain HTTP endpoint is opened.
            builder.WebHost.ConfigureKestrel(k => k.ListenAnyIP(port, o => o.UseHttps(cert)));
            // Kestrel leaves its listen socket to the finalizer when the bind fails, so each retry
            // on a taken port would keep one more open. This makes the same socket and closes it.
            builder.WebHost.UseSockets(o => o.CreateBoundListenSocket = ep =>
            {
                var socket = new Socket(ep.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                if (ep is IPEndPoint ip && ip.Address.Equals(IPAddress.IPv6Any)) socket.DualMode = true;
                try { socket.Bind(ep); return socket; }
                catch (Exception) { socket.Dispose(); throw; }
            });
            app = builder.Build();

            // Checked on every request, not captured at start: both switches and the list have
            // to be able to take effect while this is running.
            app.Use(async (ctx, next) =>
            {
                var s = DbSettings.Load(certFolder);
                var ip = ctx.Connection.RemoteIpAddress;
                var allowed = IpAllow.Allows(ip, s.DirectAllow);
                // The door knocks once. Anyone who is on the list is in properly from here.
                var word = ctx.Request.Headers["X-WELVALIO-Probe"].ToString();
                var expected = _probeWord;
                // The phrase is tried only on /ping, only when the caller is not already listed,
                // and only with both switches on. FixedTimeEquals compares without stopping at the
                // first differing byte.
                if (!allowed && s.AnyEnabled && s.DirectEnabled && ip is not null
                    && ctx.Request.Path == "/ping"
                    && expected is not null && word.Length == expected.Length
                    && CryptographicOperations.FixedTimeEquals(
                        System.Text.Encoding.UTF8.GetBytes(word), System.Text.Encoding.UTF8.GetBytes(expected)))
                {
                    // Cleared before the save, so one phrase admits one address; a second request
                    // with it is refused.
                    _probeWord = null;
                    // The same spelling as the list, or the row that asked would never match the
                    // list again and would be noted as new on every pass.
                    var norm = (ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip).ToString();
                    s.DirectAllow.Add(norm);
                    s.Save(certFolder);
                    allowed = true;
                    OnAllowed?.Invoke(norm);
                }
                // Disabled and unlisted get the same bare 403, so the response does not say which
                // applied.
                if (!s.AnyEnabled || !s.DirectEnabled || !allowed)
                {
                    // "?" when the connection reports no remote address.
                    var n = ip is null ? "?" : (ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip).ToString();
                    OnRefused?.Invoke(n);

                    ctx.Response.StatusCode = 403; return;
                }
                // Passing this gate is not enough for /ask, which also demands the bearer key.
                await next();
            });

            app.MapPost("/ask", async (HttpContext ctx) =>
            {
                var s = DbSettings.Load(certFolder);
                // With no key configured, /ask refuses everyone.
                if (!s.AnyEnabled || !s.DirectEnabled || string.IsNullOrEmpty(s.DirectKey))
                    return Results.Json(new { ok = false, error = "Not available." }, statusCode: 403);

                var auth = ctx.Request.Headers.Authorization.ToString();
                var expected = s.DirectKey;
                // "Bearer " is 7 characters, so auth[7..] is the key. The scheme must match
                // exactly, including case.
                if (!auth.StartsWith("Bearer ") ||
                    !CryptographicOperations.FixedTimeEquals(
                        System.Text.Encoding.UTF8.GetBytes(auth[7..]),
                        System.Text.Encoding.UTF8.GetBytes(expected)))
                    return Results.Json(new { ok = false, error = "Not allowed." }, statusCode: 401);

                JsonObject? p;
                // A body that is not JSON, or is JSON but not an object, leaves p null and ends in
                // the 400 below.
                try { p = JsonNode.Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync()) as JsonObject; }
                catch (Exception) { p = null; }
                var query = (string?)p?["query"];
                if (string.IsNullOrEmpty(query))
                    return Results.Json(new { ok = false, error = "Send {\"query\": \"name\", \"params\": {…}}." }, statusCode: 400);

                var started = DateTime.UtcNow;
                // Missing params become an empty object; a missing source is passed on as null.
                var (ok, result, error) = await LocalDb.RunAsync(s, (string?)p?["source"], query, p?["params"] as JsonObject ?? new JsonObject());
                // Gives text such as "12 row(s), direct" on success.
                OnAnswered?.Invoke(query, ok, ok ? (result!["rows"]!.AsArray().Count + " row(s), direct") : (error ?? "failed"));
                return ok
                    ? Results.Json(new { ok = true, result, ms = (int)(DateTime.UtcNow - started).TotalMilliseconds })
                    : Results.Json(new { ok = false, error }, statusCode: 422);
            });

            // Reached only through the gate, so a 200 here means the caller is listed and both
            // switches are on.
            app.MapGet("/ping", () => Results.Json(new { ok = true, program = "BelteZa" }));

            // Binding happens here, so a taken port surfaces as an exception caught below.
            await app.StartAsync();
            return (new DirectServer(app, port, pin), null);
        }
        catch (Exception e) when (e is IOException or SocketException || e.InnerException is SocketException)
        {
            // A listener that did not start still holds its file watcher and threads, and
            // BridgeHost tries again on every step, so it is disposed here.
            if (app != null) await app.DisposeAsync();
            return (null, $"Port {port} is already in use or blocked. Choose another port.");
        }
        catch (Exception e) { if (app != null) await app.DisposeAsync(); return (null, e.Message); }
    }

    /// <summary>Call before asking the user to type the phrase; it is cleared after its first use.</summary>
    public static void ExpectProbe(string word) => _probeWord = word;

    public async ValueTask DisposeAsync()
    {
        // Requests still in flight get at most 3 seconds. Shutdown errors are dropped so disposal
        // always completes.
        try { using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3)); await _app.StopAsync(cts.Token); } catch (Exception) { }
        try { await _app.DisposeAsync(); } catch (Exception) { }
    }
}
