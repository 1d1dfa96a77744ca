/*
 * Builds the card for one database source on the main window, and runs the speed test and the
 * firewall check behind it. Card turns a "name|value" state string into a coloured dot and a
 * status line. Its buttons set _dbFocus before calling the page-wide handlers, and its toggle,
 * edit and remove actions reload DbSettings each time and clear _dbSig to force a redraw. _bench
 * is shared between Card and SpeedTestAsync: a null entry marks a running test, a BenchSummary
 * marks a finished one, and a missing key means no test. The network section starts its timer once
 * and shows FixNetBtn only while FirewallRule reports a problem.
 */
using System.Runtime.InteropServices;
using Microsoft.Data.Sqlite;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Win32;
using Windows.UI;
using WinRT;

namespace BelteZa;

public sealed partial class MainWindow : Window
{
    /// <summary>One database source: a traffic light, its buttons, the speed test and its saved queries.</summary>
    private UIElement Card(DbSource d, string state)
    {
        (string name, string value) = state.Split('|', 2) is { } p ? (p[0], p.Length > 1 ? p[1] : "") : ("", "");
        // The state was split on the first '|' only, so "online|12 ms" gives a green dot with
        // "Working  -  12 ms", and "error|text" shows the text in red. Any other name, including
        // an empty state, falls to amber "Checking...".
        var (dot, line) = name switch
        {
            "online" => (Green, "Working" + (value.Length > 0 ? "  -  " + value : "")),
            "error" => (Red, value),
            "off" => (Grey, "Switched off: the website cannot ask this database."),
            _ => (Amber, "Checking..."),
        };
        var toggle = new ToggleSwitch
        {
            IsOn = d.Enabled, OnContent = "On", OffContent = "Off",
            MinWidth = 0, VerticalAlignment = VerticalAlignment.Top,
        };
        toggle.Toggled += (_, _) =>
        {
            // Settings are reloaded rather than taken from d, so only this entry's Enabled flag
            // changes. Only the first entry with this name is updated, and if none matches the
            // file is saved unchanged.
            var settings = DbSettings.Load(null);
            foreach (var x in settings.Databases)
                if (x.Name == d.Name) { x.Enabled = toggle.IsOn; break; }
            settings.Save(null);
            // Clearing _dbSig makes the list redraw, the same way SpeedTestAsync does after a
            // test.
            _dbSig = "";
        };
        // Three columns: the dot sized to content, the text taking the remaining width, and the
        // toggle sized to content at the right.
        var left = new Grid { ColumnSpacing = 12 };
        left.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        left.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        left.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        left.Children.Add(new Ellipse { Width = 12, Height = 12, Fill = Brush(dot), VerticalAlignment = VerticalAlignment.Center });

        var text = new StackPanel { Spacing = 2 };
        text.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children =
        {
            new TextBlock { Text = d.Name, Style = (Style)Application.Current.Resources["SubtitleTextBlockStyle"] },
            new Border
            {
                CornerRadius = new CornerRadius(9), Padding = new Thickness(9, 2, 9, 2),
                VerticalAlignment = VerticalAlignment.Center,
                Background = Brush(Color.FromArgb(40, 128, 135, 145)),
                Child = new TextBlock { Text = d.KindLabel, FontSize = 11 },
            },
        } });
        // Error lines are drawn red at full opacity so they stand out from the dimmed normal
        // status.
        text.Children.Add(new TextBlock { Text = line, TextWrapping = TextWrapping.Wrap, Opacity = name == "error" ? 1 : 0.8, Foreground = name == "error" ? Brush(Red) : null, IsTextSelectionEnabled = true });
        text.Children.Add(new TextBlock { Text = d.Where, FontSize = 12, Opacity = 0.55, TextTrimming = TextTrimming.CharacterEllipsis, IsTextSelectionEnabled = true });
        Grid.SetColumn(text, 1);
        left.Children.Add(text);
        Grid.SetColumn(toggle, 2);
        left.Children.Add(toggle);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // The card's buttons open the page-wide dialogs on this card's database.
        buttons.Children.Add(IconButton("\uE943", "Run SQL", (s, e) => { _dbFocus = d.Name; OnRunSql(s, e); }, false));
        buttons.Children.Add(IconButton("\uE8A5", "My queries", (s, e) =>
        {
            _dbFocus = d.Name;
            OnMyQueries(s, e);
        }, false));

        // The click handler starts empty here; the real handler is attached further down, once the
        // button's enabled state has been set from _bench.
        var test = IconButton("\uE9D9", "Test speed", (_, _) => { }, false);
        buttons.Children.Add(test);
        buttons.Children.Add(IconButton("\uE71B", "Connect a website", (s, e) => { _dbFocus = d.Name; OnConnectSite(s, e); }, false));
        var menu = new Button
        {
            Content = new FontIcon { Glyph = "\uE712", FontSize = 14 },
            Padding = new Thickness(10, 6, 10, 6),
        };
        ToolTipService.SetToolTip(menu, "More");
        var flyout = new MenuFlyout();
        var edit = new MenuFlyoutItem { Text = "Edit settings", Icon = new FontIcon { Glyph = "\uE70F" } };
        edit.Click += async (_, _) =>
        {
            // The editor changes the saved entry of this name; it is saved only when confirmed.
            var settings = DbSettings.Load(null);
            // If the entry was removed meanwhile, or the editor returns false, nothing is saved
            // and nothing is flagged.
            var saved = settings.Databases.FirstOrDefault(x => x.Name == d.Name);
            if (saved == null || !await EditDatabase(saved, settings, false)) return;
            settings.Save(null);
            // Besides forcing the redraw, a successful edit sets BridgeHost.DbChanged.
            BridgeHost.DbChanged = true;
            _dbSig = "";
        };
        var remove = new MenuFlyoutItem
        {
            Text = "Stop offering this database", Icon = new FontIcon { Glyph = "\uE74D" },
        };
        remove.Click += async (_, _) =>
        {
            var settings = DbSettings.Load(null);
            // The entry is looked up by name in freshly loaded settings so its File can be
            // compared with the others before it is removed.
            var was = settings.Databases.First(x => x.Name == d.Name);
            string? keep = null;
            // Only entries with a non-empty File are compared. keep is the first other entry that
            // uses exactly the same File string.
            if (was.File.Length > 0)
                keep = settings.Databases.FirstOrDefault(x => x.Name != d.Name && x.File == was.File)?.Name;
            // Every entry with this name is removed, not just the first.
            settings.Databases.RemoveAll(x => x.Name == d.Name);
            settings.Save(null);
            // The alert appears only when another entry shared the same file. Otherwise the
            // removal is silent.
            if (keep is not null)
                await Alert("Your zaltaDor home folder has databases from before, so your data is still there. One was kept: \"" + keep + "\", because it was saving from the same bao folder as this one.\n\nIf the kept database was actually the emptier one, its copy of the name can be replaced in Template.xml's \"Database name\" (the rename is automatic from the surname). Make it match the name the pages reference, or the pages will stop finding their <bao> in the kept database.", "Another copy of your data is there  -  " + keep);
        };
        flyout.Items.Add(edit);
        flyout.Items.Add(remove);
        menu.Flyout = flyout;
        buttons.Children.Add(menu);

        // The saved queries, readable: each one's name, what it does and
        // whether it changes anything.
        var available = LocalDb.All(d).ToList();
        var list = new StackPanel { Spacing = 2, Margin = new Thickness(0, 4, 0, 0) };
        foreach (var q in available)
        {
            var row = new Grid { ColumnSpacing = 12 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // A query with parameters shows as, for example, "find(id, name)". The fixed 190-pixel
            // column trims long signatures with an ellipsis.
            row.Children.Add(new TextBlock { Text = q.Name + (q.Params.Length > 0 ? "(" + string.Join(", ", q.Params) + ")" : ""), FontFamily = new FontFamily("Consolas"), TextTrimming = TextTrimming.CharacterEllipsis });
            var description = new TextBlock { Text = q.Description + (q.Write ? "  (changes data)" : ""), Opacity = 0.75, TextWrapping = TextWrapping.Wrap };
            Grid.SetColumn(description, 1);
            row.Children.Add(description);
            list.Children.Add(row);
        }
        // The header count is the number of queries LocalDb.All returned for this source.
        var queries = new Expander { Header = $"What your website can ask  ({available.Count})", HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch, Content = list };

        var results = new StackPanel { Spacing = 4 };
        // The bar and its text start collapsed; SpeedTestAsync makes them visible when a test runs
        // on this card.
        var bar = new ProgressBar { Minimum = 0, Maximum = 100, Visibility = Visibility.Collapsed };
        var barText = new TextBlock { FontSize = 12, Opacity = 0.75, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed, IsTextSelectionEnabled = true };
        results.Children.Add(bar);
        results.Children.Add(barText);

        // Only a finished test (a non-null entry) is shown. The dot is green for "good" or "fine",
        // amber for "slow", and red for any other level.
        if (_bench.TryGetValue(d.Name, out var done) && done is not null)
        {
            results.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children =
            {
                new Ellipse { Width = 12, Height = 12, Fill = Brush(done.Level is "good" or "fine" ? Green : done.Level == "slow" ? Amber : Red), VerticalAlignment = VerticalAlignment.Center },
                new TextBlock { Text = done.Headline, FontSize = 16, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold },
            } });
            results.Children.Add(new TextBlock { Text = string.Join("\n", done.Rows), TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true });
            if (done.Meaning.Length > 0) results.Children.Add(new TextBlock { Text = done.Meaning, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true });
            if (!string.IsNullOrEmpty(done.Advice))
                results.Children.Add(new TextBlock { Text = done.Advice, TextWrapping = TextWrapping.Wrap, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, IsTextSelectionEnabled = true });
            results.Children.Add(new Expander
            {
                Header = "Details (the numbers)", HorizontalAlignment = HorizontalAlignment.Stretch,
                Content = new TextBlock { Text = done.Details, TextWrapping = TextWrapping.Wrap, FontSize = 12, IsTextSelectionEnabled = true },
            });
        }

        // A key present with a null value means a test is running, so the button is disabled. No
        // key, or a stored summary, leaves it enabled.
        test.IsEnabled = !_bench.ContainsKey(d.Name) || _bench[d.Name] is not null;
        // The test task is discarded; SpeedTestAsync reports its own outcome in bar and barText.
        test.Click += (_, _) => _ = SpeedTestAsync(d, test, bar, barText);

        var card = new StackPanel { Spacing = 12 };
        card.Children.Add(left);
        card.Children.Add(buttons);
        card.Children.Add(results);
        card.Children.Add(queries);
        return new Border
        {
            CornerRadius = new CornerRadius(8), Padding = new Thickness(18),
            BorderThickness = new Thickness(1), Child = card,
            BorderBrush = (Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"],
            Background = (Brush)Application.Current.Resources["AcrylicInAppFillColorDefaultBrush"],
        };
    }

    /// <summary>A message that waits for OK.</summary>
    private async Task Alert(string text, string title) => await new ContentDialog
    {
        XamlRoot = Content.XamlRoot, Title = title, CloseButtonText = "OK",
        Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true },
    }.ShowAsync();

    /// <summary>
    /// Runs one speed test for a card: it marks the run in _bench, checks the connection, waits for
    /// any connection check to finish, then benchmarks and stores the summary for the next redraw.
    /// </summary>
    private async Task SpeedTestAsync(DbSource d, Button test, ProgressBar bar, TextBlock barText)
    {
        // A null entry already in _bench means a test for this name is in progress, so a second
        // click does nothing.
        if (_bench.TryGetValue(d.Name, out var running) && running is null) return; // already running
        _bench[d.Name] = null;
        test.IsEnabled = false;
        bar.Visibility = Visibility.Visible; barText.Visibility = Visibility.Visible; bar.Value = 0;
        barText.Text = "Testing " + d.Name + "...";
        BenchSummary? sum = null;
        string? failed = null;
        try
        {
            var settings = DbSettings.Load(null);
            // The latest saved settings for this name are preferred; d is used only if the name is
            // no longer saved.
            var latest = settings.Databases.FirstOrDefault(x => x.Name == d.Name) ?? d;
            var (ok, testMessage) = await LocalDb.TestAsync(latest);
            if (!ok) failed = "Cannot test: " + testMessage;
            else
            {
                // Waits up to 60 × 500 ms, about 30 seconds, while the host reports "testing".
                // After that the test goes ahead anyway.
                for (var wait = 0; wait < 60 && _host?.ConnState == "testing"; wait++)
                {
                    barText.Text = "Waiting for the connection check to finish...";
                    await Task.Delay(500);
                }
                // Progress<T> captures the UI context when it is created here, so these updates
                // run on the UI thread.
                var progress = new System.Progress<(double fraction, string message)>(p =>
                {
                    bar.Value = p.fraction * 100;
                    // Messages starting "Database" or "Through" are replaced by friendlier text. A
                    // fraction of 0.42 shows as 42 percent after the message.
                    barText.Text = (p.message.StartsWith("Database") ? "Testing your database" : p.message.StartsWith("Through") ? "Testing the trip to your website" : p.message) + "...  " + p.fraction.ToString("P0");
                });
                if (_host is not null) _host.TestDb = d.Name;
                // The trip through the website is measured only when a host exists and reports
                // this source as "online"; otherwise null is passed and that part is skipped.
                var through = _host is { } h && h.SourceStates.TryGetValue(d.Name, out var st) && st.State == "online"
                    ? new Func<Task<bool>>(h.AskViaWebsiteAsync) : null;
                // The label passed to the benchmark and summary depends only on whether the host's
                // ConnState is "direct".
                var direct = _host?.ConnState == "direct";
                var how = direct ? "fast connection" : "standard connection";
                var results = await Benchmark.RunAsync(Benchmark.LocalQuestion(settings, d.Name), through, how, progress);
                sum = Benchmark.Summarize(results, how, direct, _host?.LastAskError);
                // Puts the connection test's message in front of the benchmark details.
                sum = sum with
                {
                    Details = d.Name + ": " + testMessage + "\n" + sum.Details,
                };
            }
        }
        catch (Exception ex) { failed = "The test stopped: " + ex.Message; }
        // sum stays null both when the connection test fails and when an exception is caught.
        // Removing the key re-enables testing and leaves the card showing no result.
        if (sum is null)
        {
            _bench.Remove(d.Name);
            // The failure text stays on the current card in red; no redraw is requested on this
            // path.
            bar.Visibility = Visibility.Collapsed; barText.Text = failed ?? ""; barText.Visibility = Visibility.Visible;
            barText.Foreground = Brush(Red);
            test.IsEnabled = true;
            return;
        }
        // Storing the summary replaces the null running marker, so the redrawn card shows the
        // results and enables the button again.
        _bench[d.Name] = sum;
        _dbSig = ""; // redraw
        RefreshStatus();
    }

    // === network status ===================================================

    private void StartNetworkCheck()
    {
        // The guard keeps the Tick handler from being attached more than once, since each extra
        // attachment would run another check per tick.
        if (_netStarted) return;
        _netStarted = true;
        _netTick.Tick += async (_, _) => await CheckNetworkAsync();
        _netTick.Start();
        // Checks once right away instead of waiting for the first tick.
        _ = CheckNetworkAsync();
    }

    private async Task CheckNetworkAsync()
    {
        var exe = Environment.ProcessPath;
        // Without a known executable path there is nothing to check, and the button is left as it
        // is.
        if (string.IsNullOrEmpty(exe)) return;
        // The firewall check runs off the UI thread. A null result means no problem, which hides
        // the button and clears its tooltip.
        var problem = await Task.Run(() => FirewallRule.ProgramProblem(exe));
        FixNetBtn.Visibility = problem is null ? Visibility.Collapsed : Visibility.Visible;
        ToolTipService.SetToolTip(FixNetBtn, problem is null ? null : problem + " Press to fix it (Windows asks once).");
    }

    /// <summary>
    /// The button is disabled during the fix and re-enabled in finally, even if FixProgram throws.
    /// </summary>
    private async void OnFixNetwork(object sender, RoutedEventArgs e)
    {
        var exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe)) return;
        FixNetBtn.IsEnabled = false;
        try
        {
            // FixProgram returns null on success or a message describing the failure, which is
            // shown as an error.
            var failure = await Task.Run(() => FirewallRule.FixProgram(exe));
            if (failure is null)
            {
                FixNetBtn.Visibility = Visibility.Collapsed;
                Say("Fixed: people can now connect to your links directly.", false);
            }
            else
                Say(failure, true);
        }
        finally
        {
            FixNetBtn.IsEnabled = true;
        }
    }
}
