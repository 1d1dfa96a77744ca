using System.Net;
using System.Net.Sockets;

namespace BelteZa;

/// <summary>
/// Who may knock on the direct listener. The port is on every interface, and the handler asks
/// this of every request.
///
/// Entries are an address, a subnet, or a name. A name is looked up at the moment of the
/// request, because the answer is the thing that matters: a name written down would be wrong
/// the day it points somewhere else. The answers are held for a few minutes, so ordinary
/// traffic costs little and a change in the DNS is followed within that time.
/// </summary>
public static class IpAllow
{
    /// <summary>
    /// Shared by all requests and guarded by a lock, because requests are served concurrently.
    /// </summary>
    private static readonly Dictionary<string, (DateTime At, IPAddress[] Addrs)> HostCache
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Returns the entry in canonical form, or null if it is not an address, a subnet, or a name.</summary>
    public static string? Parse(string raw)
    {
        var s = raw.Trim();
        if (s.Length == 0 || s.Length > 200) return null;

        if (s.Contains('/'))
        {
            // Split at the first slash only; "a/b/c" leaves "b/c" as the bit count, which fails to
            // parse.
            var parts = s.Split('/', 2);
            if (!IPAddress.TryParse(parts[0], out var net) || !int.TryParse(parts[1], out var bits)) return null;
            var max = net.AddressFamily == AddressFamily.InterNetwork ? 32 : 128;
            return bits < 0 || bits > max ? null : $"{net}/{bits}";
        }

        // An IPv4 address written in its IPv6 form (::ffff:a.b.c.d) is the IPv4 address.
        if (IPAddress.TryParse(s, out var ip)) return (ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip).ToString();

        // Not a number, so it is a name. A name with a space in it is a mistake, not a host.
        if (Uri.CheckHostName(s) != UriHostNameType.Dns || s.Contains(' ')) return null;
        return s.ToLowerInvariant();
    }

    public static bool Allows(IPAddress? remote, IEnumerable<string> entries,
        Func<string, IPAddress[]>? resolver = null)
    {
        if (remote is null) return false;
        // An IPv4 caller on a dual-stack socket arrives as ::ffff:a.b.c.d. Mapping it to four
        // bytes lets IPv4 entries match it.
        if (remote.IsIPv4MappedToIPv6) remote = remote.MapToIPv4();
        foreach (var raw in entries)
        {
            // Entries are parsed again on every call. One that does not parse is skipped rather
            // than treated as an error.
            var e = Parse(raw);
            if (e is null) continue;
            if (e.Contains('/') && InNetwork(remote, e)) return true;
            if (e.Contains('/')) continue;
            if (IPAddress.TryParse(e, out var one))
            {
                // A single IPv4 address is exact (/32); a single IPv6 address admits its whole
                // /64.
                if (InNetwork(remote, one.AddressFamily == AddressFamily.InterNetwork ? e + "/32" : e + "/64"))
                    return true;
                continue;
            }
            // A name matches when any of its addresses matches. A failed lookup yields no
            // addresses and so no match.
            foreach (var a in Resolve(e, resolver))
                if (InNetwork(remote, a.AddressFamily == AddressFamily.InterNetwork ? a + "/32" : a + "/64"))
                    return true;
        }
        return false;
    }

    private static IPAddress[] Resolve(string host, Func<string, IPAddress[]>? resolver)
    {
        lock (HostCache)
        {
            // Failures are cached too, so an unreachable DNS is asked at most once per name every
            // 5 minutes.
            if (HostCache.TryGetValue(host, out var hit) && DateTime.UtcNow - hit.At < TimeSpan.FromMinutes(5))
                return hit.Addrs;
            IPAddress[] addrs;
            // The lookup runs inside the lock, so other requests wait for it.
            try { addrs = (resolver ?? Dns.GetHostAddresses)(host); }
            catch (Exception) { addrs = Array.Empty<IPAddress>(); }
            HostCache[host] = (DateTime.UtcNow, addrs);
            return addrs;
        }
    }

    /// <summary>Resolves an entry for display in the list, which is the only time the answer is worth seeing.</summary>
    public static IPAddress[] Lookup(string host)
    {
        // Bypasses the cache and leaves it untouched.
        try { return Dns.GetHostAddresses(host); } catch (Exception) { return Array.Empty<IPAddress>(); }
    }

    /// <summary>Forget what names meant, so the next request asks the DNS afresh.</summary>
    public static void ForgetCache() { lock (HostCache) HostCache.Clear(); }

    private static bool InNetwork(IPAddress ip, string cidr)
    {
        var parts = cidr.Split('/');
        if (!IPAddress.TryParse(parts[0], out var net) || !int.TryParse(parts[1], out var bits)) return false;
        // A subnet written in IPv6 form (::ffff:a.b.c.d/104) counts its bits over sixteen bytes,
        // so an IPv4 caller is compared in that form.
        if (net.IsIPv4MappedToIPv6 && ip.AddressFamily == AddressFamily.InterNetwork) ip = ip.MapToIPv6();
        var a = ip.GetAddressBytes();
        var n = net.GetAddressBytes();
        // An IPv4 address never matches an IPv6 network, nor the reverse.
        if (a.Length != n.Length) return false;
        // Example: /20 gives whole = 2 and rest = 4. The first two bytes must be equal, then the
        // third is compared under mask 0xF0. bits equal to the family's maximum ends at rest == 0
        // without reading past the array.
        int whole = bits / 8, rest = bits % 8;
        for (int i = 0; i < whole; i++) if (a[i] != n[i]) return false;
        if (rest == 0) return true;
        byte mask = (byte)(0xFF << (8 - rest));
        return (a[whole] & mask) == (n[whole] & mask);
    }
}
