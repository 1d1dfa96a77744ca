/*
 * Builds and refreshes the main window's settings screen, which has an account card, a card
 * comparing the ways the website can reach this PC, and a mode picker with direct-access options.
 * BuildSettings creates the controls on its first call and on later calls only reloads the stored
 * values into them. Its handlers write changes back through DbSettings and raise
 * BridgeHost.ConnChanged. RunCompareAsync runs MethodBench and keeps the result in _cmp, which
 * ApplyCompare and RefreshSettings paint into the rows. RefreshSettings merges that result with
 * the host's live connection state, and the _setLoading flag stops code-driven selection changes
 * from being saved.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Controls = Microsoft.UI.Xaml.Controls;

namespace BelteZa;

public sealed partial class MainWindow
{
    void BuildSettings()
    {
        // Settings are read fresh on every call, so both the first build and each later visit show
        // what is stored now.
        var ds = DbSettings.Load();
        // On later visits the controls already exist, so only their values are reset. _setLoading
        // is raised around this so that setting SelectedIndex does not run the save handler.
        if (_setBuilt)
        {
            RefreshAccount();
            _setLoading = true;
            _setRadios.SelectedIndex = ModeIndex(ds.ConnectionMode);
            _setPort.Value = ds.DirectPort;
            // Addresses are joined with a carriage return, one per line. The Apply and add
            // handlers split on both carriage return and newline, so either line ending is read
            // back.
            _setAllow.Text = string.Join("\r", ds.DirectAllow);
            _setLoading = false;
            return;
        }
        _setBuilt = true;
        _setLoading = true;
        _acctName = new TextBlock { Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["BodyStrongTextBlockStyle"] };
        _acctPlan = new TextBlock { Opacity = 0.75 };
        var manageAccount = new Button { Content = "Manage account" };
        manageAccount.Click += (_, _) => Open("https://service-portal.example/account.php");
        var plans = new Button { Content = "Plans" };
        plans.Click += (_, _) => Open("https://service-portal.example/plan.php");
        var signOut = new Button { Content = "Sign out" };
        signOut.Click += OnSignOut;
        var account = new Border
        {
            Background = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["AcrylicInAppFillColorDefaultBrush"],
            BorderBrush = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["CardStrokeColorDefaultBrush"],
            BorderThickness = new Microsoft.UI.Xaml.Thickness(1), CornerRadius = new Microsoft.UI.Xaml.CornerRadius(8), Padding = new Microsoft.UI.Xaml.Thickness(18),
            Child = new StackPanel { Spacing = 8, Children =
            {
                TitleWithInfo("Account", "The WELVALIO-FileSync account this program is signed in with. Your plan decides how many names you can reserve. Manage it on the website."),
                _acctName, _acctPlan, new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8, Children = { manageAccount, plans, signOut } }
            }}
        };
        RefreshAccount();

        // The keys "website", "direct" and "p2p" are the same strings later looked up in _rows by
        // RunCompareAsync, ApplyCompare and RefreshSettings.
        MakeRow("website", "Through our website",
            "The standard way, works for everyone. This program keeps a request open at our website, so a question is picked up at once. Nothing is opened on your router. Answers pass through our website and are deleted after 10 minutes.", out var rowStd);
        MakeRow("direct", "Direct",
            "The website calls this PC straight and the answer is not stored. It needs a port that the internet can reach (your router, or a public address). The key, the pinned certificate and the allow list always apply.", out var rowDirect);
        MakeRow("p2p", "Peer to peer",
            "A developer's server connects straight to this PC (WebRTC), so questions and answers never pass through our website. This program tests it by itself and offers it only while it will work on this network. There is no relay. Only the queries their access key allows are answered.", out var rowP2p);

        _cmpBar = new ProgressBar { Minimum = 0, Maximum = 100, Visibility = Microsoft.UI.Xaml.Visibility.Collapsed, MaxWidth = 420,
                                   HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left };
        _cmpText = new TextBlock { FontSize = 12, Opacity = 0.7 };
        _cmpButton = new Button { Content = "Run benchmark", Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"] };
        _cmpSuggestion = new TextBlock { TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap, MaxWidth = 560, Opacity = 0.85 };
        string safetyNote = "Whatever the way, a database question is only answered for someone with the key this program gives out, and only the named queries you allow. The fast ways let in only known addresses.";

        // The item order matters: index 0 is Automatic, 1 is Standard only and 2 is Direct.
        // ModeIndex and ModeName convert between these indices and stored mode names, and
        // RefreshSettings shows _setDirect only at index 2.
        _setRadios = new RadioButtons { Header = "How should the website reach this PC?" };
        _setRadios.Items.Add(RadioItem("Automatic (recommended)", "The program tries a faster direct connection through your router and quietly uses the standard one when that is not possible."));
        _setRadios.Items.Add(RadioItem("Standard only", "Nothing is opened on your router. Works for everyone."));
        _setRadios.Items.Add(RadioItem("Direct (advanced)", "You open a port on your router yourself, or this PC has a public address. Answers take a fraction of a second."));
        _setRadios.SelectedIndex = ModeIndex(ds.ConnectionMode);
        _setFirewall = new Button { Content = "Allow in Windows Firewall" };
        // The port is limited to 1024–65535. A cleared box yields NaN, which the firewall and
        // Apply handlers replace with 8477.
        _setPort = new Controls.NumberBox { Header = "Port", Value = ds.DirectPort, Minimum = 1024, Maximum = 65535,
                                           SpinButtonPlacementMode = Controls.NumberBoxSpinButtonPlacementMode.Hidden, Width = 140 };
        _setAllow = new TextBox { Header = "Addresses allowed to connect (one per line)", AcceptsReturn = true, MinHeight = 70,
                                 Text = string.Join("\r", ds.DirectAllow) };
        var addWebsite = new Button { Content = "Add the WELVALIO website" };
        var apply = new Button { Content = "Apply", Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"] };
        _setRefused = new TextBlock { TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap, FontSize = 12 };

        _setDirect = new StackPanel { Spacing = 8, Children =
        {
            _setPort, _setAllow,
            new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8, Children = { addWebsite, apply } },
            _setRefused
        }};
        var connection = new Border
        {
            Background = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["AcrylicInAppFillColorDefaultBrush"],
            BorderBrush = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["CardStrokeColorDefaultBrush"],
            BorderThickness = new Microsoft.UI.Xaml.Thickness(1), CornerRadius = new Microsoft.UI.Xaml.CornerRadius(8), Padding = new Microsoft.UI.Xaml.Thickness(18),
            Child = new StackPanel { Spacing = 10, Children =
            {
                TitleWithInfo("Network settings", safetyNote),
                rowStd, rowDirect, rowP2p,
                _cmpBar, _cmpText, _cmpSuggestion,
                new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8, Children = { _cmpButton, _setFirewall } }
            }}
        };
        var modeBox = new Border
        {
            Background = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["AcrylicInAppFillColorDefaultBrush"],
            BorderBrush = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["CardStrokeColorDefaultBrush"],
            BorderThickness = new Microsoft.UI.Xaml.Thickness(1), CornerRadius = new Microsoft.UI.Xaml.CornerRadius(8), Padding = new Microsoft.UI.Xaml.Thickness(18),
            Child = new StackPanel { Spacing = 10, Children = { _setRadios, _setDirect } }
        };
        _setAcctPage = new StackPanel { Spacing = 14, MaxWidth = 760, HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left,
                                       Padding = new Microsoft.UI.Xaml.Thickness(0, 0, 12, 0), Children = { account } };
        _setConnPage = new StackPanel { Spacing = 14, MaxWidth = 760, HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left,
                                       Padding = new Microsoft.UI.Xaml.Thickness(0, 0, 12, 0), Children = { connection, modeBox } };
        // _setOnConn decides whether the account page or the connection page is shown first.
        ShowSettingsPage(_setOnConn);

        // A user choice reloads the settings, stores the new mode name, saves it, flags the host
        // to reconnect and repaints the rows. Changes made by code while _setLoading is set are
        // ignored.
        _setRadios.SelectionChanged += (_, _) =>
        {
            if (_setLoading)
            {
                return;
            }
            // The handler reloads from storage instead of reusing ds, so values saved by Apply
            // since the build are not overwritten.
            var d = DbSettings.Load();
            d.ConnectionMode = ModeName(_setRadios.SelectedIndex);
            d.Save();
            BridgeHost.ConnChanged = true;
            RefreshSettings();
        };

        // The benchmark is started without awaiting so the click handler stays synchronous.
        // RunCompareAsync catches its own exceptions and ignores clicks while a run is already
        // going.
        _cmpButton.Click += (_, _) =>
        {
            BridgeHost.ConnChanged = true;
            _host?.RetestP2p();
            _ = RunCompareAsync();
        };

        _setFirewall.Click += (_, _) =>
        {
            // For example, a cleared box (NaN) opens port 8477, and 9000.0 opens 9000.
            int port = (int)(double.IsNaN(_setPort.Value) ? 8477 : _setPort.Value);
            // A null result is taken as success. Because of ??, the UDP rule is tried only if the
            // TCP rule succeeded. Any message is shown and the host is not flagged.
            string msg = FirewallRule.Open(port, "BelteZa direct access", "TCP")
                      ?? FirewallRule.Open(port, "BelteZa visitor access", "UDP");
            if (msg is not null)
            {
                _cmpText.Text = msg;
                return;
            }
            BridgeHost.ConnChanged = true;
        };

        addWebsite.Click += (_, _) =>
        {
            // The website's addresses are merged into the lines already typed, keeping their order
            // and adding only addresses not yet present. Nothing is saved until Apply.
            var ips = IpAllow.Lookup("service-portal.example").Select(i => i.ToString()).ToList();
            var current = _setAllow.Text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            foreach (string ip in ips)
            {
                if (!current.Contains(ip))
                {
                    current.Add(ip);
                }
            }
            _setAllow.Text = string.Join("\r", current);
            // An empty lookup result gets its own message, so a failed lookup is not reported as
            // "Added".
            _setRefused.Text = ips.Count == 0 ? "Could not look up service-portal.example." : "Added " + string.Join(", ", ips) + ". Press Apply.";
        };

        apply.Click += (_, _) =>
        {
            var d = DbSettings.Load();
            d.DirectPort = (int)(double.IsNaN(_setPort.Value) ? 8477 : _setPort.Value);
            // Each trimmed, non-empty line is parsed by IpAllow.Parse. Lines for which it returns
            // null are dropped without notice, and repeated parsed values are removed by Distinct.
            d.DirectAllow = _setAllow.Text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(x => IpAllow.Parse(x)).Where(x => x is not null).Select(x => x!).Distinct().ToList();
            d.Save();
            BridgeHost.ConnChanged = true;
            _setRefused.Text = "Applied.";
        };
        // The flag is cleared only after all handlers are attached, so selection events raised
        // during the build are not saved.
        _setLoading = false;
    }

    async Task RunCompareAsync()
    {
        // _cmpRunning blocks overlapping runs from repeated clicks. It is cleared in finally,
        // whether the run succeeds or fails.
        if (_cmpRunning)
        {
            return;
        }
        _cmpRunning = true;
        _cmpButton.IsEnabled = false;
        _cmpBar.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        _cmpBar.Value = 0;
        _cmpText.Text = "Checking...";
        _rows["website"].Set(Brush(Grey), "Checking...", null);
        // Progress<T> posts its callbacks through the captured context, so a report can arrive
        // after the run has ended. The finished flag drops such late reports so they cannot
        // overwrite the final text or bar value.
        bool finished = false;
        try
        {
            var ds = DbSettings.Load();
            var progress = new Progress<(double fraction, string text)>(p =>
            {
                if (finished) { return; }
                _cmpBar.Value = p.fraction * 100;
                _cmpText.Text = p.text;
            });
            // The website path is tested only when a host exists and its database state is
            // "online". Otherwise ask is null.
            Func<Task<bool>> ask = _host is not null && _host.DbState == "online" ? _host.AskViaWebsiteAsync : null;
            // Wait for the connection check so the right way is not shown as failed while it is still starting.
            for (int w = 0; w < 60 && _host?.ConnState == "testing"; w++)
            {
                _cmpText.Text = "Waiting for the connection check...";
                // The wait is at most 60 × 500 ms, about 30 seconds. After that the benchmark runs
                // even if the check is still "testing".
                await Task.Delay(500);
            }
            // Without a host, the state defaults to "standard", the text to empty, and the last
            // error to null.
            var mr = await MethodBench.RunAllAsync(ds, ask, _host?.ConnState ?? "standard", _host?.ConnText ?? "", _host?.LastAskError, null, progress);
            finished = true;
            // The result and its time are kept so the rows can be repainted later without running
            // the benchmark again.
            _cmp = mr;
            _cmpAt = DateTime.UtcNow;
            _cmpText.Text = "";
            _cmpSuggestion.Text = mr.Overall + ". " + mr.Suggestion;
            ApplyCompare();
        }
        catch (Exception ex)
        {
            finished = true;
            _cmpText.Text = "The test stopped: " + ex.Message;
        }
        finally
        {
            // This cleanup runs after both success and failure: the bar is hidden, the button is
            // re-enabled, the guard is cleared and the rows are repainted.
            _cmpBar.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            _cmpButton.IsEnabled = true;
            _cmpRunning = false;
            RefreshSettings();
        }
    }

    /// <summary>
    /// Adds the average time when one exists, except for peer to peer. For example, 1234.5 ms gives
    /// "verdict, 1.2 s", 87.4 gives "verdict, 87 ms", and no average gives the verdict alone.
    /// </summary>
    static string Short(MethodResult m)
    {
        if (m.AvgMs is double ms && m.Key != "p2p")
        {
            return m.Verdict + ", " + (ms >= 1000 ? (ms / 1000).ToString("0.0") + " s" : ms.ToString("0") + " ms");
        }
        return m.Verdict;
    }

    void ApplyCompare()
    {
        if (_cmp is null)
        {
            return;
        }
        foreach (var m in _cmp.Methods)
        {
            // Peer to peer is skipped because RefreshSettings paints it from the host's live
            // state. Methods without a matching row are skipped by TryGetValue.
            if (m.Key != "p2p" && _rows.TryGetValue(m.Key, out var row))
            {
                row.Set(DotColor(m.Level), Short(m), m.Detail);
            }
        }
    }

    void RefreshSettings()
    {
        // Callers may call this at any time. Nothing is painted until the controls exist and the
        // settings view is visible.
        if (!_setBuilt || SettingsView.Visibility != Microsoft.UI.Xaml.Visibility.Visible)
        {
            return;
        }
        // The live state takes priority over the benchmark: "direct" shows green "In use",
        // "testing" shows amber, and only otherwise is the last benchmark's direct result shown.
        // With none of these, the row keeps its current look.
        string conn = _host?.ConnState ?? "standard";
        if (conn == "direct")
        {
            _rows["direct"].Set(Brush(Green), "In use", _host?.ConnText);
        }
        else if (conn == "testing")
        {
            _rows["direct"].Set(Brush(Amber), "Checking...", null);
        }
        else if (_cmp is not null)
        {
            var d = _cmp.Methods.First(m => m.Key == "direct");
            _rows["direct"].Set(DotColor(d.Level), Short(d), d.Detail);
        }
        // The host is read once into h, so all peer-to-peer fields below come from the same
        // object.
        var h = _host;
        if (h is not null)
        {
            // The dot is green when ready and grey while testing. Otherwise it is red only when
            // the verdict is "Problem" and grey in every other case.
            var dot = h.P2pState == "ready" ? Brush(Green) : h.P2pState == "testing" ? Brush(Grey)
                     : Brush(h.P2pVerdict == "Problem" ? Red : Grey);
            // Interlocked.Read gives an untorn 64-bit read of a counter that can be updated
            // elsewhere.
            long answered = System.Threading.Interlocked.Read(ref DataRtc.Answered);
            // The detail stays null when the host has none. The answered count is appended only
            // when at least one question has been answered this way.
            string detail = string.IsNullOrEmpty(h.P2pDetail) ? null : h.P2pDetail
                + (answered > 0 ? $"\n\nQuestions answered this way since the program started: {answered}." : "");
            _rows["p2p"].Set(dot,
                h.P2pState == "ready" && DataRtc.Active > 0 ? $"In use ({DataRtc.Active} open)" : h.P2pVerdict,
                detail);
        }
        // The firewall button appears when the host reports that either the direct port or ICE
        // needs a firewall rule.
        _setFirewall.Visibility = _host?.NeedsFirewall == true || _host?.NeedsIceFirewall == true
            ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        _setDirect.Visibility = _setRadios.SelectedIndex == 2 ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        var refused = _host?.DirectRefused() ?? Array.Empty<(DateTime, string)>();
        // Recent refusals are listed only in Direct mode and never replace an "Applied" or "Added"
        // message, so those confirmations stay visible. Each entry reads as the address followed
        // by the time, for example "(14:05)".
        if (refused.Length > 0 && _setRadios.SelectedIndex == 2 && !_setRefused.Text.StartsWith("Applied") && !_setRefused.Text.StartsWith("Added"))
        {
            _setRefused.Text = "Refused lately: " + string.Join(", ", refused.Select(r => r.Ip + " (" + r.At.ToString("HH:mm") + ")"))
                             + ". If one of these is the website, add it to the list.";
        }
    }
}
