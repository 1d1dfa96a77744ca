using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BelteZa;

// ── API client ──────────────────────────────────────────────────────────────
//
// Every call goes to one endpoint, with the action named in the body:
// `{"action":"me"}`, `{"action":"start","port":3000}` and so on.

public sealed class ApiResult
{
    public bool Ok;
    public int Status;
    public string Error = "";
    public JsonObject Data = new();

    /// <summary>A text field of the answer, or null when it is missing or not text.</summary>
    public string? String(string key) =>
        Data[key] is JsonValue v && v.TryGetValue<string>(out var text) ? text : null;
}

public sealed class BridgeLink
{
    public string Code = "";
    public string Url = "";
    public string Name = "";
    public int Port;
    /// <summary>"/" unless the server reports a folder path for the link.</summary>
    public string Path = "/";
    public string ExpiresAt = "";
    public bool Unsafe;
    public bool Paused;
    /// <summary>False when the server did not send the paused field, so <see cref="Paused"/> says nothing.</summary>
    public bool PausedKnown;
}

/// <summary>What the account knows.</summary>
public sealed class BridgeState
{
    public string Plan = "";
    public int NamesIncluded;
    public bool CanBuyNames;
    public List<string> Names = new();
    public List<BridgeLink> Links = new();
    public string PanelUrl = "https://portal.example/bridge.php";

    public static BridgeState From(JsonObject me)
    {
        var st = new BridgeState { Plan = (string?)me["plan"] ?? "" };
        if (me["limits"] is JsonObject l)
        {
            st.NamesIncluded = (int?)l["names"] ?? 0;
            st.CanBuyNames = (bool?)l["paid_names"] ?? false;
        }
        if (me["names"] is JsonArray names)
            foreach (var n in names.OfType<JsonObject>())
                if ((bool?)n["active"] ?? false)
                    st.Names.Add((string?)n["name"]!);
        if (me["links"] is JsonArray links)
            foreach (var k in links.OfType<JsonObject>())
                st.Links.Add(new BridgeLink
                {
                    Code      = (string?)k["code"]!,
                    Name      = (string?)k["name"] ?? "",
                    Port      = (int?)k["port"] ?? 0,
                    ExpiresAt = (string?)k["expires_at"] ?? "",
                    Url       = (string?)k["url"] ?? "",
                    Path      = (string?)k["path"] ?? "/",
                    Unsafe    = (bool?)k["unsafe"] ?? false,
                    Paused    = (bool?)k["paused"] ?? false,
                    PausedKnown = k["paused"] != null,
                });
        // The panel address the server reports, when it reports one.
        if (me["panel"] is JsonValue panelUrl) st.PanelUrl = (string?)panelUrl!;
        return st;
    }
}

/// <summary>
/// Client for the account's bridge endpoint.
///
/// Every call goes through one endpoint, authorised by the bearer token.
/// </summary>
public sealed class BridgeApi
{
    public static string Server =>
        (Environment.GetEnvironmentVariable("BELTEZA_SERVER")
         ?? "https://portal.example").TrimEnd('/');

    /// <summary>Survives quitting, so reopening the app keeps the session.
    /// Held in the roaming profile, which is where an application keeps its own files;
    /// the token itself is DPAPI-wrapped to the signed-in Windows user.</summary>
    static string TokenFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BelteZa", "session.bin");

    public string UserName { get; private set; } = "";
    public bool SignedIn => _token != null;
    private string? _token;

    /// <summary>
    /// One client is shared by every instance; 20 seconds bounds each call.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>Adopt a token that is already held elsewhere.</summary>
    public static BridgeApi FromToken(string token) =>
        new() { _token = token, UserName = "(token)" };

    public void Remember(string userName)
    {
        // Stores the current token along with the new name, replacing the saved file.
        UserName = userName;
        Save();
    }

    /// <summary>Take back the token from the disk, so the app opens already inside.</summary>
    public static BridgeApi? Restore()
    {
        try
        {
            // Any failure, whether the file is missing, cannot be unprotected for this Windows
            // user, or is not the expected JSON, yields null, so the app simply opens signed out.
            if (!File.Exists(TokenFile)) return null;
            var clear = System.Security.Cryptography.ProtectedData.Unprotect(
                File.ReadAllBytes(TokenFile), null,
                System.Security.Cryptography.DataProtectionScope.CurrentUser);
            var o = JsonNode.Parse(Encoding.UTF8.GetString(clear))!.AsObject();
            // A file without a token field gives a client whose SignedIn is false.
            return new BridgeApi { _token = (string?)o["token"], UserName = (string?)o["user"] ?? "" };
        }
        catch { return null; }
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(TokenFile)!);
        var clear = new JsonObject { ["token"] = _token, ["user"] = UserName }.ToJsonString();
        // CurrentUser scope means only the same Windows user can unprotect this file.
        File.WriteAllBytes(TokenFile, System.Security.Cryptography.ProtectedData.Protect(
            Encoding.UTF8.GetBytes(clear), null,
            System.Security.Cryptography.DataProtectionScope.CurrentUser));
    }

    public static void Forget()
    { try { File.Delete(TokenFile); } catch { } }

    /// <summary>
    /// Raw call: a 401 here does not clear the session.
    /// </summary>
    public Task<ApiResult> Call(JsonObject body) => Post(body);

    /// <summary>One call to the server, reporting network failure as an ordinary result.</summary>
    private async Task<ApiResult> Post(JsonObject body)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, Server + "/api/bridge.php")
        { Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json") };
        if (_token != null)
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);

        try
        {
            using var res = await Http.SendAsync(req);
            var text = await res.Content.ReadAsStringAsync();
            JsonObject? data = null;
            try { data = JsonNode.Parse(text) as JsonObject; } catch { }
            // A reply that is not a JSON object becomes a failed result carrying the HTTP status,
            // rather than an exception.
            if (data == null)
                return new ApiResult
                {
                    Status = (int)res.StatusCode,
                    Error  = $"The website did not answer properly (HTTP {(int)res.StatusCode}). Try again in a moment.",
                };
            // Ok comes only from the body's "ok" field, never from the HTTP status, so a 200 reply
            // without "ok": true still counts as a failure.
            var ok = (bool?)data["ok"] ?? false;
            return new ApiResult
            {
                Ok     = ok,
                Status = (int)res.StatusCode,
                Error  = ok ? "" : ((string?)data["error"] ?? "Something went wrong."),
                Data   = data,
            };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new ApiResult { Status = 0, Error = "Cannot reach the website. Check your internet connection." };
        }
    }

    public async Task<(ApiResult result, BridgeState? state)> Login(string email, string password)
    {
        var r = await Post(new JsonObject
        {
            ["action"] = "login", ["email"] = email, ["password"] = password,
            ["device_name"] = Environment.MachineName,
        });
        if (!r.Ok) return (r, null);
        // The token is saved before the account is read, so a reply missing "me" throws below
        // while the session is already stored.
        _token    = (string?)r.Data["token"];
        UserName  = (string?)r.Data["user_name"] ?? "";
        Save();
        return (r, BridgeState.From(r.Data["me"]!.AsObject()));
    }

    /// <summary>
    /// Whether the server has Google switched on, and the public id to sign in with.
    /// When the server does not say, the answer is simply "off".
    /// </summary>
    public async Task<(bool enabled, string clientId)> GoogleOptions()
    {
        var r = await Post(new JsonObject { ["action"] = "auth_options" });
        if (!r.Ok || r.Data["google"] is not JsonObject g) return (false, "");
        return ((bool?)g["enabled"] ?? false, (string?)g["desktop_client_id"] ?? "");
    }

    /// <summary>
    /// Google account into a bearer token, the same kind the password login
    /// returns.
    ///
    /// Send <paramref name="idToken"/> when the caller minted its own Google
    /// token. Otherwise the authorisation code, redirect URI and PKCE verifier
    /// are sent for the server to exchange.
    /// </summary>
    public async Task<(ApiResult result, BridgeState? state)> GoogleLogin(string code,
        string redirectUri, string verifier, string? idToken = null, string? password = null)
    {
        var body = new JsonObject
        {
            ["action"] = "google_login", ["device_name"] = Environment.MachineName,
        };
        if (idToken != null) body["id_token"] = idToken;
        else { body["code"] = code; body["redirect_uri"] = redirectUri; body["code_verifier"] = verifier; }
        // Only sent when given; a null password leaves the field out of the body.
        if (password != null) body["password"] = password;

        var r = await Post(body);
        if (!r.Ok) return (r, null);
        _token    = (string?)r.Data["token"];
        UserName  = (string?)r.Data["user_name"] ?? "";
        Save();
        return (r, BridgeState.From(r.Data["me"]!.AsObject()));
    }

    /// <summary>Check a password against the server.</summary>
    public Task<ApiResult> VerifyPassword(string password) => Post(new JsonObject
    { ["action"] = "verify_password", ["password"] = password });

    public async Task<(ApiResult result, BridgeState? state)> Me()
    {
        var r = await Post(new JsonObject { ["action"] = "me" });
        return Wrap(r, meInside: false);
    }

    /// <summary>Open a link for a local port.</summary>
    /// <param name="path">Sent trimmed, and only when it is not blank.</param>
    public async Task<(ApiResult result, BridgeState? state)> Start(int port, string name, string? path = null)
    {
        var body = new JsonObject { ["action"] = "start", ["port"] = port };
        // Whitespace-only paths are left out, so the server sees no path field at all.
        if (!string.IsNullOrWhiteSpace(path)) body["path"] = path.Trim();
        // An empty name is left out rather than sent as "".
        if (!string.IsNullOrEmpty(name)) body["name"] = name;
        var r = await Post(body);
        return Wrap(r, meInside: true);
    }

    /// <summary>Set one link's port and path.</summary>
    public async Task<(ApiResult result, BridgeState? state)> UpdateLink(string code, int port, string path)
    {
        var r = await Post(new JsonObject
        { ["action"] = "update_link", ["code"] = code, ["port"] = port, ["path"] = path });
        return Wrap(r, meInside: true);
    }

    public async Task<(ApiResult result, BridgeState? state)> SetPaused(string code, bool on)
    {
        var r = await Post(new JsonObject { ["action"] = "set_paused", ["code"] = code, ["on"] = on });
        return Wrap(r, meInside: true);
    }

    public async Task<(ApiResult result, BridgeState? state)> SetUnsafe(string code, bool on)
    {
        var r = await Post(new JsonObject { ["action"] = "set_unsafe", ["code"] = code, ["on"] = on });
        return Wrap(r, meInside: true);
    }

    /// <summary>SetUnsafe for every link that serves a local port, as the app's link row knows
    /// its port. Returns the first refusal, else the last answer (its "reason" says "global" when
    /// unsafe mode is on for the whole account).</summary>
    public async Task<ApiResult> SetUnsafeAsync(int port, bool on)
    {
        var (me, state) = await Me();
        if (!me.Ok || state == null) return me;
        var last = new ApiResult { Error = "That link is no longer there." };
        foreach (var link in state.Links.Where(l => l.Port == port))
        {
            (last, _) = await SetUnsafe(link.Code, on);
            if (!last.Ok) break;
        }
        return last;
    }

    // ── Access rules ──────────────────────────────────────────────────────────

    public Task<ApiResult> AccessGet(string code)
        => Post(new JsonObject { ["action"] = "access_get", ["code"] = code });

    /// <summary>Send the whole picture back, with the version it was read at.</summary>
    public Task<ApiResult> AccessSet(string code, string mode, IEnumerable<string> lines, int version)
    {
        // Entries keep the caller's enumeration order.
        var a = new JsonArray();
        foreach (var l in lines) a.Add(l);
        return Post(new JsonObject
        { ["action"] = "access_set", ["code"] = code, ["mode"] = mode, ["entries"] = a, ["version"] = version });
    }

    public Task<ApiResult> GateGet(string code)
        => Post(new JsonObject { ["action"] = "gate_get", ["code"] = code });

    public Task<ApiResult> GateSet(string code, string? passcode, bool? requests = null)
    {
        var b = new JsonObject { ["action"] = "gate_set", ["code"] = code };
        // A null argument is left out of the body rather than sent as JSON null.
        if (passcode != null) b["passcode"] = passcode;
        if (requests != null) b["requests"] = requests;
        return Post(b);
    }

    public Task<ApiResult> GateAnswer(string code, int id, string answer, string grant)
        => Post(new JsonObject { ["action"] = "gate_answer", ["code"] = code,
            ["id"] = id, ["answer"] = answer, ["grant"] = grant });

    public Task<ApiResult> GateUnblock(string code, string ip)
        => Post(new JsonObject { ["action"] = "gate_unblock", ["code"] = code, ["ip"] = ip });

    public Task<ApiResult> MyIp() => Post(new JsonObject { ["action"] = "my_ip" });

    public async Task<(ApiResult result, BridgeState? state)> Reserve(string name)
    {
        var r = await Post(new JsonObject { ["action"] = "reserve", ["name"] = name });
        return Wrap(r, meInside: false);
    }

    public async Task<(ApiResult result, BridgeState? state)> Stop(string code)
    {
        var r = await Post(new JsonObject { ["action"] = "stop", ["code"] = code });
        return Wrap(r, meInside: true);
    }

    public async Task Logout()
    {
        // The local token and file are dropped whatever the server answers, including when it
        // cannot be reached.
        await Post(new JsonObject { ["action"] = "logout" });
        _token = null;
        Forget();
    }

    /// <summary>
    /// Runs before the Ok check, so a 401 always ends the session, both in memory and on disk, even
    /// when the reply carried an error text. Calls that skip this wrapper (Call, the access and
    /// gate calls, MyIp, VerifyPassword) leave the token in place on a 401.
    /// </summary>
    private (ApiResult, BridgeState?) Wrap(ApiResult r, bool meInside)
    {
        if (r.Status == 401) { _token = null; Forget(); }
        if (!r.Ok) return (r, null);
        // Me and Reserve return the account at the top level of the reply; the other calls nest it
        // under "me". A successful reply without it gives a null state.
        var me = meInside ? r.Data["me"]?.AsObject() : r.Data;
        return (r, me == null ? null : BridgeState.From(me));
    }
}
