// Stand-in for MAUI's Windows platform application (Microsoft.Maui.MauiWinUIApplication): on
// launch it registers the platform parts, builds the MAUI app, resolves its IApplication, creates
// the window as the Windows handler would (which raises Window.Created and runs App.OnStart), and
// starts the window's BlazorWebView, served to a browser by the BlazorWebView stand-in.
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Hosting;
using Microsoft.UI.Xaml;

namespace Microsoft.Maui
{
    public abstract class MauiWinUIApplication : Microsoft.UI.Xaml.Application, IPlatformApplication
    {
        protected abstract MauiApp CreateMauiApp();

        public static new MauiWinUIApplication Current => (MauiWinUIApplication)Microsoft.UI.Xaml.Application.Current;

        public IServiceProvider Services { get; protected set; } = null!;

        public IApplication Application { get; protected set; } = null!;

        protected override void OnLaunched(LaunchActivatedEventArgs args)
        {
            WindowsPlatform.Register();
            IPlatformApplication.Current = this;

            var mauiApp = CreateMauiApp();
            Services = mauiApp.Services;
            Application = Services.GetRequiredService<IApplication>();

            var window = Application.CreateWindow(new ActivationState(new MauiContext(Services)));
            window.Created();

            foreach (var webView in ((IVisualTreeElement)window).GetVisualTreeDescendants().OfType<BlazorWebView>())
                webView.Start(Services);
        }
    }
}
