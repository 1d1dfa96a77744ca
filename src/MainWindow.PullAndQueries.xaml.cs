/*
 * Builds the window's dialogs for pull sources, gate answers and custom database queries.
 * PushDialog collects and checks one PullSource and returns it, or null on Cancel; TogglePull,
 * EditPull and RemovePull then change the saved list through ChangePush, always matching entries
 * by Name. The gate helpers send one call through _api and pass its result to a caller-supplied
 * show callback. EditCustomQueries lists the queries of each DbSource and defers adding and
 * editing until it has closed, running EditQuery, which checks and test-runs a statement against a
 * one-query copy of the database settings and writes into the query only on Save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using WinRT.Interop;

namespace BelteZa
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Ask for one pull source (new when old is null). Address and key each have a Paste
        /// button, and pasting into the address, key and folder boxes takes the clipboard trimmed.
        /// </summary>
        async System.Threading.Tasks.Task<PullSource?> PushDialog(PullSource? old)
        {
            // The window handle is needed both to read the clipboard and to attach the folder
            // picker to this window.
            var hwnd = WindowNative.GetWindowHandle(this);
            var msg = new TextBlock { Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 198, 40, 40)) };
            // On click, clipboard text goes to put, trimmed; when the clipboard holds no text, the
            // red message line says so and the box stays unchanged.
            Button PasteButton(Action<string> put)
            {
                var button = new Button { Content = "Paste", Padding = new Thickness(10, 4, 10, 4), VerticalAlignment = VerticalAlignment.Bottom };
                button.Click += (_, _) =>
                {
                    var clip = ClipboardText.Get(hwnd);
                    if (clip != null) { put(clip.Trim()); return; }
                    msg.Text = "Nothing to paste: copy the text first.";
                };
                return button;
            }
            Grid Beside(FrameworkElement box, Button button)
            {
                var row = new Grid { ColumnSpacing = 6 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                Grid.SetColumn(box, 0);
                Grid.SetColumn(button, 1);
                row.Children.Add(box);
                row.Children.Add(button);
                return row;
            }

            var name = new TextBox { Header = "Name (anything you like)", Text = old?.Name ?? "", MinWidth = 520 };
            var addr = new TextBox { Header = "Their address", Text = old?.Address ?? "", PlaceholderText = "192.168.1.30:53421" };
            // When the clipboard holds text, the current selection is replaced by the trimmed
            // text, and Handled stops the box from pasting the raw text as well; with no text, the
            // box's own paste goes ahead.
            addr.Paste += (_, e) =>
            {
                var clip = ClipboardText.Get(hwnd);
                if (clip != null) { e.Handled = true; addr.SelectedText = clip.Trim(); }
            };

            var key = new PasswordBox { Header = "Their key (so this end can prove who it is)", Password = old?.Key ?? "" };
            key.PlaceholderText = "abc123...";
            key.Paste += (_, e) =>
            {
                var clip = ClipboardText.Get(hwnd);
                // A PasswordBox has no selection to replace, so a paste swaps in the whole trimmed
                // key.
                if (clip != null) { e.Handled = true; key.Password = clip.Trim(); }
            };

            var folder = new TextBox { Header = "Folder the pulled files land in", Text = old?.Folder ?? "" };
            folder.Paste += (_, e) =>
            {
                var clip = ClipboardText.Get(hwnd);
                if (clip != null) { e.Handled = true; folder.SelectedText = clip.Trim(); }
            };
            // Not read-only: the folder can be typed as well as browsed to.
            folder.PlaceholderText = "C:\\Users\\you\\Downloads";
            var browse = new Button { Content = "Browse", Padding = new Thickness(10, 4, 10, 4), VerticalAlignment = VerticalAlignment.Bottom };
            browse.Click += async (_, _) =>
            {
                try
                {
                    // The picker has to be told which window it belongs to.
                    var picker = new Windows.Storage.Pickers.FolderPicker();
                    InitializeWithWindow.Initialize(picker, hwnd);
                    picker.FileTypeFilter.Add("*");
                    var folderStorage = await picker.PickSingleFolderAsync();
                    // Any error from the picker lands in the message line and the dialog stays
                    // open, so the folder can still be typed.
                    if (folderStorage != null) folder.Text = folderStorage.Path; // nothing chosen changes nothing
                }
                catch (Exception ex)
                {
                    msg.Text = "The folder window could not open (" + ex.Message + "). Type the folder instead.";
                }
            };

            var panel = new StackPanel { Spacing = 10, MinWidth = 540 };
            panel.Children.Add(new TextBlock { Text = "Pull setting", FontSize = 16, FontWeight = Microsoft.UI.Text.FontWeights.Bold });
            panel.Children.Add(new TextBlock { Text = "A setting is a welvalio-op instance on the other computer. Its address and key are shown there. You declare what this end will pull, not what it will not be offered.",
                Opacity = 0.7, TextWrapping = TextWrapping.Wrap });
            panel.Children.Add(name);
            panel.Children.Add(Beside(addr, PasteButton(t => addr.Text = t)));
            panel.Children.Add(Beside(key, PasteButton(t => key.Password = t)));
            var where = new Grid { ColumnSpacing = 6 };
            where.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            where.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(folder, 0);
            Grid.SetColumn(browse, 1);
            where.Children.Add(folder);
            where.Children.Add(browse);
            panel.Children.Add(where);
            panel.Children.Add(new TextBlock { Text = "Or type it: %TEMP%, %APPDATA%, %ONEDRIVE%, %USERPROFILE%", Opacity = 0.6, FontSize = 12 });
            panel.Children.Add(msg);

            // The dialog must be given this window's XamlRoot to be shown in it.
            var dialog = new ContentDialog { XamlRoot = Content!.XamlRoot, Title = old == null ? "Add pull" : "Edit pull",
                Content = panel, PrimaryButtonText = "Save", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Primary };
            // Stays null unless Save passes every check, so Cancel and closing the dialog both
            // return null.
            PullSource? result = null;
            dialog.PrimaryButtonClick += (_, args) =>
            {
                var s = new PullSource
                {
                    Name = name.Text.Trim(), Address = addr.Text.Trim(), Key = key.Password.Trim(),
                    // The folder's %VARIABLES%, as the hint below the box offers them, are
                    // expanded. An edited source keeps whether it was on or off.
                    Folder = Environment.ExpandEnvironmentVariables(folder.Text.Trim()), Enabled = old?.Enabled ?? true
                };
                // The checks run in this order and the first failure wins. The taken-name check
                // leaves out the source's own name when editing.
                string? bad = s.Name.Length == 0 ? "Give it a name"
                    : PullSettings.Load().Sources.Any(z => z.Name == s.Name && z.Name != old?.Name) ? "That name is taken"
                    : PullService.Valid(s);
                // Runs only after the other checks pass; it makes any missing parent folders,
                // succeeds on a folder that already exists, and turns any error into the message.
                if (bad == null) { try { System.IO.Directory.CreateDirectory(s.Folder); } catch (Exception ex) { bad = "That folder cannot be used: " + ex.Message; } }
                // Cancelling the click keeps the dialog open with the reason shown, so the user
                // can correct it and press Save again.
                if (bad != null) { msg.Text = bad; args.Cancel = true; return; }
                result = s;
            };
            await dialog.ShowAsync();
            return result;
        }

        /// <summary>Switch one pull source on or off.</summary>
        void TogglePull(PullSource src) => ChangePush(l =>
        {
            // Flips the entry held in the list, not src; when no entry has that name, nothing
            // changes.
            var found = l.FirstOrDefault(z => z.Name == src.Name);
            if (found != null) found.Enabled = !found.Enabled;
        });

        async void EditPull(PullSource src)
        {
            var edited = await PushDialog(src);
            if (edited != null)
            {
                ChangePush(l =>
                {
                    // Matched by the old name, since the edited source may carry a new one;
                    // replacing at the same index keeps the list order.
                    var idx = l.FindIndex(z => z.Name == src.Name);
                    if (idx >= 0) l[idx] = edited;
                });
            }
        }

        /// <summary>Take one pull source off the list.</summary>
        void RemovePull(PullSource src) => ChangePush(l => l.RemoveAll(z => z.Name == src.Name));

        /// <summary>A button that gives one answer to gate request id, with the grant picked beside it.</summary>
        Button GateAnswerButton(string code, int id, ComboBox grant, Func<ApiResult, Task> show, string text, string answer, bool accent = false)
        {
            var button = new Button { Content = text };
            if (accent) button.Style = (Style)Application.Current.Resources["AccentButtonStyle"];
            button.Click += async (_, _) =>
            {
                // The grant sent is the Tag string of the item currently picked in the grant box
                // beside the button.
                var result = await _api.GateAnswer(code, id, answer, (string)((ComboBoxItem)grant.SelectedItem).Tag);
                await show(result);
            };
            return button;
        }

        /// <summary>Click handler that lifts the block on one address.</summary>
        RoutedEventHandler GateUnblockClick(string code, string ip, Func<ApiResult, Task> show) => async (_, _) =>
        {
            var result = await _api.GateUnblock(code, ip);
            await show(result);
        };

        /// <summary>
        /// The custom queries of each database: pick the database, then add, edit or remove its queries.
        /// Changes are made in s; adding and editing run once this dialog has closed.
        /// </summary>
        async System.Threading.Tasks.Task EditCustomQueries(DbSettings s)
        {
            // Holds the add or edit work to run after this dialog closes, since WinUI lets only
            // one ContentDialog be open at a time.
            Func<Task>? action = null;
            // The handlers capture this variable; it is assigned further down, before the dialog
            // is shown and any button can be clicked.
            ContentDialog dialogHost = null!;
            var pick = new ComboBox { MinWidth = 480 };
            foreach (var source in s.Sources) pick.Items.Add(source.Name);
            pick.SelectedIndex = 0;
            var list = new ListView { SelectionMode = ListViewSelectionMode.Single, Width = 480, MaxHeight = 320 };

            // SelectedIndex is -1 when nothing is picked; Math.Max then falls back to the first
            // database.
            DbSource Current() => s.Sources[Math.Max(0, pick.SelectedIndex)];

            void ShowQueries()
            {
                list.Items.Clear();
                foreach (var q in Current().CustomQueries)
                {
                    // Each row reads like "find(id)  [changes data]   ...", where the tail is the
                    // description, or the validation problem when the query is not offered.
                    var ps = LocalDb.ParamsOf(q.Sql);
                    var problem = LocalDb.Validate(q);
                    list.Items.Add(new ListViewItem
                    {
                        Tag = q,
                        Content = $"{q.Name}{(ps.Length != 0 ? "(" + string.Join(", ", ps) + ")" : "")}{(q.Write ? "  [changes data]" : "")}   {(problem != null ? "- not offered: " + problem : q.Description)}"
                    });
                }
            }

            pick.SelectionChanged += (_, _) => ShowQueries();
            ShowQueries();

            var add = new Button { Content = "New query..." };
            add.Click += (_, _) =>
            {
                // The database is taken at click time, so the deferred action uses the one picked
                // then.
                var db = Current();
                action = async () =>
                {
                    var q = new CustomQuery();
                    // A new query joins the list only if its editor returned true, that is, on
                    // Save.
                    if (await EditQuery(db, q, true)) db.CustomQueries.Add(q);
                };
                dialogHost.Hide();
            };
            var edit = new Button { Content = "Edit..." };
            edit.Click += (_, _) =>
            {
                var db = Current();
                if (list.SelectedItem is ListViewItem item && item.Tag is CustomQuery q)
                {
                    // Editing changes q in place, so no list update is needed.
                    action = () => EditQuery(db, q, false);
                    dialogHost.Hide();
                }
            };
            var remove = new Button { Content = "Remove" };
            remove.Click += (_, _) =>
            {
                if (list.SelectedItem is ListViewItem item && item.Tag is CustomQuery q)
                {
                    // Removing happens at once inside this dialog, so the list is redrawn.
                    Current().CustomQueries.Remove(q);
                    ShowQueries();
                }
            };

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            buttons.Children.Add(add);
            buttons.Children.Add(edit);
            buttons.Children.Add(remove);
            var content = new StackPanel { Spacing = 10 };
            content.Children.Add(pick);
            content.Children.Add(list);
            content.Children.Add(buttons);
            dialogHost = new ContentDialog
            {
                XamlRoot = Content!.XamlRoot,
                Title = "Custom queries",
                Content = content,
                CloseButtonText = "Close"
            };
            await dialogHost.ShowAsync();
            // Runs after ShowAsync returns, once this dialog has been hidden by Add or Edit; plain
            // Close leaves action null.
            if (action != null) await action();
        }

        // One query of one database, written, checked and tried in place; saved into q only on Save.
        // The My queries dialog and the custom queries editor both open it.
        private async System.Threading.Tasks.Task<bool> EditQuery(DbSource db, CustomQuery q, bool isNew)
        {
            var name = new TextBox { Header = "Name (lower case letters, digits and _; this is what callers use)", Text = q.Name, MaxLength = 40 };
            var description = new TextBox { Header = "What it does (shown to you and in the control panel)", Text = q.Description, MaxLength = 120 };
            var write = new CheckBox { Content = "Changes data (INSERT, UPDATE or DELETE)", IsChecked = q.Write };
            var sql = new TextBox { Header = "Statement", Text = q.Sql, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 120 };
            sql.FontFamily = new FontFamily("Consolas");
            sql.PlaceholderText = db.IsSqlite ? "SELECT id, title FROM notes WHERE id = @id" : "SELECT id, total FROM shop.orders WHERE customer_id = @id";
            var status = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12 };
            var test = new Button();
            var values = new TextBox { Header = "Values to try, one per line as name=value", AcceptsReturn = true, MinHeight = 50 };

            // The fixed name "trial" means only the statement and the write flag are being checked
            // here; the real name is checked separately.
            CustomQuery Trial() => new CustomQuery { Name = "trial", Sql = sql.Text, Write = write.IsChecked == true };

            void Check()
            {
                var problem = LocalDb.Validate(Trial());
                var nm = name.Text.Trim();
                // ReferenceEquals leaves the query being edited out, so keeping its own name is
                // not a clash.
                var taken = LocalDb.IsBuiltIn(nm) || db.CustomQueries.Any(k => !ReferenceEquals(k, q) && k.Name == nm);
                test.Content = write.IsChecked == true ? "Run it once (this really changes data)" : "Run it once (asks for the values)";
                sql.PlaceholderText = write.IsChecked == true
                    ? db.IsSqlite ? "INSERT INTO notes (title, body) VALUES (@title, @body)" : "UPDATE shop.orders SET status = @status WHERE id = @id"
                    : sql.PlaceholderText;
                string text;
                // Problems are reported one at a time, first name format, then a taken name, then
                // the statement.
                if (!LocalDb.IsValidCustomName(nm)) text = "Name: start with a letter; then lower case letters, digits and _.";
                else if (taken) text = "That name is already used.";
                else if (problem != null) text = problem;
                else
                {
                    var ps = LocalDb.ParamsOf(sql.Text);
                    text = "Fine. Callers give: " + (ps != null && ps.Length > 0 ? string.Join(", ", ps) : "nothing") + ".";
                }
                status.Text = text;
            }

            name.TextChanged += (_, _) => Check();
            sql.TextChanged += (_, _) => Check();
            write.Click += (_, _) => Check();
            // Runs once up front so the status and the test button label are filled before the
            // dialog shows.
            Check();
            test.Click += async (_, _) =>
            {
                // Checked again before running, because the button can be clicked while the status
                // shows a problem.
                var problem = LocalDb.Validate(Trial());
                if (problem != null) { status.Text = problem; return; }
                var given = new JsonObject();
                // Each line splits at its first '='; "id = 5" gives id = "5" as a string, lines
                // with no '=' or starting with '=' are skipped, and a repeated name keeps the last
                // value.
                foreach (var line in values.Text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    var eq = line.IndexOf('=');
                    if (eq > 0) given[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
                // The copy carries only the trial query, so RunAsync can find it by the name
                // "trial" while db's own list stays untouched.
                var copy = new DbSource { Name = db.Name, Kind = db.Kind, File = db.File, Host = db.Host, Port = db.Port, User = db.User, PasswordProtected = db.PasswordProtected };
                copy.CustomQueries = new List<CustomQuery> { Trial() };
                status.Text = "Running...";
                var (ok, result, error) = await LocalDb.RunAsync(copy, "trial", given);
                // A result with exactly the columns affected and last_id is read as a write: rows
                // [[3, 17]] gives "Worked: 3 row(s) changed (last id 17)."; any other result
                // reports its row count and column names.
                status.Text = ok
                    ? !result["columns"]!.AsArray().Select(c => (string)c!).SequenceEqual(new[] { "affected", "last_id" })
                        ? $"Worked: {result["rows"]!.AsArray().Count} row(s), columns: {string.Join(", ", result["columns"]!.AsArray().Select(c => c!.ToString()))}."
                        : $"Worked: {(long)result["rows"]![0]![0]!} row(s) changed (last id {result["rows"]![0]![1]})."
                    : "Did not work: " + error;
            };

            var dialog = new ContentDialog
            {
                XamlRoot = Content!.XamlRoot,
                Title = (isNew ? "New query for " : "Edit query of ") + db.Name,
                PrimaryButtonText = "Save",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary
            };
            var panel = new StackPanel { Spacing = 8, MinWidth = 500 };
            panel.Children.Add(name);
            panel.Children.Add(description);
            panel.Children.Add(write);
            panel.Children.Add(sql);
            panel.Children.Add(status);
            panel.Children.Add(values);
            panel.Children.Add(test);
            // The ScrollViewer keeps the tall form within 560 pixels.
            dialog.Content = new ScrollViewer { MaxHeight = 560, Content = panel };
            dialog.PrimaryButtonClick += (_, args) =>
            {
                var nm = name.Text.Trim();
                // Save repeats the checks of Check; on any failure the dialog stays open and Check
                // refreshes the status with the reason.
                if (!LocalDb.IsValidCustomName(nm) || LocalDb.IsBuiltIn(nm) || db.CustomQueries.Any(k => !ReferenceEquals(k, q) && k.Name == nm) || LocalDb.Validate(Trial()) != null)
                {
                    args.Cancel = true;
                    Check();
                }
            };
            // Cancel or Escape returns false and leaves q as it was.
            if (await dialog.ShowAsync() != ContentDialogResult.Primary) return false;
            q.Name = name.Text.Trim();
            q.Description = description.Text.Trim();
            // Trailing semicolons and spaces are dropped: "SELECT 1 ; " becomes "SELECT 1 ;", then
            // "SELECT 1 ", then "SELECT 1".
            q.Sql = sql.Text.Trim().TrimEnd(';').Trim();
            q.Write = write.IsChecked == true;
            return true;
        }
    }
}
