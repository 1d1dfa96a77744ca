/*
 * Runs whole shares end to end. Each WebShare runs the program's share command as its own process
 * against a local test website, Ready waits for the link it prints, and a visitor HttpClient then
 * opens that link through the website. Shares of a port, a PDF, a deck file and a folder are
 * covered, with options for a time limit, passcodes, an access list, clipboard copy and write
 * access. Each test owns its website, signed-in Cli and temporary files, and the using
 * declarations end the share processes when the test is done.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace BelteZa.Tests;

public class WebShareTests
{
    /// <summary>
    /// Takes the last path segment of a link, ignoring a trailing slash, so ".../l/abc/" gives
    /// "abc".
    /// </summary>
    private static string CodeOf(string link) => link.TrimEnd('/').Split('/')[^1];

    [Fact]
    public async Task ShareAPort()
    {
        await using var web = new WebsiteHost();
        using var cli = await WebKit.SignedIn(web);
        using var site = new WebEchoSite();
        var port = site.Port.ToString();
        // Sharing a port where nothing listens ends with 5, and no link is made on the website.
        Assert.Equal(5, cli.Run("share", WebKit.FreePort().ToString()).Code);
        Assert.Empty(web.Site.Links);

        using var timed = new WebShare(cli, port, "--for", "1");
        using var plain = new WebShare(cli, port, "--path", "/start/page", "--copy");
        using var made = new WebShare(cli, port, "--passcode");
        using var given = new WebShare(cli, port, "--passcode", "open-sesame", "--wait", "--json");
        using var others = new WebShare(cli, port, "--allow", "10.1.2.3");
        // The five shares of one port start together; WhenAll waits until each has printed its
        // link, and made is told to expect a passcode line as well.
        await Task.WhenAll(timed.Ready(), plain.Ready(), made.Ready(passcode: true), given.Ready(), others.Ready());
        using var visitor = WebKit.Visitor();

        // The link opens its --path; a POST carries its body; the site's status and headers come back.
        Assert.Equal("GET /start/page ", await visitor.GetStringAsync(plain.Link));
        // A path after the link reaches the site with its query string, and the echo site answers
        // this POST with 201 and an X-Site header.
        var post = await visitor.PostAsync(plain.Link + "api/echo?x=1", new StringContent("some body"));
        Assert.Equal(HttpStatusCode.Created, post.StatusCode);
        Assert.Equal("echo", post.Headers.GetValues("X-Site").Single());
        Assert.Equal("POST /api/echo?x=1 some body", await post.Content.ReadAsStringAsync());
        // --copy puts the link on the clipboard, which here shows up as a .clipboard file in the
        // Cli's home; Until polls until that file holds the link.
        var clip = Path.Combine(cli.Home, ".clipboard");
        await WebKit.Until(() => File.Exists(clip) && File.ReadAllText(clip) == plain.Link);
        // Ctrl+C stops the link on the website too.
        var (code, err) = await plain.Interrupt();
        Assert.Equal(0, code);
        Assert.Contains("Link stopped.", err);
        // The stopped link's code is gone from the website's links.
        Assert.False(web.Site.Links.ContainsKey(CodeOf(plain.Link)));

        // A made-up passcode must be given before anything loads.
        Assert.Matches("^Passcode: [0-9a-f]{8}$", made.Second);
        Assert.Equal(HttpStatusCode.Unauthorized, (await visitor.GetAsync(made.Link)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await WebKit.GivePasscode(visitor, made.Link, "wrong")).StatusCode);
        // Second is the share's second printed line, "Passcode: " and eight hex digits; [10..]
        // skips the ten characters of "Passcode: " and leaves the code.
        var through = await WebKit.GivePasscode(visitor, made.Link, made.Second[10..]);
        Assert.Equal("GET / ", await through.Content.ReadAsStringAsync());

        // --json prints one line, after the website answered (--wait), with the passcode given.
        var line = JsonNode.Parse(given.Link)!;
        Assert.Equal("open-sesame", (string?)line["passcode"]);
        Assert.Equal("GET / ", await (await WebKit.GivePasscode(visitor, (string)line["link"]!, "open-sesame")).Content.ReadAsStringAsync());

        // --allow gives the link an access list of its entries.
        var listed = web.Site.Links[CodeOf(others.Link)];
        Assert.Equal(("list", "10.1.2.3"), (listed.Mode, Assert.Single(listed.Entries)));

        // --for 1: the link stops by itself after a minute.
        var (timedCode, timedErr) = await timed.Exited(90);
        Assert.Equal(0, timedCode);
        Assert.Contains("Link stopped.", timedErr);
        Assert.False(web.Site.Links.ContainsKey(CodeOf(timed.Link)));
        // Of the five links, plain and timed are gone, which leaves three.
        Assert.Equal(3, web.Site.Links.Count);
    }

    [Fact]
    public async Task ShareAPdfAndADeck()
    {
        await using var web = new WebsiteHost();
        using var cli = await WebKit.SignedIn(web);
        var dir = Temp.Folder();
        var pdf = Path.Combine(dir, "Report.pdf");
        File.WriteAllBytes(pdf, "%PDF-1.4 a test"u8.ToArray());
        // A PDF share serves a page embedding file.pdf in an iframe, the file's exact bytes at
        // file.pdf, and a download as an attachment under the file's own name.
        using var share = await new WebShare(cli, pdf).Ready();
        using var visitor = WebKit.Visitor();
        Assert.Contains("<iframe src=\"file.pdf", await visitor.GetStringAsync(share.Link));
        Assert.Equal(File.ReadAllBytes(pdf), await visitor.GetByteArrayAsync(share.Link + "file.pdf"));
        var download = await visitor.GetAsync(share.Link + "download");
        Assert.Equal("attachment; filename=\"Report.pdf\"", download.Content.Headers.ContentDisposition!.ToString());

        var deck = Path.Combine(dir, "deck.pptx");
        File.WriteAllText(deck, "not a deck");
        var r = cli.Run("share", deck);
        // A deck file can't be shared when the presentation program is missing: the run ends with
        // 1 and says so on standard error.
        Assert.Equal(1, r.Code);
        Assert.Contains("PowerPoint is not installed", r.Err);
        Directory.Delete(dir, true);
    }

    [Fact]
    public async Task ShareAFolderReadOnlyAndWritable()
    {
        await using var web = new WebsiteHost();
        using var cli = await WebKit.SignedIn(web);
        var dir = Temp.Folder();
        File.WriteAllText(Path.Combine(dir, "a.txt"), "0123456789");
        using var ro = new WebShare(cli, dir);
        using var rw = new WebShare(cli, dir, "--write");
        // ro is read-only and has no passcode, while rw, given --write, also prints a passcode
        // line.
        await Task.WhenAll(ro.Ready(), rw.Ready(passcode: true));
        using var visitor = WebKit.Visitor();

        Assert.Contains($"<title>{Path.GetFileName(dir)}</title>", await visitor.GetStringAsync(ro.Link));
        Assert.Contains("\"n\":\"a.txt\"", await visitor.GetStringAsync(ro.Link + "api/list"));
        // api/stat reports the size 10 in "s" for the ten-character file.
        Assert.Contains("\"s\":10", await visitor.GetStringAsync(ro.Link + "api/stat?p=a.txt"));
        var range = new HttpRequestMessage(HttpMethod.Get, ro.Link + "f/a.txt");
        // The range 2 to 5 is inclusive, so four bytes, "2345", come back with 206.
        range.Headers.Range = new(2, 5);
        var part = await visitor.SendAsync(range);
        Assert.Equal(HttpStatusCode.PartialContent, part.StatusCode);
        Assert.Equal("2345", await part.Content.ReadAsStringAsync());
        // The read-only share refuses a PUT with 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await visitor.PutAsync(ro.Link + "f/new.txt", new StringContent("x"))).StatusCode);

        // --write made up a passcode; past it, files go in whole or in pieces, and move and delete.
        Assert.Matches("^Passcode: [0-9a-f]{8}$", rw.Second);
        Assert.Equal(HttpStatusCode.Unauthorized, (await visitor.GetAsync(rw.Link + "api/list")).StatusCode);
        // Once the passcode is given, this visitor's later requests to the share are let through.
        await WebKit.GivePasscode(visitor, rw.Link, rw.Second[10..]);
        Assert.True((await visitor.PutAsync(rw.Link + "f/up.txt", new StringContent("hello"))).IsSuccessStatusCode);
        var upload = Guid.NewGuid().ToString("N");
        // Two pieces of one upload, at offsets 0 and 3 with a total of 6, make big.txt "abcdef",
        // as in the piece rules tested on their own.
        foreach (var (offset, text) in new[] { (0, "abc"), (3, "def") })
        {
            var piece = new HttpRequestMessage(HttpMethod.Put, rw.Link + "f/big.txt") { Content = new StringContent(text) };
            piece.Headers.Add("X-WELVALIO-Upload", upload);
            piece.Headers.Add("X-WELVALIO-Offset", offset.ToString());
            piece.Headers.Add("X-WELVALIO-Total", "6");
            Assert.True((await visitor.SendAsync(piece)).IsSuccessStatusCode);
        }
        Assert.Equal("abcdef", File.ReadAllText(Path.Combine(dir, "big.txt")));
        // A page of another website, marked as such by the browser, may not change the folder.
        foreach (var (header, value) in new[] { ("Sec-Fetch-Site", "cross-site"), ("Origin", "https://elsewhere.example") })
        {
            var cross = new HttpRequestMessage(HttpMethod.Post, rw.Link + "api/mkdir?p=cross");
            cross.Headers.Add(header, value);
            Assert.Equal(HttpStatusCode.Forbidden, (await visitor.SendAsync(cross)).StatusCode);
        }
        // Neither refused request made the folder.
        Assert.False(Directory.Exists(Path.Combine(dir, "cross")));
        Assert.True((await visitor.PostAsync(rw.Link + "api/mkdir?p=sub", null)).IsSuccessStatusCode);
        Assert.True((await visitor.PostAsync(rw.Link + "api/move?from=up.txt&to=sub/up.txt", null)).IsSuccessStatusCode);
        Assert.Equal("hello", File.ReadAllText(Path.Combine(dir, "sub", "up.txt")));
        // Delete goes to the Recycle Bin, here the shell32 stand-in's trash under the home folder.
        Assert.True((await visitor.PostAsync(rw.Link + "api/delete?p=sub/up.txt", null)).IsSuccessStatusCode);
        Assert.False(File.Exists(Path.Combine(dir, "sub", "up.txt")));
        // The deleted file turns up with its content under .local/share/Trash/files in the Cli's
        // home.
        Assert.Equal("hello", File.ReadAllText(Path.Combine(cli.Home, ".local", "share", "Trash", "files", "up.txt")));
        Directory.Delete(dir, true);
    }
}
