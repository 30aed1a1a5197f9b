/*
 * Builds the single application window, a Shell hosting MainPage, and starts sign-in setup and an
 * update check when the app starts. The three services arrive through the constructor. When the
 * window is created, it is maximized and its native close event is wired to end the process.
 * Neither OnStart call is awaited, so startup continues while they run.
 */
using System;
using ETWMonitor.Services;
using EtwMonitor.Desktop.Services;

namespace EtwMonitor.Desktop;

public partial class App : Application
{
    private readonly AuthenticationService _auth;
    private readonly OrgSelectionService _orgSelection;
    private readonly DesktopUpdateService _updateService;

    public App(
        AuthenticationService auth,
        OrgSelectionService orgSelection,
        DesktopUpdateService updateService)
    {
        _auth = auth;
        _orgSelection = orgSelection;
        _updateService = updateService;
        InitializeComponent();
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        var window = new Window(new Shell { Items = { new MainPage() } })
        {
            Title = "ET Ducky Desktop",
            MinimumHeight = 600,
            MinimumWidth = 800
        };

        // Maximize the window once it has been created
        window.Created += (s, e) =>
        {
            // The platform view is a WinUI window only on Windows; elsewhere both casts yield
            // null, and maximizing and close handling are skipped.
            var nativeWindow = window.Handler?.PlatformView as Microsoft.UI.Xaml.Window;
            var presenter = nativeWindow?.AppWindow?.Presenter as Microsoft.UI.Windowing.OverlappedPresenter;
            if (presenter != null)
            {
                presenter.Maximize();
            }

            // Shut the process down when the native window is closed;
            // .NET MAUI does not do this automatically.
            if (nativeWindow != null)
            {
                nativeWindow.Closed += (ws, we) =>
                {
                    // Any exception from Quit is swallowed, so the next line still runs.
                    try { Application.Current?.Quit(); } catch { }
                    // Ends the process with exit code 0, whether or not Quit succeeded.
                    Environment.Exit(0);
                };
            }
        };

        return window;
    }

    protected override void OnStart()
    {
        base.OnStart();
        
        // The returned task is not awaited, so OnStart returns before initialization finishes.
        _auth.InitializeAsync();
        
        // Check for updates on startup
        _updateService.CheckForUpdatesAsync(interactive: false);
    }
}
