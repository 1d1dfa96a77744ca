/*
 * Produces the display pieces for the main window: ready-to-paste code samples for calling a
 * database source's query over HTTP, the status text a source's card shows, and a small row layout
 * helper. The samples are built from the source's queries in LocalDb, and each one sends the key
 * in an Authorization header.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.Web.WebView2.Core;
using System.Text.Json;
using WinRT.Interop;

namespace BelteZa;

/// <summary>
/// The single desktop window.
/// </summary>
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Each entry pairs a short id with the label shown for it.
    /// </summary>
    private static readonly (string Id, string Label)[] GrantChoices =
    [
        ("forever", "Indefinitely"), ("1h", "1 hour"), ("1d", "1 day"), ("1w", "1 week"), ("30d", "30 days")
    ];
    /// <summary>
    /// All four colors are fully opaque (alpha 255).
    /// </summary>
    private static readonly Windows.UI.Color Green = Windows.UI.Color.FromArgb(255, 46, 160, 67);
    private static readonly Windows.UI.Color Amber = Windows.UI.Color.FromArgb(255, 210, 153, 34);
    private static readonly Windows.UI.Color Red = Windows.UI.Color.FromArgb(255, 218, 54, 51);
    private static readonly Windows.UI.Color Grey = Windows.UI.Color.FromArgb(255, 128, 135, 145);

    /// <summary>The code samples for a database source: the key rides the
    /// Authorization header, never the query string.</summary>
    internal static Dictionary<string, string> SamplesFor(DbSource d)
    {
        // Prefers the first read-only query not named "version"; if none qualifies, it falls back
        // to the first query of all, and First throws if the source has no queries.
        var query = LocalDb.All(d).FirstOrDefault(x => x.Name != "version" && !x.Write)
            ?? LocalDb.All(d).First();
        // Example: params ["from", "to"] give "from=VALUE&to=VALUE"; no params give an empty
        // string.
        string qs = string.Join("&", query.Params.Select(p => p + "=VALUE"));
        // format=objects is always appended, after "&" when there are params or straight after "?"
        // when there are none, e.g. ".../data/src/q?format=objects".
        string url = "https://api.sample-gateway.example/data/" + d.Name + "/" + query.Name
            + (qs.Length > 0 ? "?" + qs + "&format=objects" : "?format=objects");
        // Keyword arguments for the Python call, e.g. from="VALUE", to="VALUE".
        string args = string.Join(", ", query.Params.Select(p => p + "=\"VALUE\""));
        // The Python sample builds its own URL around a query parameter instead of using url, and
        // its doubled braces emit literal braces. The curl sample reads the key with the %VAR%
        // syntax of the Windows command prompt.
        return new()
        {
            ["Python / Django"] =
                $"# pip install requests   (keep the key in an environment variable on your server, never in a page)\n" +
                $"import os, requests\n\n" +
                $"def welvalio(query, **params):\n" +
                $"    r = requests.get(f\"https://api.sample-gateway.example/data/{d.Name}/{{query}}\",\n" +
                $"                     params={{**params, \"format\": \"objects\"}},\n" +
                $"                     headers={{\"Authorization\": \"Bearer \" + os.environ[\"WELVALIO_KEY\"]}}, timeout=20)\n" +
                $"    r.raise_for_status()\n    return r.json()[\"rows\"]\n\n" +
                $"rows = welvalio(\"{query.Name}\"" + (args.Length > 0 ? ", " + args : "") + ")",
            ["Node"] =
                "const r = await fetch('" + url + "', {\n" +
                "  headers: { Authorization: 'Bearer ' + process.env.WELVALIO_KEY },\n});\n" +
                "const rows = (await r.json()).rows;",
            ["PHP"] =
                "$ch = curl_init('" + url + "');\n" +
                "curl_setopt_array($ch, [CURLOPT_RETURNTRANSFER => true, CURLOPT_TIMEOUT => 15,\n" +
                "  CURLOPT_HTTPHEADER => ['Authorization: Bearer ' . getenv('WELVALIO_KEY')]]);\n" +
                "$rows = json_decode(curl_exec($ch), true)['rows'];",
            ["curl"] = "curl -H \"Authorization: Bearer %WELVALIO_KEY%\" \"" + url + "\"",
        };
    }

    /// <summary>The state text and class a card's status line expects.</summary>
    private string CardStatus(DbSource d) => !d.Enabled
        ? "off"
        : _host == null ? "connecting" : _host.SourceStates.TryGetValue(d.Name, out var s) ? s.State + "|" + s.Detail : "connecting";

    // ── Small builders ───────────────────────────────────────────

    /// <summary>Inline editor with its Add button beside it, at a fixed width.</summary>
    internal static StackPanel BoxWithAdd(FrameworkElement box, Button add)
    {
        var row = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8 };
        // The box width is overwritten here, while the Add button keeps its own size.
        box.Width = 340;
        row.Children.Add(box);
        row.Children.Add(add);
        return row;
    }
}
