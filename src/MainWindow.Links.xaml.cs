/*
 * Runs the signed-in side of the main window: it swaps the login view for the main view, keeps a
 * BridgeHost running unless the user pauses, and redraws links, address choices and shares from
 * each BridgeState the server sends. ShowMain, Poll, OnStart and OnStop each pass a fresh state to
 * Apply, which brings the host's paused ports, the folder shares and the list rows into line with
 * it. The Port and start page boxes fill each other through ParsePort-style parsing, and OnStart
 * sends the result to the server. BackToLogin undoes a sign-in: it stops the timer and host, drops
 * the API client and clears the pause, so the next ShowMain starts cleanly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using WinRT.Interop;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics;

namespace BelteZa;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Errors are the default severity; pass another severity for notices shown before the main
    /// view exists.
    /// </summary>
    private void LoginSay(string text, InfoBarSeverity severity = InfoBarSeverity.Error)
    {
        LoginError.Severity = severity;
        LoginError.Message = text;
        LoginError.IsOpen = true;
    }

    private void ShowMain(BridgeState state)
    {
        LoginView.Visibility = Visibility.Collapsed;
        MainView.Visibility = Visibility.Visible;
        // The host starts first, so Apply hands it the links the server has paused.
        StartHost();
        Apply(state);
        _tick.Start();
        // The saved push sources start with the window, and their errors reach the activity list
        // as the host's do. Both are safe to repeat at the next sign-in.
        PullService.Log = text => DispatcherQueue.TryEnqueue(() => AddActivity(text));
        PullService.Apply();
        // A lock file on disk opens the window locked; BackToLogin deletes that file.
        if (File.Exists(LockFile)) ShowLock();
    }

    private void OnPause(object sender, RoutedEventArgs e)
    {
        // Pausing disposes the whole host rather than marking ports, so no traffic is carried at
        // all; on resume the new host has an empty PausedPorts map until the next Apply refills
        // it.
        _paused = !_paused;
        if (_paused) StopHost(); else StartHost();
        PauseIcon.Glyph = _paused ? "\uE768" : "\uE769";
        ToolTipService.SetToolTip(PauseBtn, _paused
            ? "Resume: let visitors in again."
            : "Pause: visitors cannot reach your links until you press Resume. Links are kept.");
        _tray?.SetText(_paused ? "BelteZa (paused)" : "BelteZa");
        RefreshStatus();
    }

    private void StartHost()
    {
        if (_api == null) return;
        // This keeps one host at a time and stops ShowMain from starting a host while paused;
        // BackToLogin clears the pause so a fresh sign-in does start one.
        if (_host != null || _paused) return;
        _host = new BridgeHost(_api,
            System.Environment.GetEnvironmentVariable("BELTEZA_LOCAL_RTC"));
        // Log can be raised off the UI thread, so TryEnqueue moves AddActivity onto the window's
        // dispatcher.
        _host.Log += text => DispatcherQueue.TryEnqueue(() => AddActivity(text));
        _host.Start();
    }

    private void StopHost()
    {
        _host?.Dispose();
        _host = null;
    }

    private void Apply(BridgeState state)
    {
        _state = state;
        if (_host != null)
        {
            foreach (var link in state.Links)
            {
                // Links whose pause flag the server did not report keep whatever mark the host
                // already has.
                if (!link.PausedKnown) continue;
                if (link.Paused) _host.PausedPorts[link.Port] = true;
                else _host.PausedPorts.TryRemove(link.Port, out _);
            }
        }
        // Shares are trimmed before the rows are built, because each row reads _shares for its
        // access text and share flag.
        CleanShares(state);
        RestoreSharesAsync(state);
        CleanRemote(state);
        Who.Text = _api?.UserName + "  -  plan: " + state.Plan;

        var chosen = Address.SelectedItem as string;
        Address.Items.Clear();
        Address.Items.Add(RandomChoice);
        foreach (var name in state.Names) Address.Items.Add(name);
        // The address choice survives the rebuild only if the server still lists that name;
        // otherwise it falls back to RandomChoice.
        Address.SelectedItem = chosen != null && Address.Items.Contains(chosen) ? chosen : RandomChoice;

        // Rows are new objects on every Apply, so the selection is restored by link code.
        var keepCode = Selected()?.Code;
        var rows = state.Links.Select(l =>
        {
            // ExpiresAt is read as UTC by appending "Z" and shown in local time; an empty or
            // unreadable value leaves "until" blank.
            var until = DateTime.TryParse(l.ExpiresAt + "Z", null,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var expires)
                ? expires.ToLocalTime().ToString("d MMM HH:mm")
                : "";
            // While paused the host is null, so no row shows PAUSED even for ports the server
            // paused.
            var paused = _host?.PausedPorts.ContainsKey(l.Port) ?? false;
            // Only a FolderShareServer entry gives access text, but the row's share flag counts
            // any entry for that port.
            var share = _shares.TryGetValue(l.Port, out var running) ? running as FolderShareServer : null;
            var access = share == null ? "" : share.Writable ? "  -  read and write" : "  -  read only";
            return new LinkRow(l.Url, $"port {l.Port}  -  until {until}" + access + (paused ? "  -  PAUSED" : ""),
                l.Code, l.Unsafe, l.Port, paused, _shares.ContainsKey(l.Port), l.Path, share != null);
        }).ToList();
        Links.ItemsSource = rows;
        Links.SelectedItem = rows.FirstOrDefault(r => r.Code == keepCode);
        NoLinks.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private async Task Poll()
    {
        if (_api == null || LoginView.Visibility == Visibility.Visible) return;
        var (result, state) = await _api.Me();
        // A 401 means the session is no longer accepted, so the user is sent back to sign in.
        if (result.Status == 401)
        {
            BackToLogin("Please sign in again.");
            return;
        }
        if (result.Ok && state != null) Apply(state);
    }

    private void OnStartPageChanged(object sender, TextChangedEventArgs e)
    {
        var text = StartPage.Text.Trim();
        if (text == "" || text.StartsWith('/')) return;
        if (!Uri.TryCreate(text.Contains("://") ? text : "http://" + text, UriKind.Absolute, out var uri)
            || uri.IsDefaultPort && !text.Contains("://")) return;
        if (!uri.IsDefaultPort) Port.Text = uri.Port.ToString();
    }

    private void OnPortChanged(object sender, TextChangedEventArgs e)
    {
        var text = Port.Text.Trim();
        if (text == "" || int.TryParse(text, out _)) return;
        var port = ParsePort(text);
        if (port.HasValue)
        {
            Port.Text = port.Value.ToString();
            Port.SelectionStart = Port.Text.Length;
        }
    }

    private void CleanShares(BridgeState state)
    {
        // Keys are copied first because the loop removes entries from the dictionary.
        foreach (var port in _shares.Keys.ToList())
        {
            if (state.Links.Any(l => l.Port == port)) continue;
            _shares[port].Dispose();
            _shares.Remove(port);
        }
    }

    private static int? ParsePort(string text)
    {
        text = (text ?? "").Trim();
        if (text == "") return null;
        if (int.TryParse(text, out var number))
            return number < 1 || number > 65535 ? null : number;
        if (!text.Contains("://")) text = "http://" + text;
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || uri.IsDefaultPort) return null;
        return uri.Port;
    }

    private async void OnStart(object sender, RoutedEventArgs e)
    {
        if (_api == null) return;
        Start.IsEnabled = false;
        Busy.IsActive = true;
        try
        {
            var address = Address.SelectedItem as string;
            var port = ParsePort(Port.Text);
            var page = StartPage.Text.Trim();
            if (page != "" && !page.StartsWith('/') && !page.Contains("://")) page = "http://" + page;
            if (Uri.TryCreate(page, UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                // A port typed in the Port box wins over one taken from the page.
                if (!port.HasValue && !uri.IsDefaultPort) port = uri.Port;
                page = uri.PathAndQuery == "/" ? "" : uri.PathAndQuery;
            }
            if (!port.HasValue)
            {
                Say("Type the port your project runs on (for example 8001 for http://127.0.0.1:8001/). Port 80 would share your whole XAMPP htdocs folder.", true);
                return;
            }
            Port.Text = port.Value.ToString();
            // No selection or RandomChoice sends a null address.
            var (result, state) = await _api.Start(port.Value, address == null || address == RandomChoice ? null : address, page);
            if (!result.Ok || state == null)
            {
                Say(result.Error, true);
                return;
            }
            Apply(state);
            // The code from the response picks the new link out of the rows Apply just built.
            var code = (string)result.Data["code"];
            Links.SelectedItem = (Links.ItemsSource as List<LinkRow>)?.FirstOrDefault(x => x.Code == code);
            NewLinkBox.Visibility = Visibility.Collapsed;
            AddChoice.Visibility = Visibility.Collapsed;
            Say("Started. Press Copy on the new link.", false);
        }
        finally
        {
            // Runs on every exit, including the early returns, so the button never stays disabled.
            Start.IsEnabled = true;
            Busy.IsActive = false;
        }
    }

    private void OnCopy(object sender, RoutedEventArgs e)
    {
        var row = Current();
        if (row == null)
        {
            Say("There is no link yet: press the big +.", true);
            return;
        }
        // The native clipboard is tried first with this window's handle and returns error text or
        // null; on failure the WinRT clipboard is tried, and if that also throws, both errors are
        // reported. Flush keeps the text available after the app exits.
        var error = ClipboardText.Set(WindowNative.GetWindowHandle(this), row.Url);
        if (error == null)
        {
            Say("Copied: " + row.Url, false);
            return;
        }
        try
        {
            var package = new DataPackage();
            package.SetText(row.Url);
            Clipboard.SetContent(package);
            Clipboard.Flush();
            Say("Copied: " + row.Url, false);
        }
        catch (Exception ex)
        {
            Say($"Could not copy: {error}; {ex.GetType().Name} {ex.Message.Trim()}. Select the link in the list and press Ctrl+C.", true);
        }
    }

    private void OnOpen(object sender, RoutedEventArgs e)
    {
        var row = Current();
        if (row != null)
        {
            Open(row.Url);
            return;
        }
        Say("There is no link yet: press Start.", true);
    }

    private void OnLinkDoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        var row = Selected();
        if (row != null) Open(row.Url);
    }

    private async void OnStop(object sender, RoutedEventArgs e)
    {
        var row = _api == null ? null : Current();
        if (_api == null || row == null)
        {
            Say("There is no link to stop.", true);
            return;
        }
        var (result, state) = await _api.Stop(row.Code);
        if (result.Ok && state != null)
        {
            Apply(state);
            Say("Stopped.", false);
        }
        else
        {
            Say(result.Error, true);
        }
    }

    private void OnPanel(object sender, RoutedEventArgs e)
    {
        // Without a state yet, a fixed panel address is opened.
        Open(_state?.PanelUrl ?? "https://panel.example/bridge.php");
    }

    private async void OnSignOut(object sender, RoutedEventArgs e)
    {
        // Logout is awaited before the client is dropped, and its result is not checked.
        if (_api != null) await _api.Logout();
        BackToLogin("");
    }

    private void BackToLogin(string message)
    {
        _tick.Stop();
        StopHost();
        // The pause is cleared so the next ShowMain's StartHost is not blocked.
        _paused = false;
        PauseIcon.Glyph = "\uE769";
        _api = null;
        MainView.Visibility = Visibility.Collapsed;
        // Sign out is pressed in the settings, so the next sign-in opens on the dashboard, not on
        // a page with every pane hidden.
        ShowPane(0);
        LockView.Visibility = Visibility.Collapsed;
        try { File.Delete(LockFile); } catch { }
        LoginView.Visibility = Visibility.Visible;
        Note.IsOpen = false;
        // An empty message, as sign out passes, leaves the bar closed.
        LoginError.IsOpen = message != "";
        LoginError.Message = message;
    }

}
