using Microsoft.UI.Xaml;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;

// To learn more about WinUI, the WinUI project structure,
// and more about our project templates, see: http://aka.ms/winui-project-info.

namespace ETWMonitor_Desktop.WinUI
{
    /// <summary>
    /// Provides application-specific behavior to supplement the default Application class.
    /// </summary>
    public partial class App : Microsoft.Maui.MauiWinUIApplication
    {
        /// <summary>
        /// Initializes the singleton application object.  This is the first line of authored code
        /// executed, and as such is the logical equivalent of main() or WinMain().
        /// </summary>
        public App()
        {
            // Headless uninstall mode: when started with an uninstall switch,
            // perform the full cleanup synchronously and exit with code 0
            // without initializing the UI.
            if (HeadlessUninstall.Requested())
            {
                // Errors are swallowed, so the exit code is 0 whether or not cleanup succeeded.
                try { HeadlessUninstall.Run(); } catch { /* best-effort */ }
                // Exits before InitializeComponent, so no window or MAUI app is created in this
                // mode.
                Environment.Exit(0);
                return;
            }

            this.InitializeComponent();
        }

        protected override Microsoft.Maui.Hosting.MauiApp CreateMauiApp() => EtwMonitor.Desktop.MauiProgram.CreateMauiApp();
    }

    /// <summary>
    /// Handles /uninstall and /silentuninstall for the UI process. Stops the
    /// processes running from the install directory, removes the registry
    /// entries, shortcuts and directories the application leaves behind.
    /// Every step swallows its own errors, so the process cannot hang.
    /// </summary>
    internal static class HeadlessUninstall
    {
        // The installer's uninstall registry key.
        private const string UninstallKey =
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{5b3782fd-b819-43b3-a4a5-301ee9d0e272}_is1";

        /// <summary>
        /// Any argument can request uninstall. Case and leading dashes or slashes are ignored, so
        /// -Uninstall, --uninstall and /SILENTUNINSTALL all match.
        /// </summary>
        public static bool Requested()
        {
            foreach (var raw in Environment.GetCommandLineArgs())
            {
                var t = (raw ?? string.Empty).Trim().TrimStart('-', '/').ToLowerInvariant();
                if (t == "uninstall" || t == "silentuninstall") return true;
            }
            return false;
        }

        public static void Run()
        {
            // Trailing separators are trimmed; the path prefix test below adds one, so a sibling
            // directory whose name starts with the install directory's does not match.
            var installDir = AppContext.BaseDirectory?.TrimEnd('\\', '/');
            var selfPid = Environment.ProcessId;

            // Kill every process tree running from the install dir so that
            // its files are no longer locked.
            try
            {
                foreach (var p in Process.GetProcesses())
                {
                    // This process is skipped so the cleanup steps after the loop still run.
                    if (p.Id == selfPid) continue;
                    string? path = null;
                    // MainModule throws for processes this one may not inspect, and those are left
                    // running.
                    try { path = p.MainModule?.FileName; } catch { /* access denied / native */ }
                    if (!string.IsNullOrEmpty(installDir) && path != null &&
                        path.StartsWith(installDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    {
                        TaskKillTree(p.Id);
                    }
                }
            }
            catch { /* best-effort */ }

            // Registry traces:
            //   * the installer's Uninstall key,
            //   * the jalnolia:// URL handler, and
            //   * the AppCompatFlags Layers value for the exe, which points at
            //     the install dir.
            TryDeleteKey(RegistryHive.LocalMachine, RegistryView.Registry64, UninstallKey);
            TryDeleteKey(RegistryHive.CurrentUser, RegistryView.Default, @"Software\Classes\jalnolia");
            // The Layers value is named by the exe's full path, so it can only be built when the
            // install directory is known.
            if (!string.IsNullOrEmpty(installDir))
                TryDeleteValue(RegistryHive.CurrentUser, RegistryView.Default,
                    @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers",
                    Path.Combine(installDir, "ET_Ducky.exe"));

            // Shortcuts — both all-users and per-user Start Menu, plus desktop
            TryDeleteDir(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu),
                "Programs", "ET Ducky Desktop"));
            TryDeleteDir(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
                "Programs", "ET Ducky Desktop"));
            TryDeleteFile(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                "ET Ducky Desktop.lnk"));

            // Install directory and local app data directories
            ScheduleDirectoryCleanup(installDir);
        }

        // ------- helpers (each swallows its own exceptions) -------

        private static void TaskKillTree(int pid)
        {
            try
            {
                // /F forces termination and /T includes child processes of the target.
                var psi = new ProcessStartInfo("taskkill.exe", $"/F /T /PID {pid}")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                // Waits at most ten seconds per process, so a stuck taskkill cannot stall the
                // uninstall.
                Process.Start(psi)?.WaitForExit(10_000);
            }
            catch { }
        }

        private static void TryDeleteKey(RegistryHive hive, RegistryView view, string subKey)
        {
            // DeleteSubKeyTree(subKey, throwOnMissing: false) removes the named key and all
            // nested subkeys in one call, and is a quiet no-op when the key isn't there.
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                baseKey.DeleteSubKeyTree(subKey, throwOnMissingSubKey: false);
            }
            catch { }
        }

        // Remove a single named value from a key (used for the
        // AppCompatFlags\Layers entry, which must go when its exe is deleted).
        private static void TryDeleteValue(RegistryHive hive, RegistryView view, string subKey, string valueName)
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                using var key = baseKey.OpenSubKey(subKey, writable: true);
                // A missing key or value is not treated as an error.
                key?.DeleteValue(valueName, false);
            }
            catch { }
        }

        private static void TryDeleteDir(string path)
        {
            try { if (Directory.Exists(path)) Directory.Delete(path, recursive: true); }
            catch { }
        }

        private static void TryDeleteFile(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch { }
        }

        // Removes the install directory and the local app data directories
        // through a detached cmd that first waits about three seconds, so
        // this process can exit and release its files.
        private static void ScheduleDirectoryCleanup(string? installDir)
        {
            try
            {
                var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // Null or empty entries are dropped, so an unknown install or app data path is
                // never passed to rmdir.
                var targets = new[]
                    {
                        installDir,
                        string.IsNullOrEmpty(localAppData) ? null : Path.Combine(localAppData, "JalnoLia"),
                        string.IsNullOrEmpty(localAppData) ? null : Path.Combine(localAppData, "ETWMonitor"),
                    }
                    .Where(t => !string.IsNullOrEmpty(t))
                    .Select(t => t!)
                    .ToArray();
                if (targets.Length == 0) return;

                // "&" runs each rmdir even if the previous one failed.
                var cmd = string.Join(" & ",
                    targets.Select(t => $"rmdir /s /q \"{t}\""));

                // Four pings about a second apart give the delay. The cmd is not awaited, and App
                // exits straight after Run returns, releasing the install directory before rmdir
                // runs.
                Process.Start(new ProcessStartInfo("cmd.exe", $"/c ping 127.0.0.1 -n 4 >nul & {cmd}")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true
                });
            }
            catch { }
        }
    }
}
