// Stand-in for MAUI Essentials' Windows implementations (Preferences, SecureStorage, FileSystem,
// Launcher, Browser, AppInfo, MainThread) and MAUI's Windows dispatcher. Preferences and
// SecureStorage are kept as JSON files in the app-data folder (under the user's local
// application data, as on Windows); they are registered through Essentials' own internal hooks,
// so the app's static calls (Preferences.Get, SecureStorage.SetAsync, ...) work unchanged.
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;

namespace Microsoft.Maui
{
    internal static class WindowsPlatform
    {
        public static void Register()
        {
            var fileSystem = new StandInFileSystem();
            SetHook(typeof(FileSystem), "SetCurrent", fileSystem);
            SetHook(typeof(Preferences), "SetDefault", new StandInPreferences(Path.Combine(fileSystem.AppDataDirectory, "preferences.json")));
            SetHook(typeof(SecureStorage), "SetDefault", new StandInSecureStorage(Path.Combine(fileSystem.AppDataDirectory, "securestorage.json")));
            SetHook(typeof(Launcher), "SetDefault", new StandInLauncher());
            SetHook(typeof(Browser), "SetDefault", new StandInLauncher());
            SetHook(typeof(AppInfo), "SetCurrent", new StandInAppInfo());
            typeof(MainThread).GetMethod("SetCustomImplementation", BindingFlags.Static | BindingFlags.NonPublic)!
                .Invoke(null, new object[]
                {
                    (Func<bool>)(() => Microsoft.UI.Xaml.Application.IsUIThread),
                    (Action<Action>)Microsoft.UI.Xaml.Application.Post
                });
            DispatcherProvider.SetCurrent(new StandInDispatcherProvider());
        }

        private static void SetHook(Type type, string method, object implementation) =>
            type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, new[] { implementation });

        /// <summary>Opens an address the way Windows' shell does: with the system's handler (xdg-open here).</summary>
        internal static bool Open(string target)
        {
            try
            {
                Process.Start(new ProcessStartInfo { FileName = target, UseShellExecute = true })?.Dispose();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    /// <summary>A string-keyed JSON file, written through on every change.</summary>
    internal class JsonFileStore
    {
        private readonly string _path;
        private readonly object _gate = new();
        private readonly Dictionary<string, string> _values;

        public JsonFileStore(string path)
        {
            _path = path;
            _values = File.Exists(path)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new()
                : new();
        }

        public string? Get(string key)
        {
            lock (_gate) return _values.TryGetValue(key, out var v) ? v : null;
        }

        public void Set(string key, string? value)
        {
            lock (_gate)
            {
                if (value == null) _values.Remove(key); else _values[key] = value;
                Save();
            }
        }

        public void RemoveWhere(Func<string, bool> match)
        {
            lock (_gate)
            {
                foreach (var key in _values.Keys.Where(match).ToList()) _values.Remove(key);
                Save();
            }
        }

        /// <summary>Writes the values to the file; the caller holds the lock.</summary>
        private void Save() => File.WriteAllText(_path, JsonSerializer.Serialize(_values));
    }

    internal sealed class StandInPreferences : JsonFileStore, IPreferences
    {
        public StandInPreferences(string path) : base(path) { }

        private static string Key(string key, string? sharedName) => sharedName == null ? key : $"{sharedName}:{key}";

        public bool ContainsKey(string key, string? sharedName = null) => Get(Key(key, sharedName)) != null;

        public void Remove(string key, string? sharedName = null) => Set(Key(key, sharedName), null);

        public void Clear(string? sharedName = null) =>
            RemoveWhere(k => sharedName == null ? !k.Contains(':') : k.StartsWith(sharedName + ":"));

        public void Set<T>(string key, T value, string? sharedName = null) =>
            base.Set(Key(key, sharedName), value switch
            {
                null => null,
                DateTime d => d.ToBinary().ToString(CultureInfo.InvariantCulture),
                DateTimeOffset o => o.ToString("O", CultureInfo.InvariantCulture),
                _ => Convert.ToString(value, CultureInfo.InvariantCulture)
            });

        public T Get<T>(string key, T defaultValue, string? sharedName = null)
        {
            var raw = Get(Key(key, sharedName));
            if (raw == null) return defaultValue;
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            object value = type == typeof(DateTime) ? DateTime.FromBinary(long.Parse(raw, CultureInfo.InvariantCulture))
                : type == typeof(DateTimeOffset) ? DateTimeOffset.Parse(raw, CultureInfo.InvariantCulture)
                : Convert.ChangeType(raw, type, CultureInfo.InvariantCulture);
            return (T)value;
        }
    }

    /// <summary>
    /// Values are written to the JSON file as plain text in this stub, whereas MAUI's Windows
    /// SecureStorage encrypts them.
    /// </summary>
    internal sealed class StandInSecureStorage : JsonFileStore, ISecureStorage
    {
        public StandInSecureStorage(string path) : base(path) { }

        public Task<string?> GetAsync(string key) => Task.FromResult(Get(key));

        public Task SetAsync(string key, string value)
        {
            Set(key, value ?? throw new ArgumentNullException(nameof(value)));
            return Task.CompletedTask;
        }

        public bool Remove(string key)
        {
            var had = Get(key) != null;
            Set(key, null);
            return had;
        }

        public void RemoveAll() => RemoveWhere(_ => true);
    }

    internal sealed class StandInFileSystem : IFileSystem
    {
        private static readonly string Root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            Assembly.GetEntryAssembly()?.GetName().Name ?? "ET_Ducky");

        public string AppDataDirectory => Directory.CreateDirectory(Path.Combine(Root, "Data")).FullName;

        public string CacheDirectory => Directory.CreateDirectory(Path.Combine(Root, "Cache")).FullName;

        public Task<Stream> OpenAppPackageFileAsync(string filename) =>
            Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));

        public Task<bool> AppPackageFileExistsAsync(string filename) =>
            Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
    }

    internal sealed class StandInLauncher : ILauncher, IBrowser
    {
        /// <summary>
        /// This stub answers true for any URI, whereas MAUI asks Windows whether a handler is
        /// registered.
        /// </summary>
        public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);

        public Task<bool> OpenAsync(Uri uri) => Task.FromResult(WindowsPlatform.Open(uri.AbsoluteUri));

        public Task<bool> OpenAsync(OpenFileRequest request) => Task.FromResult(WindowsPlatform.Open(request.File!.FullPath));

        public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);

        public Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options) => OpenAsync(uri);
    }

    internal sealed class StandInAppInfo : IAppInfo
    {
        private static readonly AssemblyName Entry = (Assembly.GetEntryAssembly() ?? typeof(StandInAppInfo).Assembly).GetName();

        public string PackageName => Entry.Name ?? string.Empty;

        public string Name => Entry.Name ?? string.Empty;

        public Version Version => Entry.Version ?? new Version(1, 0);

        public string VersionString => Version.ToString();

        public string BuildString => Version.Build.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// This stub does nothing, whereas MAUI opens the app's settings page.
        /// </summary>
        public void ShowSettingsUI() { }

        /// <summary>
        /// The theme is fixed to Light in this stub, whereas MAUI reads it from the system.
        /// </summary>
        public AppTheme RequestedTheme => AppTheme.Light;

        public AppPackagingModel PackagingModel => AppPackagingModel.Unpackaged;

        public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
    }

    internal sealed class StandInDispatcherProvider : IDispatcherProvider
    {
        private static readonly StandInDispatcher Instance = new();

        public IDispatcher? GetForCurrentThread() => Instance;
    }

    /// <summary>Dispatches to the UI thread that Application.Start runs.</summary>
    internal sealed class StandInDispatcher : IDispatcher
    {
        public bool IsDispatchRequired => !Microsoft.UI.Xaml.Application.IsUIThread;

        public bool Dispatch(Action action)
        {
            Microsoft.UI.Xaml.Application.Post(action);
            return true;
        }

        public bool DispatchDelayed(TimeSpan delay, Action action)
        {
            _ = Task.Delay(delay).ContinueWith(_ => Dispatch(action), TaskScheduler.Default);
            return true;
        }

        /// <summary>
        /// This stub throws, whereas MAUI's Windows dispatcher returns a working timer.
        /// </summary>
        public IDispatcherTimer CreateTimer() => throw new NotSupportedException("No dispatcher timers on the stand-in.");
    }
}
