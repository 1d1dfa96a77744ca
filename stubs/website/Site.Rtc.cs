// The website's WebRTC relay. A visitor's browser hands the website an offer; the owner's program
// picks it up ("offers" of poll for a link, "rtc" items of data_next for a database), answers
// ("answer" / data_rtc_answer) and trades candidates ("candidate", "candidates" /
// data_rtc_exchange) until the two connect; "close" ends the relay. The visitor's side:
//
//   POST /rtc/offer       {"link": code, "sdp", "candidates": [...]}            -> {"sid"}
//   POST /rtc/data/offer  Authorization: Bearer <key>  {"sdp", "candidates"}    -> {"sid"}
//   POST /rtc/answer      {"sid"}  -> {"sdp" (null until answered), "candidates": [...], "closed"}
//   POST /rtc/candidate   {"sid", "candidate"}
using System.Text.Json.Nodes;

namespace Website;

/// <summary>One relayed connection: the visitor's offer and candidates, the program's answer and candidates.</summary>
public sealed class RtcSession
{
    public string Sid = "", Sdp = "";
    public Account Owner = null!;
    /// <summary>The item as the program gets it: a link's offer or a database's "rtc" item.</summary>
    public JsonObject Item = new();
    public bool Data, Handed, Closed;
    public string? Answer;
    /// <summary>Candidates of each side, numbered in one sequence so "after" reads only newer ones.</summary>
    public List<(long Id, string Candidate)> Visitor = new(), Program = new();
}

public sealed partial class Site
{
    private readonly Dictionary<string, RtcSession> _rtc = new();
    private long _rtcCandidate;

    partial void MapRtc(WebApplication app)
    {
        app.MapPost("/rtc/offer", async (HttpContext h) =>
        {
            var o = (await JsonNode.ParseAsync(h.Request.Body))!.AsObject();
            var l = FindLink(l => l.Code == (string?)o["link"]);
            if (l == null) return Fail("There is no such link, or it has ended.", 404);
            if (l.Paused) return Fail("This link is paused.", 503);
            // The link's gate holds for WebRTC visitors as for those who come over HTTP.
            if (Refusal(h, l, h.Connection.RemoteIpAddress!.MapToIPv4().ToString()) is { } refused) return refused;
            return Ok(new JsonObject { ["sid"] = Offer(l.Owner, false, o, new JsonObject { ["port"] = l.Port }) });
        });
        app.MapPost("/rtc/data/offer", async (HttpContext h) =>
        {
            var o = (await JsonNode.ParseAsync(h.Request.Body))!.AsObject();
            var auth = h.Request.Headers.Authorization.ToString();
            var key = RtcKey(auth.StartsWith("Bearer ") ? auth[7..] : "", h);
            if (key == null) return Fail("Unknown key.", 401);
            var item = new JsonObject { ["source"] = key.Value.Source, ["queries"] = key.Value.Queries };
            return Ok(new JsonObject { ["sid"] = Offer(key.Value.Owner, true, o, item) });
        });
        app.MapPost("/rtc/answer", async (HttpContext h) =>
        {
            var s = Session((string?)(await JsonNode.ParseAsync(h.Request.Body))!["sid"]);
            if (s == null) return Fail("No such connection.", 404);
            lock (Gate)
                return Ok(new JsonObject { ["sdp"] = s.Answer, ["candidates"] = Candidates(s.Program, 0), ["closed"] = s.Closed });
        });
        app.MapPost("/rtc/candidate", async (HttpContext h) =>
        {
            var o = (await JsonNode.ParseAsync(h.Request.Body))!.AsObject();
            var s = Session((string?)o["sid"]);
            if (s == null) return Fail("No such connection.", 404);
            lock (Gate) s.Visitor.Add((++_rtcCandidate, (string?)o["candidate"] ?? ""));
            return Ok();
        });

        // The program's side of a link's connection.
        Actions["answer"] = c => Task.FromResult(Own(c, s => s.Answer = (string?)c.Body["sdp"]));
        Actions["candidate"] = c => Task.FromResult(Own(c, s => s.Program.Add((++_rtcCandidate, (string?)c.Body["candidate"] ?? ""))));
        Actions["candidates"] = c =>
        {
            JsonArray? list = null;
            var r = Own(c, s => list = Candidates(s.Visitor, (long?)c.Body["after"] ?? 0));
            return Task.FromResult(list == null ? r : Ok(new JsonObject { ["candidates"] = list }));
        };
        Actions["close"] = c => Task.FromResult(Own(c, s => s.Closed = true));
        // The program's side of a database's connection: its candidates come in as a list, and
        // the visitor's newer ones go back.
        Actions["data_rtc_answer"] = Actions["answer"];
        Actions["data_rtc_exchange"] = c =>
        {
            JsonArray? list = null;
            var r = Own(c, s =>
            {
                if (c.Body["candidates"] is JsonArray mine)
                    foreach (var m in mine) s.Program.Add((++_rtcCandidate, (string?)m ?? ""));
                list = Candidates(s.Visitor, (long?)c.Body["after"] ?? 0);
            });
            return Task.FromResult(list == null ? r : Ok(new JsonObject { ["candidates"] = list }));
        };
    }

    /// <summary>Keeps a visitor's offer for the owner's program and wakes its held request.</summary>
    private string Offer(Account a, bool data, JsonObject o, JsonObject item)
    {
        var s = new RtcSession { Sid = NewId(), Owner = a, Sdp = (string?)o["sdp"] ?? "", Data = data, Item = item };
        lock (Gate)
        {
            if (o["candidates"] is JsonArray cs)
                foreach (var x in cs) s.Visitor.Add((++_rtcCandidate, (string?)x ?? ""));
            _rtc[s.Sid] = s;
        }
        Wake(a);
        return s.Sid;
    }

    private RtcSession? Session(string? sid)
    {
        lock (Gate) return _rtc.GetValueOrDefault(sid ?? "");
    }

    /// <summary>Runs a change on a connection of the calling account; another account's sid is unknown to it.</summary>
    private IResult Own(Call c, Action<RtcSession> change)
    {
        lock (Gate)
        {
            if (!_rtc.TryGetValue((string?)c.Body["sid"] ?? "", out var s) || s.Owner != c.User)
                return Fail("No such connection.");
            change(s);
        }
        return Ok();
    }

    private static JsonArray Candidates(List<(long Id, string Candidate)> list, long after) =>
        new(list.Where(x => x.Id > after)
            .Select(x => (JsonNode)new JsonObject { ["id"] = x.Id, ["candidate"] = x.Candidate }).ToArray());

    /// <summary>The offers not yet handed to the program, each once, with the visitor's candidates so far.</summary>
    private JsonArray Pending(Account a, bool data)
    {
        var list = new JsonArray();
        lock (Gate)
            foreach (var s in _rtc.Values.Where(s => s.Owner == a && s.Data == data && !s.Handed && !s.Closed))
            {
                s.Handed = true;
                var item = (JsonObject)s.Item.DeepClone();
                item["sid"] = s.Sid;
                item["sdp"] = s.Sdp;
                item["candidates"] = Candidates(s.Visitor, 0);
                list.Add(item);
            }
        return list;
    }

    /// <summary>The key's owner, database and the queries it may ask (the data area keeps the keys).</summary>
    private (Account Owner, string Source, JsonArray Queries)? RtcKey(string secret, HttpContext h)
    {
        DataKey? k;
        lock (Gate) k = _keys.FirstOrDefault(x => x.Secret == secret && !x.Revoked);
        if (k == null || !Allowed(k.Access, h)) return null;
        // "*" stands for every reading query the database offers, as it does for a question at /data/.
        var offered = SourcesOf(k.Owner)?.OfType<JsonObject>().FirstOrDefault(s => (string?)s["name"] == k.Source)?["queries"] as JsonArray;
        var names = k.Queries.Where(q => q != "*").Concat(k.Queries.Contains("*") && offered != null
            ? offered.OfType<JsonObject>().Where(q => (bool?)q["write"] != true).Select(q => (string?)q["name"] ?? "")
            : []);
        return (k.Owner, k.Source, new JsonArray(names.Distinct().Select(n => (JsonNode)n).ToArray()));
    }

    partial void PollExtras(Account a, JsonObject answer) => answer["offers"] = Pending(a, false);

    partial void DataNextExtras(Account a, JsonObject answer) => answer["rtc"] = Pending(a, true);
}
