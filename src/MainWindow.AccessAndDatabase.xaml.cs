/*
 * Builds three dialogs in code on the main window: one edits who may open the selected link, one
 * adds or edits a database source, and one lists passcode and access requests for the selected
 * link. The link dialogs need both an API client and a chosen link, and report problems through
 * Say. The access dialog loads the current settings with AccessGet and leaves adding an address
 * and saving to an AccessEditor. The database dialog leaves testing and checking to a SourceForm.
 * It copies the read values onto the DbSource only after the primary button closes it, and returns
 * whether that happened.
 */
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace BelteZa;

public sealed partial class MainWindow : Window
{
    private async Task EditAccess()
    {
        LinkRow? l;
        // The assignment inside the condition runs only when _api is set. If either the client or
        // the link is missing, the user sees an error and nothing is fetched.
        if (_api == null || (l = Current()) == null)
        {
            Say("Choose a link first.", true);
            return;
        }

        var got = await _api.AccessGet(l.Code);
        if (!got.Ok)
        {
            Say(got.Error, true);
            return;
        }

        // A successful reply is cast straight to an object under "access". A missing version
        // becomes 0 before it is handed to the editor.
        var access = (JsonObject)got.Data!["access"]!;
        var version = ((int?)access["version"]).GetValueOrDefault();
        // Any mode other than "list", including a missing one, checks this button. Both buttons
        // share the group "mode", so only one of them can be checked.
        var anybody = new RadioButton { Content = "Anybody with the link", GroupName = "mode", IsChecked = (string?)access["mode"] != "list" };
        var only = new RadioButton { Content = "Only these (an empty list lets nobody in)", GroupName = "mode", IsChecked = (string?)access["mode"] == "list" };
        // Each entry's "value" becomes one line of the box, joined with NL. A missing entries
        // array gives an empty box.
        var entries = string.Join(NL, ((JsonArray?)access["entries"] ?? new JsonArray()).Select(x => (string)x!["value"]!));
        var box = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.NoWrap,
            Height = 150,
            Text = entries,
            PlaceholderText = "203.0.113.7\r\n203.0.113.0/24\r\noffice.example.com",
        };
        var addMine = new Button { Content = "Add my current address" };
        var error = new TextBlock
        {
            Foreground = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["SystemFillColorCriticalBrush"],
            TextWrapping = TextWrapping.Wrap,
        };
        // The access editor adds this PC's address and saves the list.
        var editor = new AccessEditor { window = this, box = box, only = only, error = error, row = l, version = version };
        addMine.Click += editor.OnAddMyIp;

        var info = "One entry per line: an IP address, a range (203.0.113.0/24), a host name, or a website (https://app.example.com). A website check is a courtesy: a visitor can hide where they came from, so combine it with IP entries. The website enforces this list; the control panel edits the same one.";
        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = TitleWithInfo("Who can open this link?", info),
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };
        var panel = new StackPanel { Spacing = 8, MinWidth = 440 };
        panel.Children.Add(anybody);
        panel.Children.Add(only);
        panel.Children.Add(box);
        panel.Children.Add(addMine);
        panel.Children.Add(error);
        dialog.Content = panel;
        dialog.PrimaryButtonClick += editor.OnSave;
        // The dialog's result is not checked here, because saving is handled inside editor.OnSave
        // when Save is pressed.
        await dialog.ShowAsync();
    }

    private async Task<bool> EditDatabase(DbSource d, DbSettings s, bool isNew)
    {
        var on = new ToggleSwitch { Header = "Let my website ask this database", IsOn = d.Enabled, OnContent = "On", OffContent = "Off" };
        // MaxLength keeps a typed name at 39 characters or fewer.
        var name = new TextBox { Header = "Name (it is in the address: .../data/NAME/...)", Text = d.Name, MaxLength = 39 };
        var result = new TextBlock { TextWrapping = TextWrapping.Wrap };
        var test = new Button { Content = "Test the connection" };
        var panel = new StackPanel { Spacing = 8, MinWidth = 440 };
        panel.Children.Add(on);
        panel.Children.Add(name);

        TextBox? host = null;
        TextBox? user = null;
        TextBox? file = null;
        NumberBox? port = null;
        PasswordBox? pass = null;
        // SQLite sources get only a file box. Other kinds get address, port, user and password
        // boxes. The boxes a kind does not use stay null.
        if (d.IsSqlite)
        {
            file = new TextBox { Header = "The SQLite file", Text = d.File };
            panel.Children.Add(file);
            panel.Children.Add(new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12,
                Opacity = 0.7,
                Text = "Another program (your Django site, for example) may use the same file at the same time. The website's questions only read it, unless you offer a query that changes data.",
            });
        }
        else
        {
            host = new TextBox { Header = "Address", Text = d.Host };
            // Port is limited to 1 through 65535, with the spin buttons hidden.
            port = new NumberBox { Header = "Port", Value = d.Port, Minimum = 1, Maximum = 65535, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Hidden };
            user = new TextBox { Header = "User", Text = d.User };
            // The password box always starts empty and is never filled from d.
            pass = new PasswordBox { Header = "Password (empty for XAMPP's default; empty keeps the saved one)" };
            foreach (FrameworkElement el in new FrameworkElement[] { host, port, user, pass })
                panel.Children.Add(el);
            panel.Children.Add(new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12,
                Opacity = 0.7,
                Text = "The website can reach every database on this server that this user may read. To offer only some, make a MySQL user that may read only those, and enter it here.",
            });
        }
        panel.Children.Add(test);
        panel.Children.Add(result);
        // The source form reads, tests and checks what is typed; d changes only after the dialog.
        var form = new SourceForm { name = name, d = d, on = on, file = file!, host = host!, port = port!, user = user!, pass = pass!, result = result, s = s };
        test.Click += form.OnTest;

        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = (isNew ? "Add " : "Edit ") + d.KindLabel,
            PrimaryButtonText = isNew ? "Add" : "Done",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            Content = new ScrollViewer { MaxHeight = 520, Content = panel },
        };
        dialog.PrimaryButtonClick += form.OnPrimary;

        // Cancel or any other close leaves d untouched and returns false.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            return false;

        // The values are read from the form once, after the dialog closes, and then copied field
        // by field onto d.
        var read = form.Read();
        // The warning shows only when an existing source gets a different name. A new source never
        // triggers it.
        if (!isNew && read.Name != d.Name)
            Say($"Renamed to {read.Name}. Access keys made for \"{d.Name}\" on the website do not work for the new name: make new ones.", false);
        d.Name = read.Name;
        d.Enabled = read.Enabled;
        d.File = read.File;
        d.Host = read.Host;
        d.Port = read.Port;
        d.User = read.User;
        // Only the PasswordProtected flag is copied onto d here. The typed password itself is not
        // copied in this method.
        d.PasswordProtected = read.PasswordProtected;
        return true;
    }

    private async Task ShowPasscodeRequests()
    {
        LinkRow? c;
        if (_api == null || (c = Current()) == null)
        {
            Say("Choose a link first.", true);
            return;
        }

        var code = c.Code;
        var list = new StackPanel { Spacing = 8, MinWidth = 520 };
        var scroll = new ScrollViewer { MaxHeight = 460, Content = list };
        var error = new TextBlock
        {
            Foreground = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["SystemFillColorCriticalBrush"],
            TextWrapping = TextWrapping.Wrap,
        };
        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = "Passcode and access requests",
            CloseButtonText = "Close",
        };
        var panel = new StackPanel { Spacing = 6 };
        panel.Children.Add(scroll);
        panel.Children.Add(error);
        dialog.Content = panel;

        // The requests are fetched and filled in before the dialog is shown, so it opens with
        // either the list or an error text already in place.
        var got = await _api.GateGet(code);
        await FillGate(got, code, list, error);
        await dialog.ShowAsync();
    }
}
