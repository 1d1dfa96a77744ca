/*
 * Runs the BelteZa command line: Main reads the first argument as a command and hands the rest to
 * a handler, which signs in through BridgeApi and then manages links, local databases, image
 * storage or access keys. The static Json flag is set once in Main and read by Fail and by every
 * handler, so a run prints either human text or single lines of JSON. Share and db serve keep
 * running until Ctrl+C. When the desktop app is not running, they start a BridgeHost here to
 * answer visitors, and Cleanup stops the link and disposes the servers on the way out. Exit codes
 * are 2 for misuse, 3 for sign-in problems, 1 for general failures, 4 when the server refuses, and
 * 5 and 6 for a local site or the website that cannot be reached.
 */
using System.Text.Json.Nodes;

namespace BelteZa;

/// <summary>
/// BelteZa from the terminal. The same sign-in, plans and links as the app.
/// The app does not have to run: sharing a port writes the link to the server and answers the visitor here.
/// </summary>
internal static class Program
{
    /// <summary>
    /// The help text, printed by Main for no arguments or a help word. It is a raw string literal,
    /// so the quotes and backslashes inside it need no escaping.
    /// </summary>
    private const string Usage = """
        belteza: share a site, a presentation or a PDF from this PC through a link.

          belteza share <port | file | folder> [options]   make a link and keep it alive until Ctrl+C
                                                     a folder is shared read-only; add --write to let the link's holder add, change and delete files
                                                     (--write makes a passcode unless you give --allow or --passcode; it is printed, with the link)
                                                     --for <minutes>: the link stops by itself after that long
          belteza list                            your links
          belteza stop <link | name | code> | --all
          belteza reserve <name>                  reserve a name (plans that include names)
          belteza access <link> --list | --add <entry> | --remove <entry> | --anyone
          belteza db list                         the databases on this PC that your website may ask (named questions only)
          belteza db add sqlite --name n [--file path]   a new SQLite database (no --file: made in the program's folder), or an existing file
          belteza db add mysql --name n [--host h] [--port p] [--user u] [--password [text]]
          belteza db remove --db n                stop offering it (the file or server is not touched)
          (the commands below take --db <name>; without it they use the first database that is on)
          belteza db status | test | on | off
          belteza db set [--name n] [--host h] [--port p] [--user u] [--password [text] | --no-password] [--file path]
          belteza db sql "CREATE TABLE ..."        run SQL yourself, on this PC (make tables, fix rows); the website never can
          belteza db queries                      what the website may ask
          belteza db query add <name> --sql "SELECT ... WHERE x = @x" [--write] [--description "..."] | remove <name>
                                                     --write: one INSERT, UPDATE or DELETE (keys get it only when it is named for them)
          belteza db key create --label "my shop" (--query <name> ... | --all) [--allow <entry> ...] [--source <name>]
          belteza db key list | revoke <id>       access keys (made on the website; a key is shown ONCE, when it is made)
          belteza db serve                        answer the website's questions until Ctrl+C (when the app is not running)
          belteza files status | on | off         image storage on this PC for your websites (saved as files, no database needed)
          belteza files folder <path>             where the images are kept (set it before switching on)
          belteza files quota <space> <MB>        how much one website's space may hold (see: files status); default-quota <MB>; max-file <MB>
          belteza files key create --label "my photos"   a key for a website: it may save, read, list and delete images in its own space
          belteza status                          who is signed in, the plan, whether the app runs
          belteza login | logout                  (login --token <t>: a token made by WELVALIO Fleet for this PC, no password)

        Options for share:
          --name <name>        use a name you reserved
          --path <path>        the page the link opens first
          --passcode [text]    require a passcode (made up and printed once when you give none)
          --allow <entry>      only these may open it: address, range, host name or https://site (repeat)
          --json               one line of JSON, nothing else printed
          --wait               print the link only when it works, then keep running
          --copy / --open      copy the address / open it in the browser

        A <file> is a presentation (.pptx, .ppt: needs PowerPoint on this PC) or a .pdf. The sign-in of the BelteZa app is reused;
        on a build server set BELTEZA_TOKEN to a sign-in token.
        """;

    /// <summary>
    /// Set before any handler runs and never changed afterwards. It is true whenever "--json"
    /// appears anywhere in the arguments, so a handler never has to look for the flag itself.
    /// </summary>
    private static bool Json;

    /// <summary>
    /// Reports an error and returns the exit code it was given, so callers can write "return
    /// Fail(...)". In JSON mode the error is one object with ok false on standard output; otherwise
    /// it is a prefixed line on standard error. StopCmd and PickDb call it without returning, to
    /// report a problem and carry on or let the caller pick the code.
    /// </summary>
    private static int Fail(int code, string message)
    {
        if (Json) Console.WriteLine(new JsonObject { ["ok"] = false, ["error"] = message, ["code"] = code }.ToJsonString());
        else Console.Error.WriteLine($"belteza: {message}");
        return code;
    }

    private static async Task<int> Main(string[] args)
    {
        // The whole argument list is searched, so "--json" counts whether it comes before or after
        // the command's own options.
        Json = args.Contains("--json");
        if (args.Length == 0 || args[0] is "-h" or "--help" or "help")
        {
            Console.WriteLine(Usage);
            // Running with no arguments at all counts as misuse and exits 2; asking for help on
            // purpose exits 0.
            return args.Length == 0 ? 2 : 0;
        }

        // Only the command word is lower-cased; the remaining arguments keep their case, because
        // names, paths and SQL text may depend on it.
        var command = args[0].ToLowerInvariant();
        var rest = args.Skip(1).ToList();
        // Any exception that escapes a handler becomes exit code 1 with its message, printed in
        // the same text or JSON form as other errors.
        try
        {
            return command switch
            {
                "share" => await Share(rest),
                "list" => await ListCmd(),
                "stop" => await StopCmd(rest),
                "reserve" => await ReserveCmd(rest),
                "access" => await AccessCmd(rest),
                "status" => await StatusCmd(),
                "db" => await DbCmd(rest),
                "files" => await FilesCmd(rest),
                "login" => await LoginCmd(rest),
                "logout" => await LogoutCmd(),
                _ => Fail(2, $"unknown command '{command}'. Try: belteza --help"),
            };
        }
        catch (Exception ex) { return Fail(1, ex.Message); }
    }

    /// <summary>
    /// A non-blank BELTEZA_TOKEN takes precedence over the saved sign-in and is trimmed first.
    /// Otherwise the saved sign-in is restored, which may give null when there is none.
    /// </summary>
    private static BridgeApi Api()
    {
        var token = Environment.GetEnvironmentVariable("BELTEZA_TOKEN");
        if (!string.IsNullOrWhiteSpace(token)) return BridgeApi.FromToken(token.Trim());
        return BridgeApi.Restore();
    }

    /// <summary>
    /// Returns either a working api and state with fail 0, or both as null with fail holding an
    /// exit code that has already been reported. A 401 from Me gives 3 and points to login; any
    /// other failure gives 1 with the server's error text.
    /// </summary>
    private static async Task<(BridgeApi? api, BridgeState? state, int fail)> SignedIn()
    {
        var api = Api();
        if (api == null) return (null, null, Fail(3, "not signed in. Run 'belteza login', or sign in in the BelteZa app."));
        var (result, state) = await api.Me();
        if (result.Status == 401) return (null, null, Fail(3, "the saved sign-in is no longer valid. Run 'belteza login'."));
        if (!result.Ok || state == null) return (null, null, Fail(1, result.Error));
        return (api, state, 0);
    }

    /// <summary>
    /// Prints the prompt without a line break, so the hidden typing follows it on the same line.
    /// </summary>
    private static string AskSecret(string prompt)
    {
        Console.Write(prompt);
        return ReadSecret();
    }

    /// <summary>A line typed at the keyboard, without showing it on the screen.</summary>
    private static string ReadSecret()
    {
        // Built one key at a time, because Console.ReadKey(true) does not echo, and that is what
        // keeps the text off the screen.
        var s = new System.Text.StringBuilder();
        while (true)
        {
            var k = Console.ReadKey(true);
            // Enter ends the input and prints the line break the hidden key did not.
            if (k.Key == ConsoleKey.Enter) { Console.WriteLine(); break; }
            // Backspace removes the last character and does nothing on an empty buffer.
            if (k.Key == ConsoleKey.Backspace) { if (s.Length > 0) s.Length--; continue; }
            // Keys without a character, such as arrows or function keys, have KeyChar 0 and are
            // skipped.
            if (k.KeyChar != 0) s.Append(k.KeyChar);
        }
        return s.ToString();
    }

    /// <summary>
    /// Signs in either with a token given on the command line or with email and password typed at
    /// the keyboard. The token path saves the sign-in only after Me accepts the token.
    /// </summary>
    private static async Task<int> LoginCmd(List<string> a)
    {
        var ti = a.IndexOf("--token");
        if (ti >= 0)
        {
            // Fleet (or any tool) already signed this PC in: paste the token it gave, do not ask
            // for a password that is not there.
            var tok = (ti + 1 < a.Count ? a[ti + 1] : "").Trim();
            // The token must be exactly 64 lower-case hex characters. An upper-case or shorter
            // token is rejected with exit 2 before any call is made.
            if (!System.Text.RegularExpressions.Regex.IsMatch(tok, "^[a-f0-9]{64}$")) return Fail(2, "login --token <the 64-character token WELVALIO Fleet gave>");
            var tapi = BridgeApi.FromToken(tok);
            var (tres, ts) = await tapi.Me();
            // 401 means the token was refused (exit 3); any other failure reports the server's
            // error with exit 1.
            if (!tres.Ok || ts == null) return Fail(tres.Status == 401 ? 3 : 1, tres.Status == 401 ? "that token is not valid (any more)." : tres.Error);
            tapi.Remember("signed in by WELVALIO Fleet");
            if (Json) Console.WriteLine(new JsonObject { ["ok"] = true, ["plan"] = ts.Plan }.ToJsonString());
            else Console.WriteLine($"Signed in (plan: {ts.Plan}).");
            return 0;
        }
        // ReadSecret relies on Console.ReadKey, which cannot read redirected input, so a piped run
        // is refused before asking anything.
        if (Console.IsInputRedirected) return Fail(2, "login asks for the email and password at the keyboard. On a build server use BELTEZA_TOKEN.");
        Console.Write("Email: ");
        var email = (Console.ReadLine() ?? "").Trim();
        Console.Write("Password: ");
        var pass = ReadSecret();
        // Reuses the restored sign-in object when there is one, so Login works on the same saved
        // state.
        var api = BridgeApi.Restore() ?? new BridgeApi();
        var (res, st) = await api.Login(email, pass);
        if (!res.Ok || st == null) return Fail(res.Status == 401 ? 3 : 1, res.Error);
        Console.WriteLine($"Signed in as {api.UserName} (plan: {st.Plan}).");
        return 0;
    }

    private static async Task<int> LogoutCmd()
    {
        // Only the saved sign-in is looked at; BELTEZA_TOKEN is not. With nothing saved, the
        // command still exits 0, so running logout twice is harmless.
        var api = BridgeApi.Restore();
        if (api == null) { Console.WriteLine("Not signed in."); return 0; }
        await api.Logout();
        Console.WriteLine("Signed out (also in the BelteZa app on this PC).");
        return 0;
    }

    /// <summary>Is the BelteZa app itself running? It answers visitors itself,
    /// so the command line must not answer the same calls for it.</summary>
    private static bool AppRunning() => System.Diagnostics.Process.GetProcessesByName("BelteZa").Any(p => p.Id != Environment.ProcessId);

    private static async Task<int> StatusCmd()
    {
        // Every status line needs a working sign-in. Without one, the exit code from SignedIn is
        // returned and nothing else is printed.
        var (api, st, fail) = await SignedIn();
        if (api == null || st == null) return fail;
        var running = AppRunning();
        if (Json)
            Console.WriteLine(new JsonObject
            {
                ["ok"] = true, ["user"] = api.UserName, ["plan"] = st.Plan, ["links"] = st.Links.Count, ["names"] = st.Names.Count, ["app_running"] = running,
            }.ToJsonString());
        else
        {
            Console.WriteLine($"Signed in as {api.UserName}. Plan: {st.Plan}.");
            // Reserved names are listed joined by commas, or "none" when there are none.
            Console.WriteLine($"Links: {st.Links.Count}. Names ready to use: {(st.Names.Count == 0 ? "none" : string.Join(", ", st.Names))}.");
            Console.WriteLine("BelteZa app: " + (running ? "running (it answers visitors)" : "not running"));
        }
        return 0;
    }

    private static async Task<int> ListCmd()
    {
        var (api, st, fail) = await SignedIn();
        if (api == null || st == null) return fail;
        if (Json)
        {
            var arr = new JsonArray();
            // The JSON form has one object per link, with its code, address, name, port and
            // expiry.
            foreach (var l in st.Links) arr.Add(new JsonObject { ["code"] = l.Code, ["link"] = l.Url, ["name"] = l.Name, ["port"] = l.Port, ["expires"] = l.ExpiresAt });
            Console.WriteLine(new JsonObject { ["ok"] = true, ["links"] = arr }.ToJsonString());
        }
        else if (st.Links.Count == 0) Console.WriteLine("No links running.");
        else foreach (var l in st.Links) Console.WriteLine($"{l.Code}  port {l.Port,-5}  until {l.ExpiresAt} UTC  {l.Url}");
        return 0;
    }

    /// <summary>A link by its name (as the visitor sees it), its code, or the whole address.</summary>
    private static BridgeLink? Find(BridgeState s, string what)
    {
        // Surrounding spaces and trailing slashes are removed first, so "shop/" is looked up as
        // "shop".
        what = what.Trim().TrimEnd('/');
        // The first link that matches wins. A link matches on its exact code, or on its name when
        // that name is not empty, or on an address ending in "/" plus the text (ignoring case), or
        // on its whole address. For example, "shop" matches a link whose address ends in "/shop".
        return s.Links.FirstOrDefault(l => l.Code == what
                                           || (l.Name != "" && l.Name == what)
                                           || l.Url.TrimEnd('/').EndsWith("/" + what, StringComparison.OrdinalIgnoreCase)
                                           || l.Url.TrimEnd('/') == what);
    }

    private static async Task<int> StopCmd(List<string> a)
    {
        var (api, state, fail) = await SignedIn();
        if (api == null || state == null) return fail;
        // With --all, every current link is copied into the list. Otherwise each non-flag argument
        // is resolved with Find, and one that matches nothing becomes a null entry that is
        // reported in the loop.
        var wanted = a.Contains("--all")
            ? state.Links.ToList()
            : a.Where(x => !x.StartsWith("--")).Select(x => Find(state, x)).ToList();
        // Arguments made only of flags, or no arguments at all, name nothing to stop. This is
        // checked before any link is stopped.
        if (!a.Contains("--all") && a.All(x => x.StartsWith("--"))) return Fail(2, "stop what? Give a link, a name or a code, or --all.");
        var stopped = 0;
        foreach (var l in wanted)
        {
            // Each failure is reported and the loop goes on, so one bad name does not keep the
            // other links from stopping. The exit code stays 0 and only successful stops are
            // counted.
            if (l == null) { Fail(1, "no such link"); continue; }
            var (res, _) = await api.Stop(l.Code);
            if (res.Ok) stopped++; else Fail(1, res.Error);
        }
        if (Json) Console.WriteLine(new JsonObject { ["ok"] = true, ["stopped"] = stopped }.ToJsonString());
        else Console.WriteLine($"Stopped {stopped} link(s).");
        return 0;
    }

    private static async Task<int> ReserveCmd(List<string> a)
    {
        // The name is checked for before signing in, so a missing argument costs no network call.
        if (a.Count == 0) return Fail(2, "reserve what name?");
        var (api, _, fail) = await SignedIn();
        if (api == null) return fail;
        var (res, _) = await api.Reserve(a[0]);
        if (!res.Ok) return Fail(4, res.Error);
        // The name printed is the one in the server's reply, not the argument as typed.
        if (Json) Console.WriteLine(new JsonObject { ["ok"] = true, ["name"] = (string)res.Data["name"]! }.ToJsonString());
        else Console.WriteLine($"The name {(string)res.Data["name"]!} is yours.");
        return 0;
    }

    /// <summary>
    /// Returns the value after the first occurrence of a flag. It gives null when the flag is
    /// missing, is the last argument, or is followed by another flag. That is how "--password --db
    /// x" gives null, which makes the caller ask for the password instead.
    /// </summary>
    private static string? Opt(List<string> a, string flag)
    {
        var i = a.IndexOf(flag);
        return i < 0 || i + 1 >= a.Count || a[i + 1].StartsWith("--") ? null : a[i + 1];
    }

    private static void PrintDb(DbSource d)
    {
        // In JSON mode the callers print DbJson themselves, so this prints nothing.
        if (Json) return;
        Console.WriteLine($"Name on the website: {d.Name}");
        Console.WriteLine($"Kind:                {d.KindLabel}");
        Console.WriteLine(d.IsSqlite
            ? $"File:                {d.File}"
            : $"Database server:     {d.Host}:{d.Port} as {d.User} (password {(d.PasswordProtected.Length > 0 ? "set" : "empty")})");
        Console.WriteLine($"Shared with website: {(d.Enabled ? "ON" : "off")}");
    }

    /// <summary>
    /// Server fields are null for SQLite and the file is null for MySQL, so each kind shows only
    /// what applies to it. No password field is included.
    /// </summary>
    private static JsonObject DbJson(DbSource d) => new()
    {
        ["name"] = d.Name, ["kind"] = d.Kind, ["enabled"] = d.Enabled,
        ["host"] = d.IsSqlite ? null : d.Host, ["port"] = d.IsSqlite ? null : d.Port, ["user"] = d.IsSqlite ? null : d.User,
        ["file"] = d.IsSqlite ? d.File : null,
    };

    /// <summary>The named one, or the one switched on, or the only one there is.</summary>
    private static DbSource? PickDb(DbSettings s, List<string> rest)
    {
        var name = Opt(rest, "--db");
        // With --db, only an exact name match counts. Without it, the first source that is
        // switched on is used, or else the first source of all.
        var d = name == null ? s.Sources.FirstOrDefault(x => x.Enabled) ?? s.Sources.FirstOrDefault() : s.Sources.FirstOrDefault(x => x.Name == name);
        // Reports the problem itself; the callers return 2 when the result is null.
        if (d == null) Fail(2, name != null ? $"no database called '{name}' (see: belteza db list)." : "no database yet: belteza db add sqlite --name mydata   (or: db add mysql --name xampp)");
        return d;
    }

    private static async Task<int> DbCmd(List<string> a)
    {
        if (a.Count == 0)
            return Fail(2, "db list | add | remove | status | test | on | off | set | sql | queries | query add/remove | key | serve");

        var sub = a[0].ToLowerInvariant();
        var rest = a.Skip(1).ToList();
        // The settings are loaded once; each sub-command that changes something calls Save on this
        // same object.
        var s = DbSettings.Load();

        switch (sub)
        {
            case "list":
                if (Json)
                {
                    Console.WriteLine(new JsonObject { ["ok"] = true, ["databases"] = new JsonArray(s.Sources.Select(x => (JsonNode)DbJson(x)).ToArray()) }.ToJsonString());
                    return 0;
                }
                // An empty list is explained and then the loop prints nothing.
                if (s.Sources.Count == 0) Console.WriteLine("No database yet. Make one: belteza db add sqlite --name mydata");
                foreach (var d in s.Sources)
                    Console.WriteLine($"{d.Name,-20} {(d.Enabled ? "on " : "off")}  {d.KindLabel,-16} {d.Where}");
                return 0;

            case "add":
            {
                var kind = rest.Count > 0 ? rest[0].ToLowerInvariant() : "";
                if (kind is not ("sqlite" or "mysql")) return Fail(2, "db add sqlite --name n [--file path]  |  db add mysql --name n [--host h] [--port p] [--user u] [--password [text]]");
                // Without --name, the default is "xampp" for MySQL or "mydata" for SQLite.
                // CleanName may return an empty text, which is rejected next.
                var name = DbSource.CleanName(Opt(rest, "--name") ?? (kind == "mysql" ? "xampp" : "mydata"));
                if (name.Length == 0) return Fail(2, "bad name: letters, digits, - and _.");
                // A new name must be unused by other databases and must differ from the image
                // storage's name. The files key command passes that name as a key's source just as
                // a database name is passed.
                if (s.Sources.Any(x => x.Name == name) || name == FileSettings.Load().Name) return Fail(2, $"the name '{name}' is already used.");

                var d = new DbSource { Name = name, Kind = kind };
                if (kind == "sqlite")
                {
                    var file = Opt(rest, "--file");
                    // A given --file is made absolute; without one, the file goes in the SQLite
                    // folder as the source's name plus ".sqlite".
                    d.File = file != null
                        ? Path.GetFullPath(file)
                        : Path.Combine(LocalDb.SqliteFolder(), $"{name}.sqlite");
                    if (!File.Exists(d.File))
                    {
                        // A missing file at the default place is always created. A missing file at
                        // a path the user gave is created only with --create, so a typo does not
                        // quietly make an empty database.
                        if (file != null && !rest.Contains("--create")) return Fail(2, $"no such file: {d.File}  (add --create to make a new, empty database there)");
                        var made = LocalDb.CreateSqlite(d.File);
                        // CreateSqlite returns an error text on failure and null on success.
                        if (made != null) return Fail(1, made);
                    }
                }
                else
                {
                    if (Opt(rest, "--host") is { } h) d.Host = h;
                    if (Opt(rest, "--port") is { } ps)
                    {
                        // The port must be a number from 1 to 65535.
                        if (!int.TryParse(ps, out var pn) || pn is < 1 or > 65535) return Fail(2, "bad port");
                        d.Port = pn;
                    }
                    if (Opt(rest, "--user") is { } u) d.User = u;
                    // The password is the value after --password, or it is typed hidden at the
                    // keyboard, or it is read as one line from piped input. For example, "echo
                    // secret | belteza db add mysql --name x --password" uses the third way.
                    if (rest.Contains("--password")) d.Password = Opt(rest, "--password") ?? (!Console.IsInputRedirected ? AskSecret("Database password: ") : (Console.ReadLine() ?? "").TrimEnd('\r', '\n'));
                }
                s.Sources.Add(d);
                // Saved before the connection test, so a source that cannot connect stays added;
                // the exit code 1 below signals that.
                s.Save();

                var (connected, message) = await LocalDb.TestAsync(d);
                if (Json) Console.WriteLine(new JsonObject { ["ok"] = true, ["database"] = DbJson(d), ["connected"] = connected, ["message"] = message }.ToJsonString());
                else
                {
                    Console.WriteLine("Added.");
                    PrintDb(d);
                    Console.WriteLine($"Connection:          {(connected ? message : "FAILED - " + message)}");
                    if (d.IsSqlite) Console.WriteLine($"Next: make a table:  belteza db sql --db {d.Name} \"CREATE TABLE notes (id INTEGER PRIMARY KEY, title TEXT)\"");
                }
                return connected ? 0 : 1;
            }
            case "remove":
            {
                // The name comes from --db or from a first argument that is not a flag.
                var name = Opt(rest, "--db") ?? (rest.Count > 0 && !rest[0].StartsWith("--") ? rest[0] : null);
                if (name == null) return Fail(2, "db remove --db <name>");
                // Removes every source with that exact name. Save runs even when nothing matched,
                // and the exit code then is 1.
                var n = s.Sources.RemoveAll(x => x.Name == name);
                s.Save();
                if (Json) Console.WriteLine(new JsonObject { ["ok"] = n > 0 }.ToJsonString());
                else Console.WriteLine(n > 0 ? "Removed. The website no longer offers it (its file or server is not touched)." : "No such database.");
                return n > 0 ? 0 : 1;
            }

            case "test":
            case "status":
            {
                var d = PickDb(s, rest);
                if (d == null) return 2;
                // Test and status do the same work. AppRunning only decides which "Answered by"
                // line is printed.
                var (connected, message) = await LocalDb.TestAsync(d);
                var running = AppRunning();
                if (Json)
                {
                    var o = DbJson(d);
                    o["ok"] = connected;
                    o["message"] = message;
                    o["app_running"] = running;
                    Console.WriteLine(o.ToJsonString());
                }
                else
                {
                    PrintDb(d);
                    Console.WriteLine($"Connection:          {(connected ? message : "FAILED - " + message)}");
                    // A source that is switched off is answered by nobody. One that is switched on
                    // is answered by the app if it runs, and otherwise needs db serve.
                    Console.WriteLine("Answered by:         " + (!d.Enabled ? "nobody (switched off)" : running ? "the BelteZa app" : "nobody right now: run 'belteza db serve' or start the app"));
                }
                return connected ? 0 : 1;
            }

            case "off":
            case "on":
            {
                var d = PickDb(s, rest);
                if (d == null) return 2;
                // The word typed decides the new state. Setting a state that is already set is
                // allowed and still saved.
                d.Enabled = sub == "on";
                s.Save();
                if (Json) Console.WriteLine(new JsonObject { ["ok"] = true, ["name"] = d.Name, ["enabled"] = d.Enabled }.ToJsonString());
                else Console.WriteLine(d.Enabled
                    ? $"Switched on: {d.Name}. It shows in the control panel under Databases within a minute (while the app or 'db serve' runs)."
                    : $"Switched off: {d.Name}. The website can no longer ask it.");
                return 0;
            }

            case "set":
            {
                var d = PickDb(s, rest);
                if (d == null) return 2;
                if (Opt(rest, "--name") is { } nn)
                {
                    var clean = DbSource.CleanName(nn);
                    if (clean.Length == 0) return Fail(2, "bad name");
                    // Uniqueness is checked against the other sources only (ReferenceEquals), so
                    // keeping the current name passes.
                    if (s.Sources.Any(x => !ReferenceEquals(x, d) && x.Name == clean)) return Fail(2, "that name is already used.");
                    d.Name = clean;
                }
                if (d.IsSqlite)
                {
                    // SQLite sources take only --file; the server options below apply to MySQL
                    // only.
                    if (Opt(rest, "--file") is { } f) d.File = Path.GetFullPath(f);
                }
                else
                {
                    if (Opt(rest, "--host") is { } h) d.Host = h;
                    if (Opt(rest, "--port") is { } ps)
                    {
                        if (!int.TryParse(ps, out var pn) || pn is < 1 or > 65535) return Fail(2, "bad port");
                        d.Port = pn;
                    }
                    if (Opt(rest, "--user") is { } u) d.User = u;
                    // --no-password is checked first, so it wins when both it and --password are
                    // given.
                    if (rest.Contains("--no-password")) d.Password = "";
                    else if (rest.Contains("--password")) d.Password = Opt(rest, "--password") ?? (!Console.IsInputRedirected ? AskSecret("Database password: ") : (Console.ReadLine() ?? "").TrimEnd('\r', '\n'));
                }
                if (rest.Contains("--on")) d.Enabled = true;
                // Checked after --on, so "--on --off" together leaves the source switched off.
                if (rest.Contains("--off")) d.Enabled = false;
                // As in add, the change is saved before the connection test, and a failed test
                // only changes the exit code.
                s.Save();
                var (connected, message) = await LocalDb.TestAsync(d);
                if (Json) Console.WriteLine(new JsonObject { ["ok"] = true, ["connected"] = connected, ["message"] = message, ["enabled"] = d.Enabled }.ToJsonString());
                else
                {
                    Console.WriteLine("Saved.");
                    PrintDb(d);
                    Console.WriteLine($"Connection:          {(connected ? message : "FAILED - " + message)}");
                    if (!d.Enabled) Console.WriteLine($"Not shared yet: run 'belteza db on --db {d.Name}'.");
                }
                return connected ? 0 : 1;
            }

            case "sql":
            {
                var d = PickDb(s, rest);
                if (d == null) return 2;
                // The statement is the first argument that is neither a flag nor the value of
                // --db. For example, with ["--db", "shop", "SELECT 1"], "shop" is skipped because
                // it follows --db, and "SELECT 1" is used.
                var sql = rest.Where((x, i) => !x.StartsWith("--") && (i == 0 || rest[i - 1] != "--db")).FirstOrDefault();
                // Only when no statement is given and input is piped is the whole piped text read
                // as the SQL.
                if (sql == null && Console.IsInputRedirected) sql = Console.In.ReadToEnd();
                if (string.IsNullOrWhiteSpace(sql)) return Fail(2, "db sql [--db name] \"STATEMENT\"   (or pipe the SQL in)");
                // Returns success, a message, and for statements that give rows a result with
                // "columns" and "rows" arrays.
                var (ok, info, result) = await LocalDb.OwnerSqlAsync(d, sql);
                // DeepClone gives a node with no parent, because a JsonNode that already belongs
                // to another node cannot be added to a new object.
                if (Json) Console.WriteLine(new JsonObject { ["ok"] = ok, ["message"] = info, ["result"] = result?.DeepClone() }.ToJsonString());
                else
                {
                    if (result != null)
                    {
                        // Printed tab-separated, with a header row of column names; a JSON null
                        // cell prints as "null".
                        Console.WriteLine(string.Join("\t", result["columns"]!.AsArray().Select(c => (string?)c)));
                        foreach (var row in result["rows"]!.AsArray())
                            Console.WriteLine(string.Join("\t", row!.AsArray().Select(v => v == null ? "null" : v.ToString())));
                    }
                    Console.WriteLine(ok ? info : "FAILED - " + info);
                }
                return ok ? 0 : 1;
            }

            case "queries":
            {
                var d = PickDb(s, rest);
                if (d == null) return 2;
                // Lists the built-in questions and the user's own; IsBuiltIn tells them apart, and
                // only the user's own are marked, with writing ones flagged.
                var all = LocalDb.All(d);
                if (Json)
                {
                    var arr = new JsonArray();
                    foreach (var q in all) arr.Add(new JsonObject { ["name"] = q.Name, ["description"] = q.Description, ["params"] = new JsonArray(q.Params.Select(x => (JsonNode)x).ToArray()), ["custom"] = !LocalDb.IsBuiltIn(q.Name), ["write"] = q.Write });
                    Console.WriteLine(new JsonObject { ["ok"] = true, ["database"] = d.Name, ["queries"] = arr }.ToJsonString());
                }
                else foreach (var q in all)
                        Console.WriteLine($"{q.Name}({string.Join(", ", q.Params)})  - {q.Description}{(LocalDb.IsBuiltIn(q.Name) ? "" : q.Write ? "  [yours, changes data]" : "  [yours]")}");
                return 0;
            }

            case "query":
            {
                // Needs at least the action and the query name; PickDb reads --db from the same
                // list.
                if (rest.Count < 2) return Fail(2, "db query add <name> --sql \"SELECT ...\" [--write] [--description \"...\"] [--db name]  |  db query remove <name> [--db name]");
                var d = PickDb(s, rest);
                if (d == null) return 2;
                var qAction = rest[0].ToLowerInvariant();
                // The name is lower-cased before it is validated, so "MyQuery" is saved as
                // "myquery".
                var qName = rest[1].ToLowerInvariant();
                if (qAction == "remove")
                {
                    var removed = d.CustomQueries.RemoveAll(x => x.Name == qName);
                    s.Save();
                    if (Json) Console.WriteLine(new JsonObject { ["ok"] = removed > 0 }.ToJsonString());
                    else Console.WriteLine(removed > 0 ? "Removed." : "No such query of yours.");
                    return removed > 0 ? 0 : 1;
                }
                if (qAction != "add") return Fail(2, "db query add | remove");
                // Checked before the built-in test and before --sql is read, so a bad name is
                // reported first.
                if (!LocalDb.IsValidCustomName(qName)) return Fail(2, "the name must be lower-case letters, digits and _ , starting with a letter (40 characters at most).");
                if (LocalDb.IsBuiltIn(qName)) return Fail(2, "that name is one of the built-in questions.");
                var qSql = Opt(rest, "--sql");
                if (qSql == null) return Fail(2, "give the statement with --sql \"SELECT ...\" (use @name for values).");
                var qNew = new CustomQuery { Name = qName, Description = Opt(rest, "--description") ?? "", Sql = qSql, Write = rest.Contains("--write") };
                // Validate returns an error text for a statement it refuses, or null.
                var qBad = LocalDb.Validate(qNew);
                if (qBad != null) return Fail(2, qBad);
                // Any earlier query with the same name is removed first, so add also replaces.
                d.CustomQueries.RemoveAll(x => x.Name == qName);
                d.CustomQueries.Add(qNew);
                s.Save();
                // The @names in the SQL become the parameters shown in the confirmation.
                var qParams = LocalDb.ParamsOf(qSql);
                if (Json) Console.WriteLine(new JsonObject { ["ok"] = true, ["database"] = d.Name, ["name"] = qName, ["params"] = new JsonArray(qParams.Select(x => (JsonNode)x).ToArray()), ["write"] = qNew.Write }.ToJsonString());
                else Console.WriteLine($"Saved the query {qName}({string.Join(", ", qParams)}) for {d.Name}. " + (qNew.Write ? $"It changes data: a key may call it only when you name it for that key (--query {qName})." : "Only reading; the website calls it by name."));
                return 0;
            }

            case "key":
                return await DbKeyCmd(rest, s);

            case "serve":
            {
                // A running app makes this command do nothing only while BELTEZA_DATA is unset.
                if (AppRunning() && Environment.GetEnvironmentVariable("BELTEZA_DATA") == null)
                {
                    Console.WriteLine("The BelteZa app is running and answers the website's questions; nothing to do here.");
                    return 0;
                }
                var (api, _, fail) = await SignedIn();
                if (api == null) return fail;
                // Refused when neither a database nor the image storage is switched on, since
                // there would be nothing to answer.
                if (!s.AnyEnabled && !FileSettings.Load().Enabled) return Fail(2, "nothing is switched on: run 'belteza db on' or 'belteza files on' first.");
                // The using declaration disposes the host when the loop below ends and the method
                // returns.
                using var host = new BridgeHost(api);
                host.Log += l => { if (!Json) Console.Error.WriteLine(l); };
                host.Start();
                // Names the databases that are switched on, or "the image storage" when none is.
                // It goes to standard error like the other progress lines.
                Console.Error.WriteLine($"Answering the website's questions for {string.Join(", ", s.Databases.Where(x => x.Enabled).Select(x => x.Name).DefaultIfEmpty("the image storage"))}. Press Ctrl+C to stop.");
                var stop = new TaskCompletionSource();
                // Cancel is set so Ctrl+C does not end the process at once. The loop then finishes
                // and the host is disposed.
                Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
                // How questions reach this PC and whether peer to peer works are shown as they
                // change, since this command has no other window on them.
                // A state that already ends in dots ("Checking...") takes no other, and an empty
                // text adds nothing after it.
                static string Part(string state, string text) => (state.EndsWith('.') ? state : state + ".") + (text == "" ? "" : " " + text);
                // The last status printed; a line is written only when the text changes. The loop
                // checks every 500 ms, or sooner when Ctrl+C completes the task.
                var said = "";
                while (!stop.Task.IsCompleted)
                {
                    var now = $"Connection: {Part(host.ConnState, host.ConnText)}\nPeer to peer: {Part(host.P2pVerdict, host.P2pDetail)}";
                    if (now != said && !Json) Console.Error.WriteLine(now);
                    said = now;
                    await Task.WhenAny(stop.Task, Task.Delay(500));
                }
                return 0;
            }

            default:
                return Fail(2, $"unknown: db {sub}");
        }
    }

    /// <summary>
    /// Bytes to megabytes, with at most one decimal. For example, 1572864 bytes give "1.5 MB" and
    /// 1048576 give "1 MB".
    /// </summary>
    private static string FmtMb(long b) => (b / 1024.0 / 1024.0).ToString("0.#") + " MB";

    private static async Task<int> FilesCmd(List<string> a)
    {
        if (a.Count == 0) return Fail(2, "files status | on | off | folder <path> | quota <space> <MB> | default-quota <MB> | max-file <MB> | key create --label <name>");
        var sub = a[0].ToLowerInvariant();
        // Loaded once; each changing sub-command saves it again.
        var f = FileSettings.Load();
        switch (sub)
        {
            case "status":
            {
                // The total shown at the top; per-space figures come from the same call with a
                // space id.
                var used = FileStore.UsedBy(null, null);
                if (Json)
                {
                    var spaces = new JsonArray();
                    foreach (var sp in f.Spaces) spaces.Add(new JsonObject { ["id"] = sp.Id, ["label"] = sp.Label, ["quota_mb"] = f.QuotaOf(sp.Id), ["used"] = FileStore.UsedBy(null, sp.Id) });
                    Console.WriteLine(new JsonObject { ["ok"] = true, ["enabled"] = f.Enabled, ["name"] = f.Name, ["folder"] = f.Root, ["used"] = used, ["default_quota_mb"] = f.DefaultQuotaMB, ["max_file_mb"] = f.MaxFileMB, ["spaces"] = spaces, ["app_running"] = AppRunning() }.ToJsonString());
                }
                else
                {
                    Console.WriteLine($"Image storage:       {(f.Enabled ? "ON" : "off")}");
                    Console.WriteLine($"Name on the website: {f.Name}");
                    Console.WriteLine($"Folder:              {(f.Root.Length > 0 ? f.Root : "(not chosen: files folder <path>)")}");
                    Console.WriteLine($"Used:                {FmtMb(used)}   (largest image {f.MaxFileMB} MB; a new website gets {f.DefaultQuotaMB} MB)");
                    // Same rule as for databases: nobody when switched off, the app when it runs,
                    // otherwise db serve is needed.
                    Console.WriteLine("Answered by:         " + (!f.Enabled ? "nobody (switched off)" : AppRunning() ? "the BelteZa app" : "nobody right now: run 'belteza db serve' or start the app"));
                    foreach (var sp in f.Spaces) Console.WriteLine($"  {sp.Id,-12} {sp.Label,-24} {FmtMb(FileStore.UsedBy(null, sp.Id))} of {f.QuotaOf(sp.Id)} MB");
                }
                return 0;
            }
            case "on":
            case "off":
                // Switching on needs a folder, but switching off is always allowed and deletes
                // nothing.
                if (sub == "on" && string.IsNullOrWhiteSpace(f.Root)) return Fail(2, "choose the folder first: belteza files folder <path>");
                f.Enabled = sub == "on"; f.Save();
                if (Json) Console.WriteLine(new JsonObject { ["ok"] = true, ["enabled"] = f.Enabled }.ToJsonString());
                else Console.WriteLine(f.Enabled ? "Switched on. It shows on the website under Databases within a minute (while the app or 'db serve' runs). Make a key: belteza files key create --label <name>" : "Switched off. The website can no longer save or read images here. Nothing is deleted.");
                return 0;

            case "folder":
            {
                if (a.Count < 2) return Fail(2, "files folder <path>");
                string r;
                // The path is made absolute, the folder is created, and writing is proved by
                // writing and deleting a test file. Any failure gives exit 1 and leaves the
                // setting unchanged.
                try { r = Path.GetFullPath(a[1]); Directory.CreateDirectory(r); var test = Path.Combine(r, ".welvalio-write-test"); File.WriteAllText(test, "x"); File.Delete(test); }
                catch (Exception ex) { return Fail(1, $"that folder cannot be used: {ex.Message}"); }
                f.Root = r; f.Save();
                if (Json) Console.WriteLine(new JsonObject { ["ok"] = true, ["folder"] = r }.ToJsonString());
                else Console.WriteLine($"Images will be kept in {r}");
                return 0;
            }
            case "quota":
            {
                // The quota must be a whole number from 1 to 10,000,000 MB. The space must already
                // exist in the settings, because quotas are kept on the space entries.
                if (a.Count < 3 || !int.TryParse(a[2], out var mb) || mb < 1 || mb > 10_000_000) return Fail(2, "files quota <space> <MB>   (see: files status for the spaces)");
                var sp = f.Spaces.FirstOrDefault(x => x.Id == a[1]);
                if (sp == null) return Fail(1, "no such space yet. A website's space appears when its key makes the first call; see: files status");
                sp.QuotaMB = mb; f.Save();
                if (Json) Console.WriteLine(new JsonObject { ["ok"] = true }.ToJsonString());
                else Console.WriteLine($"{sp.Label} may now keep {mb} MB.");
                return 0;
            }
            case "default-quota":
            case "max-file":
            {
                // max-file accepts 1 to 8 MB and default-quota accepts 1 to 10,000,000 MB;
                // anything else prints the usage for the word typed.
                if (a.Count < 2 || !int.TryParse(a[1], out var mb) || mb < 1 || mb > (sub == "max-file" ? 8 : 10_000_000)) return Fail(2, sub == "max-file" ? "files max-file <MB>   (1 to 8)" : "files default-quota <MB>");
                if (sub == "max-file") f.MaxFileMB = mb; else f.DefaultQuotaMB = mb;
                f.Save();
                if (Json) Console.WriteLine(new JsonObject { ["ok"] = true }.ToJsonString());
                else Console.WriteLine("Saved.");
                return 0;
            }
            case "key":
            {
                if (a.Count < 2 || a[1].ToLowerInvariant() != "create") return Fail(2, "files key create --label <name> [--allow <entry> ...]   (list and revoke: db key list | revoke <id>)");
                // The user's own options, such as --label and --allow, come first. The image
                // storage's name is added as the source, with the five file_ questions as the
                // allowed queries.
                var keyArgs = new List<string>(a.Skip(2)) { "--source", f.Name,
                    "--query", "file_put", "--query", "file_get", "--query", "file_list", "--query", "file_delete", "--query", "file_status" };
                // "create" is put in front as the action, and the key is then made exactly like a
                // database key.
                return await DbKeyCmd(new List<string> { "create" }.Concat(keyArgs).ToList(), DbSettings.Load());
            }
            default:
                return Fail(2, $"unknown: files {sub}");
        }
    }

    /// <summary>
    /// Handles list, revoke and create for access keys on the server. Every action needs a working
    /// sign-in first.
    /// </summary>
    private static async Task<int> DbKeyCmd(List<string> a, DbSettings s)
    {
        if (a.Count == 0) return Fail(2, "db key create | list | revoke <id>");
        var (api, _, fail) = await SignedIn();
        if (api == null) return fail;
        var action = a[0].ToLowerInvariant();
        var rest = a.Skip(1).ToList();

        if (action == "list")
        {
            var res = await api.Call(new JsonObject { ["action"] = "data_key_list" });
            if (!res.Ok) return Fail(1, res.Error);
            // A reply without a keys array is treated as an empty list.
            var keys = res.Data["keys"] as JsonArray ?? new JsonArray();
            // Parsed again from its text, so the array gets a copy with no parent that can go into
            // the new object.
            if (Json) Console.WriteLine(new JsonObject { ["ok"] = true, ["keys"] = JsonNode.Parse(keys.ToJsonString()) }.ToJsonString());
            else
            {
                if (keys.Count == 0) Console.WriteLine("No keys yet.");
                // Each key shows its id, hint, label, source, call count and last use, and is
                // marked when revoked. Entries that are not objects are skipped.
                foreach (var k in keys.OfType<JsonObject>())
                    Console.WriteLine($"{(int?)k["id"],4}  {(string)k["hint"]}...  {(string)k["label"],-24} db {(string)k["source"]}  calls {(int?)k["calls"]}  last used {(string?)k["last_used"] ?? "never"}{((bool?)k["revoked"] == true ? "  REVOKED" : "")}");
            }
            return 0;
        }
        if (action == "revoke")
        {
            // The id must be an integer, as shown by db key list.
            if (rest.Count == 0 || !int.TryParse(rest[0], out var id)) return Fail(2, "db key revoke <id>  (see: db key list)");
            var res = await api.Call(new JsonObject { ["action"] = "data_key_revoke", ["id"] = id });
            if (!res.Ok) return Fail(1, res.Error);
            if (Json) Console.WriteLine(new JsonObject { ["ok"] = true }.ToJsonString());
            else Console.WriteLine("The key is revoked. It stops working at once.");
            return 0;
        }
        if (action != "create") return Fail(2, "db key create | list | revoke <id>");

        var label = Opt(rest, "--label");
        if (string.IsNullOrWhiteSpace(label)) return Fail(2, "give the key a name: --label \"my shop website\"");
        var queries = new JsonArray();
        // --all is sent as "*"; any --query values given as well are added next to it.
        if (rest.Contains("--all")) queries.Add("*");
        // Stops one before the end, so a --query with no value after it is ignored. The same name
        // given twice is sent twice.
        for (int i = 0; i < rest.Count - 1; i++) if (rest[i] == "--query") queries.Add(rest[i + 1]);
        if (queries.Count == 0) return Fail(2, "say which queries the key may call: --query <name> (repeat) or --all. See: db queries");
        var access = new JsonArray();
        // Each --allow value becomes one access entry, using the same rule as --query.
        for (int i = 0; i < rest.Count - 1; i++) if (rest[i] == "--allow") access.Add(rest[i + 1]);
        // The source is --source, else --db, else the name of the primary database.
        var source = Opt(rest, "--source") ?? Opt(rest, "--db") ?? s.Primary.Name;
        var resp = await api.Call(new JsonObject { ["action"] = "data_key_create", ["source"] = source, ["label"] = label, ["queries"] = queries, ["access"] = access });
        // A 401 is a sign-in problem (exit 3); any other refusal gives exit 4.
        if (!resp.Ok) return Fail(resp.Status == 401 ? 3 : 4, resp.Error);

        var key = (string)resp.Data["key"]!;
        if (Json) Console.WriteLine(new JsonObject { ["ok"] = true, ["id"] = (int?)resp.Data["id"], ["key"] = key, ["source"] = source }.ToJsonString());
        else
        {
            // Only the key goes to standard output and the notes go to standard error, so
            // redirecting the output captures just the key.
            Console.WriteLine(key);
            Console.Error.WriteLine($"Key {(int?)resp.Data["id"]} for database '{source}'. Copy it now: it is shown only once and cannot be read again.");
            Console.Error.WriteLine($"If you lose it: 'belteza db key revoke {(int?)resp.Data["id"]}' and make a new one.");
        }
        return 0;
    }

    /// <summary>
    /// Reads the link's current access setting with its version, changes a local copy, and writes
    /// it back with the version it read.
    /// </summary>
    private static async Task<int> AccessCmd(List<string> a)
    {
        if (a.Count == 0) return Fail(2, "access <link> --list | --add <entry> | --remove <entry> | --anyone");
        var (api, state, fail) = await SignedIn();
        if (api == null || state == null) return fail;
        var link = Find(state, a[0]);
        if (link == null) return Fail(1, "no such link");

        var res = await api.AccessGet(link.Code);
        if (!res.Ok) return Fail(1, res.Error);
        var access = res.Data["access"]!.AsObject();
        // Missing fields are read as mode "anyone", version 0 and no entries.
        var mode = (string?)access["mode"] ?? "anyone";
        var version = (int?)access["version"] ?? 0;
        var entries = (access["entries"] as JsonArray) ?? new JsonArray();
        // Only the entries' "value" texts are kept, and empty ones are dropped.
        var list = entries.Select(x => (string?)x["value"] ?? "").Where(x => x != "").ToList();

        // --json was read in Main: left here, "access <link> --json" would save instead of list.
        var opts = a.Skip(1).Where(x => x != "--json").ToList();
        // No options, or --list, only prints and saves nothing.
        if (opts.Contains("--list") || opts.Count == 0)
        {
            if (Json) Console.WriteLine(new JsonObject { ["ok"] = true, ["mode"] = mode, ["entries"] = new JsonArray(list.Select(e => (JsonNode)e).ToArray()) }.ToJsonString());
            else { Console.WriteLine(mode == "list" ? "Only these may open it:" : "Anybody with the link may open it."); list.ForEach(e => Console.WriteLine("  " + e)); }
            return 0;
        }
        // Processed in order: --anyone, then --add, then --remove. An --add given with --anyone
        // sets the mode back to "list".
        if (opts.Contains("--anyone")) mode = "anyone";
        // Unlike Opt, this takes the next argument even when it starts with "--".
        string? Val(string flag) { var i = opts.IndexOf(flag); return i < 0 || i + 1 >= opts.Count ? null : opts[i + 1]; }
        if (Val("--add") is { } add)
        {
            // An entry already present is not added twice.
            if (!list.Contains(add)) list.Add(add);
            mode = "list";
        }
        // Removing the last entry does not change the mode.
        if (Val("--remove") is { } rem) list.RemoveAll(e => e == rem);

        // The whole list and mode are written back, together with the version read above.
        var result = await api.AccessSet(link.Code, mode, list, version);
        if (!result.Ok) return Fail(1, result.Error);
        if (Json) Console.WriteLine(new JsonObject { ["ok"] = true, ["mode"] = mode }.ToJsonString());
        else Console.WriteLine("Saved.");
        return 0;
    }

    /// <summary>
    /// Parses the options, signs in, prepares what to share, asks the server for a link, and adds a
    /// passcode and an allow list. It answers visitors here when the app is not running, then waits
    /// until stopped and cleans up.
    /// </summary>
    private static async Task<int> Share(List<string> a)
    {
        // what to share: a port number, a folder, or a presentation / PDF file
        string? target = null, name = null, path = null, passcode = null;
        var wantPasscode = false;
        var allow = new List<string>();
        var write = a.Contains("--write");
        var forMinutes = 0;
        var wait = a.Contains("--wait");
        var copy = a.Contains("--copy");
        var open = a.Contains("--open");
        // Known flags are used up here. An unknown "--" option fails, the first plain argument
        // becomes the target, and later plain arguments are ignored.
        for (var i = 0; i < a.Count; i++)
            switch (a[i])
            {
                case "--wait" or "--copy" or "--open" or "--json" or "--write": break;
                // --name or --path as the last argument leaves the value null.
                case "--name": name = i + 1 < a.Count ? a[++i] : null; break;
                case "--path": path = i + 1 < a.Count ? a[++i] : null; break;
                case "--allow": if (i + 1 < a.Count) allow.Add(a[++i]); break;
                case "--passcode":
                    wantPasscode = true;
                    // --passcode may stand alone; a following argument is taken as its text only
                    // when it is not another flag.
                    if (i + 1 < a.Count && !a[i + 1].StartsWith("--")) passcode = a[++i];
                    break;
                case "--for":
                    // --for accepts 1 to 1440 minutes, at most one day.
                    if (!(i + 1 < a.Count && int.TryParse(a[++i], out var minutes) && minutes is >= 1 and <= 1440))
                        return Fail(2, "--for <minutes> (1 to 1440)");
                    forMinutes = minutes;
                    break;
                case "--detach": return Fail(2, "--detach is not available yet: keep this command running, or start the link in the BelteZa app.");
                default:
                    if (a[i].StartsWith("--")) return Fail(2, "unknown option " + a[i]);
                    target ??= a[i];
                    break;
            }
        if (target == null) return Fail(2, "share what? Give a port (3000), or a .pptx / .pdf file.");

        var (api, state, fail) = await SignedIn();
        if (api == null || state == null) return fail;

        FileShareServer? server = null;
        FolderShareServer? folderServer = null;
        int port;
        // A target that parses as an integer is treated as a port.
        if (int.TryParse(target, out port))
        {
            if (port < 1 || port > 65535) return Fail(2, "the port must be between 1 and 65535.");
            // A port is accepted only if something on this PC accepts a TCP connection on it.
            if (!await PortAnswers(port)) return Fail(5, $"nothing is answering on port {port} of this PC. Start your site first.");
        }
        else if (Directory.Exists(target))
        {
            // A folder, shared read-only by default; --write lets the holder of the link manage it.
            try { folderServer = new FolderShareServer(target, writable: write); }
            catch (Exception ex) { return Fail(2, ex.Message); }
            // The folder server chooses its own port, and the link opens at its root unless --path
            // was given.
            port = folderServer.Port;
            path ??= "/";
            // Writable without a passcode or an allow list would let anyone with the link change
            // files, so a passcode is made up instead.
            if (write && !wantPasscode && allow.Count == 0) wantPasscode = true;
        }
        else
        {
            // Files are only ever served read-only, so --write is refused here.
            if (write) return Fail(2, "--write is only for a folder.");
            var file = Path.GetFullPath(target);
            if (!File.Exists(file)) return Fail(2, $"no such file or folder: {target}");
            var ext = Path.GetExtension(file).ToLowerInvariant();
            var title = Path.GetFileNameWithoutExtension(file);
            if (ext == ".pdf")
                server = new FileShareServer(file, title, title + ".pdf");
            else if (ext is ".pptx" or ".ppt" or ".pptm")
            {
                if (!Json) Console.Error.WriteLine("Making the slides with PowerPoint...");
                // A new folder under the temp path for each share keeps the converted slides of
                // two shares apart.
                var temp = Path.Combine(Path.GetTempPath(), "BelteZa-share", Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(temp);
                var pdf = Path.Combine(temp, "deck.pdf");
                var error = FileShareServer.ConvertWithPowerPoint(file, pdf, Path.Combine(temp, "slides"), out var images);
                // On a failed conversion the temp folder is removed, ignoring errors there, and
                // the conversion error is reported.
                if (error != null) { try { Directory.Delete(temp, recursive: true); } catch { } return Fail(1, error); }
                // The PDF is passed only when PowerPoint produced it; otherwise null goes with the
                // slide images.
                server = new FileShareServer(File.Exists(pdf) ? pdf : null, title, title + ".pdf", images);
            }
            else return Fail(2, "a file must be a presentation (.pptx, .ppt) or a .pdf.");
            port = server.Port;
            path ??= "/";
        }

        // make the link
        using var cleanup = new Cleanup(server, folderServer);
        var (res, now) = await api.Start(port, name, path);
        if (!res.Ok || now == null) return Fail(res.Status == 401 ? 3 : 4, res.Error);
        var linkCode = (string)res.Data["code"]!;
        // The address and expiry are looked up in the returned state by code; they stay empty when
        // the new code is not listed.
        var created = now.Links.FirstOrDefault(l => l.Code == linkCode);
        var url = created?.Url ?? "";
        var expires = created?.ExpiresAt ?? "";

        // passcode / who may open it
        if (wantPasscode)
        {
            // Made up and printed: the person sharing does not have to invent one.
            passcode ??= Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(4)).ToLowerInvariant();
            var g = await api.GateSet(linkCode, passcode);
            // Cleanup does not know the link yet, so it is stopped here. That way no link is left
            // running without the protection that was asked for.
            if (!g.Ok) { await api.Stop(linkCode); return Fail(4, g.Error); }
        }
        if (allow.Count > 0)
        {
            var access = await api.AccessGet(linkCode);
            // The current version is sent back with the new list; when it cannot be read, 0 is
            // used.
            var version = access.Ok && access.Data["access"] is JsonObject acc ? (int?)acc["version"] ?? 0 : 0;
            var ar = await api.AccessSet(linkCode, "list", allow, version);
            // Stopped here for the same reason as for the passcode.
            if (!ar.Ok) { await api.Stop(linkCode); return Fail(4, ar.Error); }
        }

        // the app serves it itself when it is running; otherwise this terminal does
        BridgeHost? host = null;
        // When the app runs, it answers visitors itself, so no BridgeHost is started here.
        var servedBy = AppRunning() ? "the BelteZa app" : "this command";
        if (!AppRunning())
        {
            host = new BridgeHost(api);
            host.Log += l => { if (!Json) Console.Error.WriteLine(l); };
            host.Start();
        }
        // From here on, cleanup also stops the link and disposes the host.
        cleanup.Set(api, linkCode, host);

        if (wait && host != null)
        {
            // Only when this command hosts: it waits up to 25 seconds, checking every 300 ms. Fail
            // 6 then returns, and cleanup stops the link.
            var until = DateTime.UtcNow.AddSeconds(25);
            while (!host.WebsiteOk && DateTime.UtcNow < until) await Task.Delay(300);
            if (!host.WebsiteOk) return Fail(6, "the website cannot be reached from this PC, so visitors could not connect.");
        }

        // Ctrl+C is caught before the link is printed, so stopping at once still stops it on the website.
        var stop = new TaskCompletionSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
        // JSON mode prints one object; the passcode appears only when one was set.
        if (Json)
            Console.WriteLine(new JsonObject
            {
                ["ok"] = true, ["link"] = url, ["code"] = linkCode, ["port"] = port, ["expires"] = expires,
                ["passcode"] = wantPasscode ? passcode : null, ["writable"] = folderServer?.Writable ?? false,
            }.ToJsonString());
        else
        {
            Console.WriteLine(url);
            // The passcode goes to standard output next to the address, and the progress line to
            // standard error.
            if (wantPasscode) Console.WriteLine($"Passcode: {passcode}");
            await Console.Error.WriteLineAsync($"Sharing {(folderServer != null ? $"the folder ({(write ? "read and write" : "read only")})" : "port " + port)}; visitors are answered by {servedBy}. Press Ctrl+C to stop the link.");
        }
        if (copy) CopyText(url);
        // Opening through the shell uses the default browser; any failure is ignored and the link
        // keeps running.
        if (open) { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }); } catch { } }

        // keep it alive until stopped (or the --for time is up)
        // Ctrl+C, process exit and the --for timer all complete the same task. TrySetResult makes
        // a second completion harmless, so whichever comes first ends the share.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.TrySetResult();
        if (forMinutes > 0)
            _ = Task.Delay(TimeSpan.FromMinutes(forMinutes)).ContinueWith(_ => stop.TrySetResult());
        await stop.Task;
        // Run explicitly so "Link stopped." is printed afterwards. The Dispose at return then does
        // nothing, because RunAsync runs only once.
        await cleanup.RunAsync();
        if (!Json) await Console.Error.WriteLineAsync("Link stopped.");
        return 0;
    }

    private static async Task<bool> PortAnswers(int port)
    {
        try
        {
            // Tries a TCP connection to the IPv4 loopback address and cancels it after 2000 ms.
            // Any exception, cancellation included, means false.
            using var tcp = new System.Net.Sockets.TcpClient();
            using var cts = new CancellationTokenSource(2000);
            await tcp.ConnectAsync("127.0.0.1", port, cts.Token);
            return true;
        }
        catch { return false; }
    }

    // The text goes to clip.exe on its standard input, so no shell ever reads it.
    private static void CopyText(string text)
    {
        try
        {
            // Failures, for example when clip.exe is missing, are ignored, and the wait is limited
            // to three seconds.
            var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("clip.exe") { RedirectStandardInput = true, UseShellExecute = false, CreateNoWindow = true });
            p!.StandardInput.Write(text);
            p.StandardInput.Close();
            p.WaitForExit(3000);
        }
        catch { }
    }

    /// <summary>
    /// Ends a share once: it stops the link on the server, then disposes the host and the local
    /// servers. Each step is in its own try, so one failure does not skip the rest.
    /// </summary>
    private sealed class Cleanup(FileShareServer? server, FolderShareServer? folder = null) : IDisposable
    {
        private readonly FileShareServer? _server = server;
        private readonly FolderShareServer? _folder = folder;
        private BridgeApi? _api;
        private string? _code;
        private BridgeHost? _host;
        private bool _done;
        /// <summary>
        /// Called once the link exists, so RunAsync can stop it and dispose the host started for
        /// it.
        /// </summary>
        public void Set(BridgeApi api, string code, BridgeHost? host) { _api = api; _code = code; _host = host; }
        public async Task RunAsync()
        {
            // Set before the first await, so a second call, from Dispose or after an explicit
            // RunAsync, returns at once.
            if (_done) return;
            _done = true;
            try { if (_api != null && _code != null) await _api.Stop(_code); } catch { }
            try { _host?.Dispose(); } catch { }
            try { _server?.Dispose(); } catch { }
            try { _folder?.Dispose(); } catch { }
        }
        /// <summary>
        /// Blocks until RunAsync finishes, so a using declaration still stops the link on an early
        /// return.
        /// </summary>
        public void Dispose() => RunAsync().GetAwaiter().GetResult();
    }
}
