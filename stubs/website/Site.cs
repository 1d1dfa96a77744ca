// Stand-in for the program's website (the server behind BELTEZA_SERVER), which is not part of this
// project. It does the real work of the actions the program sends to POST /api/bridge.php, keeping
// everything in memory: accounts given at its start, sign-in tokens, links, names and the rest.
// Each area lives in a file of its own (Site.*.cs) and adds its actions in its Map* method.
// Its accounts are on the unpaid plan; only a test's own call (POST /test/plan) sets another.
//
//   dotnet run --project stubs/website -- --port 8787 --account you@example.com:secret
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Website;

public sealed class Account
{
    public string Email = "";
    public string Password = "";
    public string Plan = "free";
    public int NamesIncluded;
    public List<string> Names = new();
    /// <summary>Completed (and replaced) whenever something is queued for the account's program.</summary>
    public TaskCompletionSource Woken = new(TaskCreationOptions.RunContinuationsAsynchronously);
}

/// <summary>One call: the account it is made for (null before sign-in), its body and the request.</summary>
public sealed record Call(Account? User, string? Token, JsonObject Body, HttpContext Http);

public sealed partial class Site
{
    public readonly Dictionary<string, Func<Call, Task<IResult>>> Actions = new();
    public readonly Dictionary<string, Account> Accounts = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, Account> Tokens = new();
    public readonly object Gate = new();
    /// <summary>This site's own address, where links are answered.</summary>
    public string Address = "";

    public static async Task Main(string[] args)
    {
        var site = new Site();
        int port = 8787;
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (args[i] == "--port") port = int.Parse(args[++i]);
            else if (args[i] == "--account")
            {
                var (email, pass) = (args[++i].Split(':', 2)[0], args[i].Split(':', 2)[1]);
                site.Accounts[email] = new Account { Email = email, Password = pass };
            }
        }
        var app = site.Build(port);
        await app.StartAsync();
        Console.WriteLine("website stand-in on " + site.Address);
        await app.WaitForShutdownAsync();
    }

    /// <summary>Builds the web app on 127.0.0.1 (port 0: a free one, read back after the start).</summary>
    public WebApplication Build(int port)
    {
        var b = WebApplication.CreateSlimBuilder();
        b.Logging.ClearProviders();
        b.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = b.Build();
        MapAccounts();
        MapLinks(app);
        MapData(app);
        MapRtc(app);
        MapDirect(app);
        MapPull(app);
        // A lambda, not the method group: Handle would bind as a RequestDelegate and its result never run.
        app.MapPost("/api/bridge.php", Task<IResult> (HttpContext h) => Handle(h));
        app.MapPost("/test/plan", async (HttpContext h) =>
        {
            var o = (await JsonNode.ParseAsync(h.Request.Body))!.AsObject();
            lock (Gate)
            {
                var a = Accounts[(string)o["email"]!];
                a.Plan = (string?)o["plan"] ?? a.Plan;
                a.NamesIncluded = (int?)o["names"] ?? a.NamesIncluded;
            }
            return Results.Json(new JsonObject { ["ok"] = true });
        });
        app.Lifetime.ApplicationStarted.Register(() =>
            Address = app.Urls.First().Replace("localhost", "127.0.0.1"));
        return app;
    }

    partial void MapLinks(WebApplication app);
    partial void MapData(WebApplication app);
    partial void MapRtc(WebApplication app);
    partial void MapDirect(WebApplication app);
    partial void MapPull(WebApplication app);

    private async Task<IResult> Handle(HttpContext h)
    {
        JsonObject body;
        try { body = (await JsonNode.ParseAsync(h.Request.Body))!.AsObject(); }
        catch { return Fail("Bad request.", 400); }
        var action = (string?)body["action"] ?? "";
        string? token = null;
        Account? user = null;
        var auth = h.Request.Headers.Authorization.ToString();
        if (auth.StartsWith("Bearer ")) token = auth[7..];
        lock (Gate) if (token != null) Tokens.TryGetValue(token, out user);
        if (!Actions.TryGetValue(action, out var run)) return Fail("Unknown action.", 400);
        // Every action but the sign-in ones needs a valid token.
        if (user == null && action is not ("login" or "auth_options" or "google_login"))
            return Fail("Please sign in again.", 401);
        return await run(new Call(user, token, body, h));
    }

    public static IResult Ok(JsonObject? o = null)
    {
        o ??= new JsonObject();
        o["ok"] = true;
        return Results.Json(o);
    }

    public static IResult Fail(string error, int status = 200)
        => Results.Json(new JsonObject { ["ok"] = false, ["error"] = error }, statusCode: status);

    public static string NewId(int bytes = 16) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

    /// <summary>The account as "me" answers it: plan, limits, names and links.</summary>
    public JsonObject Me(Account a)
    {
        lock (Gate)
        {
            var names = new JsonArray();
            foreach (var n in a.Names) names.Add(new JsonObject { ["name"] = n, ["active"] = true });
            return new JsonObject
            {
                ["plan"] = a.Plan,
                ["limits"] = new JsonObject { ["names"] = a.NamesIncluded, ["paid_names"] = false },
                ["names"] = names,
                ["links"] = LinksOf(a),
                ["panel"] = Address + "/bridge.php",
            };
        }
    }

    /// <summary>The account's links as "me" lists them (filled in by the links area).</summary>
    public JsonArray LinksOf(Account a)
    {
        var list = new JsonArray();
        LinksOf(a, list);
        return list;
    }

    partial void LinksOf(Account a, JsonArray list);

    /// <summary>What other areas add to the answer of "poll" (the links area answers it).</summary>
    partial void PollExtras(Account a, JsonObject answer);

    /// <summary>What other areas add to the answer of "data_next" (the data area answers it).</summary>
    partial void DataNextExtras(Account a, JsonObject answer);

    /// <summary>Wakes a held request of the account's program: something was queued for it.</summary>
    public void Wake(Account a)
    {
        TaskCompletionSource old;
        lock (Gate) { old = a.Woken; a.Woken = new(TaskCreationOptions.RunContinuationsAsynchronously); }
        old.TrySetResult();
    }

    private void MapAccounts()
    {
        Actions["login"] = c =>
        {
            var email = (string?)c.Body["email"] ?? "";
            lock (Gate)
            {
                if (!Accounts.TryGetValue(email, out var a) || a.Password != (string?)c.Body["password"])
                    return Task.FromResult(Fail("Wrong e-mail or password.", 401));
                var token = NewId(32);
                Tokens[token] = a;
                return Task.FromResult(Ok(new JsonObject { ["token"] = token, ["user_name"] = a.Email, ["me"] = Me(a) }));
            }
        };
        Actions["me"] = c => Task.FromResult(Ok(Me(c.User!)));
        Actions["logout"] = c =>
        {
            lock (Gate) Tokens.Remove(c.Token!);
            return Task.FromResult(Ok());
        };
        // Google sign-in is off on this stand-in.
        Actions["auth_options"] = c => Task.FromResult(Ok(new JsonObject { ["google"] = new JsonObject { ["enabled"] = false } }));
        Actions["google_login"] = c => Task.FromResult(Fail("Google sign-in is not switched on."));
        // An empty password is the app's probe that this action is known (before it locks): ok.
        Actions["verify_password"] = c => Task.FromResult((string?)c.Body["password"] is "" or null
            || c.User!.Password == (string?)c.Body["password"] ? Ok() : Fail("Wrong password."));
        Actions["my_ip"] = c => Task.FromResult(Ok(new JsonObject { ["ip"] = c.Http.Connection.RemoteIpAddress?.MapToIPv4().ToString() }));
    }
}
