/*
 * Adds three dialog-driven actions to the main window. EditLink shows a settings dialog for the
 * current link in a loop. Choosing a card hides the dialog and runs the access or gate editor, and
 * then the dialog is rebuilt from the fresh row. Closing it without a choice ends the loop.
 * DatabaseSql lets the owner pick a configured source, run SQL through LocalDb, and view up to 200
 * result rows as tab-separated text. ShareFile picks a PDF or PowerPoint file, turns decks into
 * slides on a worker thread, starts a FileShareServer, registers its port with the API, and gives
 * the server to _shares once the link exists.
 */
using System.Net.Http;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System.Text.Json;
using System.Text.Json.Nodes;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.UI;
using WinRT.Interop;

namespace BelteZa;

/// <summary>
/// The main window.
/// </summary>
public sealed partial class MainWindow : Window
{
    /// <summary>Edit the chosen link's settings in one place: who can open it (Access), the
    /// passcode and requests (Gate), and unsafe mode.</summary>
    private async void EditLink(object sender, RoutedEventArgs e)
    {
        // The sender's row only decides whether to start. Each pass then re-reads Current(), so
        // after EditAccess or ShowPasscodeRequests the dialog reflects the row as it is now.
        if (RowOf(sender) is null) return;
        while (true)
        {
            var row = Current();
            if (_api is null || row is null) return;
            // next records which card was clicked. It stays null when the dialog is closed with
            // Close, and that is what ends the loop.
            string? next = null;
            var settling = true;
            var unsafeSwitch = new ToggleSwitch { Header = "Unsafe mode (for testing)", IsOn = row.Unsafe, OnContent = "On", OffContent = "Off" };
            unsafeSwitch.Toggled += async (_, _) =>
            {
                // Toggles raised before the dialog is built, or by putting the switch back, are
                // ignored.
                if (settling) return;
                var want = unsafeSwitch!.IsOn;
                // The call runs while the dialog is still open, using the port of the row captured
                // for this pass.
                var result = await _api.SetUnsafeAsync(row.Port, want);
                // When the server refuses, the switch goes back to its previous position without
                // asking the server again.
                if (!result.Ok) { settling = true; unsafeSwitch.IsOn = !want; settling = false; return; }
                // The bridge cookie setting follows the requested state. It is set only after the
                // server has accepted it.
                BridgeHost.UnsafeCookies = want;
                // A "global" reason keeps the row marked unsafe even when switching off. For
                // example, turning the switch off with reason "global" still leaves row.Unsafe
                // true.
                row.Unsafe = want || result.String("reason") == "global";
                RefreshContextLine(row);
            };
            settling = false;

            var dialog = new ContentDialog { XamlRoot = Content.XamlRoot, Title = "Link settings", CloseButtonText = "Close" };

            // Each card is a full-width button. Clicking it stores target in next and hides the
            // dialog, so ShowAsync returns and the loop acts on the choice.
            UIElement InfoCard(string title, string text, string target)
            {
                var body = new StackPanel { Spacing = 2 };
                body.Children.Add(new TextBlock { Text = title });
                body.Children.Add(new TextBlock { Text = text, Opacity = 0.7, TextWrapping = TextWrapping.Wrap });
                var card = new Button
                {
                    Content = body,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Left
                };
                card.Click += (_, _) =>
                {
                    next = target;
                    dialog.Hide();
                };
                return card;
            }

            var panel = new StackPanel { Spacing = 10, MinWidth = 480 };
            panel.Children.Add(new TextBlock { Text = row.Url, Opacity = 0.7, TextTrimming = TextTrimming.CharacterEllipsis, IsTextSelectionEnabled = true });
            panel.Children.Add(InfoCard("Who can open this link", "IP addresses, host names and websites that may open it, or anybody with the link.", "access"));
            panel.Children.Add(InfoCard("Passcode and requests", "A passcode, people asking for access (you approve them), and blocked addresses.", "gate"));
            // The horizontal panel is added empty and filled through Children[^1]. This works only
            // because it is the last child added.
            panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 });
            ((StackPanel)panel.Children[^1]).Children.Add(unsafeSwitch);
            ((StackPanel)panel.Children[^1]).Children.Add(InfoButton(
                "Unsafe mode keeps your site's cookies in the visitor's browser together with those of every other BelteZa site they open, so cookie sign-ins work. Another BelteZa site could read them. Use it only for testing, never for a site with real accounts.",
                "Unsafe mode"));
            dialog.Content = panel;
            await dialog.ShowAsync();
            // After either editor finishes, the loop repeats with a new switch and a new dialog.
            if (next == "access") await EditAccess();
            else if (next == "gate") await ShowPasscodeRequests();
            else break;
        }
    }

    /// <summary>Run any SQL against a chosen source; only the owner, on this PC, can do this.</summary>
    private async void DatabaseSql()
    {
        // Settings are read once when the dialog opens. Sources added elsewhere while it is open
        // are not offered.
        var settings = DbSettings.Load();
        if (settings.Sources.Count == 0) { Say("Set up a database first (Set up).", false); return; }
        // Items are built in the same order as settings.Sources, so SelectedIndex can index the
        // list directly.
        var pick = new ComboBox
        {
            Header = "Database",
            ItemsSource = settings.Sources.Select(d => $"{d.Name}  ({d.KindLabel})").ToList(),
            SelectedIndex = FocusIndex(settings.Sources),
            MinWidth = 280
        };
        var sql = new TextBox
        {
            Header = "SQL (any statements; you are the only one who can run these)",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 140,
            FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Consolas"),
            PlaceholderText = "CREATE TABLE notes (id INTEGER PRIMARY KEY, title TEXT NOT NULL, body TEXT, created TEXT DEFAULT CURRENT_TIMESTAMP)"
        };
        var run = new Button { Content = "Run", Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"] };
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true };
        var output = new TextBox
        {
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.NoWrap,
            FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Consolas"),
            FontSize = 12,
            MinHeight = 120,
            Visibility = Visibility.Collapsed
        };
        ScrollViewer.SetHorizontalScrollBarVisibility(output, ScrollBarVisibility.Auto);
        run.Click += async (_, _) =>
        {
            run.IsEnabled = false;
            status.Text = "Running...";
            output.Visibility = Visibility.Collapsed;
            try
            {
                // Math.Max turns a missing selection (-1) into the first source.
                var (ok, message, result) = await LocalDb.OwnerSqlAsync(settings.Sources[Math.Max(0, pick.SelectedIndex)], sql.Text);
                status.Text = ok ? message : $"Did not work: {message}";
                if (result is not null)
                {
                    // Null column names are shown as empty strings.
                    var cols = result["columns"]!.AsArray().Select(c => (string)c! ?? "").ToArray();
                    var lines = new List<string> { string.Join("\t", cols) };
                    // Only the first 200 rows are shown. Null cells print as "null", so a row [1,
                    // null] becomes "1\tnull".
                    foreach (var row in result["rows"]!.AsArray().Take(200))
                        lines.Add(string.Join("\t", row!.AsArray().Select(v => v is null ? "null" : v.ToString())));
                    output.Text = string.Join(NL, lines);
                    output.Visibility = Visibility.Visible;
                }
                // Set after every run that does not throw, including runs where ok is false.
                BridgeHost.DbChanged = true;
            }
            finally { run.IsEnabled = true; }
        };
        var dialog = new ContentDialog { XamlRoot = Content.XamlRoot, CloseButtonText = "Close", Title = TitleWithInfo("Run SQL", "For you only, on this PC: make tables, add or fix rows, try a query. The website can never run SQL; it can only call the named queries you offer under My queries. There is no undo: for big changes, copy the database first.") };
        var scroll = new ScrollViewer { MaxHeight = 560 };
        var panel = new StackPanel { Spacing = 8, MinWidth = 560 };
        panel.Children.Add(pick);
        panel.Children.Add(sql);
        panel.Children.Add(run);
        panel.Children.Add(status);
        panel.Children.Add(output);
        scroll.Content = panel;
        dialog.Content = scroll;
        await dialog.ShowAsync();
    }

    private async void ShareFile()
    {
        if (_api is null) return;
        var picker = new FileOpenPicker();
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        foreach (var type in new[] { ".pptx", ".ppt", ".pdf" }) picker.FileTypeFilter.Add(type);
        var file = await picker.PickSingleFileAsync();
        if (file is null) return;
        // Start stays disabled and Busy stays active through conversion and link creation. The
        // finally block restores both on every path.
        Start.IsEnabled = false;
        Busy.IsActive = true;
        // Declared outside the try so the finally block can dispose any server that never got a
        // link.
        FileShareServer? fileServer = null;
        try
        {
            var ext = Path.GetExtension(file.Path).ToLowerInvariant();
            var baseName = Path.GetFileNameWithoutExtension(file.Name);

            if (ext == ".pdf")
            {
                // A PDF is served as is, with no slide pictures.
                fileServer = new FileShareServer(file.Path, baseName, $"{baseName}.pdf", null, 0);
            }
            else
            {
                // A PowerPoint deck is turned into a PDF and slide pictures in a temporary folder.
                Say("Making the slides with PowerPoint... this can take a minute.", false);
                // A new GUID folder per deck keeps separate shares from writing over each other's
                // files.
                var deckDir = Path.Combine(Path.GetTempPath(), "BelteZa-share", Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(deckDir);
                var deckPdf = Path.Combine(deckDir, "deck.pdf");
                var slides = Array.Empty<string>();
                // RenderSlides runs on a thread-pool thread so the window stays responsive. The
                // slide paths come back through the captured variable, and a non-null text means
                // failure.
                var message = await System.Threading.Tasks.Task.Run(() =>
                {
                    var (text, rendered) = FileShareServer.RenderSlides(file.Path, deckDir, deckPdf);
                    slides = rendered;
                    return text;
                });
                // On failure the temporary folder is removed, ignoring delete errors. The return
                // still passes through finally.
                if (message is not null) { Say(message, true); try { Directory.Delete(deckDir, true); } catch { } return; }
                // If no PDF was produced, the server gets a null PDF path and serves only the
                // slides.
                var pdfToServe = File.Exists(deckPdf) ? deckPdf : null;
                fileServer = new FileShareServer(pdfToServe, baseName, $"{baseName}.pdf", slides, 0);
            }

            var address = Address.SelectedItem as string;
            // No selected address, or the random choice, sends null so that no fixed address is
            // requested.
            var (result, state) = await _api.Start(fileServer.Port, address is null || address == RandomChoice ? null : address, "/");
            // Returning here leaves fileServer set, so finally disposes it.
            if (!result.Ok || state is null) { Say(result.Error!, true); return; }

            // _shares is keyed by port and keeps the server alive for the new link.
            _shares[fileServer.Port] = fileServer;
            var code = (string?)result.Data!["code"];
            // The share is saved for later only when the response carries a code.
            if (code is not null)
                SavedShares.Add(new SavedShare(code, "file", file.Path, baseName, false));
            // Clearing the local reference stops finally from disposing a server that _shares now
            // holds.
            fileServer = null; // ownership of the files passes on
            Apply(state);
            // The new link is found as the row whose URL contains the code. The selection becomes
            // null when there is no code or no list.
            Links.SelectedItem = Links.ItemsSource is List<LinkRow> list
                ? list.FirstOrDefault(r => code is not null && r.Url.Contains(code))
                : null;
            NewLinkBox.Visibility = Visibility.Collapsed;
            AddChoice.Visibility = Visibility.Collapsed;
            Say($"Sharing {file.Name}. Press Copy on the new link.", false);
        }
        catch (Exception ex)
        {
            Say($"Could not share the file: {ex.Message.Trim()}", true);
        }
        finally
        {
            fileServer?.Dispose();
            Start.IsEnabled = true;
            Busy.IsActive = false;
        }
    }
}
