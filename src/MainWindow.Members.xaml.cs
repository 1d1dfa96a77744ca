using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;

namespace BelteZa;

/// <summary>
/// The members the other parts of the window call and no other part defines: the notes line,
/// small builders, the link row helpers, the one-second refresh and the handlers the markup names.
/// </summary>
public sealed partial class MainWindow : Window
{
    // The database cards and push cards are rebuilt only when these signatures change.
    private string _dbSig = "", _pushSig = "";
    // A speed test per database name: null while it runs, the summary once it is done.
    private readonly Dictionary<string, BenchSummary?> _bench = new();
    private DispatcherTimer _netTick = null!, _tick = null!;
    // The local servers behind shared folders and files, by the port their link points at.
    private readonly Dictionary<int, IDisposable> _shares = new();
    // Shares that could not be opened again, so each is reported once.
    private readonly HashSet<string> _restoreReported = new();
    private readonly List<ActivityRow> _activity = new();
    private readonly Queue<int> _visSamples = new();
    private readonly Dictionary<string, MethodRow> _rows = new();

    // ===== Notes =================================================================

    /// <summary>Shows a note above the page. A plain note closes by itself; an error stays.</summary>
    internal void Say(string text, bool error = false)
    {
        var seq = ++_noteSeq;
        Note.Severity = error ? InfoBarSeverity.Error : InfoBarSeverity.Success;
        Note.Message = text;
        Note.IsOpen = true;
        if (!error) _ = CloseNoteLater(seq);
    }

    private async Task CloseNoteLater(int seq)
    {
        await Task.Delay(TimeSpan.FromSeconds(8));
        // A newer note has its own time, so only the note that is still the last one closes.
        if (seq == _noteSeq) Note.IsOpen = false;
    }

    // ===== Small builders ========================================================

    /// <summary>A button with an icon and a label; the primary one takes the accent style.</summary>
    private static Button IconButton(string glyph, string label, RoutedEventHandler click, bool primary = false)
    {
        var button = new Button
        {
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 6,
                Children = { new FontIcon { Glyph = glyph, FontSize = 14 }, new TextBlock { Text = label } },
            },
        };
        if (primary) button.Style = (Style)Application.Current.Resources["AccentButtonStyle"];
        button.Click += click;
        return button;
    }

    private static Button InfoButton(string text, string title) => InfoButton(text, title, out _);

    /// <summary>A small (i) button whose flyout explains a thing; the text block is handed out so
    /// the caller can change the explanation later.</summary>
    private static Button InfoButton(string text, string title, out TextBlock body)
    {
        body = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true };
        var button = new Button
        {
            Content = new FontIcon { Glyph = "\uE946", FontSize = 12 },
            Padding = new Thickness(6), Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            BorderThickness = new Thickness(0), VerticalAlignment = VerticalAlignment.Center,
            Flyout = new Flyout
            {
                Content = new StackPanel
                {
                    Spacing = 6, MaxWidth = 360,
                    Children = { new TextBlock { Text = title, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold }, body },
                },
            },
        };
        ToolTipService.SetToolTip(button, "What is this?");
        return button;
    }

    /// <summary>A dialog or card title with its (i) button beside it.</summary>
    private static UIElement TitleWithInfo(string title, string info) => new StackPanel
    {
        Orientation = Orientation.Horizontal, Spacing = 4,
        Children = { new TextBlock { Text = title, VerticalAlignment = VerticalAlignment.Center }, InfoButton(info, title) },
    };

    // ===== Link rows =============================================================

    private LinkRow? Selected() => Links.SelectedItem as LinkRow;

    /// <summary>The link the toolbar acts on: the chosen one, or the first when none is chosen.</summary>
    private new LinkRow? Current() => Selected() ?? (Links.ItemsSource as List<LinkRow>)?.FirstOrDefault();

    /// <summary>The row of a button inside the list's template. It is chosen too, so Current()
    /// and the dialogs after it act on the same link.</summary>
    private LinkRow? RowOf(object sender)
    {
        if ((sender as FrameworkElement)?.DataContext is not LinkRow row) return null;
        Links.SelectedItem = row;
        return row;
    }

    /// <summary>Shows a changed row: the shown state takes the change and the list is drawn again
    /// from it.</summary>
    private void RefreshContextLine(LinkRow row)
    {
        if (_state == null) return;
        var link = _state.Links.FirstOrDefault(l => l.Code == row.Code);
        if (link != null) link.Unsafe = row.Unsafe;
        Apply(_state);
    }

    /// <summary>The Pause button of a link's row: the website stops letting visitors through to
    /// this link (or lets them again); the other links keep running.</summary>
    private async void OnPauseLink(object sender, RoutedEventArgs e)
    {
        var row = RowOf(sender);
        if (_api == null || row == null) return;
        var (result, state) = await _api.SetPaused(row.Code, !row.Paused);
        if (!result.Ok || state == null) { Say(result.Error, true); return; }
        Apply(state);
        Say(row.Paused ? "Resumed: visitors can open this link again." : "Paused: visitors cannot open this link until you press Resume.");
    }

    /// <summary>"A project on a port" among the add choices: the port box comes up.</summary>
    private void OnChooseLink(object sender, RoutedEventArgs e)
    {
        AddChoice.Visibility = Visibility.Collapsed;
        NewLinkBox.Visibility = Visibility.Visible;
        Port.Focus(FocusState.Programmatic);
    }

    private void OnShareFile(object sender, RoutedEventArgs e)
    {
        AddChoice.Visibility = Visibility.Collapsed;
        ShareFile();
    }

    // ===== The one-second refresh ===============================================

    /// <summary>Brings what the page shows up to date: the database cards, the push cards, the
    /// dashboard lists and the settings rows.</summary>
    private void RefreshStatus()
    {
        var settings = DbSettings.Load(null);
        var cards = settings.Databases.Select(d => (d, state: CardStatus(d))).ToList();
        // A card is rebuilt only when what it shows changes, so its buttons and speed test are
        // not replaced under the pointer every second.
        var sig = string.Join("\n", cards.Select(c => c.d.Name + "|" + c.d.Enabled + "|" + c.state + "|"
            + (_bench.TryGetValue(c.d.Name, out var b) ? b?.Headline ?? "running" : "")));
        if (sig != _dbSig)
        {
            _dbSig = sig;
            DbCards.Children.Clear();
            foreach (var (d, state) in cards) DbCards.Children.Add(Card(d, state));
        }
        UpdatePushCards();

        // The lists are handed over only when their rows changed, so scrolling is not reset.
        var links = (Links.ItemsSource as List<LinkRow> ?? new()).Select(r =>
        {
            var running = !_paused && !r.Paused;
            return new DashLinkRow(r.Url, r.Detail, r.Glyph, running ? "Running" : "Paused", running);
        }).ToList();
        if (DashLinks.ItemsSource is not List<DashLinkRow> oldLinks || !oldLinks.SequenceEqual(links))
            DashLinks.ItemsSource = links;
        List<ActivityRow> activity;
        lock (_activity) activity = _activity.ToList();
        if (DashActivity.ItemsSource is not List<ActivityRow> oldActivity || !oldActivity.SequenceEqual(activity))
            DashActivity.ItemsSource = activity;
        var events = (_host?.DbRecent() ?? []).Select(x =>
            new DbEventRow(x.Ok ? "\u2713" : "\u2717", x.At.ToLocalTime().ToString("HH:mm:ss"), x.Query, x.Text)).ToList();
        if (DbEvents.ItemsSource is not List<DbEventRow> oldEvents || !oldEvents.SequenceEqual(events))
            DbEvents.ItemsSource = events;
        RefreshSettings();
    }

    // ===== Databases ============================================================

    /// <summary>The database a card's button was pressed on, in the list a dialog offers; the
    /// first one when no card chose.</summary>
    private int FocusIndex(List<DbSource> sources) =>
        Math.Max(0, sources.FindIndex(d => d.Name == _dbFocus));

    /// <summary>A name made from stem that no other source uses: stem, stem2, stem3...</summary>
    private static string UniqueName(DbSettings s, string stem, DbSource? except = null)
    {
        var clean = DbSource.CleanName(stem);
        if (clean.Length == 0) clean = "db";
        var name = clean;
        for (var n = 2; NameProblem(s, name, except ?? new DbSource()) != null; n++) name = clean + n;
        return name;
    }

    /// <summary>Why a source cannot take this name, or null. "files" is the name the file store
    /// takes on the website.</summary>
    private static string? NameProblem(DbSettings s, string name, DbSource except) =>
        name.Length == 0 ? "Type a name: letters, digits, _ or -."
        : NameTaken(s, except, "files", name) ? "That name is already used." : null;

    /// <summary>"Add MySQL / MariaDB": a new server source, filled in and tested in the editor; it
    /// joins the list only when the editor is confirmed.</summary>
    private async Task AddMySql(DbSettings s)
    {
        var d = new DbSource { Name = UniqueName(s, "xampp", null), Kind = "mysql" };
        if (await EditDatabase(d, s, true)) s.Sources.Add(d);
    }

    /// <summary>"Set up" on the databases page: the editor of the databases this PC offers.</summary>
    private void OnSetUp(object sender, RoutedEventArgs e) => EditDatabases();

    /// <summary>"Run SQL": on the card's database when a card's button was pressed.</summary>
    private void OnRunSql(object sender, RoutedEventArgs e) => DatabaseSql();

    /// <summary>"Connect a website": the code a website uses to ask the chosen database, in a few
    /// languages, ready to copy.</summary>
    private async void OnConnectSite(object sender, RoutedEventArgs e)
    {
        var sources = DbSettings.Load(null).Databases;
        if (sources.Count == 0) { Say("Set up a database first (Set up).", false); return; }
        var d = sources[FocusIndex(sources)];
        Dictionary<string, string> samples;
        // A source without any query has no sample to show.
        try { samples = SamplesFor(d); }
        catch (InvalidOperationException) { Say("This database offers no question yet: add one under My queries.", true); return; }
        var pick = new ComboBox { Header = "Your website is written in", ItemsSource = samples.Keys.ToList(), SelectedIndex = 0, MinWidth = 220 };
        var code = new TextBox
        {
            IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.NoWrap, MinHeight = 160,
            FontFamily = new FontFamily("Consolas"), FontSize = 12, Text = samples[(string)pick.SelectedItem],
        };
        pick.SelectionChanged += (_, _) => code.Text = samples[(string)pick.SelectedItem];
        var copy = new Button { Content = "Copy" };
        copy.Click += (_, _) =>
        {
            var package = new DataPackage();
            package.SetText(code.Text);
            Clipboard.SetContent(package);
        };
        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot, CloseButtonText = "Close",
            Title = TitleWithInfo("Connect a website to " + d.Name, "Your website asks with an access key that you make in the control panel. Keep the key on your server, never in a page."),
            Content = new StackPanel { Spacing = 10, MinWidth = 560, Children = { pick, code, copy } },
        };
        await dialog.ShowAsync();
    }

    // ===== Passcode and requests ================================================

    /// <summary>Fills the passcode dialog from gate_get: the passcode, the people asking to get
    /// in (with a grant to pick), and the blocked addresses. Every answer fills it again.</summary>
    private async Task FillGate(ApiResult got, string code, StackPanel list, TextBlock error)
    {
        list.Children.Clear();
        error.Text = got.Ok ? "" : got.Error;
        if (!got.Ok || _api == null) return;
        var gate = got.Data["gate"] as JsonObject ?? got.Data;
        // Fields are read leniently (a missing or differently typed one gives the empty value), so a
        // website that sends less still fills what it can.
        static T Read<T>(JsonNode? node, T empty) => node is JsonValue v && v.TryGetValue<T>(out var x) ? x : empty;
        async Task Show(ApiResult r)
        {
            if (!r.Ok) { error.Text = r.Error; return; }
            await FillGate(await _api.GateGet(code), code, list, error);
        }

        // The website says only whether a passcode is set, never the passcode itself. So a set one
        // shows in the box's hint, and Save waits for a change, so an untouched box keeps it.
        var isSet = Read(gate["passcode"], false);
        var passcode = new TextBox { Header = "Passcode (empty: no passcode)", PlaceholderText = isSet ? "A passcode is set" : "", Width = 240 };
        var setPasscode = new Button { Content = "Save passcode", VerticalAlignment = VerticalAlignment.Bottom, IsEnabled = !isSet };
        passcode.TextChanged += (_, _) => setPasscode.IsEnabled = true;
        setPasscode.Click += async (_, _) => await Show(await _api.GateSet(code, passcode.Text.Trim()));
        list.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { passcode, setPasscode } });
        var asking = new ToggleSwitch { Header = "Let people without the passcode ask to get in", IsOn = Read(gate["requests"], false) };
        asking.Toggled += async (_, _) => await Show(await _api.GateSet(code, null, asking.IsOn));
        list.Children.Add(asking);

        var pending = (gate["pending"] as JsonArray ?? []).OfType<JsonObject>().ToList();
        list.Children.Add(new TextBlock { Text = pending.Count == 0 ? "Nobody is asking to get in." : "Asking to get in", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        foreach (var p in pending)
        {
            var id = Read(p["id"], 0);
            var grant = new ComboBox { MinWidth = 130 };
            foreach (var (gid, label) in GrantChoices) grant.Items.Add(new ComboBoxItem { Content = label, Tag = gid });
            grant.SelectedIndex = 1;
            list.Children.Add(new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 8,
                Children =
                {
                    new TextBlock { Text = Read(p["ip"], "") + "  " + Read(p["at"], ""), VerticalAlignment = VerticalAlignment.Center, MinWidth = 180 },
                    grant,
                    GateAnswerButton(code, id, grant, Show, "Let in", "allow", accent: true),
                    GateAnswerButton(code, id, grant, Show, "Turn away", "deny"),
                },
            });
        }

        var blocked = (gate["blocked"] as JsonArray ?? []).Select(b => b is JsonObject o ? Read(o["ip"], "") : Read(b, "")).Where(ip => ip.Length > 0).ToList();
        if (blocked.Count > 0) list.Children.Add(new TextBlock { Text = "Blocked", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        foreach (var ip in blocked)
        {
            var unblock = new Button { Content = "Unblock" };
            unblock.Click += GateUnblockClick(code, ip, Show);
            list.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { new TextBlock { Text = ip, VerticalAlignment = VerticalAlignment.Center, MinWidth = 180 }, unblock } });
        }
    }

    // ===== The website-push dialog's helpers ===================================

    /// <summary>Pastes the clipboard's text, trimmed, into a box. It finishes at once, so the
    /// Paste handler's "handled" is set before the box's own paste would run.</summary>
    private static Task<bool> PasteInAsync(Control box, nint hwnd)
    {
        var clip = ClipboardText.Get(hwnd)?.Trim();
        if (clip == null) return Task.FromResult(false);
        if (box is PasswordBox p) p.Password = clip;
        else if (box is TextBox t) t.SelectedText = clip;
        else return Task.FromResult(false);
        return Task.FromResult(true);
    }

    /// <summary>A box with a Show button beside it that hands the box's value to peek.</summary>
    private static Grid Field(Control box, Action<string> peek)
    {
        var show = new Button { Content = "Show", VerticalAlignment = VerticalAlignment.Bottom };
        show.Click += (_, _) => peek(box is PasswordBox p ? p.Password : (box as TextBox)?.Text ?? "");
        var row = new Grid { ColumnSpacing = 6 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(show, 1);
        row.Children.Add(box);
        row.Children.Add(show);
        return row;
    }

    /// <summary>What a Show button does with a value: an empty box is said, not shown.</summary>
    private Action<string> Peek(Action<string> show) => value =>
    {
        if (value.Trim().Length == 0) Say("Nothing typed there yet.", true);
        else show(value.Trim());
    };

    /// <summary>The name of a push website, trimmed; an empty one is refused with the reason.</summary>
    private static string CheckName(string typed)
    {
        var name = typed.Trim();
        if (name.Length == 0) throw new ArgumentException("Give it a name.");
        return name;
    }

    // ===== Dialog states' work ==================================================

    private sealed partial class QueriesDialogState
    {
        private DbSource Chosen => settings.Sources![Math.Max(0, pick.SelectedIndex)];

        /// <summary>Lists the chosen database's own queries, each with what callers give and
        /// why it is not offered when it is not.</summary>
        public void Refresh()
        {
            list.Items.Clear();
            foreach (var q in Chosen.CustomQueries)
            {
                var ps = LocalDb.ParamsOf(q.Sql);
                var problem = LocalDb.Validate(q);
                list.Items.Add(new ListViewItem
                {
                    Tag = q,
                    Content = $"{q.Name}{(ps.Length != 0 ? "(" + string.Join(", ", ps) + ")" : "")}{(q.Write ? "  [changes data]" : "")}   {(problem != null ? "- not offered: " + problem : q.Description)}",
                });
            }
        }

        public void OnPickChanged(object sender, SelectionChangedEventArgs e) => Refresh();

        // Add and Edit open the query editor after this dialog closes: WinUI shows one dialog at
        // a time, so they leave their work in action and hide the dialog.
        public void OnAdd(object sender, RoutedEventArgs e)
        {
            var db = Chosen;
            action = async () =>
            {
                var q = new CustomQuery();
                if (await owner.EditQuery(db, q, true)) db.CustomQueries.Add(q);
            };
            dialogHost?.Hide();
        }

        public void OnEdit(object sender, RoutedEventArgs e)
        {
            if (list.SelectedItem is not ListViewItem { Tag: CustomQuery q }) return;
            var db = Chosen;
            action = () => owner.EditQuery(db, q, false);
            dialogHost?.Hide();
        }

        public void OnDelete(object sender, RoutedEventArgs e)
        {
            if (list.SelectedItem is not ListViewItem { Tag: CustomQuery q }) return;
            Chosen.CustomQueries.Remove(q);
            Refresh();
        }
    }

    // The activity list is ChangeList's work; this state hands it on.
    private sealed partial class ActivityDialogState
    {
        private ChangeList Changes => new() { list = list, server = server!, window = owner };
        public void Render() => Changes.Render();
        public void OnChanged(FolderShareServer.Change change) => Changes.OnChanged(change);
    }

    private sealed partial class EditLinkState
    {
        /// <summary>Moves the link to the new port and start page; the dialog stays open with the
        /// reason when the port is not valid or the website refuses.</summary>
        public async void OnSave(ContentDialog d, ContentDialogButtonClickEventArgs args)
        {
            // Cancel is set before the await so the dialog stays open while the request runs; on
            // success Hide closes it.
            args.Cancel = true;
            error.Visibility = Visibility.Collapsed;
            if (row == null || owner._api == null) return;
            if (double.IsNaN(port.Value) || port.Value < 1 || port.Value > 65535)
            {
                error.Text = "Type a port from 1 to 65535.";
                error.Visibility = Visibility.Visible;
                return;
            }
            var path = page.Text.Trim();
            if (!path.StartsWith('/')) path = "/" + path;
            var (result, state) = await owner._api.UpdateLink(row.Code, (int)port.Value, path);
            if (!result.Ok || state == null)
            {
                error.Text = result.Error;
                error.Visibility = Visibility.Visible;
                return;
            }
            d.Hide();
            owner.Apply(state);
            owner.Say("Saved. The link now opens port " + (int)port.Value + " at " + path + ".");
        }
    }
}
