using Microsoft.UI.Xaml;

namespace BelteZa;

/// <summary>
/// The app's start: one main window, made and shown when the app is launched.
/// </summary>
public partial class App : Application
{
    // Kept here so the window lives as long as the app.
    private MainWindow? _window;

    public App()
    {
        InitializeComponent();
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        _window = new MainWindow();
        _window.Activate();
    }
}
