/*
 * Builds the main window's dialogs in code: the My queries editor, the activity view of a shared
 * folder, the link editor and name reservation. Three of them keep their controls in a small state
 * object, and that object's methods serve as event handlers, so each handler reaches the controls
 * and the window through it. My queries reopens its dialog in a loop, runs any queued action
 * between rounds, and writes back only the query lists. The activity view listens to the share's
 * Changed event only while its dialog is open.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;
using Windows.UI.Popups;
using WinRT.Interop;

namespace BelteZa;

public sealed partial class MainWindow : Window
{
    /// <summary>What the My queries dialog shares with its picker, list and buttons.</summary>
    private sealed partial class QueriesDialogState
    {
        public MainWindow owner = null!;
        /// <summary>
        /// Working copy loaded when the dialog opens; on Save, only each source's CustomQueries is
        /// copied from it into a fresh load.
        /// </summary>
        public DbSettings settings = null!;
        public ComboBox pick = null!;
        public ListView list = null!;
        /// <summary>
        /// Work queued for between rounds; OnMyQueries clears it, awaits it once the dialog has
        /// closed, and then shows the dialog again.
        /// </summary>
        public Func<Task>? action;
        /// <summary>
        /// The dialog of the current round, replaced by a new one each time the loop reopens.
        /// </summary>
        public ContentDialog? dialogHost;
    }

    /// <summary>What the activity dialog of a shared folder keeps while it is open.</summary>
    private sealed partial class ActivityDialogState
    {
        public MainWindow owner = null!;
        public FolderShareServer? server;
        public StackPanel list = null!;
    }

    /// <summary>What the Edit link dialog hands to its Save button.</summary>
    private sealed partial class EditLinkState
    {
        public MainWindow owner = null!;
        public LinkRow? row;
        public NumberBox port = null!;
        public TextBox page = null!;
        public TextBlock error = null!;
    }

    private async void OnMyQueries(object sender, RoutedEventArgs e)
    {
        var state = new QueriesDialogState { owner = this, settings = DbSettings.Load(null) };
        // With no source there is nothing to pick, so the dialog never opens.
        if (state.settings.Sources.Count == 0) { Say("Set up a database first (Set up).", false); return; }
        // Entries are built from Sources in order, so the picker's SelectedIndex is also an index
        // into that list.
        state.pick = new ComboBox
        {
            Header = "Database",
            ItemsSource = state.settings.Sources.Select(d => $"{d.Name}  ({d.KindLabel})").ToList(),
            SelectedIndex = FocusIndex(state.settings.Sources),
            MinWidth = 280,
        };
        state.list = new ListView { MinHeight = 140, MaxHeight = 220, SelectionMode = ListViewSelectionMode.Single };
        var add = new Button { Content = "Add" };
        var edit = new Button { Content = "Edit" };
        var delete = new Button { Content = "Delete" };
        var info = "A query is one SELECT. Put values as @name (for example WHERE customer_id = @id): whoever calls it supplies them, and they are always passed as values, never as SQL. Tick \"Changes data\" for one INSERT, UPDATE or DELETE (an UPDATE or DELETE needs a WHERE). Access keys get a query that changes data only when you tick it for that key.";
        state.pick.SelectionChanged += state.OnPickChanged;
        state.action = null;
        state.dialogHost = null;
        add.Click += state.OnAdd;
        edit.Click += state.OnEdit;
        delete.Click += state.OnDelete;

        ContentDialogResult result;
        while (true)
        {
            // The dialog is built anew each round, so the picker leaves its old panel first.
            var index = state.pick.SelectedIndex;
            (state.pick.Parent as Panel)?.Children.Remove(state.pick);
            state.dialogHost = new ContentDialog
            {
                XamlRoot = Content.XamlRoot,
                Title = TitleWithInfo("My queries", info),
                PrimaryButtonText = "Save",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary,
                Content = new StackPanel { Spacing = 10, MinWidth = 520, Children =
                {
                    state.pick,
                    state.list,
                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { add, edit, delete } },
                } },
            };
            // Puts back the selection that was read before the picker moved into the new panel.
            state.pick.SelectedIndex = index;
            state.Refresh();
            // After each round the list and the three buttons are detached as well, because an
            // element can sit in only one panel and the next round adds them again.
            result = await state.dialogHost.ShowAsync();
            (state.list.Parent as Panel)?.Children.Remove(state.list);
            (add.Parent as Panel)?.Children.Clear();
            // No queued work means the dialog was simply closed, so the loop ends with that
            // round's result.
            if (state.action is null) break;
            var next = state.action;
            // Cleared before the call, so a value set while next runs is not wiped.
            state.action = null;
            await next();
        }

        if (result != ContentDialogResult.Primary) return;
        // A fresh load is updated instead of saving the working copy, so nothing but CustomQueries
        // changes; a source whose Name is missing from the fresh load is skipped.
        var saved = DbSettings.Load(null);
        foreach (var d in state.settings.Sources)
        {
            var o = saved.Sources.FirstOrDefault(x => x.Name == d.Name);
            if (o != null) o.CustomQueries = d.CustomQueries;
        }
        saved.Save(null);
        BridgeHost.DbChanged = true;
        RebuildDatabaseCards();
        Say("Saved. Your queries appear in the control panel under Databases in a few seconds.", false);
    }

    private async void OnShowActivity(object sender, RoutedEventArgs e)
    {
        var state = new ActivityDialogState { owner = this };
        var row = RowOf(sender);
        // Only a row whose Port maps to an entry in _shares, and whose entry is a
        // FolderShareServer, gets a dialog; anything else returns without a message.
        if (row is null || !_shares.TryGetValue(row.Port, out var host)) return;
        state.server = host as FolderShareServer;
        if (state.server is null) return;
        state.list = new StackPanel { Spacing = 6 };
        // Filled once before subscribing, so the dialog opens with content already in place.
        state.Render();
        // Kept in a local so the very same delegate is removed in finally, which runs even if
        // ShowAsync throws; the handler is attached only while the dialog is shown.
        Action<FolderShareServer.Change> changed = state.OnChanged;
        state.server.Changed += changed;
        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = $"Activity: {Path.GetFileName(state.server.Root)}{(state.server.Writable ? "  (read and write)" : "  (read only)")}",
            CloseButtonText = "Close",
            Content = new ScrollViewer { Content = state.list, MaxHeight = 420, MinWidth = 460 },
        };
        try
        {
            await dialog.ShowAsync();
        }
        finally { state.server.Changed -= changed; }
    }

    private async void OnEditLink(object sender, RoutedEventArgs e)
    {
        var row = RowOf(sender);
        if (_api is null || row is null) return;
        // A row with CanEdit false is refused before any dialog is built.
        if (!row.CanEdit)
            { Say("A shared file has no port to change. Stop it and share the file again.", true); return; }
        // The range 1 to 65535 matches valid port numbers; spin buttons are hidden, so the value
        // is typed.
        var port = new NumberBox { Header = "Port", Value = row.Port, Minimum = 1, Maximum = 65535,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Hidden, Width = 160,
            HorizontalAlignment = HorizontalAlignment.Left };
        var page = new TextBox { Header = "Start page", Text = row.Path, PlaceholderText = "/", AcceptsReturn = false };
        // Starts collapsed and goes into the state with the port and page boxes, so the Save
        // handler can reach all three.
        var error = new TextBlock { Foreground = (Brush)Application.Current.Resources["SystemFillColorCriticalBrush"],
            TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        var state = new EditLinkState { owner = this, row = row, port = port, page = page, error = error };
        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = "Edit link",
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            Content = new StackPanel { Spacing = 12, MinWidth = 440, Children =
            {
                new TextBlock { Text = row.Url, IsTextSelectionEnabled = true,
                    TextTrimming = TextTrimming.CharacterEllipsis, Opacity = 0.8 },
                port, page,
                new TextBlock { Text = "The address and the time it runs stay the same. People who open the link see the new port and start page at once.",
                    FontSize = 12, Opacity = 0.65, TextWrapping = TextWrapping.Wrap },
                error,
            } },
        };
        // Save is handled by the state's OnSave during the click, while the dialog is still open;
        // the result of ShowAsync is not used here.
        dialog.PrimaryButtonClick += state.OnSave;
        await dialog.ShowAsync();
    }

    private async void OnReserve(object sender, RoutedEventArgs e)
    {
        if (_api is null) return;
        // MaxLength enforces only the upper bound named in the header; the three-character minimum
        // and the allowed characters are not checked here.
        var box = new TextBox { PlaceholderText = "apache", MaxLength = 32,
            Header = "Name (3 to 32 letters, digits or hyphens)" };
        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = TitleWithInfo("Reserve a name", "Names are first come, first served and count against your plan."),
            Content = new StackPanel { Spacing = 8, Children =
            {
                new TextBlock { Text = "Your link: links.example/name/",
                    TextWrapping = TextWrapping.Wrap },
                box,
            } },
            PrimaryButtonText = "Reserve",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        // Surrounding spaces are trimmed before the request; the call returns a result plus a
        // second value that Apply takes.
        var (r, st) = await _api.Reserve(box.Text.Trim());
        // A result that is not Ok, or one without the second value, counts as a failure and shows
        // r.Error.
        if (!r.Ok || st is null) { Say(r.Error, true); return; }
        Apply(st);
        // The address picker is set to the name the server returns in r.Data, not to the typed
        // text.
        Address.SelectedItem = (string)r.Data["name"];
        Say($"The name {(string)r.Data["name"]} is yours. Press Start to use it.", false);
    }
}
