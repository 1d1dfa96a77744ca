/*
 * Exercises several app-side pieces over real loopback HTTP and the file system: the
 * remote-control server's two pages and its signalling queue, the Google sign-in redirect listener
 * with its PKCE challenge, the destination-folder check, and the SQLite naming and slide-folder
 * rules. Each test builds its object, drives it with HttpClient or file operations, and asserts on
 * what comes back. The sign-in tests start WaitAsync before sending the redirect and await it
 * afterwards. The folder tests delete their temporary folders at the end.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Web;
using BelteZa.Remote;

namespace BelteZa.Tests;

public class AppRemoteControl
{
    [Fact]
    public async Task ServesBothPagesAndPassesSignallingBothWays()
    {
        // The passcode is expected to show on the host page. Port is read straight after
        // construction and requests to it succeed, so the server is already listening once built.
        using var server = new RemoteControlServer { LinkUrl = "https://link.example/r1", Passcode = "482913" };
        var logs = new List<string>();
        server.Log += logs.Add;
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        // The visitor side is the bare loopback root on the same port, while the host side is
        // always reached through HostUrl.
        var site = $"http://127.0.0.1:{server.Port}/";

        var host = await http.GetStringAsync(server.HostUrl);
        Assert.Contains("Share my screen", host);
        Assert.Contains("482913", host);
        // The visitor reaches the same port through the link, but not the host's page.
        Assert.Equal(404, (int)(await http.GetAsync(site + "host/guess")).StatusCode);
        var visitor = await http.GetStringAsync(site);
        // The visitor page embeds its own id in a "signal?id=" address of hex digits. The regex
        // pulls that id out so the test can post and poll as that visitor.
        var id = Regex.Match(visitor, @"signal\?id=([0-9a-f]+)").Groups[1].Value;

        await http.PostAsync(site + "signal?id=" + id, new StringContent("{\"type\":\"hello\"}"));
        // The host reads its pending messages from HostUrl + "/signal" as a JSON array. Element 0
        // is the hello just posted, tagged with a "from" field that equals the visitor's id.
        var atHost = JsonNode.Parse(await http.GetStringAsync(server.HostUrl + "/signal"))!.AsArray();
        Assert.Equal("hello", (string?)atHost[0]!["type"]);
        Assert.Equal(id, (string?)atHost[0]!["from"]);

        // The host addresses a visitor by putting its id in "to". The other fields reach the
        // visitor unchanged, as the sdp check below shows.
        var offer = new JsonObject { ["to"] = id, ["type"] = "offer", ["sdp"] = "v=0" };
        await http.PostAsync(server.HostUrl + "/signal", new StringContent(offer.ToJsonString()));
        var atVisitor = JsonNode.Parse(await http.GetStringAsync(site + "signal?id=" + id))!.AsArray();
        Assert.Equal("v=0", (string?)atVisitor[0]!["sdp"]);
        // Exactly one log entry is expected: only the visitor page fetch was logged, while the
        // 404, the host page and the signal traffic added nothing.
        Assert.Equal(["A visitor opened the remote control page."], logs);
    }
}

public class AppGoogleSignIn
{
    [Fact]
    public async Task RedirectGivesCodeAddressAndVerifier()
    {
        using var signIn = new GoogleSignIn("client-1");
        // The query of AuthUrl carries redirect_uri, state and code_challenge, which the test
        // reads back to build the redirect and check the verifier.
        var q = HttpUtility.ParseQueryString(new Uri(signIn.AuthUrl).Query);
        var wait = signIn.WaitAsync(CancellationToken.None);
        using var http = new HttpClient();
        // A request without this run's state is turned away, and the sign-in keeps waiting.
        Assert.Equal(404, (int)(await http.GetAsync(signIn.RedirectUri + "?code=x&state=other")).StatusCode);
        // The code is URL-encoded, so "4%2Fabc" must come back decoded as "4/abc", and the
        // redirect_uri taken from AuthUrl must equal RedirectUri.
        await http.GetAsync(q["redirect_uri"] + "?code=4%2Fabc&state=" + q["state"]);

        var r = await wait;
        Assert.Equal(("4/abc", signIn.RedirectUri), (r.Code, r.RedirectUri));
        // Recomputes the PKCE S256 challenge from the returned verifier: the SHA-256 of its ASCII
        // bytes, encoded as base64url without padding ('+' becomes '-', '/' becomes '_', trailing
        // '=' removed). It must equal the challenge sent in AuthUrl.
        var challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(r.Verifier)))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        Assert.Equal(q["code_challenge"], challenge);
    }

    [Fact]
    public async Task RedirectWithAnErrorEndsInGoogleSignInException()
    {
        using var signIn = new GoogleSignIn("client-1");
        var state = HttpUtility.ParseQueryString(new Uri(signIn.AuthUrl).Query)["state"];
        var wait = signIn.WaitAsync(CancellationToken.None);
        using var http = new HttpClient();
        // An error parameter with the right state ends the wait with an exception instead of a
        // code.
        await http.GetAsync(signIn.RedirectUri + "?error=access_denied&state=" + state);
        var ex = await Assert.ThrowsAsync<GoogleSignIn.GoogleSignInException>(() => wait);
        // An access_denied answer is reported with a message that contains "cancelled".
        Assert.Contains("cancelled", ex.Message);
    }
}

public class AppDestinationCheck
{
    [Fact]
    public void ReachesAFolderItCanMakeButNotARelativeOrBlockedOne()
    {
        var root = Temp.Folder();
        var fresh = Path.Combine(root, "pushed", "images");
        // A missing absolute folder is created by the check and counts as reachable.
        Assert.True(DestinationCheck.ReachesIn5Seconds(fresh));
        Assert.True(Directory.Exists(fresh));
        // A relative path is refused even though it could be created under the working directory.
        Assert.False(DestinationCheck.ReachesIn5Seconds("pushed/images"));
        File.WriteAllText(Path.Combine(root, "a-file"), "");
        // A path below an existing file can never become a folder, so it is refused.
        Assert.False(DestinationCheck.ReachesIn5Seconds(Path.Combine(root, "a-file", "below")));
        Directory.Delete(root, true);
    }
}

public class AppCoreRules
{
    [Fact]
    public void NewSqliteNameAndItsFile()
    {
        var data = Temp.Folder();
        // " My Data " is accepted despite its spaces and capital letters, while a name made only
        // of punctuation is refused.
        Assert.Null(LocalDb.NameProblem(" My Data ", data));
        // The taken-name check ignores case: "Files" clashes with "files".
        Assert.NotNull(LocalDb.NameProblem("--**", data));
        // The image storage's name ("files" unless changed) is taken.
        Assert.NotNull(LocalDb.NameProblem("Files", data));
        // The file carries the name the source gets, so the two always match.
        Assert.Equal(Path.Combine(data, "databases", "my_data.sqlite"), LocalDb.PathForName(" My Data ", data));
        Directory.Delete(data, true);
    }

    [Fact]
    public void SlidesSitWhereClosingTheShareRemovesOnlyItsOwnFolder()
    {
        // A fresh temporary folder holds a shares folder with two decks, so the test can see that
        // only one of them goes away.
        var shares = Path.Combine(Temp.Folder(), "BelteZa-share");
        var deck = Path.Combine(shares, "deck1");
        var other = Directory.CreateDirectory(Path.Combine(shares, "deck2")).FullName;
        // The slide path is built from SlideFolder(deck), so the test follows wherever the server
        // expects slides to sit under a deck.
        var slide = Path.Combine(FileShareServer.SlideFolder(deck), "1.jpg");
        Directory.CreateDirectory(Path.GetDirectoryName(slide)!);
        File.WriteAllBytes(slide, [0xFF, 0xD8]);
        // Constructing a FileShareServer over that slide and disposing it at once is what removes
        // the deck folder; the sibling deck2 must survive.
        new FileShareServer(null, "talk", "talk.pdf", [slide]).Dispose();
        Assert.False(Directory.Exists(deck));
        Assert.True(Directory.Exists(other));
        Directory.Delete(Path.GetDirectoryName(shares)!, true);
    }
}
