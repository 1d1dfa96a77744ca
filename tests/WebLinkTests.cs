/*
 * Tests the link commands list, stop, reserve and access against a local test website. Links are
 * started directly through the website's bridge API with the signed-in token, so most tests need
 * no running share process. Results are checked both in the program's output and in web.Site, the
 * website's own record of links and their settings.
 */
using System.Text.Json.Nodes;

namespace BelteZa.Tests;

public class WebLinkTests
{
    /// <summary>
    /// Posts a start action for the port with the token and returns the code the website gives the
    /// new link.
    /// </summary>
    private static async Task<string> StartLink(WebsiteHost web, string token, int port)
        => (string)(await WebKit.Post(web.Address + "/api/bridge.php", new() { ["action"] = "start", ["port"] = port }, token))["code"]!;

    [Fact]
    public async Task ListAndStopByCodeNameOrAddress()
    {
        await using var web = new WebsiteHost();
        using var cli = await WebKit.SignedIn(web);
        var token = cli.Env["BELTEZA_TOKEN"]!;
        // Three links on distinct ports give three codes, a, b and c, used as stop targets below.
        var (a, b, c) = (await StartLink(web, token, 3001), await StartLink(web, token, 3002), await StartLink(web, token, 3003));

        var list = cli.Run("list");
        // A list line begins with the code, two spaces and the port.
        Assert.Contains($"{a}  port 3001 ", list.Out);
        Assert.Contains($"{web.Address}/l/{b}/", list.Out);
        Assert.Equal(3, ((JsonArray)WebKit.Json(cli.Run("list", "--json"))["links"]!).Count);

        // A code, a whole address (its slash left off) and one that is not there.
        var stop = cli.Run("stop", a, $"{web.Address}/l/{b}", "nothing-here");
        // The run still ends with 0 though one target is unknown: the two found are counted, and
        // the unknown one is reported on standard error.
        Assert.Equal(0, stop.Code);
        Assert.Contains("Stopped 2 link(s).", stop.Out);
        Assert.Contains("no such link", stop.Err);
        // Only c is left on the website after stopping a and b.
        Assert.Equal(c, Assert.Single(web.Site.Links.Keys));
        await StartLink(web, token, 3004);
        // --all stops every link, here c and the one just started, so the count is 2 again.
        Assert.Contains("Stopped 2 link(s).", cli.Run("stop", "--all").Out);
        Assert.Empty(web.Site.Links);
        Assert.Contains("No links running.", cli.Run("list").Out);
        // Stop with neither a target nor --all is a usage error with code 2.
        Assert.Equal(2, cli.Run("stop").Code);
    }

    [Fact]
    public async Task ReserveIsRefusedUnpaidThenANamedShare()
    {
        await using var web = new WebsiteHost();
        using var cli = await WebKit.SignedIn(web);
        using var site = new WebEchoSite();
        var refused = cli.Run("reserve", "shopfront");
        // Without a paid plan, reserve ends with 4.
        Assert.Equal(4, refused.Code);

        // The test endpoint moves the account to the pro plan with one name allowed.
        await WebKit.Post(web.Address + "/test/plan", new() { ["email"] = WebsiteHost.Email, ["plan"] = "pro", ["names"] = 1 });
        Assert.Contains("The name shopfront is yours.", cli.Run("reserve", "shopfront").Out);
        Assert.Contains("Names ready to use: shopfront.", cli.Run("status").Out);

        // Shares the echo site under the reserved name; Ready waits until the share prints its
        // link, which uses /n/ and the name.
        using var share = await new WebShare(cli, site.Port.ToString(), "--name", "shopfront").Ready();
        Assert.Equal($"{web.Address}/n/shopfront/", share.Link);
        using var visitor = WebKit.Visitor();
        // The echo site answers with method, path and body, here an empty body.
        Assert.Equal("GET / ", await visitor.GetStringAsync(share.Link));
        // The name finds the link, as its code does.
        Assert.Contains("Stopped 1 link(s).", cli.Run("stop", "shopfront").Out);
        Assert.Empty(web.Site.Links);
    }

    [Fact]
    public async Task AccessOptionsAndTheirOrder()
    {
        await using var web = new WebsiteHost();
        using var cli = await WebKit.SignedIn(web);
        var code = await StartLink(web, cli.Env["BELTEZA_TOKEN"]!, 3001);
        // Access runs access on the link with the given options plus --json and parses the printed
        // object; Entries joins its entries with commas.
        JsonObject Access(params string[] args) => WebKit.Json(cli.Run(["access", code, .. args, "--json"]));
        string Entries(JsonObject o) => string.Join(",", ((JsonArray)o["entries"]!).Select(e => (string?)e));

        Assert.Contains("Anybody with the link may open it.", cli.Run("access", code, "--list").Out);
        // --anyone comes first, so an --add given with it still ends in list mode.
        Assert.Equal("list", (string?)Access("--anyone", "--add", "10.0.0.9")["mode"]);
        Assert.Contains("Saved.", cli.Run("access", code, "--add", "192.168.1.0/24").Out);
        // With --list nothing else is applied.
        var listed = Access("--list", "--add", "10.9.9.9");
        Assert.Equal("10.0.0.9,192.168.1.0/24", Entries(listed));
        Access("--remove", "10.0.0.9");
        Access("--remove", "192.168.1.0/24");
        // Removing the last entry keeps list mode: nobody may open it now.
        var empty = Access();
        Assert.Equal(("list", ""), ((string?)empty["mode"], Entries(empty)));
        Assert.Equal("anyone", (string?)Access("--anyone")["mode"]);
        // Version 5 counts the five saving calls: --anyone with --add, --add, the two removes and
        // --anyone; the --list call and the plain Access() changed nothing.
        Assert.Equal(5, web.Site.Links[code].Version);
        // An unknown code ends with exit code 1.
        Assert.Equal(1, cli.Run("access", "nothing-here", "--list").Code);
    }
}
