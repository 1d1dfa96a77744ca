/*
 * Helper classes for MainWindow's dialogs: each one holds the controls and data its dialog needs
 * in public fields, which the dialog's builder fills in before any handler runs. The handlers read
 * those controls, call window._api, LocalDb or the server, and write the result or error back into
 * a text block. Dialog buttons that must validate first set args.Cancel so the dialog stays open
 * when there is a problem. SourceList does not act on the chosen button itself: it stores the
 * follow-up in its action field and hides the dialog. The static one-liners at the top are small
 * selectors and predicates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage;

namespace BelteZa;

public sealed partial class MainWindow : Window
{
    private static bool IsOn(DbSource d) => d.Enabled;

    /// <summary>
    /// Puts two spaces and the kind label in brackets after the name, so a source named Shop whose
    /// kind label is K shows as "Shop  (K)".
    /// </summary>
    private static string SourceLabel(DbSource d) => d.Name + "  (" + d.KindLabel + ")";

    /// <summary>
    /// A missing "value" key gives a null node, and the explicit cast turns that into a null
    /// string.
    /// </summary>
    private static string ValueOf(JsonNode x) => (string)x["value"];

    private static bool SameCode(LinkRow x, string code) => x.Code == code;

    /// <summary>
    /// A clash is either the reserved name, or another source with the same name.
    /// ReferenceEquals skips the source being edited, so keeping its own name is allowed.
    /// </summary>
    private static bool NameTaken(DbSettings s, DbSource except, string reserved, string name) =>
        name == reserved || s.Sources.Any(d => !ReferenceEquals(d, except) && d.Name == name);

    /// <summary>
    /// The changes people made through a shared folder link: who, what and when.
    /// </summary>
    private sealed class ChangeList
    {
        /// <summary>
        /// Render and OnChanged use all three fields without null checks, so they must be set
        /// first.
        /// </summary>
        public StackPanel list;
        public FolderShareServer server;
        public MainWindow window;

        public void Render()
        {
            // Render always rebuilds from scratch; clearing first keeps repeated calls from
            // stacking duplicate rows.
            list.Children.Clear();
            IReadOnlyList<FolderShareServer.Change> changes = server.Changes;
            // With no changes, one dimmed message shows instead, and its text depends on whether
            // the share is writable.
            if (changes.Count == 0)
            {
                list.Children.Add(new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    Opacity = 0.7,
                    Text = server.Writable
                        ? "No changes yet. Changes people make through the link show here: who, what and when."
                        : "This folder is shared read only, so nobody can change it. (Opening and copying files is not listed.)"
                });
                return;
            }
            // At most 300 changes are shown, in the order server.Changes gives them.
            foreach (FolderShareServer.Change c in changes.Take(300))
            {
                var row = new StackPanel { Spacing = 0 };
                row.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap, Text = $"{c.Who} {c.What} {c.Item}" });
                // Today's changes show only hour, minute and second; older ones show day number,
                // short month name, hour and minute.
                row.Children.Add(new TextBlock { FontSize = 12, Opacity = 0.6, Text = c.At.ToString(c.At.Date == DateTime.Today ? "HH:mm:ss" : "d MMM HH:mm") });
                list.Children.Add(row);
            }
        }

        public void OnChanged(FolderShareServer.Change change)
        {
            // The change passed in is ignored and the whole list is redrawn, queued on the
            // window's dispatcher so the controls are only touched from its thread, whichever
            // thread raises the event.
            window.DispatcherQueue.TryEnqueue(Render);
        }
    }

    /// <summary>
    /// Who may open a link: anybody with it, or only the addresses on the list.
    /// </summary>
    private sealed class AccessEditor
    {
        public MainWindow window;
        public TextBox box;
        public RadioButton only;
        public TextBlock error;
        public LinkRow row;
        /// <summary>
        /// Passed to AccessSet unchanged, together with the mode and the address list.
        /// </summary>
        public int version;

        public async void OnAddMyIp(object sender, RoutedEventArgs e)
        {
            ApiResult r = await window._api.MyIp();
            if (r.Ok)
            {
                string ip = (string)r.Data["ip"];
                if (ip != null && ip.Length > 0)
                {
                    // Adds the address on a new line: an empty box gets just the address, and a
                    // box that does not already end with NL gets NL first. Ticking only switches
                    // the link to list mode.
                    box.Text = (box.Text.Length > 0 && !box.Text.EndsWith(NL) ? box.Text + NL : box.Text) + ip;
                    only.IsChecked = true;
                    return;
                }
            }
            // Also reached when the call succeeds but returns no address.
            error.Text = r.Error;
        }

        public async void OnSave(ContentDialog d, ContentDialogButtonClickEventArgs args)
        {
            // Cancel is set before the await because the dialog reads it when the handler first
            // yields. Setting it back to false later has no effect, so the success path closes the
            // dialog with d.Hide().
            args.Cancel = true;
            error.Text = "";
            // Splitting on both CR and LF and dropping empty entries turns "a\r\n\r\nb" into ["a",
            // "b"]. The mode is "list" only when the Only button is checked.
            ApiResult r = await window._api.AccessSet(row.Code, only.IsChecked == true ? "list" : "anyone", box.Text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries), version);
            if (r.Ok)
            {
                args.Cancel = false;
                d.Hide();
                window.Say(only.IsChecked == true ? "Saved. Only the people on the list can open this link." : "Saved. Anybody with the link can open it.", false);
            }
            else
            {
                error.Text = r.Error;
            }
        }
    }

    private sealed class SlideConversion
    {
        public StorageFile file;
        public string pdf;
        public string dir;
        public string[] slides;

        /// <summary>
        /// The out parameter lands in the slides field, so slides is filled only once Run returns.
        /// Slide output goes to a "slides" folder under dir.
        /// </summary>
        public string Run() => FileShareServer.ConvertWithPowerPoint(file.Path, pdf, Path.Combine(dir, "slides"), out slides);
    }

    /// <summary>
    /// The list of database sources. Each button picks what to do next and closes the dialog.
    /// </summary>
    private sealed class SourceList
    {
        public ListView list;
        public DbSettings s;
        public TextBlock empty;
        public Func<Task> action;
        public MainWindow window;
        public ContentDialog host;

        /// <summary>
        /// Each item's Tag holds its DbSource, which is how OnEdit and OnRemove get the chosen
        /// source back.
        /// </summary>
        public void Fill()
        {
            list.Items.Clear();
            foreach (DbSource d in s.Sources)
            {
                list.Items.Add(new ListViewItem
                {
                    Tag = d,
                    Content = new TextBlock
                    {
                        TextWrapping = TextWrapping.Wrap,
                        Text = $"{d.Name}   ·   {d.KindLabel}   ·   {(d.Enabled ? "on" : "off")}\n{d.Where}"
                    }
                });
            }
            // Exactly one of the empty note and the list is visible, depending on whether there
            // are any sources.
            empty.Visibility = s.Sources.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            list.Visibility = s.Sources.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        public void OnNewSqlite(object sender, RoutedEventArgs e)
        {
            action = () => window.AddNewSqlite(s);
            host.Hide();
        }

        public void OnUseSqliteFile(object sender, RoutedEventArgs e)
        {
            action = () => window.AddSqliteFile(s);
            host.Hide();
        }

        public void OnAddMysql(object sender, RoutedEventArgs e)
        {
            action = () => window.AddMySql(s);
            host.Hide();
        }

        /// <summary>
        /// Does nothing when no item is selected; the closure captures the selected source for
        /// later.
        /// </summary>
        public void OnEdit(object sender, RoutedEventArgs e)
        {
            if (list.SelectedItem is ListViewItem item && item.Tag is DbSource d)
            {
                action = async () => { await window.EditDatabase(d, s, false); };
                host.Hide();
            }
        }

        /// <summary>
        /// Unlike the other buttons, this one keeps the dialog open. It removes the source from
        /// s.Sources directly and redraws the list.
        /// </summary>
        public void OnRemove(object sender, RoutedEventArgs e)
        {
            if (list.SelectedItem is ListViewItem item && item.Tag is DbSource d)
            {
                s.Sources.Remove(d);
                Fill();
            }
        }
    }

    /// <summary>
    /// A new SQLite file: shows where it will be and whether the name can be used.
    /// </summary>
    private sealed class NewSqliteForm
    {
        public TextBox name;
        public TextBlock where;
        public TextBlock status;
        public DbSettings s;

        /// <summary>
        /// If CleanName returns shop, the path is shop.sqlite inside the folder from
        /// SqliteFolder(null).
        /// </summary>
        public string FilePath() => Path.Combine(LocalDb.SqliteFolder(null), DbSource.CleanName(name.Text) + ".sqlite");

        public void Refresh()
        {
            string clean = DbSource.CleanName(name.Text);
            where.Text = clean.Length == 0 ? "" : "The file: " + FilePath();
            // A name problem takes precedence; otherwise an existing file only gets a warning. A
            // fresh DbSource stands in for the source being edited, since none exists yet.
            status.Text = NameProblem(s, clean, new DbSource()) ?? (File.Exists(FilePath()) ? "A file with that name already exists: it will be used as it is." : "");
        }

        public void OnNameChanged(object sender, TextChangedEventArgs e)
        {
            Refresh();
        }

        /// <summary>
        /// Blocks closing only on a name problem; an existing file with that name does not block.
        /// </summary>
        public void OnPrimary(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            if (NameProblem(s, DbSource.CleanName(name.Text), new DbSource()) != null)
            {
                args.Cancel = true;
                Refresh();
            }
        }
    }

    /// <summary>
    /// Editing one database source: a SQLite file, or a server with host, port, user and password.
    /// </summary>
    private sealed class SourceForm
    {
        public TextBox name;
        public DbSource d;
        public ToggleSwitch on;
        public TextBox file;
        public TextBox host;
        public NumberBox port;
        public TextBox user;
        public PasswordBox pass;
        public TextBlock result;
        public DbSettings s;

        /// <summary>
        /// Builds a new DbSource from the controls and leaves d untouched. Kind, CustomQueries and
        /// PasswordProtected are taken from d because the form cannot change them.
        /// </summary>
        public DbSource Read()
        {
            var source = new DbSource
            {
                Name = DbSource.CleanName(name.Text),
                Kind = d.Kind,
                Enabled = on.IsOn,
                CustomQueries = d.CustomQueries,
                PasswordProtected = d.PasswordProtected
            };
            if (d.IsSqlite)
            {
                // Strips surrounding spaces and then quotes, so a pasted path in quotes still
                // works.
                source.File = file.Text.Trim().Trim('"');
            }
            else
            {
                source.Host = host.Text.Trim();
                // An empty NumberBox gives NaN, which becomes 3306; the cast drops any fraction,
                // so 3306.7 becomes 3306.
                source.Port = (int)(double.IsNaN(port.Value) ? 3306 : port.Value);
                source.User = user.Text.Trim();
                // An empty password box leaves Password at its default on the new source.
                if (pass.Password.Length > 0)
                {
                    source.Password = pass.Password;
                }
            }
            return source;
        }

        public async void OnTest(object sender, RoutedEventArgs e)
        {
            result.Text = "Connecting...";
            // Tests what the form holds now, before anything is saved.
            result.Text = (await LocalDb.TestAsync(Read())).Text;
        }

        public void OnPrimary(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            DbSource source = Read();
            // Passing d as the source being edited lets it keep its own name. Only SQLite sources
            // have their file checked; server sources are not tested here.
            string problem = NameProblem(s, source.Name, d) ?? (source.IsSqlite && !File.Exists(source.File) ? "That file does not exist." : null);
            if (problem != null)
            {
                args.Cancel = true;
                result.Text = problem;
            }
        }
    }

    /// <summary>
    /// Runs SQL on the chosen source and shows up to 200 rows, tab separated.
    /// </summary>
    private sealed class SqlRunner
    {
        public Button run;
        public TextBlock status;
        public TextBox output;
        public DbSettings s;
        public ComboBox pick;
        public TextBox sql;

        public async void OnRun(object sender, RoutedEventArgs e)
        {
            // The button stays disabled while the query runs; finally re-enables it even when
            // something throws.
            run.IsEnabled = false;
            status.Text = "Running...";
            output.Visibility = Visibility.Collapsed;
            try
            {
                // A SelectedIndex of -1 (nothing picked) is clamped to 0, the first source. With
                // no sources the index access throws, and finally still runs.
                var (ok, message, table) = await LocalDb.OwnerSqlAsync(s.Sources[Math.Max(0, pick.SelectedIndex)], sql.Text);
                status.Text = ok ? message : "Did not work: " + message;
                if (table != null)
                {
                    // Column names that are null show as empty strings.
                    string[] columns = table["columns"].AsArray().Select(c => (string)c ?? "").ToArray();
                    var lines = new List<string> { string.Join("\t", columns) };
                    // Only the first 200 rows are shown. A null cell prints as "null", so [1,
                    // null, 2] becomes "1\tnull\t2".
                    foreach (JsonNode row in table["rows"].AsArray().Take(200))
                    {
                        lines.Add(string.Join("\t", row.AsArray().Select(v => v == null ? "null" : v.ToString())));
                    }
                    output.Text = string.Join(NL, lines);
                    output.Visibility = Visibility.Visible;
                }
                // Set after every run that returns, whether it worked or not.
                BridgeHost.DbChanged = true;
            }
            finally
            {
                run.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// One database source on the overview, with its switch and buttons.
    /// </summary>
    private sealed partial class SourceRow
    {
        public ToggleSwitch toggle;
        public DbSource d;
        public MainWindow window;
        public Button test;
        public ProgressBar bar;
        public TextBlock barText;

        public Task ApplyToggle(DbSettings settings)
        {
            // Looks the source up by name rather than by reference, so it works on any DbSettings
            // instance; when no name matches, nothing changes.
            DbSource source = settings.Sources.FirstOrDefault(z => z.Name == d.Name);
            if (source != null)
            {
                source.Enabled = toggle.IsOn;
            }
            return Task.CompletedTask;
        }

        private void FocusOn(string n)
        {
            window._dbFocus = n;
        }

        public void OnRunSql(object sender, RoutedEventArgs e)
        {
            FocusOn(d.Name);
            // _dbFocus is set before the window's handler runs; the window itself is passed as the
            // sender, with fresh event args.
            window.OnRunSql(window, new RoutedEventArgs());
        }

        public void OnMyQueries(object sender, RoutedEventArgs e)
        {
            FocusOn(d.Name);
            window.OnMyQueries(window, new RoutedEventArgs());
        }

        public void OnConnectSite(object sender, RoutedEventArgs e)
        {
            FocusOn(d.Name);
            window.OnConnectSite(window, new RoutedEventArgs());
        }
    }
}
