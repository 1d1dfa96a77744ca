/*
 * The partial MainWindow adds three dialog-driven actions: sharing a local folder through a link,
 * collecting the settings for a website push source, and adding an SQLite file as a database
 * source. ImportFolder picks a folder and asks for read-only or read-write access. It then creates
 * a FolderShareServer and asks _api to start a link to that server's port. On success it records
 * the server in _shares and the link in SavedShares, then refreshes the list with Apply.
 * AskWebsite builds a form, checks it inside the dialog's Save handler, and returns the new
 * PullSource or null. AddSqliteFile adds the picked file to s.Sources only when EditDatabase
 * returns true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Storage.Pickers;
using Windows.System;
using WinRT.Interop;

namespace BelteZa;

public sealed partial class MainWindow : Window
{
    private async void ImportFolder(object? _, RoutedEventArgs e)
    {
        // Without _api there is nothing to register a link with, so the click does nothing and no
        // picker is shown.
        if (_api == null) return;
        var picker = new FolderPicker();
        // Desktop WinUI pickers must be tied to this window's handle before they can be shown.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        // A picker with an empty filter list fails to open, so "*" is added to allow any folder.
        picker.FileTypeFilter.Add("*");
        var picked = await picker.PickSingleFolderAsync();
        if (picked == null) return;

        // Both buttons share the group "perm", so checking one clears the other; read starts
        // checked, so the share is read only unless changed.
        var read = new RadioButton { Content = "Read only: people can open and copy the files", IsChecked = true, GroupName = "perm" };
        var write = new RadioButton { Content = "Read and write: people can also change, add, rename and delete files", GroupName = "perm" };
        var note = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Opacity = 0.7,
            Text = "Everyone with the link gets this. Changing files needs the BelteZa Folder helper (in a browser the folder is always read only). Deleted files go to this PC's Recycle Bin. When two people save the same file, the last save wins. Activity on the link's row shows who changed what." };
        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = $"Share {picked.Name}",
            PrimaryButtonText = "Share",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            Content = new StackPanel { Spacing = 10, MinWidth = 440,
                Children = { read, write, note } }
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

        // IsChecked is a nullable bool, so only an explicit true makes the share writable.
        var writable = write.IsChecked == true;
        // The finally block restores Start and Busy on every exit, including the early return
        // after a failed Start.
        Start.IsEnabled = false;
        Busy.IsActive = true;
        FolderShareServer? share = null;
        try
        {
            // The server is created first because its Port is what _api.Start links to.
            share = new FolderShareServer(picked.Path, picked.Name, writable, 0);
            var chosen = Address.SelectedItem as string;
            // Both "no selection" and RandomChoice send null for the address; any other selected
            // string is requested as the address.
            var (result, state) = await _api.Start(share.Port, chosen == null || chosen == RandomChoice ? null : chosen, "/");
            if (!result.Ok || state == null)
            {
                Say(result.Error, true);
                return;
            }
            // Keyed by port, so a later server on the same port replaces this entry.
            _shares[share.Port] = share;
            // Without a code the link still works, but it is not saved and cannot be found again
            // after a restart.
            var code = (string?)result.Data["code"];
            if (code != null)
                SavedShares.Add(new SavedShare(code, "folder", picked.Path, picked.Name, writable));
            share = null;                       // now owned by _shares, not by disposal here

            Apply(state);
            // The new row is found by its code; if code is null, no row matches and the selection
            // is cleared.
            Links.SelectedItem = (Links.ItemsSource as List<LinkRow>)?.FirstOrDefault(r => r.Code == code);
            NewLinkBox.Visibility = AddChoice.Visibility = Visibility.Collapsed;
            Say($"Sharing the folder {picked.Name}{(writable ? " (read and write)" : " (read only)")}. Press Copy on the new link: it opens in a browser, or in Explorer with BelteZa Folder.");
        }
        catch (Exception ex)
        {
            Say($"Could not share the folder: {ex.Message.Trim()}", true);
        }
        finally
        {
            // share is still set here only when the link was not recorded, either because Start
            // failed or because something threw.
            share?.Dispose();
            Start.IsEnabled = true;
            Busy.IsActive = false;
        }
    }

    // Open the address with the system's default handler. A failure here is ignored.
    private static async void Open(string url)
    {
        // A malformed url throws in new Uri inside the try, so it is ignored like a failed launch.
        try { await Launcher.LaunchUriAsync(new Uri(url)); }
        catch { /* not fatal */ }
    }

    // Add a restream website. Returns the row to save (null if cancelled).
    private async Task<PullSource?> AskWebsite(PullSource? old)
    {
        // The name can only be typed for a new source; when editing, it stays as saved.
        var nameBox = new TextBox { Header = "Name", Text = old?.Name ?? "", PlaceholderText = "syronia", IsEnabled = old == null };
        var addrBox = new TextBox { Header = "Address (the website gives you this)", Text = old?.Address ?? "", PlaceholderText = "https://..." };
        var keyBox = new PasswordBox { Header = "Key", Password = old?.Key ?? "" };
        var folderBox = new TextBox { Header = "Save in this folder (type it, or press Choose folder)", Text = old?.Folder ?? "", PlaceholderText = @"D:\SyroNiaImages" };

        var hwnd = WindowNative.GetWindowHandle(this);
        // PasteInAsync's result decides whether the default paste is suppressed.
        addrBox.Paste += async (_, e) => e.Handled = await PasteInAsync(addrBox, hwnd);
        keyBox.Paste += async (_, e) => e.Handled = await PasteInAsync(keyBox, hwnd);
        folderBox.Paste += async (_, e) => e.Handled = await PasteInAsync(folderBox, hwnd);

        // The folder the pull saves files into, typed straight in like the two boxes above.
        var folderButton = new Button { Content = "Choose folder..." };
        folderButton.Click += async (_, _) =>
        {
            var picker = new FolderPicker();
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
            picker.FileTypeFilter.Add("*");
            var picked = await picker.PickSingleFolderAsync();
            if (picked != null) folderBox.Text = picked.Path;
        };

        // msg shows validation errors inside the dialog, in the critical colour.
        var msg = new TextBlock { Foreground = (Brush)Application.Current.Resources["SystemFillColorCriticalBrush"], TextWrapping = TextWrapping.Wrap };
        var panel = new StackPanel
        {
            Spacing = 10, MinWidth = 420,
            Children = { nameBox, Field(addrBox, Peek(s => Say(s, true))), Field(keyBox, Peek(s =>
            {
                // Show the key in the peek box, then copy it to the clipboard.
                PeekValue.Text = s;
                PeekHeader.Text = "Key (copied)";
                var dp = new Windows.ApplicationModel.DataTransfer.DataPackage();
                dp.SetText(s);
                Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(dp);
                Say("Key copied.");
            })), folderBox, folderButton, msg }
        };
        PullSource? result = null;
        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = "Website push",
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            Content = panel
        };
        // Setting a.Cancel keeps the dialog open so the user can correct the input. result is set
        // only when every check passes, so Cancel or a failed check returns null.
        void Save(ContentDialog _, ContentDialogButtonClickEventArgs a)
        {
            try
            {
                // CheckName may throw; the catch below shows its message and keeps the dialog
                // open.
                var name = CheckName(nameBox.Text);
                if (addrBox.Text.Trim() == "" || keyBox.Password == "" || folderBox.Text.Trim() == "")
                {
                    msg.Text = "Address, key, and folder are all needed.";
                    a.Cancel = true; return;
                }
                // A folder that cannot be reached is refused before the source is created.
                if (!DestinationCheck.ReachesIn5Seconds(folderBox.Text.Trim()))
                {
                    msg.Text = "Can't reach that folder.";
                    a.Cancel = true; return;
                }
                result = new PullSource
                {
                    Name = name, Address = addrBox.Text.Trim(), Key = keyBox.Password,
                    Folder = folderBox.Text.Trim()
                };
            }
            catch (Exception ex)
            {
                msg.Text = ex.Message.Trim();
                Say(ex.Message.Trim(), true);
                a.Cancel = true;
            }
        }
        dialog.PrimaryButtonClick += Save;
        await dialog.ShowAsync();
        return result;
    }

    // Pick an SQLite file and offer it as a new source, named after the file (or after its
    // folder when the file itself is called "db"). It is added only when the edit is saved.
    private async Task AddSqliteFile(DbSettings s)
    {
        var picker = new FileOpenPicker();
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        // The four SQLite extensions come first, and "*" still lets any file be chosen.
        foreach (var ext in new[] { ".sqlite", ".sqlite3", ".db", ".db3" }) picker.FileTypeFilter.Add(ext);
        picker.FileTypeFilter.Add("*");
        var file = await picker.PickSingleFileAsync();
        if (file == null) return;
        // For example, C:\app\db.sqlite is named "app", while C:\data\shop.db is named "shop".
        // UniqueName then adjusts the name against s.
        var src = new DbSource { Kind = "sqlite", File = file.Path, Name = UniqueName(s, Path.GetFileNameWithoutExtension(file.Path) == "db" ? (Path.GetFileName(Path.GetDirectoryName(file.Path)) ?? "db") : Path.GetFileNameWithoutExtension(file.Path), null) };
        // The source stays out of s.Sources unless the edit dialog returns true.
        if (await EditDatabase(src, s, true))
            s.Sources.Add(src);
    }
}
