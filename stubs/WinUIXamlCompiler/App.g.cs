// Stand-in for what WinUI's XAML compiler generates from WinUI/App.xaml on Windows (App.g.i.cs):
// the application's InitializeComponent and the program's Main.
namespace ETWMonitor_Desktop.WinUI
{
    public partial class App : Microsoft.Maui.MauiWinUIApplication
    {
        private bool _contentLoaded;

        public void InitializeComponent()
        {
            if (_contentLoaded) return;
            _contentLoaded = true;
            global::Microsoft.UI.Xaml.Application.LoadComponent(this, new global::System.Uri("ms-appx:///WinUI/App.xaml"));
        }
    }

    public static class Program
    {
        [global::System.STAThread]
        public static void Main(string[] args)
        {
            global::Microsoft.UI.Xaml.Application.Start(p => new App());
        }
    }
}
