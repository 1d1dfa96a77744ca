using System.Runtime.InteropServices;
using BelteZa.Remote;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.UI;

namespace BelteZa;

public sealed partial class MainWindow : Window
{
    private BridgeApi _api = null!;
    private BridgeState _state = null!;
    private BridgeHost _host = null!;
    private BridgeTray _tray = null!;
    private bool _quitting;
    private bool _hintShown;
    private bool _started;
    private int _noteSeq;
    private bool _paused;
    private bool _setBuilt, _setLoading;
    private Microsoft.UI.Xaml.Controls.RadioButtons _setRadios = null!;
    private Microsoft.UI.Xaml.Controls.TextBlock _setRefused = null!;
    private Microsoft.UI.Xaml.Controls.Button _setFirewall = null!;
    private Microsoft.UI.Xaml.Controls.StackPanel _setDirect = null!;
    private Microsoft.UI.Xaml.Controls.NumberBox _setPort = null!;
    private Microsoft.UI.Xaml.Controls.TextBox _setAllow = null!;
    private MethodComparison? _cmp;
    private DateTime _cmpAt;
    private bool _cmpRunning;
    private Microsoft.UI.Xaml.Controls.ProgressBar _cmpBar = null!;
    private Microsoft.UI.Xaml.Controls.TextBlock _cmpText = null!;
    private Microsoft.UI.Xaml.Controls.Button _cmpButton = null!;
    private const string RandomChoice = "A random address (free)";
    private const string NL = "\r\n";
    private Microsoft.UI.Xaml.Controls.StackPanel _setAcctPage = null!, _setConnPage = null!;
    private bool _setOnConn;
    private Microsoft.UI.Xaml.Controls.TextBlock _acctName = null!, _acctPlan = null!;
    private Microsoft.UI.Xaml.Controls.TextBlock _cmpSuggestion = null!;
    private string? _dbFocus;
    private bool _netStarted;
    private BelteZa.Remote.RemoteControlServer? _remote;
    private int _remoteMisses;
    private bool _restoring;
    private Microsoft.UI.Xaml.DispatcherTimer _statusTick = null!;
    private int _visTick;

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint hwnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint LoadImage(nint hInst, string name, uint type, int cx, int cy, uint flags);

    [DllImport("user32.dll")]
    private static extern nint SendMessage(nint hwnd, uint msg, nint wParam, nint lParam);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string id);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hwnd, int command);

    /// <summary>
    /// One row of the connection settings: its dot, status line and info text, set together.
    /// </summary>
    private sealed class MethodRow
    {
        public Microsoft.UI.Xaml.Shapes.Ellipse Dot = null!;
        public Microsoft.UI.Xaml.Controls.TextBlock Status = null!;
        public Microsoft.UI.Xaml.Controls.TextBlock Info = null!;
        public string Intro = "";
        public void Set(Microsoft.UI.Xaml.Media.Brush color, string status, string? detail)
        {
            Dot.Fill = color;
            Status.Text = status;
            Info.Text = detail == null ? Intro : Intro + "\n\n" + detail;
        }
    }

    public MainWindow()
    {
        InitializeComponent();
        Title = "BelteZa";
        // The poll keeps the links and the plan in step with the website; it runs while signed in
        // (ShowMain starts it, BackToLogin stops it).
        _tick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        _tick.Tick += async (_, _) => await Poll();
        // The firewall rarely changes, so once a minute is enough for the fix button.
        _netTick = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        InitStatus();
        StartNetworkCheck();
        // Closing the window hides it in the tray, so links keep running; the tray's Quit ends
        // the program.
        _tray = new BridgeTray("BelteZa", ShowFromTray, Quit);
        AppWindow.Closing += (_, args) =>
        {
            if (_quitting) return;
            args.Cancel = true;
            AppWindow.Hide();
        };
        _ = OpenSessionAsync();
    }

    /// <summary>
    /// The saved session opens the window already inside; without one, or when the website no
    /// longer accepts it, the login view shows.
    /// </summary>
    private async Task OpenSessionAsync()
    {
        var api = BridgeApi.Restore();
        if (api is { SignedIn: true })
        {
            var (result, state) = await api.Me();
            if (result.Ok && state != null)
            {
                _api = api;
                ShowMain(state);
                return;
            }
            // A refused token is not worth keeping; other failures (no network) keep it for the next
            // start and say why.
            if (result.Status == 401) BridgeApi.Forget();
            else LoginSay(result.Error, InfoBarSeverity.Warning);
        }
        LoginView.Visibility = Visibility.Visible;
    }

    /// <summary>The e-mail and password sign-in, as the command line's login does it.</summary>
    private async void OnSignIn(object sender, RoutedEventArgs e)
    {
        LoginError.IsOpen = false;
        // Both sign-in buttons stay off while this runs, so a second sign-in cannot start.
        SignIn.IsEnabled = false;
        GoogleButton.IsEnabled = false;
        try
        {
            var api = BridgeApi.Restore() ?? new BridgeApi();
            var (result, state) = await api.Login(LoginEmail.Text.Trim(), LoginPassword.Password);
            if (!result.Ok || state == null)
            {
                LoginSay(result.Error);
                return;
            }
            _api = api;
            LoginPassword.Password = "";
            ShowMain(state);
        }
        // A reply without the account, or a session that cannot be saved, ends here rather than
        // closing the app.
        catch (Exception ex) { LoginSay(ex.Message); }
        finally
        {
            SignIn.IsEnabled = true;
            GoogleButton.IsEnabled = true;
        }
    }

    // Enter in the password box signs in, as it unlocks in the lock view.
    private void OnLoginKey(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        if (e.Key == Windows.System.VirtualKey.Enter && SignIn.IsEnabled) OnSignIn(sender, e);
    }

    /// <summary>The tray's click or Open: the hidden window comes back in front.</summary>
    private void ShowFromTray()
    {
        AppWindow.Show();
        SetForegroundWindow(WinRT.Interop.WindowNative.GetWindowHandle(this));
    }

    /// <summary>The tray's Quit: the window really closes and the links stop being answered.</summary>
    private void Quit()
    {
        _quitting = true;
        StopHost();
        _tray.Dispose();
        Close();
    }

    private void OnSettings(object sender, RoutedEventArgs e)
    {
        BuildSettings();
        DashPane.Visibility = Visibility.Collapsed;
        LinksPane.Visibility = Visibility.Collapsed;
        DbPane.Visibility = Visibility.Collapsed;
        SettingsView.Visibility = Visibility.Visible;
        SetNav(-1);
        SettingsBtn.Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"];
        RefreshSettings(); // fresh on every visit; the window keeps its state
        // The comparison reruns only when none is in progress and there is no result yet or the
        // last one is more than 10 minutes old, so quick revisits reuse the cached result.
        if (!_cmpRunning && (_cmp == null || DateTime.UtcNow - _cmpAt > TimeSpan.FromMinutes(10)))
            RunCompareAsync();
    }

    /// <summary>
    /// Index order is 0 auto, 1 standard, 2 direct, and ModeName must keep the same order. Any
    /// unrecognized mode falls back to 0 (auto).
    /// </summary>
    private static int ModeIndex(string mode) =>
        mode == "standard" ? 1 : mode == "direct" ? 2 : 0;

    private static string ModeName(int i) => i == 2 ? "direct" : i == 1 ? "standard" : "auto";

    /// <summary>
    /// "good" and "fine" both show green. Any other or unknown level shows grey.
    /// </summary>
    private Microsoft.UI.Xaml.Media.Brush DotColor(string level) => Brush(
        level == "good" || level == "fine" ? Green :
        level == "slow" ? Amber :
        level == "bad" ? Red : Grey);

    private static Microsoft.UI.Xaml.Controls.StackPanel RadioItem(string text, string info)
    {
        var panel = new Microsoft.UI.Xaml.Controls.StackPanel
        { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 2 };
        panel.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
        { Text = text, VerticalAlignment = VerticalAlignment.Center });
        panel.Children.Add(InfoButton(info, text));
        return panel;
    }

    /// <summary>
    /// Builds one row of four columns: dot, title, status and info button. It registers the row in
    /// _rows under the key.
    /// </summary>
    private MethodRow MakeRow(string key, string name, string intro,
        out Microsoft.UI.Xaml.Controls.Grid grid)
    {
        var row = new MethodRow
        {
            Intro = intro,
            Dot = new Microsoft.UI.Xaml.Shapes.Ellipse
            {
                Width = 12, Height = 12, VerticalAlignment = VerticalAlignment.Center,
                Fill = Brush(Grey),
            },
            Status = new Microsoft.UI.Xaml.Controls.TextBlock
            {
                Text = "Checking...", VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = Microsoft.UI.Xaml.TextTrimming.CharacterEllipsis,
            },
        };
        var info = InfoButton(intro, name, out var infoText);
        row.Info = infoText;
        var title = new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = name, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        grid = new Microsoft.UI.Xaml.Controls.Grid
        {
            ColumnSpacing = 10, MinHeight = 34,
        };
        grid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition
        { Width = GridLength.Auto });
        // A fixed title width keeps the status column lined up across every row built here.
        grid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition
        { Width = new GridLength(170) });
        grid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition
        { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition
        { Width = GridLength.Auto });
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(title, 1);
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(row.Status, 2);
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(info, 3);
        // The dot gets no column set, so it stays in column 0.
        grid.Children.Add(row.Dot);
        grid.Children.Add(title);
        grid.Children.Add(row.Status);
        grid.Children.Add(info);
        // Assigning through the indexer replaces an earlier row with the same key instead of
        // throwing.
        _rows[key] = row;
        return row;
    }

    private void OnSetAccount(object sender, RoutedEventArgs e) => ShowSettingsPage(false);
    private void OnSetConnection(object sender, RoutedEventArgs e) => ShowSettingsPage(true);

    private void ShowSettingsPage(bool connection)
    {
        // The choice is recorded before the null check, so it is kept even when the pages are not
        // built yet.
        _setOnConn = connection;
        if (_setAcctPage == null || _setConnPage == null) return;
        SettingsScroll.Content = connection ? _setConnPage : _setAcctPage;
        var style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"];
        // A null style puts the button back to its default look. Only the active page's button is
        // accented.
        SetNavAccount.Style = connection ? null : style;
        SetNavConn.Style = connection ? style : null;
    }

    private void RefreshAccount()
    {
        if (_acctName == null || _acctPlan == null) return;
        // A missing or blank user name shows a generic "Signed in" label.
        _acctName.Text = string.IsNullOrWhiteSpace(_api?.UserName) ? "Signed in" : _api!.UserName;
        // Without state the plan line stays empty rather than showing "Plan:" alone.
        _acctPlan.Text = _state == null ? "" : "Plan: " + _state.Plan;
    }
}
