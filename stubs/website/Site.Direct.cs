// The website's direct side, and the router (UPnP) stand-in.
//
// data_probe calls the program's direct listener the way the website does from the internet:
// https://127.0.0.1:<registered port>/ping with the probe word, trusting the certificate only when
// its key's pin is the registered one. A question for a source registered with a direct port goes
// to that listener's /ask with the registered key (AskDirectAsync) instead of the queue.
//
// The router stand-in answers the SSDP search on a UDP port of 127.0.0.1 (RouterPort: a free one,
// or the one given as --router 127.0.0.1:1901) with a device description at
// {Address}/router/desc.xml, and the SOAP calls Upnp.cs makes at /router/control
// (GetExternalIPAddress, AddPortMapping, DeletePortMapping), keeping the mappings it was given
// (GET /router/mappings lists them). The program's search is pointed at it with
// BELTEZA_UPNP=127.0.0.1:<RouterPort>.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace Website;

/// <summary>One port mapping the router holds.</summary>
public sealed record Mapping(string Protocol, int Port, string Client, string Description, int Lease);

public sealed partial class Site
{
    /// <summary>The router's mappings, by protocol and external port.</summary>
    public readonly Dictionary<(string Protocol, int Port), Mapping> Mappings = new();
    public int RouterPort;
    /// <summary>The router's address on the internet: a documentation address, never reached.</summary>
    public const string ExternalAddress = "203.0.113.7";
    /// <summary>Set by a test: the way in from the internet is shut, as when the router does not forward.</summary>
    public volatile bool ProbeBlocked;
    /// <summary>How many questions a direct listener's /ask answered.</summary>
    public int DirectAnswers;
    /// <summary>Each registered source's direct entry (port, pin, key), by account and source name.</summary>
    private readonly Dictionary<(Account, string), JsonObject> _direct = new();

    partial void MapDirect(WebApplication app)
    {
        StartRouter(app);
        app.MapGet("/router/desc.xml", () => Results.Content(RouterDescription, "text/xml"));
        app.MapPost("/router/control", (Delegate)RouterControl);
        app.MapGet("/router/mappings", () =>
        {
            lock (Gate) return Results.Json(new JsonArray(Mappings.Values.Select(m => (JsonNode)new JsonObject
            { ["protocol"] = m.Protocol, ["port"] = m.Port, ["client"] = m.Client, ["description"] = m.Description }).ToArray()));
        });
        // The data area answers data_register; the direct entries are kept here as well.
        if (Actions.TryGetValue("data_register", out var register))
            Actions["data_register"] = c => { RememberDirect(c); return register(c); };
        Actions["data_probe"] = Probe;
    }

    private void RememberDirect(Call c)
    {
        lock (Gate)
        {
            foreach (var k in _direct.Keys.Where(k => k.Item1 == c.User).ToList()) _direct.Remove(k);
            foreach (var s in (c.Body["sources"] as JsonArray ?? new()).OfType<JsonObject>())
                if (s["direct"] is JsonObject d) _direct[(c.User!, (string?)s["name"] ?? "")] = (JsonObject)d.DeepClone();
        }
    }

    private JsonObject? DirectOf(Account a, string? source)
    {
        lock (Gate) return _direct.GetValueOrDefault((a, source ?? ""));
    }

    /// <summary>Calls the program's listener, trusting its certificate only by the registered pin.</summary>
    private static async Task<HttpResponseMessage> CallDirect(JsonObject d, HttpRequestMessage req, CancellationToken ct = default)
    {
        var handler = new SocketsHttpHandler();
        handler.SslOptions.RemoteCertificateValidationCallback = (_, cert, _, _) => cert is X509Certificate2 c2 &&
            Convert.ToBase64String(SHA256.HashData(c2.PublicKey.ExportSubjectPublicKeyInfo())) == (string?)d["pin"];
        using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(8) };
        req.RequestUri = new Uri($"https://127.0.0.1:{(int?)d["port"]}{req.RequestUri}", UriKind.Absolute);
        return await http.SendAsync(req, ct);
    }

    private async Task<IResult> Probe(Call c)
    {
        var d = DirectOf(c.User!, (string?)c.Body["source"]);
        if (d == null) return Ok(new JsonObject { ["reachable"] = false, ["error"] = "This computer has registered no direct port for that database." });
        var port = (int?)d["port"];
        if (ProbeBlocked) return Ok(new JsonObject { ["reachable"] = false, ["error"] = $"Nothing answered on port {port} from the internet." });
        var started = DateTime.UtcNow;
        try
        {
            var req = new HttpRequestMessage(HttpMethod.Get, new Uri("/ping", UriKind.Relative));
            req.Headers.Add("X-WELVALIO-Probe", (string?)c.Body["nonce"] ?? "");
            using var r = await CallDirect(d, req);
            if (!r.IsSuccessStatusCode)
                return Ok(new JsonObject { ["reachable"] = false, ["error"] = $"Port {port} answered, but turned the website away ({(int)r.StatusCode})." });
            return Ok(new JsonObject
            {
                ["reachable"] = true, ["ms"] = (int)(DateTime.UtcNow - started).TotalMilliseconds,
                ["seen_as"] = $"{c.Http.Connection.RemoteIpAddress?.MapToIPv4()}:{port}",
            });
        }
        catch (HttpRequestException ex) when (ex.InnerException is System.Security.Authentication.AuthenticationException)
        {
            return Ok(new JsonObject { ["reachable"] = false, ["error"] = $"Something else answers on port {port}: its certificate is not the registered one." });
        }
        catch (Exception)
        {
            return Ok(new JsonObject { ["reachable"] = false, ["error"] = $"Nothing answered on port {port} from the internet." });
        }
    }

    /// <summary>
    /// Asks a source registered with a direct port straight at its /ask: {ok, result | error}, or
    /// null when it has none or the listener would not answer (the question is then queued).
    /// </summary>
    public async Task<JsonObject?> AskDirectAsync(Account a, string source, string query, JsonObject ps, CancellationToken ct = default)
    {
        var d = DirectOf(a, source);
        if (d == null || ProbeBlocked) return null;
        try
        {
            var req = new HttpRequestMessage(HttpMethod.Post, new Uri("/ask", UriKind.Relative))
            {
                Content = new StringContent(new JsonObject { ["source"] = source, ["query"] = query, ["params"] = ps.DeepClone() }.ToJsonString()),
            };
            req.Headers.Authorization = new("Bearer", (string?)d["key"]);
            using var r = await CallDirect(d, req, ct);
            if (r.StatusCode is not (HttpStatusCode.OK or HttpStatusCode.UnprocessableEntity)) return null;
            var o = JsonNode.Parse(await r.Content.ReadAsStringAsync(ct))!.AsObject();
            Interlocked.Increment(ref DirectAnswers);
            return (bool?)o["ok"] == true
                ? new JsonObject { ["ok"] = true, ["result"] = o["result"]?.DeepClone(), ["direct"] = true }
                : new JsonObject { ["ok"] = false, ["error"] = (string?)o["error"], ["direct"] = true };
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested) { return null; }
    }

    // ----- the router stand-in -----

    private void StartRouter(WebApplication app)
    {
        var args = Environment.GetCommandLineArgs();
        var at = Array.IndexOf(args, "--router") is var i and >= 0 && i + 1 < args.Length ? IPEndPoint.Parse(args[i + 1]) : new IPEndPoint(IPAddress.Loopback, 0);
        var udp = new UdpClient(at);
        RouterPort = ((IPEndPoint)udp.Client.LocalEndPoint!).Port;
        var stop = app.Lifetime.ApplicationStopping;
        stop.Register(udp.Dispose);
        _ = Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested)
            {
                UdpReceiveResult r;
                try { r = await udp.ReceiveAsync(stop); }
                catch (Exception) { break; }
                if (!Encoding.ASCII.GetString(r.Buffer).StartsWith("M-SEARCH")) continue;
                // The answer goes back to the asker alone, on this machine.
                var reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=120\r\n" +
                    "ST: urn:schemas-upnp-org:device:InternetGatewayDevice:1\r\nUSN: uuid:router-stand-in::urn:schemas-upnp-org:device:InternetGatewayDevice:1\r\n" +
                    $"LOCATION: {Address}/router/desc.xml\r\nSERVER: stand-in UPnP/1.1\r\n\r\n");
                try { await udp.SendAsync(reply, r.RemoteEndPoint); } catch (Exception) { }
            }
        });
    }

    private const string RouterDescription =
        "<?xml version=\"1.0\"?><root xmlns=\"urn:schemas-upnp-org:device-1-0\"><device>" +
        "<deviceType>urn:schemas-upnp-org:device:InternetGatewayDevice:1</deviceType><friendlyName>Router stand-in</friendlyName>" +
        "<deviceList><device><deviceType>urn:schemas-upnp-org:device:WANDevice:1</deviceType><deviceList><device>" +
        "<deviceType>urn:schemas-upnp-org:device:WANConnectionDevice:1</deviceType><serviceList><service>" +
        "<serviceType>urn:schemas-upnp-org:service:WANIPConnection:1</serviceType><serviceId>urn:upnp-org:serviceId:WANIPConn1</serviceId>" +
        "<controlURL>/router/control</controlURL></service></serviceList></device></deviceList></device></deviceList></device></root>";

    private async Task<IResult> RouterControl(HttpContext h)
    {
        XElement call;
        try { call = XDocument.Parse(await new StreamReader(h.Request.Body).ReadToEndAsync()).Descendants().First(e => e.Name.LocalName == "Body").Elements().First(); }
        catch (Exception) { return SoapFault(402, "Invalid Args"); }
        string Arg(string name) => call.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value ?? "";
        var action = call.Name.LocalName;
        var key = (Arg("NewProtocol").ToUpperInvariant(), int.TryParse(Arg("NewExternalPort"), out var p) ? p : 0);
        lock (Gate)
            switch (action)
            {
                case "GetExternalIPAddress":
                    return SoapAnswer(call, $"<NewExternalIPAddress>{ExternalAddress}</NewExternalIPAddress>");
                case "AddPortMapping":
                    if (key.Item2 is < 1 or > 65535 || key.Item1 is not ("TCP" or "UDP")) return SoapFault(402, "Invalid Args");
                    if (Mappings.TryGetValue(key, out var had) && had.Client != Arg("NewInternalClient")) return SoapFault(718, "ConflictInMappingEntry");
                    Mappings[key] = new Mapping(key.Item1, key.Item2, Arg("NewInternalClient"), Arg("NewPortMappingDescription"), int.TryParse(Arg("NewLeaseDuration"), out var l) ? l : 0);
                    return SoapAnswer(call, "");
                case "DeletePortMapping":
                    return Mappings.Remove(key) ? SoapAnswer(call, "") : SoapFault(714, "NoSuchEntryInArray");
                default:
                    return SoapFault(401, "Invalid Action");
            }
    }

    private static IResult SoapAnswer(XElement call, string inner) => Results.Content(
        "<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><s:Body>" +
        $"<u:{call.Name.LocalName}Response xmlns:u=\"{call.Name.NamespaceName}\">{inner}</u:{call.Name.LocalName}Response></s:Body></s:Envelope>", "text/xml");

    private static IResult SoapFault(int code, string text) => Results.Content(
        "<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><s:Fault><faultcode>s:Client</faultcode>" +
        "<faultstring>UPnPError</faultstring><detail><UPnPError xmlns=\"urn:schemas-upnp-org:control-1-0\">" +
        $"<errorCode>{code}</errorCode><errorDescription>{text}</errorDescription></UPnPError></detail></s:Fault></s:Body></s:Envelope>", "text/xml", statusCode: 500);
}
