using System.Buffers;
using System.Text.Json;
using System.Text.Json.Nodes;
using BelteZa.Rtc;

namespace BelteZa;

/// <summary>
/// Keeps this program connected to the website and relays visitors.
///
/// Instead of a long connection, this program makes many short requests: it reports
/// what it can offer, the website hands each connection to it with a short job, the
/// program does the connection work and reports back. Every request finishes quickly.
///
/// While a visitor is connected, the two sides still talk directly, with no website in
/// between. The site is a helper, not a relay.
/// </summary>
public sealed class BridgeHost : IDisposable
{
    /// <summary>
    /// Raised from background tasks, not from the thread that called Start.
    /// </summary>
    public event Action<string>? Log;

    public volatile bool WebsiteOk;
    public volatile string WebsiteRefusal = "";

    public int Connected
    {
        // Only visitors whose peer reached Connected count. Those still negotiating are not
        // included.
        get { lock (_visitors) return _visitors.Count(v => v.Connected); }
    }

    private const int MaxVisitors = 20;
    private const int ConnectTimeoutSeconds = 25;
    private static readonly string[] DefaultIce =
    [
        "stun:stun.l.google.com:19302",
        "stun:stun1.l.google.com:19302"
    ];

    private readonly BridgeApi _api;
    private readonly string? _bindAddress;
    private readonly CancellationTokenSource _stop = new();
    private readonly List<Visitor> _visitors = new();

    /// <summary>The unsafe-mode choice last made in the app (cookies kept across BelteZa sites).
    /// The website does the cookie handling; this only records what the owner chose.</summary>
    public static volatile bool UnsafeCookies;

    /// <summary>Ports whose links are paused; visitors and requests for them are turned away.</summary>
    public readonly System.Collections.Concurrent.ConcurrentDictionary<int, bool> PausedPorts = new();

    public BridgeHost(BridgeApi api, string? bindAddress = null)
    {
        _api = api;
        _bindAddress = bindAddress;
    }

    public void Start()
    {
        DirectServer.OnRefused += ip =>
        {
            lock (_refused)
            {
                _refused.Add((DateTime.Now, ip));
                // Only the last 50 refusals are kept.
                if (_refused.Count > 50) _refused.RemoveAt(0);
            }
        };
        DirectServer.OnAnswered += (q, ok, text) => DbNote(q, ok, text);
        // Both loops run in the background; Start returns at once.
        _ = Task.Run(Loop);
        _ = Task.Run(() => LongPollLoop(_stop.Token));
    }

    private async Task Loop()
    {
        var ct = _stop.Token;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var poll = await _api.Call(new JsonObject { ["action"] = "poll" });
                WebsiteOk = poll.Ok;
                // Set only when the call came back with a positive status and failed. A failed
                // call with no status leaves the refusal text empty.
                WebsiteRefusal = !poll.Ok && poll.Status > 0 ? poll.Error : "";

                if (poll.Ok && poll.Data["offers"] is JsonArray offers)
                    foreach (var offer in offers.OfType<JsonObject>())
                        _ = Task.Run(() => Accept(offer, ct));

                if (poll.Ok && poll.Data["http_jobs"] is JsonArray httpJobs)
                    foreach (var job in httpJobs.OfType<JsonObject>())
                        _ = Task.Run(async () =>
                        {
                            // A paused port gets a refusal reply, and the job itself is never run.
                            var reply = PausedPorts.ContainsKey((int?)job["port"] ?? 0)
                                ? BridgeHttpFallback.Refused((int)job["id"]!, "This link is paused.")
                                : await BridgeHttpFallback.AnswerAsync(job, ct);
                            await _api.Call(reply);
                        });
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                WebsiteOk = false;
            }

            // The data step runs even when the poll failed. Its errors are swallowed so the loop
            // keeps going.
            try { await DataStep(ct); }
            catch (Exception ex) when (ex is not OperationCanceledException) { }

            // Cancellation during the pause ends the loop.
            try { await Task.Delay(1500, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    // ----- the database this program can answer for -----

    public volatile string DbState = "off";        // off | connecting | online | error
    public volatile string DbDetail = "";
    public volatile string DbVersion = "";
    public volatile string DbName = "";

    /// <summary>Per-database status, by name: state ("online"/"error") and the detail line.</summary>
    public readonly System.Collections.Concurrent.ConcurrentDictionary<string, (string State, string Detail)>
        SourceStates = new();

    public int DbAnswered;
    public int DbFailed;

    /// <summary>Which database the website test asks; the primary one when not set.</summary>
    public string? TestDb;
    public volatile string? LastAskError;

    private bool _registered;
    public static volatile bool DbChanged;
    private DateTime _lastRegister = DateTime.MinValue;
    private DateTime _lastDataPoll = DateTime.MinValue;

    /// <summary>The most recent database questions handled (up to 30), newest first.</summary>
    public DbEvent[] DbRecent()
    {
        lock (_dbEvents) return _dbEvents.AsEnumerable().Reverse().ToArray();
    }
    public sealed record DbEvent(DateTime At, string Query, bool Ok, string Text);
    private readonly List<DbEvent> _dbEvents = new();

    private void DbNote(string query, bool ok, string text)
    {
        lock (_dbEvents)
        {
            _dbEvents.Add(new DbEvent(DateTime.Now, query, ok, text));
            // Only the last 30 events are kept. The counters below keep counting.
            if (_dbEvents.Count > 30) _dbEvents.RemoveAt(0);
        }
        if (ok) Interlocked.Increment(ref DbAnswered);
        else Interlocked.Increment(ref DbFailed);
    }
    private DateTime _lastDbCheck = DateTime.MinValue;

    // ----- visits that were turned away by the direct listener -----

    private readonly List<(DateTime At, string Ip)> _refused = new();

    /// <summary>Recent visits that were turned away, newest first. IPs only, no contents.</summary>
    public (DateTime At, string Ip)[] DirectRefused()
    {
        // Reversing first makes DistinctBy keep each IP's most recent refusal. At most 8 IPs are
        // returned.
        lock (_refused)
            return _refused.AsEnumerable().Reverse()
                .DistinctBy(x => x.Ip).Take(8).ToArray();
    }

    // ----- the direct listener -----

    public volatile string DirectState = "off";    // off | listening | error
    public volatile string DirectDetail = "";
    public volatile string DirectPin = "";

    private DirectServer? _direct;
    private int _directPort;

    // ----- how traffic is carried: standard or direct -----

    public volatile string ConnState = "standard"; // standard | testing | direct
    public volatile string ConnText = "";

    private bool _offerDirect;
    private bool _connBusy;
    private Upnp? _upnp;
    private int _upnpPort;
    private DateTime _upnpAt = DateTime.MinValue;
    private DateTime _autoTried = DateTime.MinValue;
    private string _connKey = "";

    // The fixed port for this machine's WebRTC candidates while the direct connection is in use.
    public int IceFixedPort => ConnState == "direct" ? _directPort : 0;

    /// <summary>
    /// Whether this computer's network mapping is stable (not changing per destination).
    /// Checked in the background; WebRTC is only offered when this is ready.
    /// </summary>
    public volatile string P2pState = "testing";
    public volatile string P2pVerdict = "Checking...";
    public volatile string P2pDetail = "";
    private DateTime _p2pTried = DateTime.MinValue;

    private bool _p2pBusy;

    private void P2pStep(DbSettings s)
    {
        // One check at a time, only with a database on, and at most every 10 minutes unless
        // RetestP2p cleared the timer.
        if (_p2pBusy || !s.AnyEnabled || DateTime.UtcNow - _p2pTried < TimeSpan.FromMinutes(10)) return;
        _p2pTried = DateTime.UtcNow;
        _p2pBusy = true;
        _ = Task.Run(async () =>
        {
            try
            {
                if (s.P2pOff)
                {
                    P2pState = "unavailable"; P2pVerdict = "Off";
                    P2pDetail = "Switched off in the settings file.";
                    SetP2pReady(false);
                    return;
                }

                var net = await MethodBench.CheckP2pAsync();
                // Test WebRTC itself, loopback only, asking the website for nothing.
                var stack = await MethodBench.LoopbackRtcAsync(s, 5);
                var r = MethodBench.PeerToPeer(net, stack);
                P2pVerdict = r.Verdict;
                P2pDetail = r.Detail;
                var ok = net.UdpWorks && net.SameMapping && stack.Ok;
                P2pState = ok ? "ready" : "unavailable";
                // Moving the last-try time back 9 minutes lets the 10-minute gate open about one
                // minute later, instead of ten.
                if (!stack.Ok) _p2pTried = DateTime.UtcNow - TimeSpan.FromMinutes(9); // retest soon
                SetP2pReady(ok);
            }
            catch (Exception ex)
            {
                P2pState = "unavailable"; P2pVerdict = "Problem"; P2pDetail = ex.Message;
                SetP2pReady(false);
            }
            finally
            {
                _p2pBusy = false;
            }
        });
    }

    /// <summary>Clears the timer so the very next step re-tests the network mapping
    /// instead of waiting out the minimum interval.</summary>
    public void RetestP2p() => _p2pTried = DateTime.MinValue;

    private void SetP2pReady(bool ready)
    {
        // Only a real change flags DbChanged. That triggers re-registration, since P2pReady is
        // part of the payload, and a fresh database test.
        if (P2pReady == ready) return;
        P2pReady = ready;
        DbChanged = true;
    }

    private bool _iceUdpOpen;

    /// <summary>
    /// True when Windows Firewall does not let the direct port in.
    /// </summary>
    public volatile bool NeedsFirewall;
    public volatile bool NeedsIceFirewall;
    public volatile bool P2pReady;

    /// <summary>Apply the connection setting again on the next step, even if it did not change.</summary>
    public static volatile bool ConnChanged;

    /// <summary>Ask the website to reach this PC on the direct port, and say whether it got through.</summary>
    public async Task<(bool Ok, string Text)> ProbeAsync()
    {
        // 16 random bytes give a 32-character hex nonce. The finally clause clears it even when
        // the call throws.
        var nonce = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
        DirectServer.ExpectProbe(nonce);
        try
        {
            var r = await _api.Call(new JsonObject { ["action"] = "data_probe", ["source"] = DbName, ["nonce"] = nonce });
            if (!r.Ok) return (false, "Could not ask the website. Is this program signed in and online?");
            if (r.Data["reachable"]?.GetValue<bool>() ?? false)
                return (true, $"Reachable from the internet ({(int?)r.Data["ms"]} ms) at {(string?)r.Data["seen_as"]}.");
            return (false, (string?)r.Data["error"] ?? "Not reachable.");
        }
        finally
        {
            DirectServer.ExpectProbe(null);
        }
    }

    /// <summary>Have the website ask the database for its version, the way a visitor would.</summary>
    public async Task<bool> AskViaWebsiteAsync()
    {
        var r = await _api.Call(new JsonObject
        {
            ["action"] = "data_ask", ["source"] = TestDb ?? DbName, ["query"] = "version", ["params"] = new JsonObject()
        });
        var status = r.Ok ? (string?)r.Data["status"] : null;
        if (status == "done") return true;
        // "pending" means the website accepted the question, but no answer came back in time.
        LastAskError = !r.Ok
            ? r.Error ?? "The website did not accept the question."
            : status == "pending"
                ? "The website waited, but this program did not pick the question up in time."
                : (string?)r.Data["error"] ?? "The database refused the question.";
        return false;
    }

    private async Task RegisterNow(DbSettings s)
    {
        if ((await _api.Call(new JsonObject { ["action"] = "data_register", ["sources"] = SourcesPayload(s) })).Ok)
        { _registered = true; _lastRegister = DateTime.UtcNow; }
    }

    private async Task StopFastAsync()
    {
        if (_direct != null)
        {
            try { await _direct.DisposeAsync(); } catch { }
            _direct = null;
        }
        if (_upnp != null)
        {
            try { await _upnp.CloseAsync(_upnpPort, "TCP"); } catch { }
            // The UDP mapping is asked for whatever the firewall says, so it is always taken back.
            try { await _upnp.CloseAsync(_upnpPort, "UDP"); } catch { }
            _upnp = null;
        }
        if (_iceUdpOpen)
        {
            FirewallRule.Close(FirewallRule.IceName);
            _iceUdpOpen = false;
        }
        DirectState = "off";
        DirectDetail = "";
    }

    /// <summary>
    /// Apply the connection-method setting.
    /// Standard never opens anything on the router. Direct opens the listener on the
    /// chosen port. Any other mode tests a faster connection in the background.
    /// </summary>
    private void ConnectionStep(DbSettings s)
    {
        var mode = s.AnyEnabled ? s.ConnectionMode : "standard";
        var key = mode + "|" + s.DirectPort;
        var changed = ConnChanged || key != _connKey;
        _connKey = key;
        ConnChanged = false;
        // _connKey has already taken the new value, so a change seen while a job runs would
        // otherwise be lost. Setting ConnChanged again makes the first step after _connBusy clears
        // apply it.
        if (_connBusy) { if (changed) ConnChanged = true; return; } // the running job will notice

        if (mode == "standard")
        {
            // Nothing is stopped or re-registered unless something fast is open or offered, so
            // staying on standard costs no calls per step.
            if (_direct != null || _upnp != null || _offerDirect)
                _ = Run(async () =>
                {
                    await StopFastAsync();
                    _offerDirect = false;
                    await RegisterNow(s);
                });
            ConnState = "standard";
            NeedsFirewall = false; NeedsIceFirewall = false;
            ConnText = !s.AnyEnabled
                ? "No database is switched on (Databases > Set up)."
                : LongPollState == "waiting"
                    ? "Standard connection with instant pick-up: this program keeps a request waiting at the website, so questions are picked up the moment they arrive. Nothing is opened on your router."
                    : "Standard connection: this program asks the website for work. Nothing is opened on your router. Answers take about 2 seconds.";
            return;
        }

        if (mode == "direct")
        {
            // Direct is left alone while its listener runs and neither mode nor port has changed.
            if (!changed && ConnState == "direct" && _direct != null) return;
            _ = Run(async () =>
            {
                ConnState = "testing";
                ConnText = "Starting the direct listener...";
                // A new port needs the old listener stopped first. _direct is then null, so the
                // next line starts one on the new port.
                if (_direct != null && _directPort != s.DirectPort) await StopFastAsync();
                var started = _direct is null ? await StartListenerAsync(s.DirectPort) : null;
                // A non-null result is the error text from StartListenerAsync.
                if (started != null) { ConnState = "standard"; ConnText = "Direct could not start: " + started + " The standard connection is used meanwhile."; return; }
                // _offerDirect must be true before RegisterNow, because SourcesPayload includes
                // the listener's pin only while it is set.
                _offerDirect = true;
                await RegisterNow(s);
                _iceUdpOpen = await OpenIceUdpAsync(null, s.DirectPort);
                ConnState = "direct";
                NeedsFirewall = !FirewallRule.IsOpen(s.DirectPort, FirewallRule.Name);
                NeedsIceFirewall = !_iceUdpOpen;
                ConnText = $"Direct: listening on port {s.DirectPort} (TCP and UDP). You open that port on your router yourself, both ways. Press Test to check it from the internet.";
            });
            return;
        }

        // Direct: already on, with a port we opened ourselves. Keep it refreshed, and retry
        // UPnP in the background for next time without risking a switch to Standard.
        if (ConnState == "direct" && _upnp != null && !changed)
        {
            if (DateTime.UtcNow - _upnpAt > TimeSpan.FromMinutes(20))
                _ = Run(async () =>
                {
                    // The router lease is 3600 seconds, renewed every 20 minutes. On failure
                    // ConnChanged is set, so the next step skips this branch and runs a full
                    // AutoTestAsync, which starts with StopFastAsync.
                    try { await _upnp.OpenAsync(_upnpPort, "BelteZa direct access", 3600, "TCP"); _upnpAt = DateTime.UtcNow; } catch { ConnChanged = true; }
                });
            return;
        }

        // Standard, or a direct connection this program does not own: test for a faster
        // one in the background, at most every 10 minutes.
        if (!changed && DateTime.UtcNow - _autoTried < TimeSpan.FromMinutes(10)) return;
        _ = Run(() => AutoTestAsync(s));
    }

    private async Task Run(Func<Task> job)
    {
        // Any exception leaves the connection on standard with the message shown. _connBusy is
        // always cleared.
        _connBusy = true;
        try { await job(); }
        catch (Exception ex) { ConnText = "Connection check failed: " + ex.Message; ConnState = "standard"; }
        finally { _connBusy = false; }
    }

    private async Task AutoTestAsync(DbSettings s)
    {
        // The time is taken at the start, so a failed test also waits 10 minutes before the next
        // automatic one.
        _autoTried = DateTime.UtcNow;
        ConnState = "testing"; NeedsFirewall = false; NeedsIceFirewall = false;
        // Each test starts from nothing open.
        await StopFastAsync();

        string? why = null;
        try
        {
            ConnText = "Testing a faster connection: looking for your router...";
            var u = await Upnp.DiscoverAsync(3000);
            if (u == null)
                why = "Your router did not answer (UPnP is off or not supported).";
            else
            {
                var ext = await u.ExternalAddressAsync();
                if (ext is not null && Upnp.IsShared(ext))
                    why = $"Your internet provider shares one public address between many customers (your router's address is {ext}), so no port can be opened.";
                else
                {
                    ConnText = "Testing a faster connection: opening a port on your router...";
                    await u.OpenAsync(s.DirectPort, "BelteZa direct access", 3600, "TCP");
                    // The mapping is recorded before the listener starts, so the StopFastAsync
                    // after a later failure also removes it from the router.
                    _upnp = u; _upnpPort = s.DirectPort; _upnpAt = DateTime.UtcNow;
                }
            }

            if (why is null)
            {
                ConnText = "Testing a faster connection: starting the listener...";
                why = await StartListenerAsync(s.DirectPort);
            }
            if (why is null)
            {
                ConnText = "Testing a faster connection: asking the website to call this PC...";
                _offerDirect = true;
                await RegisterNow(s);
                _iceUdpOpen = await OpenIceUdpAsync(_upnp, s.DirectPort);
                NeedsIceFirewall = !_iceUdpOpen;
                var (up, probeText) = await ProbeAsync();
                if (up)
                {
                    ConnState = "direct";
                    ConnText = "Fast connection active. " + probeText + " If it ever stops working, the program quietly goes back to the standard connection.";
                    return;
                }
                why = probeText;
                NeedsFirewall = !FirewallRule.IsOpen(s.DirectPort, FirewallRule.Name);
                NeedsIceFirewall = !_iceUdpOpen;
                if (NeedsFirewall) why += " Windows Firewall may be blocking it.";
            }
        }
        catch (Exception ex) { why = ex.Message; }

        // Reached on every failure path; success returns above. Everything opened is closed. If
        // direct had already been offered, the website is re-registered without the pin.
        await StopFastAsync();
        if (_offerDirect) { _offerDirect = false; await RegisterNow(s); }
        ConnState = "standard";
        ConnText = "Standard connection in use (about 2 seconds per answer). "
                 + "The faster one was tried and did not work: " + why
                 + " The program tries again every 10 minutes, or press Test again.";
    }

    private async Task<bool> OpenIceUdpAsync(Upnp? u, int port)
    {
        if (u != null)
        {
            try
            {
                await u.OpenAsync(port, "BelteZa visitor access", 3600, "UDP");
                Log?.Invoke($"Router: port {port} forwarded for UDP too (website visitors).");
            }
            catch (Exception ex)
            {
                Log?.Invoke($"Could not ask the router to forward UDP port {port}: {ex.Message} Website visitors on strict networks may still fail to connect even though Direct mode is in use.");
            }
        }
        else Log?.Invoke($"Direct mode is manual: make sure your router forwards port {port} for UDP as well as TCP, or website visitors on strict networks will still fail to connect.");
        // The result is only whether the Windows Firewall rule is open. A failed router request is
        // logged but does not change it.
        return FirewallRule.IsOpen(port, FirewallRule.IceName);
    }

    private async Task<string?> StartListenerAsync(int port)
    {
        var (srv, err) = await DirectServer.StartAsync(port);
        if (srv is null)
        {
            DirectState = "error";
            DirectDetail = err ?? "Could not start.";
            return err ?? "Could not start the listener.";
        }
        _direct = srv;
        _directPort = port;
        DirectPin = srv.SpkiPin;
        DirectState = "listening";
        DirectDetail = $"Listening on port {port}.";
        return null;
    }

    /// <summary>Everything this program can be asked for, as sent to the website.</summary>
    private JsonArray SourcesPayload(DbSettings s)
    {
        var arr = new JsonArray();
        // A JsonNode can belong to only one parent, and adding one that already has a parent
        // throws. Each item is cloned out of its temporary array first.
        foreach (var it in JsonSerializer.SerializeToNode(
            LocalDb.RegisterPayload(s, _offerDirect ? _direct?.SpkiPin : null, P2pReady))!.AsArray())
            arr.Add(it!.DeepClone());
        var fs = FileSettings.Load();
        if (fs.Enabled && !string.IsNullOrWhiteSpace(fs.Root))
            foreach (var it in JsonSerializer.SerializeToNode(FileStore.RegisterPayload(fs))!.AsArray())
                arr.Add(it!.DeepClone());
        return arr;
    }

    private async Task DataStep(CancellationToken ct)
    {
        var s = DbSettings.Load();
        // Every database that is switched on, in found order. Off ones are not tested or shown.
        var on = s.Databases.Where(d => d.Enabled).ToList();
        DbName = s.Primary.Name;

        // This program's own secret key, made the first time a database is used.
        if (s.DirectKey.Length == 0)
        {
            // 24 random bytes give exactly 32 Base64 characters with no padding. The replacements
            // map '+' and '/' to letters, so the key holds only letters and digits. It is saved at
            // once so later passes reuse it.
            s.DirectKey = Convert.ToBase64String(
                System.Security.Cryptography.RandomNumberGenerator.GetBytes(24))
                .Replace('+', 'A').Replace('/', 'B').Replace('=', 'C');
            s.Save();
        }

        ConnectionStep(s);
        P2pStep(s);

        // Shared files count as something to offer, even with no database switched on.
        var files = FileSettings.Load();
        bool fileMode = files.Enabled && !string.IsNullOrWhiteSpace(files.Root);

        // Drop the status of any database that has been removed from the list.
        foreach (var gone in SourceStates.Keys.Where(k => on.All(d => d.Name != k)).ToList())
            SourceStates.TryRemove(gone, out _);

        if (on.Count == 0 && !fileMode)
        {
            DbState = "off";
            DbDetail = "Switched off. The website cannot ask your databases.";
            // The empty source list is sent only once, while _registered shows the website still
            // holds the earlier list.
            if (_registered)
            {
                _registered = false;
                await _api.Call(new JsonObject { ["action"] = "data_register", ["sources"] = new JsonArray() });
            }
            return;
        }

        var now = DateTime.UtcNow;
        // Shared files alone still count, so registration and polling below continue with the
        // database state shown as off.
        if (on.Count == 0) { DbState = "off"; DbDetail = "Switched off. The website cannot ask your databases."; }
        else
        {
            // "connecting" replaces only "off". An online or error state stays until the next test
            // result.
            if (DbState == "off") DbState = "connecting";

            // Test every database, every 20 seconds or as soon as something changed.
            if (DbChanged || DateTime.UtcNow - _lastDbCheck > TimeSpan.FromSeconds(20))
            {
                _lastDbCheck = DateTime.UtcNow;
                foreach (var d in on)
                {
                    var probe = await LocalDb.TestAsync(d);
                    SourceStates[d.Name] = probe.Ok
                        ? ("online", probe.Text.Replace("Connected. ", ""))
                        : ("error", probe.Text);
                }
                var broken = on.Where(d => SourceStates.TryGetValue(d.Name, out var st) && st.State == "error").ToList();
                var first = s.Primary;
                if (broken.Count == 0)
                {
                    DbState = "online";
                    DbVersion = SourceStates.TryGetValue(first.Name, out var f) ? f.Detail : "";
                    DbDetail = on.Count == 1 ? first.Where : $"{on.Count} databases";
                }
                else
                {
                    DbState = "error";
                    DbDetail = string.Join("  ", broken.Select(d => d.Name + ": " + SourceStates[d.Name].Detail));
                }
            }
        }

        // Registration repeats at least every 60 seconds, and at once after a change or while
        // unregistered. DbChanged is cleared before the call, so a failed call waits for the
        // 60-second mark unless the program is still unregistered.
        if (DbChanged || !_registered || now - _lastRegister > TimeSpan.FromSeconds(60))
        {
            DbChanged = false;
            if ((await _api.Call(new JsonObject { ["action"] = "data_register", ["sources"] = SourcesPayload(s) })).Ok)
            { _registered = true; _lastRegister = now; }
        }

        // The instant-pickup connection is already keeping one question ready at the website.
        if (s.LongPoll && LongPollState == "waiting" && DateTime.UtcNow - _lastLongPollOk < TimeSpan.FromSeconds(20))
            return;

        // Otherwise ask the website for work, at most every 2.5 seconds.
        if (now - _lastDataPoll < TimeSpan.FromSeconds(2.5)) return;
        _lastDataPoll = now;
        var nx = await _api.Call(new JsonObject { ["action"] = "data_next" });
        if (!nx.Ok) return;

        if (nx.Data?["rtc"] is JsonArray offers) ProcessRtc(s, offers);
        if (nx.Data?["jobs"] is JsonArray jobs) ProcessJobs(s, jobs);
    }

    /// <summary>
    /// Answer the WebRTC connections the site has handed this program, each in the
    /// background, so a slow or failed one never holds up the others.
    /// </summary>
    private void ProcessRtc(DbSettings s, JsonArray offers)
    {
        DataRtc.Call call = async body =>
        {
            var r = await _api.Call(body);
            return (r.Ok, r.Data);
        };
        foreach (var offer in offers.OfType<JsonObject>())
            _ = Task.Run(() => DataRtc.ServeAsync(call, s, offer, m => Log?.Invoke(m), _stop.Token, _bindAddress, null));
    }

    private void ProcessJobs(DbSettings s, JsonArray jobs)
    {
        foreach (var job in jobs.OfType<JsonObject>())
        {
            _ = Task.Run(async () =>
            {
                var id = (int?)job["id"] ?? 0;
                var values = job["params"] as JsonObject ?? new JsonObject();
                // A file question goes to the file code, not to the database.
                if (FileStore.IsFileQuery((string?)job["query"] ?? "") && (string?)job["source"] == FileSettings.Load().Name)
                {
                    await ProcessFileJob(id, (string?)job["query"], values);
                    return;
                }
                // Settings are read again here, not taken from the snapshot passed in.
                var (ok, result, error) = await LocalDb.RunAsync(DbSettings.Load(), (string?)job["source"], (string?)job["query"] ?? "", values);

                var body = new JsonObject { ["action"] = "data_result", ["id"] = id, ["ok"] = ok };
                if (ok) body["result"] = result; else body["error"] = error;
                // Send the answer. Try a few times, because if it is lost the visitor
                // waits and then gets no answer at all.
                ApiResult? sent = null;
                // Up to 4 attempts. The pauses after failures are 300, 600, 900 and 1200 ms, about
                // 3 seconds in all.
                for (int attempt = 0; attempt < 4; attempt++)
                {
                    sent = await _api.Call(body);
                    if (sent.Ok) break;
                    await Task.Delay(300 * (attempt + 1));
                }
                if (!sent!.Ok)
                {
                    // The database answered, but the answer never reached the website, so the
                    // visitor got nothing. That is worth noting on its own.
                    DbNote((string?)job["query"] ?? "?", false, "the answer could not be sent to the website: " + sent.Error);
                    Log?.Invoke($"An answer could not be sent to the website: {sent.Error}");
                }
                else
                {
                    DbNote((string?)job["query"] ?? "?", ok,
                        ok ? $"{result!.AsObject()["rows"]!.AsArray().Count} row(s)" : error ?? "failed");
                    Log?.Invoke(ok ? $"Database question \"{(string?)job["query"]}\" answered."
                                 : $"Database question \"{(string?)job["query"]}\" failed: {error}");
                }
            });
        }
    }

    /// <summary>
    /// Run one file question through FileStore, which may ask the website itself along
    /// the way, then send the answer back the same way ProcessJobs does.
    /// </summary>
    private async Task ProcessFileJob(int id, string? query, JsonObject values)
    {
        var result = await FileStore.HandleJobAsync(
            null, id, query, values,
            async body =>
            {
                var callResult = await _api.Call(body);
                return (callResult.Ok, callResult.Data, callResult.Ok ? null : callResult.Error);
            });

        var body = new JsonObject { ["action"] = "data_result", ["id"] = id, ["ok"] = result.Ok };
        if (result.Ok) body["result"] = result.Data; else body["error"] = result.Error;

        ApiResult? sent = null;
        for (int attempt = 0; attempt < 4; attempt++)
        {
            sent = await _api.Call(body);
            if (sent.Ok) break;
            await Task.Delay(300 * (attempt + 1));
        }
        if (!sent!.Ok)
        {
            DbNote(query!, false, "the answer could not be sent to the website: " + sent.Error);
            Log?.Invoke($"An answer could not be sent to the website: {sent.Error}");
        }
        else
        {
            DbNote(query!, result.Ok, result.Ok ? "done" : result.Error ?? "failed");
            Log?.Invoke(result.Ok ? $"File question \"{query}\" answered." : $"File question \"{query}\" failed: {result.Error}");
        }
    }

    // ----- instant pick-up (long poll) -----

    public volatile string LongPollState = "off";
    private DateTime _lastLongPollOk = DateTime.MinValue;

    /// <summary>
    /// Keeps one data_next request waiting at the website, so it can hand this program
    /// a piece of work the instant it arrives, instead of the program noticing on its
    /// next poll. Picks up work and WebRTC connections through the same code as the
    /// normal poll, so nothing new runs inside here; it only changes *when* a request
    /// is available to pick up.
    /// </summary>
    private async Task LongPollLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var s = DbSettings.Load();
                // Nothing switched on at all, so there is nothing to wait for.
                if (!s.AnyEnabled && FileSettings.Load() is not { Enabled: true })
                {
                    LongPollState = "off"; await Task.Delay(1500, ct); continue;
                }
                // Instant pick-up is off, or the website does not know this program yet.
                if (!s.LongPoll || !_registered) { LongPollState = "off"; await Task.Delay(1500, ct); continue; }

                // The website may hold this request for up to 15 seconds.
                var lp = await _api.Call(new JsonObject { ["action"] = "data_next", ["wait"] = 15 });
                if (!lp.Ok) { LongPollState = "error"; await Task.Delay(3000, ct); continue; }
                // A site without held requests ignores "wait" and answers at once, so
                // back off instead of hammering it.
                if (lp.Data["held"] is null) { LongPollState = "unsupported"; await Task.Delay(30000, ct); continue; }

                if (lp.Data["busy"]?.GetValue<bool>() == true)
                {
                    // Another held request is active, so this one retries after 5 seconds.
                    LongPollState = "busy";   // this site allows only one held request per program
                    await Task.Delay(5000, ct); continue;
                }

                _lastLongPollOk = DateTime.UtcNow; LongPollState = "waiting";
                bool gotSomething = lp.Data["rtc"] is JsonArray { Count: > 0 };
                if (gotSomething) ProcessRtc(s, (JsonArray)lp.Data["rtc"]!);

                if (lp.Data["jobs"] is JsonArray { Count: > 0 } jobs)
                    ProcessJobs(s, jobs);
                else if (!gotSomething && (double?)lp.Data["held"] < 1)
                    await Task.Delay(1000, ct); // answered without waiting and with nothing in it
            }
            catch (OperationCanceledException) { break; }
            catch (Exception) { try { await Task.Delay(3000, ct); } catch (OperationCanceledException) { break; } }
        }
    }

    // ----- one connection -----

    private async Task Accept(JsonObject offer, CancellationToken ct)
    {
        var sid = (string)offer["sid"]!;
        var port = (int)offer["port"]!;
        if (PausedPorts.ContainsKey(port)) { _ = Close(sid); return; }
        var sdp = (string)offer["sdp"]!;
        var visitor = new Visitor();
        lock (_visitors)
        {
            // The limit of 20 counts visitors still negotiating as well as connected ones, and the
            // check and add happen under one lock.
            if (_visitors.Count >= MaxVisitors)
            {
                _ = Close(sid);
                Log?.Invoke("A visitor was turned away: too many connected.");
                return;
            }
            _visitors.Add(visitor);
        }

        // Drop can be reached from several places: state change, channel close, timeout and
        // exception. Removing an absent visitor does nothing, and cancelling again has no further
        // effect.
        void Drop()
        {
            visitor.Connected = false;
            visitor.Close();
            lock (_visitors) _visitors.Remove(visitor);
        }

        try
        {
            // ICE servers from the offer, or the default STUN servers when it lists none.
            var ice = offer["ice"] as JsonArray is { Count: > 0 } array
                ? array.Select(x => (string)x!).ToArray()
                : DefaultIce;

            // Fixed candidates left on this machine, plus its real address.
            var fixedPort = IceFixedPort;

            var native = visitor.Peer = new NativePeer(ice, _bindAddress, fixedPort <= 0 ? null : (int?)fixedPort);

            // Continuations run asynchronously, so the awaiting code does not run inside the
            // native peer's callback.
            var answer = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            native.LocalDescription += (text, type) => { if (type == "answer") answer.TrySetResult(text); };

            // Each candidate goes to the website as JSON, with the raw attribute line
            // ("candidate:...") and without a leading "a=".
            native.LocalCandidate += (candidate, mid) =>
            {
                // The "a=" prefix is removed, and sdpMLineIndex is always sent as 0.
                var raw = candidate.StartsWith("a=") ? candidate.Substring(2) : candidate;
                var json = JsonSerializer.Serialize(new { candidate = raw, sdpMid = mid, sdpMLineIndex = 0 });
                _ = _api.Call(new JsonObject
                {
                    ["action"] = "candidate", ["sid"] = sid, ["candidate"] = json
                });
            };

            native.StateChanged += state =>
            {
                if (state == NativeState.Connected) visitor.Connected = true;
                if (state is NativeState.Disconnected or NativeState.Failed or NativeState.Closed) Drop();
            };

            native.DataChannel += channel =>
            {
                var tunnel = visitor.Tunnel = new RtcTunnel(
                    (data, token) => Send(channel, data, token),
                    "http://127.0.0.1:" + port
                );
                channel.Message += tunnel.OnMessage;
                // A data channel that closes on its own (the visitor's browser tab
                // ended, or the link broke without a clean "closed") leaves the peer
                // connection itself still open. Treat it as the connection being over,
                // the same as the peer connection reporting Failed or Closed above.
                channel.Closed += Drop;
            };

            // The whole negotiation, with both halves local, then the answer goes
            // to the website. Everything after this point is two machines talking
            // to each other.
            native.SetRemoteDescription(sdp, "offer");

            // Candidates already included in the offer, then whatever the visitor
            // learns afterwards.
            long after = 0;
            if (offer["candidates"] is JsonArray initial)
                AddCandidates(native, initial, ref after);

            // No answer within 10 seconds throws. The catch below drops the visitor.
            var answerSdp = await answer.Task.WaitAsync(TimeSpan.FromSeconds(10), ct);
            await _api.Call(new JsonObject { ["action"] = "answer", ["sid"] = sid, ["sdp"] = answerSdp });

            // Candidates are fetched every 700 ms for up to 25 seconds. Drop cancels visitor.Cts,
            // which ends the wait early.
            var deadline = DateTime.UtcNow.AddSeconds(ConnectTimeoutSeconds);
            while (!visitor.Connected && DateTime.UtcNow < deadline && !visitor.Cts.IsCancellationRequested && !ct.IsCancellationRequested)
            {
                var got = await _api.Call(new JsonObject { ["action"] = "candidates", ["sid"] = sid, ["after"] = after });
                if (got.Ok && got.Data["candidates"] is JsonArray more) AddCandidates(native, more, ref after);
                try { await Task.Delay(700, visitor.Cts.Token); } catch (OperationCanceledException) { break; }
            }

            if (!visitor.Connected) { Log?.Invoke("A visitor could not connect directly."); Drop(); return; }
            Log?.Invoke($"A visitor connected (port {port}).");
        }
        catch (Exception ex)
        {
            Log?.Invoke("A visitor's connection failed: " + ex.Message);
            Drop();
        }
        finally
        {
            // The website session is closed in every outcome, including success. After the answer
            // and candidates are exchanged, the site is no longer needed.
            await Close(sid);
        }
    }

    private Task Close(string sid) =>
        _api.Call(new JsonObject { ["action"] = "close", ["sid"] = sid });

    private static void AddCandidates(NativePeer native, JsonArray list, ref long after)
    {
        foreach (var item in list.OfType<JsonObject>())
        {
            // The highest id seen is taken before parsing, so a malformed candidate is still
            // skipped by the next "after" query rather than fetched again.
            after = Math.Max(after, (long?)item["id"] ?? 0);
            try
            {
                // The candidate field is JSON inside a string. Any item that fails to parse or
                // lacks a candidate is ignored.
                var inner = JsonNode.Parse((string?)item["candidate"])!.AsObject();
                var candidate = (string?)inner["candidate"];
                if (!string.IsNullOrEmpty(candidate))
                    native.AddRemoteCandidate(candidate, (string?)inner["sdpMid"] ?? "0");
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// SCTP buffers an amount before the remote side's window opens for more. If a
    /// large response is handed to Send faster than the connection can push it out,
    /// that buffer fills and the whole peer connection is left stalled. This holds
    /// each chunk back while the buffer is above the limit below.
    /// </summary>
    private const long SendQueueLimit = 4 * 1024 * 1024;

    private static async Task Send(NativeChannel channel, byte[] data, CancellationToken ct)
    {
        // Checks every 2 ms while more than 4 MiB (4,194,304 bytes) is buffered, and throws if the
        // channel closes meanwhile.
        while (channel.BufferedAmount > SendQueueLimit)
        {
            if (!channel.IsOpen) throw new IOException("channel closed");
            await Task.Delay(2, ct);
        }

        if (!channel.Send(data))
            throw new IOException("channel closed");
    }

    public void Dispose()
    {
        // Background loops are cancelled first, so they start no new work during shutdown.
        _stop.Cancel();

        // Stop the local server before removing the router rule for it.
        try { _direct?.DisposeAsync().AsTask().Wait(3000); } catch { }
        try { _upnp?.CloseAsync(_upnpPort, "TCP").Wait(4000); } catch { }
        try { _upnp?.CloseAsync(_upnpPort, "UDP").Wait(4000); } catch { }
        // The visitors' firewall rule is taken back as StopFastAsync does.
        if (_iceUdpOpen) FirewallRule.Close(FirewallRule.IceName);

        lock (_visitors)
            foreach (var v in _visitors.ToList()) v.Close();
    }

    private sealed class Visitor
    {
        public NativePeer? Peer;
        public RtcTunnel? Tunnel;
        public bool Connected;
        public readonly CancellationTokenSource Cts = new();

        public void Close()
        {
            // Cancelling first stops the candidate loop in Accept before the tunnel and peer are
            // disposed.
            Cts.Cancel();
            try { Tunnel?.Dispose(); } catch { }
            try { Peer?.Dispose(); } catch { }
        }
    }
}
