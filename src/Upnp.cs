using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;

namespace BelteZa;

/// <summary>
/// Opens and closes a port on the local router. It is the plumbing any consumer gateway speaks,
/// SSDP to find it and a little SOAP over XML to use it.
/// </summary>
public sealed class Upnp
{
    public string ControlUrl { get; private set; } = "";
    public string ServiceType { get; private set; } = "";
    public IPAddress Gateway { get; private set; } = IPAddress.None;
    public IPAddress LocalAddress { get; private set; } = IPAddress.None;

    /// <summary>Sends the search once and listens until a gateway has answered or the time runs out.</summary>
    public static async Task<Upnp?> DiscoverAsync(int waitMs = 3000)
    {
        // The SSDP multicast group and port. MX: 2 lets a device wait up to 2 seconds before
        // answering, which the default 3000 ms wait covers.
        var msg = Encoding.ASCII.GetBytes(
            "M-SEARCH * HTTP/1.1\r\n" +
            "HOST: 239.255.255.250:1900\r\n" +
            "MAN: \"ssdp:discover\"\r\n" +
            "MX: 2\r\n" +
            "ST: urn:schemas-upnp-org:device:InternetGatewayDevice:1\r\n\r\n");
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0)) { EnableBroadcast = true };
        // BELTEZA_UPNP ("127.0.0.1:1901") sends the search to that address alone, such as a router
        // stand-in on this machine; without it the search goes to the multicast group as usual.
        var to = Environment.GetEnvironmentVariable("BELTEZA_UPNP") is { Length: > 0 } at ? IPEndPoint.Parse(at) : new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900);
        await udp.SendAsync(msg, msg.Length, to);

        var deadline = DateTime.UtcNow.AddMilliseconds(waitMs);
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(4) };
        while (DateTime.UtcNow < deadline)
        {
            UdpReceiveResult r;
            // Each receive is bounded by the time left, so the whole search ends at the deadline; the
            // time left is taken as zero once it has run out, as the constructor refuses less.
            using var cts = new CancellationTokenSource(TimeSpan.FromTicks(Math.Max(0, (deadline - DateTime.UtcNow).Ticks)));
            try { r = await udp.ReceiveAsync(cts.Token); }
            catch (OperationCanceledException) { break; }
            catch (SocketException) { break; }

            var text = Encoding.ASCII.GetString(r.Buffer);
            var loc = text.Split("\r\n").FirstOrDefault(l => l.StartsWith("LOCATION:", StringComparison.OrdinalIgnoreCase));
            // "LOCATION:" is 9 characters, so loc[9..] is the URL.
            if (loc == null || !Uri.TryCreate(loc[9..].Trim(), UriKind.Absolute, out var uri)) continue;

            try
            {
                // A responder whose description cannot be fetched or holds no WAN connection
                // service is passed over, and listening continues.
                var upnp = ParseDescription(await http.GetStringAsync(uri), uri);
                if (upnp == null) continue;
                upnp.Gateway = r.RemoteEndPoint.Address;
                upnp.LocalAddress = LocalAddressToward(r.RemoteEndPoint.Address);
                return upnp;
            }
            catch (Exception) { /* another responder might still answer sensibly */ }
        }
        return null;
    }

    /// <summary>The part of a device description that can be taken apart without touching the network.</summary>
    public static Upnp? ParseDescription(string xml, Uri location)
    {
        // Matched on local name so any namespace prefix is accepted. The first WANIPConnection or
        // WANPPPConnection service with a control URL wins.
        foreach (var service in XDocument.Parse(xml).Descendants().Where(e => e.Name.LocalName == "service"))
        {
            var type = service.Elements().FirstOrDefault(e => e.Name.LocalName == "serviceType")?.Value ?? "";
            var control = service.Elements().FirstOrDefault(e => e.Name.LocalName == "controlURL")?.Value;
            if (control == null) continue;
            if (!type.Contains("WANIPConnection") && !type.Contains("WANPPPConnection")) continue;
            return new Upnp
            {
                ServiceType = type,
                ControlUrl = new Uri(location, control).ToString(),
            };
        }
        return null;
    }

    // The address this machine would use to reach the gateway. Connecting a datagram socket sends
    // nothing: it only asks the stack which interface and source address the route would pick.
    private static IPAddress LocalAddressToward(IPAddress remote)
    {
        // Returns IPAddress.None when no IPv4 route to the gateway is found.
        try { using var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp); s.Connect(remote, 1900); return ((IPEndPoint)s.LocalEndPoint!).Address; }
        catch (Exception) { return IPAddress.None; }
    }

    private async Task<string> Soap(string action, string args)
    {
        var body =
            "<?xml version=\"1.0\"?>" +
            "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\">" +
            $"<s:Body><u:{action} xmlns:u=\"{ServiceType}\">{args}</u:{action}></s:Body></s:Envelope>";
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };
        using var req = new HttpRequestMessage(HttpMethod.Post, ControlUrl) { Content = new StringContent(body, Encoding.UTF8, "text/xml") };
        // UPnP requires the quoted "serviceType#action" value. It is added without validation so
        // it goes out exactly as written.
        req.Headers.TryAddWithoutValidation("SOAPAction", $"\"{ServiceType}#{action}\"");
        using var res = await http.SendAsync(req);
        var text = await res.Content.ReadAsStringAsync();
        // A refusal comes back as a non-success status with a SOAP fault. Its errorDescription
        // becomes the exception text when present.
        if (!res.IsSuccessStatusCode) throw new InvalidOperationException(ErrorText(text) ?? $"The router answered {(int)res.StatusCode}.");
        return text;
    }

    /// <summary>The router gets to explain a refusal, and "ConflictInMappingEntry" means something different from a yes.</summary>
    public static string? ErrorText(string xml)
    {
        try { return XDocument.Parse(xml).Descendants().FirstOrDefault(e => e.Name.LocalName == "errorDescription")?.Value; }
        catch (Exception) { return null; }
    }

    /// <summary>The address the router shows to the outside world.</summary>
    public async Task<IPAddress?> ExternalAddressAsync()
    {
        var xml = await Soap("GetExternalIPAddress", "");
        var text = XDocument.Parse(xml).Descendants().FirstOrDefault(e => e.Name.LocalName == "NewExternalIPAddress")?.Value;
        return IPAddress.TryParse(text, out var ip) ? ip : null;
    }

    public static bool IsShared(IPAddress ip)
    {
        var b = ip.GetAddressBytes();
        if (b.Length != 4) return false;
        // IPv4 ranges not routed on the public internet: 0/8, 10/8, 100.64/10, 127/8, 169.254/16,
        // 172.16/12 and 192.168/16. Any IPv6 address returns false.
        return b[0] == 10 || b[0] == 127
            || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
            || (b[0] == 192 && b[1] == 168)
            || (b[0] == 100 && b[1] >= 64 && b[1] <= 127)
            || (b[0] == 169 && b[1] == 254)
            || b[0] == 0;
    }

    /// <summary>
    /// An empty NewRemoteHost means any remote host. External and internal port are the same,
    /// pointed at LocalAddress. The router drops the mapping once leaseSeconds have passed, an hour
    /// by default.
    /// </summary>
    public Task OpenAsync(int port, string description = "BelteZa direct access", int leaseSeconds = 3600, string protocol = "TCP") =>
        Soap("AddPortMapping",
            $"<NewRemoteHost></NewRemoteHost><NewExternalPort>{port}</NewExternalPort>" +
            $"<NewProtocol>{protocol}</NewProtocol><NewInternalPort>{port}</NewInternalPort>" +
            $"<NewInternalClient>{LocalAddress}</NewInternalClient><NewEnabled>1</NewEnabled>" +
            $"<NewPortMappingDescription>{System.Security.SecurityElement.Escape(description)}</NewPortMappingDescription>" +
            $"<NewLeaseDuration>{leaseSeconds}</NewLeaseDuration>");

    /// <summary>
    /// Port and protocol must match those used to open the mapping.
    /// </summary>
    public Task CloseAsync(int port, string protocol = "TCP") =>
        Soap("DeletePortMapping",
            $"<NewRemoteHost></NewRemoteHost><NewExternalPort>{port}</NewExternalPort><NewProtocol>{protocol}</NewProtocol>");
}
