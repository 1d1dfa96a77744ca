using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using BelteZa.Rtc;

namespace BelteZa;

/// <param name="UdpWorks">True when a STUN server answered back, so UDP can get out of this connection at all.</param>
/// <param name="Address1">How the first STUN server saw this PC from outside (its public address and port).</param>
/// <param name="Address2">The same from the second server, to compare how the router translates addresses.</param>
/// <param name="SameMapping">True when both servers saw the same outside port. Most routers come out False, which
/// is the mapping that stops two computers from finding each other peer to peer.</param>
public sealed record P2pCheck(bool UdpWorks, string? Address1, string? Address2, bool SameMapping, string? Error);

public static class MethodBench
{
    static readonly (string Host, int Port)[] StunServers = [("stun.l.google.com", 19302), ("stun1.l.google.com", 19302)];

    /// <summary>
    /// Sends one STUN request and returns the address the server saw us from.
    /// STUN is how a program learns its own public face when it is behind a router. The same test a
    /// WebRTC stack runs before it builds peer to peer links.
    /// </summary>
    public static async Task<IPEndPoint?> StunAsync(UdpClient udp, string host, int port, int timeoutMs = 2500)
    {
        IPAddress ip;
        try
        {
            // Only IPv4 is used, because the parser reads only IPv4 mapped addresses.
            ip = (await Dns.GetHostAddressesAsync(host)).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)!;
        }
        catch (Exception)
        {
            return null;
        }
        if (ip == null) return null;

        var tx = RandomNumberGenerator.GetBytes(12);
        var req = new byte[20];
        req[0] = 0x00; req[1] = 0x01; // Binding request
        req[4] = 0x21; req[5] = 0x12; req[6] = 0xA4; req[7] = 0x42; // magic cookie, big endian
        Array.Copy(tx, 0, req, 8, 12); // transaction id

        try
        {
            await udp.SendAsync(req, req.Length, new IPEndPoint(ip, port));
            using var cts = new CancellationTokenSource(timeoutMs);
            // Replies that do not parse are ignored and the wait goes on. Only the timeout ends
            // it: the cancellation throws and the catch returns null.
            while (true)
            {
                var got = await udp.ReceiveAsync(cts.Token);
                var mapped = ParseStun(got.Buffer, tx);
                if (mapped != null) return mapped;
            }
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Reads the XOR-MAPPED-ADDRESS (or older style) out of a STUN reply.</summary>
    public static IPEndPoint? ParseStun(byte[] b, byte[] tx)
    {
        if (b.Length < 20 || b[0] != 0x01 || b[1] != 0x01) return null; // must be a Binding response, not an error
        // The transaction id must echo ours. Late replies to an earlier request on the same socket
        // are rejected here.
        for (var i = 0; i < 12; i++) if (b[8 + i] != tx[i]) return null; // not ours

        var length = (b[2] << 8) | b[3];
        var pos = 20;
        // The loop stops at the message length declared in the header or at the end of the buffer,
        // whichever comes first.
        while (pos + 4 <= b.Length && pos < 20 + length)
        {
            var type = (b[pos] << 8) | b[pos + 1];
            var attrLen = (b[pos + 2] << 8) | b[pos + 3];
            if (pos + 4 + attrLen > b.Length) break;
            // 0x0020 is XOR-MAPPED-ADDRESS and 0x0001 is the older MAPPED-ADDRESS. Whichever comes
            // first with an IPv4 address is returned.
            if (type == 0x0020 || type == 0x0001)
            {
                // Byte pos+5 is the address family. Non-IPv4 entries are skipped and the loop
                // moves on to later attributes.
                if (attrLen >= 8 && b[pos + 5] == 0x01) // IPv4
                {
                    var xored = type == 0x0020;
                    var port = (b[pos + 6] << 8) | b[pos + 7];
                    // The port is masked with the top 16 bits of the magic cookie (0x2112).
                    if (xored) port ^= 0x2112;
                    var addr = new byte[] { b[pos + 8], b[pos + 9], b[pos + 10], b[pos + 11] };
                    // XOR-MAPPED-ADDRESS masks the IPv4 address with the four magic-cookie bytes
                    // written into the request.
                    if (xored) { addr[0] ^= 0x21; addr[1] ^= 0x12; addr[2] ^= 0xA4; addr[3] ^= 0x42; }
                    return new IPEndPoint(new IPAddress(addr), port);
                }
            }
            // Attribute values are padded to a multiple of 4 bytes, so the step to the next
            // attribute rounds up. For example, attrLen 5 gives (5+3)&~3 = 8, so the next header
            // starts 12 bytes later.
            pos += 4 + ((attrLen + 3) & ~3);
        }
        return null;
    }

    /// <summary>
    /// The STUN test. Reports whether UDP gets in and out of this connection, and whether the router
    /// hands out the same outside port to both servers (the thing that makes peer to peer links fail).
    /// </summary>
    public static async Task<P2pCheck> CheckP2pAsync()
    {
        // Both servers are asked from one socket and one local port, so any difference in the
        // outside ports comes from the router.
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
        var a = await StunAsync(udp, StunServers[0].Host, StunServers[0].Port);
        // This runs after the first server's wait, so a stray late reply from server one is
        // dropped by the transaction id check.
        var b = await StunAsync(udp, StunServers[1].Host, StunServers[1].Port);

        if (a == null && b == null)
            return new P2pCheck(false, null, null, false,
                "No answer from the STUN servers: UDP to the internet may be blocked here, or there is no internet.");
        // Address1 holds whichever server answered.
        if (a == null || b == null)
            return new P2pCheck(true, (a ?? b)!.ToString(), null, false,
                "Only one of two STUN servers answered, so the router could not be compared.");

        // Only ports are compared. Two different public addresses with the same port still count
        // as the same mapping.
        return new P2pCheck(true, a.ToString(), b.ToString(), a.Port == b.Port, null);
    }

    /// <summary>
    /// Reaches this PC's own address through the operating system's WebRTC engine, and puts a data
    /// channel the same way the database app uses, so the cost of the engine itself is visible apart
    /// from the route. No server and no trip across the internet are involved.
    /// </summary>
    public static async Task<(bool Ok, double ConnectMs, double AverageMs, string Error)> LoopbackRtcAsync(DbSettings settings, int questions = 30)
    {
        NativePeer? p = null, d = null;
        try
        {
            var timer = Stopwatch.StartNew();
            p = new NativePeer(Array.Empty<string>(), "127.0.0.1");
            d = new NativePeer(Array.Empty<string>(), "127.0.0.1");
            var pending = new System.Collections.Concurrent.ConcurrentDictionary<int, TaskCompletionSource<string>>();

            d.LocalDescription += (sdp, type) => p.SetRemoteDescription(sdp, type);
            p.LocalDescription += (sdp, type) => d.SetRemoteDescription(sdp, type);
            d.LocalCandidate += (c, mid) => p.AddRemoteCandidate(c, mid);
            p.LocalCandidate += (c, mid) => d.AddRemoteCandidate(c, mid);

            // The answering side serves the questions, exactly as the site talks to the database app
            p.DataChannel += ch =>
            {
                ch.Message += data =>
                {
                    var msg = JsonNode.Parse(System.Text.Encoding.UTF8.GetString(data))!.AsObject();
                    // Queries run off the message callback. Replies can come back out of order and
                    // are matched by id.
                    _ = Task.Run(async () =>
                    {
                        var (ok, result, error) = await LocalDb.RunAsync(settings,
                            (string)msg["query"]!, msg["params"]!.AsObject());
                        var reply = new JsonObject { ["id"] = (int)msg["id"]!, ["ok"] = ok };
                        if (ok) reply["result"] = result; else reply["error"] = error;
                        ch.Send(System.Text.Encoding.UTF8.GetBytes(reply.ToJsonString()));
                    });
                };
            };

            var ask = d.CreateChannel("db");
            // Continuations run asynchronously, so awaiting code does not run on the engine's
            // callback thread.
            var opened = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            ask.Opened += () => opened.TrySetResult();
            ask.Message += data =>
            {
                var text = System.Text.Encoding.UTF8.GetString(data);
                // A reply whose id was already removed after a timeout is dropped.
                if (pending.TryRemove((int)JsonNode.Parse(text)!["id"]!, out var w)) w.TrySetResult(text);
            };

            // Here d makes the offer. The handlers above forward descriptions and candidates
            // in-process, so no signalling server is needed.
            d.SetLocalDescription(null); // gathers candidates, then both descriptions reach the other side
            if (await Task.WhenAny(opened.Task, Task.Delay(8000)) != opened.Task)
                return (false, 0, 0, "The local peer-to-peer test did not open.");
            // Connect time counts from before both peers were created, so peer construction is
            // included.
            var connectMs = timer.Elapsed.TotalMilliseconds;

            var times = new List<double>();
            for (var id = 1; id <= questions; id++)
            {
                var wait = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                pending[id] = wait;
                var one = Stopwatch.StartNew();
                ask.Send(System.Text.Encoding.UTF8.GetBytes(new JsonObject
                {
                    ["id"] = id,
                    ["query"] = "version",
                    ["params"] = new JsonObject()
                }.ToJsonString()));
                // A question with no reply in 5 seconds is forgotten and left out of the average.
                if (await Task.WhenAny(wait.Task, Task.Delay(5000)) != wait.Task) { pending.TryRemove(id, out _); continue; }
                // Only successful answers are timed. Failed ones lower the count but not the
                // average.
                if ((await wait.Task).Contains("\"ok\":true")) times.Add(one.Elapsed.TotalMilliseconds);
            }
            return times.Count == 0
                ? (false, connectMs, 0, "No question was answered over the local peer-to-peer link.")
                : (true, connectMs, times.Average(), null);
        }
        catch (Exception ex)
        {
            return (false, 0, 0, ex.Message);
        }
        finally
        {
            // Each peer is disposed in its own try, so a throw from one does not skip the other.
            try { p?.Dispose(); } catch (Exception) { }
            try { d?.Dispose(); } catch (Exception) { }
        }
    }

    /// <summary>
    /// For example, 0.4 gives "1 ms or less", 250.6 gives "251 ms", and 2345 gives "2.3 seconds".
    /// </summary>
    static string Time(double ms) => ms < 1 ? "1 ms or less" : ms < 1000 ? $"{ms:0} ms" : $"{ms / 1000:0.0} seconds";

    public static MethodResult ThroughWebsite(IReadOnlyList<BenchResult> r, bool longPoll, string? error)
    {
        if (r == null || r.Count == 0)
            return new MethodResult("website", "Through the website", "off", "Not tested",
                "The database is not online yet (switch it on and sign in).", null);
        var one = r[0];
        var many = r.Count > 1 ? r[1] : null;
        // The website check fails only when every question in the first run went unanswered.
        if (one.Failed == one.Requests)
            return new MethodResult("website", "Through the website", "bad", "No answer",
                "Questions did not come back." + (error != null ? " The website said: " + error : ""), null);

        var how = longPoll
            ? "This program keeps a request waiting at the website, so questions are picked up at once"
            : "This program asks the website for work every couple of seconds";

        // An average of 800 ms is good/Fast, 2500 ms is fine/Normal, and 5000 ms is slow/Slow.
        var level = one.AvgMs < 1000 ? "good" : one.AvgMs < 4000 ? "fine" : "slow";
        var headline = one.AvgMs < 1000 ? "Fast" : one.AvgMs < 4000 ? "Normal" : "Slow";
        // Lost questions from both runs count.
        var lost = (many?.Failed ?? 0) + one.Failed;
        var detail = $"About {Time(one.AvgMs)} for an answer. {how}. Nothing is opened on your router; "
            + "answers pass through our website and are kept there for up to 10 minutes."
            + (many != null ? (many.Failed == 0
                ? $" {many.Connections} at the same time were all answered."
                : $" {many.Failed} of {many.Requests} at the same time got no answer.") : "");
        // Any loss caps a good result at fine. Fine and slow results stay as they are.
        if (lost > 0 && level == "good") { level = "fine"; headline = "Fast, a few lost"; }

        return new MethodResult("website", "Through the website", level, headline, detail, one.AvgMs);
    }

    public static MethodResult Direct(string connState, string connText, IReadOnlyList<BenchResult> r, string? routerNote)
    {
        // Direct counts as working only when the state is "direct" and at least one question in
        // the first run was answered.
        if (connState == "direct" && r != null && r.Count > 0 && r[0].Failed < r[0].Requests)
        {
            var one = r[0];
            return new MethodResult("direct", "Direct connection", one.AvgMs < 1000 ? "good" : "fine",
                one.AvgMs < 1000 ? "Fast" : "Normal",
                $"About {Time(one.AvgMs)} for an answer. The website calls this PC straight. Our website does not store the answer. It is in use now. "
                + "Only the website's address may connect, with a key and a certificate check.", one.AvgMs);
        }

        // For example, "Port did not work: timed out" becomes "Tried and failed: timed out".
        var tried = connText.IndexOf("did not work: ", StringComparison.Ordinal);
        // Failure text wins. Otherwise connText is used unless the state is "standard", then the
        // router note, then "Not switched on."
        string note = tried >= 0
            ? "Tried and failed: " + connText[(tried + "did not work: ".Length)..]
            : !string.IsNullOrWhiteSpace(connText) && connState != "standard" ? connText : (routerNote ?? "Not switched on.");
        return new MethodResult("direct", "Direct connection", "off", "Not available",
            note + " It is the fastest way and needs a port on your router. "
            + "Open Settings and choose Automatic or Direct to try it; the program never changes your router on its own in Standard.", null);
    }

    public static MethodResult PeerToPeer(P2pCheck net, (bool Ok, double ConnectMs, double AverageMs, string Error) rtc)
    {
        // An engine failure is reported before any network result, because no route would work
        // without the engine.
        if (!rtc.Ok)
            return new MethodResult("p2p", "Peer to peer (WebRTC)", "bad", "Problem",
                "The connection engine did not work on this PC: " + rtc.Error, null);

        var speed = $"The engine answers in about {Time(rtc.AverageMs)} on this PC (a connection takes {Time(rtc.ConnectMs)} to set up).";

        if (!net.UdpWorks)
            return new MethodResult("p2p", "Peer to peer (WebRTC)", "off", "Won't work here",
                net.Error + " " + speed, null);

        if (net.SameMapping)
            return new MethodResult("p2p", "Peer to peer (WebRTC)", "good", "Works here",
                $"Your router lets a peer in (seen from outside as {net.Address1}), so a direct link between a developer's server and this PC should work, with answers in tens of milliseconds. "
                + $"{speed} No real trip across the internet was measured here. Switch it on under Peer to peer below; the developer's side needs a WebRTC library (we give them a Node connector).",
                rtc.AverageMs);

        // UDP works but Address2 is missing, which means only one STUN server answered.
        if (net.Address2 == null)
            return new MethodResult("p2p", "Peer to peer (WebRTC)", "fine", "Maybe",
                net.Error + " " + speed, rtc.AverageMs);

        return new MethodResult("p2p", "Peer to peer (WebRTC)", "slow", "Won't work here",
            $"Your router uses a different outside port for each peer ({net.Address1} and {net.Address2}), which usually stops two computers from finding each other without a relay. {speed}",
            null);
    }

    /// <remarks>
    /// No route across the internet is timed by this program, so none of the results are ranked against
    /// each other. Only whether each one works here is said.
    /// </remarks>
    public static MethodComparison Compare(MethodResult website, MethodResult direct, MethodResult p2p)
    {
        var all = new List<MethodResult> { website, direct, p2p };
        // "fine" counts as working along with "good".
        var good = all.Where(m => m.Level is "good" or "fine").ToList();

        string verdict, advice;
        // A website result of bad or off sets the verdict whatever the other two say.
        if (website.Level == "bad")
        {
            verdict = "The website path does not answer right now";
            advice = "Check that this PC is online and the database is switched on.";
        }
        else if (website.Level == "off")
        {
            verdict = "Only the local checks could run";
            advice = "Sign in and switch the database on.";
        }
        else
        {
            verdict = $"{good.Count} of 3 methods work well here";
            if (direct.Level is "good" or "fine")
                advice = "Direct is working. The standard way stays as the fallback.";
            else if (website.Level == "good")
                advice = "All good: the standard way is fast. Nothing to do.";
            else
                advice = "It works through our website. Direct or peer to peer may be quicker if they show as available.";
        }

        return new MethodComparison(all, verdict, advice);
    }

    /// <summary>Runs all three checks in turn and gives one report that says what actually works here.</summary>
    public static async Task<MethodComparison> RunAllAsync(
        DbSettings settings,
        Func<Task<bool>>? ask,
        string connState,
        string connText,
        string? askError,
        string? routerNote,
        IProgress<(double, string)> progress,
        CancellationToken ct = default)
    {
        // 1. the way through the website, the same path as a real question
        IReadOnlyList<BenchResult>? web = null;
        progress.Report((0.02, "Testing the way through the website..."));
        if (ask != null)
        {
            // Benchmark progress from 0 to 1 maps onto 0.02 to 0.57. For example, 0.5 reports
            // 0.295.
            var part = new Progress<(double, string)>(p => progress.Report((0.02 + p.Item1 * 0.55, "Testing the way through the website...")));
            var runs = await Benchmark.RunAsync(() => Task.FromResult(true), ask, "website", part, ct);
            // The first two results are dropped. After that, index 0 is read as single questions
            // and index 1 as concurrent ones.
            web = runs.Skip(2).ToList();
        }

        // Cancellation is checked only between steps. The STUN and loopback checks are not given
        // the token.
        ct.ThrowIfCancellationRequested();

        // 2. whether this PC can be reached across the internet at all (STUN)
        progress.Report((0.60, "Checking whether this PC can make a peer-to-peer link..."));
        var net = await CheckP2pAsync();
        ct.ThrowIfCancellationRequested();

        // 3. the same WebRTC engine the site uses for direct and peer to peer
        progress.Report((0.80, "Measuring the peer-to-peer engine on this PC..."));
        var rtc = await LoopbackRtcAsync(settings);

        progress.Report((1.0, "Done"));
        return Compare(ThroughWebsite(web, settings.LongPoll, askError), Direct(connState, connText, web, routerNote), PeerToPeer(net, rtc));
    }
}
