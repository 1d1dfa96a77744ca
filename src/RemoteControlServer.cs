using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace BelteZa.Remote;

/// <summary>
/// Remote control: this PC's screen, shown to a visitor. Two browsers do the work with WebRTC:
/// the owner's Chrome opens the host page (HostUrl) and shares the screen, and the visitor opens
/// the link, which the website puts behind its passcode and hands to this server like any other
/// site on Port. The server only serves both pages and passes their signalling between them:
/// each side posts messages and collects the other side's with a held GET.
/// </summary>
public sealed class RemoteControlServer : IDisposable
{
    // Under the 20 seconds the website's forwarded requests may take.
    static readonly TimeSpan Hold = TimeSpan.FromSeconds(15);
    const int MaxBody = 64 * 1024, MaxVisitors = 8;
    const string Ice = "[{urls:['stun:stun.l.google.com:19302','stun:stun1.l.google.com:19302']}]";

    sealed class Mailbox
    {
        public readonly Channel<JsonObject> Items = Channel.CreateBounded<JsonObject>(
            new BoundedChannelOptions(256) { FullMode = BoundedChannelFullMode.DropOldest });
        public DateTime Seen = DateTime.UtcNow;
        public bool Greeted;
    }

    readonly HttpListener _listener = new();
    readonly CancellationTokenSource _stop = new();
    // The host page's address carries this key: visitors reach the same port through the link,
    // and must not get the host's page or speak as the host.
    readonly string _key = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
    readonly Mailbox _host = new();
    readonly ConcurrentDictionary<string, Mailbox> _visitors = new();

    public int Port { get; }
    public string HostUrl => $"http://127.0.0.1:{Port}/host/{_key}";
    /// <summary>The visitor's link, shown on the host page.</summary>
    public string LinkUrl { get; set; } = "";
    /// <summary>The passcode the website asks the visitor for, shown on the host page.</summary>
    public string Passcode { get; set; } = "";
    public event Action<string>? Log;

    public RemoteControlServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _listener.Start();
        _ = Task.Run(Loop);
    }

    async Task Loop()
    {
        while (!_stop.IsCancellationRequested)
        {
            HttpListenerContext c;
            try { c = await _listener.GetContextAsync(); }
            catch { break; } // listener closed
            // Held GETs wait on their own tasks, so the next request is taken at once.
            _ = Task.Run(() => Handle(c));
        }
    }

    async Task Handle(HttpListenerContext c)
    {
        try
        {
            var path = c.Request.Url?.AbsolutePath ?? "/";
            var post = c.Request.HttpMethod == "POST";
            var hostPath = "/host/" + _key;
            if (path is "/" or "/index.html" && !post) Send(c, 200, "text/html", VisitorPage(NewVisitor()));
            else if (path == "/signal" && _visitors.TryGetValue(c.Request.QueryString["id"] ?? "", out var me))
            {
                me.Seen = DateTime.UtcNow;
                if (!post) { await Collect(c, me); return; }
                var m = Read(c);
                if (m == null) { Send(c, 400, "text/plain", "bad message"); return; }
                m["from"] = c.Request.QueryString["id"];
                if (!me.Greeted) { me.Greeted = true; Log?.Invoke("A visitor opened the remote control page."); }
                _host.Items.Writer.TryWrite(m);
                Send(c, 200, "application/json", "{}");
            }
            else if (Same(path, hostPath) && !post) Send(c, 200, "text/html", HostPage());
            else if (Same(path, hostPath + "/signal"))
            {
                if (!post) { await Collect(c, _host); return; }
                var m = Read(c);
                if (m == null || !_visitors.TryGetValue((string?)m["to"] ?? "", out var to))
                { Send(c, 404, "text/plain", "no such visitor"); return; }
                m.Remove("to");
                to.Items.Writer.TryWrite(m);
                Send(c, 200, "application/json", "{}");
            }
            else Send(c, 404, "text/plain", "not found");
        }
        catch { try { c.Response.StatusCode = 500; c.Response.Close(); } catch { } }
    }

    // Compared in constant time, as the key is all that keeps a visitor off the host page.
    static bool Same(string a, string b) =>
        CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));

    /// <summary>Each load of the visitor page is a visitor of its own; visitors that stopped
    /// asking for a minute (a closed tab) make room.</summary>
    string NewVisitor()
    {
        foreach (var (k, v) in _visitors)
            if (DateTime.UtcNow - v.Seen > TimeSpan.FromMinutes(1)) _visitors.TryRemove(k, out _);
        var id = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
        if (_visitors.Count < MaxVisitors) _visitors[id] = new Mailbox();
        return id;
    }

    /// <summary>Answers with the waiting messages as a JSON array, holding the request until one
    /// comes or the hold ends (then the array is empty).</summary>
    async Task Collect(HttpListenerContext c, Mailbox box)
    {
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
        wait.CancelAfter(Hold);
        try { await box.Items.Reader.WaitToReadAsync(wait.Token); } catch (OperationCanceledException) { }
        var list = new JsonArray();
        while (box.Items.Reader.TryRead(out var m)) list.Add(m);
        Send(c, 200, "application/json", list.ToJsonString());
    }

    static JsonObject? Read(HttpListenerContext c)
    {
        if (c.Request.ContentLength64 > MaxBody) return null;
        using var reader = new StreamReader(c.Request.InputStream, Encoding.UTF8);
        var text = reader.ReadToEnd();
        try { return text.Length <= MaxBody ? JsonNode.Parse(text) as JsonObject : null; } catch { return null; }
    }

    static void Send(HttpListenerContext c, int status, string type, string body)
    {
        try
        {
            var bytes = Encoding.UTF8.GetBytes(body);
            c.Response.StatusCode = status;
            c.Response.ContentType = type + "; charset=utf-8";
            c.Response.ContentLength64 = bytes.Length;
            c.Response.AddHeader("Cache-Control", "no-store");
            c.Response.OutputStream.Write(bytes);
        }
        finally { try { c.Response.Close(); } catch { } }
    }

    const string Css = "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\"><style>" +
        "html,body{margin:0;height:100%;background:#1b2329;color:#e8f1f6;font:15px system-ui,Segoe UI,sans-serif}" +
        "#bar{padding:10px 14px;background:#0e171d}main{padding:24px;max-width:640px}" +
        "video{display:block;width:100%;height:calc(100% - 40px);background:#000}" +
        "button{background:#2a7fff;color:#fff;border:0;border-radius:6px;padding:10px 18px;font-size:16px;cursor:pointer}" +
        "code{background:#0e171d;padding:2px 6px;border-radius:4px;user-select:all}</style>";

    // Both pages send and collect JSON messages: {type: hello|offer|answer|candidate|bye, ...}.
    const string Common = "var ICE=" + Ice + ";function say(t){document.getElementById('say').textContent=t}" +
        "async function collect(url,handle){for(;;){try{var r=await fetch(url);" +
        "if(!r.ok){say('This remote control session has ended.');return}" +
        "for(var m of await r.json())await handle(m)}catch(e){await new Promise(f=>setTimeout(f,2000))}}}";

    static string VisitorPage(string id) =>
        "<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\"><title>Remote screen</title>" + Css +
        "</head><body><div id=\"bar\"><span id=\"say\">Waiting for the PC to share its screen...</span></div>" +
        "<video id=\"v\" autoplay playsinline muted></video><script>" + Common +
        $"var url='signal?id={id}',pc=null;" +
        "function send(m){return fetch(url,{method:'POST',body:JSON.stringify(m)})}" +
        "collect(url,async function(m){" +
        "if(m.type=='offer'){if(pc)pc.close();pc=new RTCPeerConnection({iceServers:ICE});" +
        "pc.ontrack=function(e){document.getElementById('v').srcObject=e.streams[0];say('You see the PC\\'s screen.')};" +
        "pc.onicecandidate=function(e){if(e.candidate)send({type:'candidate',candidate:e.candidate})};" +
        "await pc.setRemoteDescription({type:'offer',sdp:m.sdp});var a=await pc.createAnswer();" +
        "await pc.setLocalDescription(a);send({type:'answer',sdp:a.sdp})}" +
        "else if(m.type=='candidate'&&pc)await pc.addIceCandidate(m.candidate);" +
        "else if(m.type=='bye'){if(pc)pc.close();pc=null;say('The PC stopped sharing its screen.')}});" +
        "send({type:'hello'});addEventListener('pagehide',function(){navigator.sendBeacon(url,JSON.stringify({type:'bye'}))});" +
        "</script></body></html>";

    string HostPage()
    {
        var link = WebUtility.HtmlEncode(LinkUrl);
        return "<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\"><title>Remote control - BelteZa</title>" + Css +
            "</head><body><main><h2>Remote control</h2>" +
            $"<p>The visitor opens <code>{link}</code> and types the passcode <code>{WebUtility.HtmlEncode(Passcode)}</code>.</p>" +
            "<p><button id=\"share\">Share my screen</button></p><p id=\"say\">Nothing is shared yet.</p>" +
            "<p>Keep this tab open while the visitor watches. Stop the link in BelteZa to end it.</p></main><script>" + Common +
            $"var url='/host/{_key}/signal',stream=null,peers={{}},waiting=new Set();" +
            "function send(m){return fetch(url,{method:'POST',body:JSON.stringify(m)})}" +
            "function count(){var n=Object.keys(peers).length;say(stream?(n?n+' visitor(s) see your screen.':'Your screen is shared. Waiting for the visitor...'):'Nothing is shared yet.')}" +
            "async function offer(v){if(peers[v])peers[v].close();var pc=peers[v]=new RTCPeerConnection({iceServers:ICE});" +
            "stream.getTracks().forEach(function(t){pc.addTrack(t,stream)});" +
            "pc.onicecandidate=function(e){if(e.candidate)send({to:v,type:'candidate',candidate:e.candidate})};" +
            "var o=await pc.createOffer();await pc.setLocalDescription(o);send({to:v,type:'offer',sdp:o.sdp});count()}" +
            "document.getElementById('share').onclick=async function(){try{" +
            "stream=await navigator.mediaDevices.getDisplayMedia({video:true,audio:false})}catch(e){say('The screen was not shared: '+e.message);return}" +
            "stream.getVideoTracks()[0].onended=function(){for(var v in peers){peers[v].close();send({to:v,type:'bye'})}peers={};stream=null;count()};" +
            "waiting.forEach(offer);count()};" +
            "collect(url,async function(m){var v=m.from;" +
            "if(m.type=='hello'){waiting.add(v);if(stream)await offer(v)}" +
            "else if(m.type=='answer'&&peers[v])await peers[v].setRemoteDescription({type:'answer',sdp:m.sdp});" +
            "else if(m.type=='candidate'&&peers[v])await peers[v].addIceCandidate(m.candidate);" +
            "else if(m.type=='bye'){waiting.delete(v);if(peers[v])peers[v].close();delete peers[v];count()}});" +
            "</script></body></html>";
    }

    public void Dispose()
    {
        // Cancelling first lets held requests answer; closing the listener ends the loop.
        _stop.Cancel();
        try { _listener.Close(); } catch { }
    }
}
