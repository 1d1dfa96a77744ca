/*
 * Tests single rules of the sharing code without the website: how FolderShareServer maps request
 * paths to files in the share, how it builds an upload sent in pieces, and how BridgeHttpFallback
 * relays one request job to a local site and packs up the answer. The folder tests work in a fresh
 * temporary folder that they delete at the end. The fallback test talks to small local sites over
 * the loopback address.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace BelteZa.Tests;

public class WebRuleTests
{
    [Fact]
    public void FolderPathsStayInsideTheShareAndOffHiddenOrLinkedItems()
    {
        // The folder holds d/a.txt, a hidden .secret file and a symbolic link named out that
        // points at the system temp folder, outside the share.
        var root = Temp.Folder();
        Directory.CreateDirectory(Path.Combine(root, "d"));
        File.WriteAllText(Path.Combine(root, "d", "a.txt"), "a");
        File.WriteAllText(Path.Combine(root, ".secret"), "s");
        File.CreateSymbolicLink(Path.Combine(root, "out"), Path.GetTempPath());
        using var s = new FolderShareServer(root);

        // "/" resolves to the root itself, and backslashes and a trailing slash are taken as
        // separators, so "\\d\\a.txt/" reaches d/a.txt.
        Assert.Equal(root, s.Resolve("/"));
        Assert.Equal(Path.Combine(root, "d", "a.txt"), s.Resolve("\\d\\a.txt/"));
        // Each of these gives null: parent steps, even ones that come back inside, hidden names,
        // the link and anything under it, missing items, and names with a trailing dot or space.
        foreach (var bad in new[] { "../x", "d/../d/a.txt", ".secret", "out", "out/x", "missing", "d/a.txt.", "d/a.txt " })
            Assert.Null(s.Resolve(bad));

        // ResolveNew gives a path for an item that does not exist yet, under a folder that does.
        Assert.Equal(Path.Combine(root, "d", "new.txt"), s.ResolveNew("d/new.txt"));
        // The parent must exist; names Windows would change or that hold bad characters are refused.
        foreach (var bad in new[] { "", "/", "no/new.txt", "new.", "new ", "a:b", "a*b", "..", ".secret", "out/new.txt", new string('n', 256) })
            Assert.Null(s.ResolveNew(bad));
        Directory.Delete(root, true);
    }

    [Fact]
    public async Task UploadPiecesArriveInOrderAndNoFurtherThanTheirTotal()
    {
        var root = Temp.Folder();
        using var s = new FolderShareServer(root, writable: true);
        using var http = new HttpClient();
        var id = Guid.NewGuid().ToString("N");
        // Sends one PUT of a piece, with the upload id, the piece's byte offset and the whole
        // file's size in headers, and returns the status and body.
        async Task<(HttpStatusCode, string)> Piece(string upload, long offset, long total, string text)
        {
            var m = new HttpRequestMessage(HttpMethod.Put, $"http://127.0.0.1:{s.Port}/f/file.txt") { Content = new StringContent(text) };
            m.Headers.Add("X-WELVALIO-Upload", upload);
            m.Headers.Add("X-WELVALIO-Offset", offset.ToString());
            m.Headers.Add("X-WELVALIO-Total", total.ToString());
            var r = await http.SendAsync(m);
            return (r.StatusCode, await r.Content.ReadAsStringAsync());
        }

        // An id not in the expected form is refused with 400, and so is a piece at offset 4 of a
        // file only 3 bytes long.
        Assert.Equal(HttpStatusCode.BadRequest, (await Piece("NOT-AN-ID", 0, 6, "abc")).Item1);
        Assert.Equal(HttpStatusCode.BadRequest, (await Piece(id, 4, 3, "abc")).Item1);
        // A piece out of order is refused with 409, so the client starts that file again.
        Assert.Equal(HttpStatusCode.Conflict, (await Piece(id, 3, 6, "def")).Item1);
        // The piece at offset 0 is taken, and the answer reports have as 3, the bytes held so far.
        Assert.Equal((HttpStatusCode.OK, "{\"ok\":true,\"have\":3}"), await Piece(id, 0, 6, "abc"));
        // Offset 2 overlaps the 3 bytes already held, so it is refused as well, and file.txt does
        // not exist while the upload is short of its total.
        Assert.Equal(HttpStatusCode.Conflict, (await Piece(id, 2, 6, "cde")).Item1);
        Assert.False(File.Exists(Path.Combine(root, "file.txt")));
        // Offset 3 plus 3 bytes reaches the total of 6, and only then does file.txt appear,
        // holding all six bytes.
        Assert.Equal(HttpStatusCode.OK, (await Piece(id, 3, 6, "def")).Item1);
        Assert.Equal("abcdef", File.ReadAllText(Path.Combine(root, "file.txt")));
        // A piece past the declared total drops the part file.
        Assert.Equal(HttpStatusCode.BadRequest, (await Piece(id, 0, 2, "abc")).Item1);
        // Only file.txt is left in the folder, so no part file stays behind.
        Assert.Equal("file.txt", Path.GetFileName(Assert.Single(Directory.GetFiles(root))));
        Directory.Delete(root, true);
    }

    [Fact]
    public async Task TheFallbackForwardsHeadersButNotHopByHopOnes()
    {
        using var site = new WebEchoSite();
        // The job has the shape the fallback receives: an id, the local site's port, a method, a
        // path with its query, a base64 body and lower-case headers, some of which must not be
        // copied.
        var job = new JsonObject
        {
            ["id"] = 7, ["port"] = site.Port, ["method"] = "POST", ["path"] = "/form?a=1",
            ["body_b64"] = Convert.ToBase64String("x=1"u8.ToArray()),
            ["headers"] = new JsonObject
            {
                ["host"] = "visitor.example", ["content-length"] = "999", ["connection"] = "close",
                ["content-type"] = "application/x-www-form-urlencoded",
            },
        };
        var r = await BridgeHttpFallback.AnswerAsync(job, default);
        // The answer echoes the job's id and carries the site's status, 201 for the echo site's
        // POST.
        Assert.Equal(("http_result", 7, 201), ((string?)r["action"], (int?)r["id"], (int?)r["status"]));
        Assert.Equal("POST /form?a=1 x=1", Encoding.UTF8.GetString(Convert.FromBase64String((string)r["body_b64"]!)));
        var back = (JsonObject)r["headers"]!;
        // The content type rides on the content; the Host is the site's own, not the visitor's.
        Assert.Equal("application/x-www-form-urlencoded", (string?)back["X-Seen-Type"]);
        Assert.Equal($"127.0.0.1:{site.Port}", (string?)back["X-Seen-Host"]);
        // No Content-Length comes back among the relayed headers.
        Assert.False(back.ContainsKey("Content-Length"));

        job["path"] = "no-slash";
        // A path that does not start with a slash gives an error and no request.
        Assert.Equal("Could not reach the site: bad path", (string?)(await BridgeHttpFallback.AnswerAsync(job, default))["error"]);
        job["path"] = "/big";
        var big = await BridgeHttpFallback.AnswerAsync(job, default);
        // The site's answer at /big is over the fallback's size limit, so the status is 0 with an
        // error.
        Assert.Equal((0, "The answer is too large for the fallback connection."), ((int?)big["status"], (string?)big["error"]));

        // Each cookie stays whole, though a cookie's date holds a comma.
        await using var cookies = await LocalSite.StartAsync();
        job["port"] = cookies.Port; job["method"] = "GET"; job["path"] = "/cookies";
        var set = (string?)(await BridgeHttpFallback.AnswerAsync(job, default))["headers"]!["Set-Cookie"];
        // Two Set-Cookie values are joined with a newline rather than a comma, since the expires
        // date holds a comma of its own.
        Assert.Equal("a=1; expires=Wed, 21 Oct 2037 07:28:00 GMT\nb=2", set);
    }
}
