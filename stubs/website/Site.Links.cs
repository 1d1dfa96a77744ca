// The links side of the website stand-in: links made by "start", their names, access lists and
// passcodes, and the visitor's side. A visitor opens {Address}/l/{code}/... (or /n/{name}/...); the
// request waits as an "http_jobs" item of "poll" until the program answers it with "http_result".
using System.Net;
using System.Text.Json.Nodes;

namespace Website;

public sealed class Link
{
    public Account Owner = null!;
    public string Code = "", Name = "", Path = "/", Mode = "anyone";
    public int Port, Version;
    public DateTime Expires;
    public bool Paused, Unsafe, Requests;
    public string? Passcode;
    public List<string> Entries = new();
    /// <summary>Gate cookies handed to visitors who gave the passcode, and addresses let in or blocked.</summary>
    public HashSet<string> Passes = new(), Granted = new(), Blocked = new();
    public Dictionary<string, int> WrongTries = new();
    public List<JsonObject> Asks = new();
}

public sealed partial class Site
{
    public readonly Dictionary<string, Link> Links = new();
    private readonly Dictionary<Account, List<JsonObject>> _httpJobs = new();
    private readonly Dictionary<int, TaskCompletionSource<JsonObject>> _waiting = new();
    private int _jobId, _askId;
    /// <summary>How long a link lives on the website when the program does not stop it.</summary>
    public static readonly TimeSpan LinkLife = TimeSpan.FromHours(24);

    partial void MapLinks(WebApplication app)
    {
        Actions["start"] = c => Task.FromResult(Start(c));
        Actions["stop"] = c => WithLink(c, l => { Links.Remove(l.Code); return null; });
        Actions["reserve"] = c => Task.FromResult(Reserve(c));
        Actions["update_link"] = c => WithLink(c, l =>
        {
            l.Port = (int?)c.Body["port"] ?? l.Port;
            l.Path = (string?)c.Body["path"] is { Length: > 0 } p ? p : l.Path;
            return null;
        });
        Actions["set_paused"] = c => WithLink(c, l => { l.Paused = (bool?)c.Body["on"] ?? false; return null; });
        Actions["set_unsafe"] = c => WithLink(c, l => { l.Unsafe = (bool?)c.Body["on"] ?? false; return null; });
        Actions["access_get"] = c => WithLink(c, l => Ok(new JsonObject { ["access"] = AccessOf(l) }));
        Actions["access_set"] = c => WithLink(c, l => AccessSet(c, l));
        Actions["gate_get"] = c => WithLink(c, l => Ok(new JsonObject { ["gate"] = GateOf(l) }));
        Actions["gate_set"] = c => WithLink(c, l =>
        {
            // A blank passcode takes the passcode away; a missing one leaves it as it is.
            if (c.Body["passcode"] is JsonValue p) l.Passcode = (string?)p is { Length: > 0 } s ? s : null;
            l.Requests = (bool?)c.Body["requests"] ?? l.Requests;
            l.Passes.Clear();
            return Ok(new JsonObject { ["gate"] = GateOf(l) });
        });
        Actions["gate_answer"] = c => WithLink(c, l => GateAnswer(c, l));
        Actions["gate_unblock"] = c => WithLink(c, l =>
        {
            var ip = (string?)c.Body["ip"] ?? "";
            l.Blocked.Remove(ip);
            l.WrongTries.Remove(ip);
            return Ok(new JsonObject { ["gate"] = GateOf(l) });
        });
        Actions["poll"] = c => Task.FromResult(Poll(c.User!));
        Actions["http_result"] = c =>
        {
            TaskCompletionSource<JsonObject>? t;
            lock (Gate) _waiting.Remove((int?)c.Body["id"] ?? -1, out t);
            t?.TrySetResult(c.Body);
            return Task.FromResult(t == null ? Fail("No such request.") : Ok());
        };
        // Test only: a sign-in token for an account, as "login --token" takes one.
        app.MapPost("/test/token", async (HttpContext h) =>
        {
            var o = (await JsonNode.ParseAsync(h.Request.Body))!.AsObject();
            var token = NewId(32);
            lock (Gate) Tokens[token] = Accounts[(string)o["email"]!];
            return Results.Json(new JsonObject { ["token"] = token });
        });
        app.Map("/l/{code}/{**rest}", (HttpContext h, string code, string? rest) =>
            Visit(h, FindLink(l => l.Code == code), rest));
        app.Map("/n/{name}/{**rest}", (HttpContext h, string name, string? rest) =>
            Visit(h, FindLink(l => l.Name == name), rest));
    }

    partial void LinksOf(Account a, JsonArray list)
    {
        foreach (var l in Links.Values.Where(l => l.Owner == a && l.Expires > DateTime.UtcNow))
            list.Add(new JsonObject
            {
                ["code"] = l.Code, ["name"] = l.Name == "" ? null : l.Name, ["port"] = l.Port,
                ["expires_at"] = l.Expires.ToString("yyyy-MM-dd HH:mm"), ["url"] = UrlOf(l),
                ["path"] = l.Path, ["unsafe"] = l.Unsafe, ["paused"] = l.Paused,
            });
    }

    private string UrlOf(Link l) => l.Name == "" ? $"{Address}/l/{l.Code}/" : $"{Address}/n/{l.Name}/";

    private Link? FindLink(Func<Link, bool> match)
    {
        lock (Gate) return Links.Values.FirstOrDefault(l => match(l) && l.Expires > DateTime.UtcNow);
    }

    /// <summary>Runs a change on the caller's own link named by "code"; a null answer gives the account.</summary>
    private Task<IResult> WithLink(Call c, Func<Link, IResult?> change)
    {
        lock (Gate)
        {
            if (!Links.TryGetValue((string?)c.Body["code"] ?? "", out var l) || l.Owner != c.User)
                return Task.FromResult(Fail("No such link."));
            return Task.FromResult(change(l) ?? Ok(new JsonObject { ["me"] = Me(c.User!) }));
        }
    }

    private IResult Start(Call c)
    {
        var a = c.User!;
        var name = (string?)c.Body["name"] ?? "";
        lock (Gate)
        {
            // A name is used only by the account that reserved it, and by one link at a time.
            if (name != "" && !a.Names.Contains(name)) return Fail($"The name {name} is not reserved by you.");
            if (name != "" && Links.Values.Any(l => l.Name == name)) return Fail($"The name {name} is already in use by another link.");
            var l = new Link
            {
                Owner = a, Code = NewId(5), Name = name, Port = (int?)c.Body["port"] ?? 0,
                Path = (string?)c.Body["path"] ?? "/", Expires = DateTime.UtcNow + LinkLife,
            };
            Links[l.Code] = l;
            return Ok(new JsonObject { ["code"] = l.Code, ["url"] = UrlOf(l), ["me"] = Me(a) });
        }
    }

    private IResult Reserve(Call c)
    {
        var a = c.User!;
        var name = ((string?)c.Body["name"] ?? "").Trim().ToLowerInvariant();
        lock (Gate)
        {
            // The billing side: the unpaid plan includes no names.
            if (a.Plan == "free" || a.Names.Count >= a.NamesIncluded)
                return Fail("Your plan includes no more names. Choose a plan with names on the website.");
            if (!System.Text.RegularExpressions.Regex.IsMatch(name, "^[a-z0-9][a-z0-9-]{2,30}$"))
                return Fail("A name is 3 to 31 letters, digits or dashes.");
            if (Accounts.Values.Any(x => x.Names.Contains(name))) return Fail($"The name {name} is taken.");
            a.Names.Add(name);
            var me = Me(a);
            me["name"] = name;
            return Ok(me);
        }
    }

    private static JsonObject AccessOf(Link l) => new()
    {
        ["mode"] = l.Mode, ["version"] = l.Version,
        ["entries"] = new JsonArray(l.Entries.Select(e => (JsonNode)new JsonObject { ["value"] = e }).ToArray()),
    };

    private static IResult AccessSet(Call c, Link l)
    {
        // The version read must still be the current one, so two editors do not undo each other.
        if ((int?)c.Body["version"] != l.Version)
            return Fail("Someone else changed who may open this link. Read it again and redo your change.");
        l.Mode = (string?)c.Body["mode"] == "list" ? "list" : "anyone";
        l.Entries = ((c.Body["entries"] as JsonArray) ?? new JsonArray()).Select(e => ((string?)e ?? "").Trim()).Where(e => e != "").ToList();
        l.Version++;
        return Ok(new JsonObject { ["access"] = AccessOf(l) });
    }

    private static JsonObject GateOf(Link l) => new()
    {
        ["passcode"] = l.Passcode != null, ["requests"] = l.Requests,
        ["pending"] = new JsonArray(l.Asks.Select(x => (JsonNode)x.DeepClone()).ToArray()),
        ["blocked"] = new JsonArray(l.Blocked.Select(ip => (JsonNode)new JsonObject { ["ip"] = ip }).ToArray()),
    };

    private static IResult GateAnswer(Call c, Link l)
    {
        var ask = l.Asks.FirstOrDefault(x => (int?)x["id"] == (int?)c.Body["id"]);
        if (ask == null) return Fail("That request is not waiting any more.");
        l.Asks.Remove(ask);
        var ip = (string)ask["ip"]!;
        switch ((string?)c.Body["answer"])
        {
            case "allow": l.Granted.Add(ip); break;
            case "block": l.Blocked.Add(ip); break;
        }
        return Ok(new JsonObject { ["gate"] = GateOf(l) });
    }

    private IResult Poll(Account a)
    {
        var answer = new JsonObject();
        lock (Gate)
        {
            var jobs = _httpJobs.Remove(a, out var list) ? list : new();
            answer["http_jobs"] = new JsonArray(jobs.ToArray<JsonNode>());
        }
        PollExtras(a, answer);
        return Ok(answer);
    }

    /// <summary>A visitor's request: the gate first, then the program answers it through poll.</summary>
    private async Task<IResult> Visit(HttpContext h, Link? l, string? rest)
    {
        if (l == null) return Results.Text("There is no such link, or it has ended.", statusCode: 404);
        if (l.Paused) return Results.Text("This link is paused.", statusCode: 503);
        var ip = h.Connection.RemoteIpAddress!.MapToIPv4().ToString();
        // The passcode form posts to the relative "__gate", so it comes at any depth of the link.
        if (rest == "__gate" || rest?.EndsWith("/__gate") == true) return await GatePost(h, l, ip);
        var refusal = Refusal(h, l, ip);
        if (refusal != null) return refusal;
        // The link's own address opens the page it was made for (and ends in "/", for relative addresses).
        if (string.IsNullOrEmpty(rest) && (l.Path.Trim('/') != "" || !h.Request.Path.Value!.EndsWith('/')))
            return Results.Redirect(h.Request.PathBase + h.Request.Path.ToString().TrimEnd('/') + "/" + l.Path.TrimStart('/'));
        return await Relay(h, l, "/" + rest + h.Request.QueryString);
    }

    /// <summary>Why the visitor may not come in yet, or null: the list lets in, else the passcode does.</summary>
    private IResult? Refusal(HttpContext h, Link l, string ip)
    {
        lock (Gate)
        {
            if (l.Blocked.Contains(ip)) return Results.Text("Your address is blocked for this link.", statusCode: 403);
            if (l.Mode == "list" && l.Entries.Any(e => Matches(e, h, ip))) return null;
            if (l.Granted.Contains(ip) || h.Request.Cookies["bz_" + l.Code] is { } pass && l.Passes.Contains(pass)) return null;
            if (l.Passcode == null && l.Mode != "list") return null;
            if (l.Passcode == null && !l.Requests) return Results.Text("Your address may not open this link.", statusCode: 403);
        }
        return Results.Content(GatePage(l, ""), "text/html; charset=utf-8", statusCode: 401);
    }

    /// <summary>An address, a range (a.b.c.d/n), a host name or a website (by Origin or Referer).</summary>
    private static bool Matches(string entry, HttpContext h, string ip)
    {
        if (entry.StartsWith("http://") || entry.StartsWith("https://"))
        {
            var from = h.Request.Headers.Origin.ToString() is { Length: > 0 } o ? o : h.Request.Headers.Referer.ToString();
            return from.StartsWith(entry.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);
        }
        if (IPNetwork.TryParse(entry, out var net)) return net.Contains(IPAddress.Parse(ip));
        if (IPAddress.TryParse(entry, out var one)) return one.ToString() == ip;
        try { return Dns.GetHostAddresses(entry).Any(x => x.MapToIPv4().ToString() == ip); }
        catch { return false; }
    }

    private static string GatePage(Link l, string note) =>
        "<!doctype html><title>Passcode</title><form method=post action=\"__gate\">"
        + (l.Passcode != null ? "<p>This link needs a passcode.</p><input name=passcode type=password autofocus> <button>Open</button>" : "")
        + (l.Requests ? " <button name=ask value=1>Ask the owner to let me in</button>" : "")
        + "<p>" + WebUtility.HtmlEncode(note) + "</p></form>";

    /// <summary>The passcode form (or a request to be let in); five wrong passcodes block the address.
    /// The pass (a cookie named for the link) holds for the whole link and its WebRTC offers.</summary>
    private async Task<IResult> GatePost(HttpContext h, Link l, string ip)
    {
        var form = h.Request.HasFormContentType ? await h.Request.ReadFormAsync() : null;
        var given = form?["passcode"].ToString() ?? "";
        var back = h.Request.Path.ToString()[..^"__gate".Length];
        lock (Gate)
        {
            if (l.Blocked.Contains(ip)) return Results.Text("Your address is blocked for this link.", statusCode: 403);
            if (form?["ask"].ToString() == "1" && l.Requests)
            {
                l.Asks.Add(new JsonObject { ["id"] = ++_askId, ["ip"] = ip, ["at"] = DateTime.UtcNow.ToString("O") });
                return Results.Content(GatePage(l, "The owner was asked. Try again later."), "text/html; charset=utf-8", statusCode: 401);
            }
            if (l.Passcode != null && given == l.Passcode)
            {
                var pass = NewId();
                l.Passes.Add(pass);
                h.Response.Cookies.Append("bz_" + l.Code, pass, new CookieOptions { HttpOnly = true, Path = "/" });
                return Results.Redirect(back);
            }
            if ((l.WrongTries[ip] = l.WrongTries.GetValueOrDefault(ip) + 1) >= 5) l.Blocked.Add(ip);
        }
        return Results.Content(GatePage(l, "That passcode is not right."), "text/html; charset=utf-8", statusCode: 401);
    }

    /// <summary>Hands the request to the owner's program and answers with what comes back.</summary>
    private async Task<IResult> Relay(HttpContext h, Link l, string path)
    {
        using var body = new MemoryStream();
        await h.Request.Body.CopyToAsync(body);
        var headers = new JsonObject();
        foreach (var (k, v) in h.Request.Headers) headers[k.ToLowerInvariant()] = v.ToString();
        var done = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
        int id;
        lock (Gate)
        {
            id = ++_jobId;
            _waiting[id] = done;
            var list = _httpJobs.TryGetValue(l.Owner, out var q) ? q : _httpJobs[l.Owner] = new();
            list.Add(new JsonObject
            {
                ["id"] = id, ["port"] = l.Port, ["method"] = h.Request.Method, ["path"] = path, ["headers"] = headers,
                ["body_b64"] = body.Length > 0 ? Convert.ToBase64String(body.ToArray()) : null,
            });
        }
        Wake(l.Owner);
        var r = await done.Task.WaitAsync(TimeSpan.FromSeconds(30)).ContinueWith(t => t.IsCompletedSuccessfully ? t.Result : null);
        if (r == null)
        {
            lock (Gate) _waiting.Remove(id);
            return Results.Text("The PC that shares this link did not answer.", statusCode: 504);
        }
        var status = (int?)r["status"] ?? 0;
        if (status == 0) return Results.Text((string?)r["error"] ?? "The PC could not reach the site.", statusCode: 502);
        var bytes = Convert.FromBase64String((string?)r["body_b64"] ?? "");
        h.Response.StatusCode = status;
        if (r["headers"] is JsonObject hs)
            foreach (var (k, v) in hs)
                if (k.ToLowerInvariant() is not ("content-length" or "transfer-encoding" or "connection" or "keep-alive"))
                    h.Response.Headers[k] = ((string?)v)?.Split('\n');
        h.Response.ContentLength = bytes.Length;
        await h.Response.Body.WriteAsync(bytes);
        return Results.Empty;
    }
}
