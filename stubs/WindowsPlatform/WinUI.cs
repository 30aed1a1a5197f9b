// Stand-in for WinUI 3 (Microsoft.UI.Xaml, Microsoft.UI.Windowing) on a machine without Windows:
// only the types the app's WinUI entry and its MAUI App use. Application.Start runs the launch on
// the calling thread and then serves that thread as the UI thread until Exit. There is no native
// window: the page is shown in a browser by the BlazorWebView stand-in.
using System.Collections.Concurrent;

namespace Microsoft.UI.Xaml
{
    public delegate void ApplicationInitializationCallback(ApplicationInitializationCallbackParams p);

    public sealed class ApplicationInitializationCallbackParams { }

    public sealed class LaunchActivatedEventArgs { }

    public class Application
    {
        private static readonly BlockingCollection<Action> s_queue = new();
        private static Thread? s_uiThread;

        public static Application Current { get; private set; } = null!;

        protected Application() => Current = this;

        /// <summary>Creates the application through the callback, launches it and runs the UI loop until Exit.</summary>
        public static void Start(ApplicationInitializationCallback callback)
        {
            s_uiThread = Thread.CurrentThread;
            callback(new ApplicationInitializationCallbackParams());
            Current.OnLaunched(new LaunchActivatedEventArgs());
            foreach (var action in s_queue.GetConsumingEnumerable())
            {
                try { action(); }
                catch (Exception ex) { Console.Error.WriteLine($"Unhandled exception on the UI thread: {ex}"); }
            }
        }

        protected virtual void OnLaunched(LaunchActivatedEventArgs args) { }

        public void Exit() => s_queue.CompleteAdding();

        /// <summary>What the XAML compiler's InitializeComponent calls; WinUI XAML has nothing to load here.</summary>
        public static void LoadComponent(object component, Uri resourceLocator) { }

        internal static bool IsUIThread => s_uiThread == null || Thread.CurrentThread == s_uiThread;

        internal static void Post(Action action)
        {
            if (!s_queue.IsAddingCompleted) s_queue.Add(action);
        }
    }

    public sealed class WindowEventArgs : EventArgs { }

    public class Window
    {
        public Microsoft.UI.Windowing.AppWindow AppWindow { get; } = new();

        public event EventHandler<WindowEventArgs>? Closed;

        public void Close() => Closed?.Invoke(this, new WindowEventArgs());
    }
}

namespace Microsoft.UI.Windowing
{
    public class AppWindowPresenter { }

    public class OverlappedPresenter : AppWindowPresenter
    {
        public void Maximize() { }
    }

    public class AppWindow
    {
        public AppWindowPresenter Presenter { get; } = new OverlappedPresenter();
    }
}
