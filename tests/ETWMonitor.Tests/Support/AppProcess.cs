using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.Playwright;

namespace ETWMonitor.Tests.Support;

/// <summary>
/// The desktop program started as its own process, the way the start script starts it, with its
/// app data in a fresh folder and the page served on a free port; Page opens it in Chromium.
/// </summary>
public sealed class AppProcess : IAsyncDisposable
{
    public static readonly string RepoRoot = FindRepoRoot();
    /// <summary>The build output the program runs from, its install folder.</summary>
    public static readonly string OutputDir = Path.Combine(RepoRoot, "src", "ETWMonitor", "bin", Configuration, "net10.0");
    private readonly Process _process;
    private readonly List<string> _output = new();
    private IPlaywright? _playwright;
    private IBrowser? _browser;

    public string DataHome { get; }
    public Uri Address { get; private set; } = null!;

    private AppProcess(string appDir, string dataHome, IDictionary<string, string>? env, params string[] args)
    {
        DataHome = dataHome;
        var appDll = Path.Combine(appDir, "ET_Ducky.dll");
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(appDll);
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["XDG_DATA_HOME"] = dataHome;
        psi.Environment["TMPDIR"] = Directory.CreateDirectory(Path.Combine(dataHome, "tmp")).FullName;
        psi.Environment["ETWMONITOR_WEBVIEW_URL"] = "http://127.0.0.1:0";
        psi.Environment["PATH"] = Path.Combine(RepoRoot, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
        foreach (var (k, v) in env ?? new Dictionary<string, string>()) psi.Environment[k] = v;
        // As start.sh does with SYSTEM_DRIVE: C:\ is a link of that name in the program's working folder.
        if (env != null && env.TryGetValue("SYSTEM_DRIVE", out var systemDrive))
        {
            psi.WorkingDirectory = dataHome;
            File.CreateSymbolicLink(Path.Combine(dataHome, @"C:\"), systemDrive);
        }
        _process = Process.Start(psi)!;
        _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_output) _output.Add(e.Data); };
        _process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_output) _output.Add(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    public string Output { get { lock (_output) return string.Join("\n", _output); } }

    /// <summary>Runs the program from the given folder to its end; returns its exit code and output.</summary>
    public static async Task<(int ExitCode, string Output)> RunToExitAsync(string appDir, string dataHome, params string[] args)
    {
        var app = new AppProcess(appDir, dataHome, null, args);
        await app._process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(60));
        return (app._process.ExitCode, app.Output);
    }

    /// <summary>
    /// Starts the program and waits for the address it prints. With a cloud address, the program's
    /// saved API address is seeded with it first, as the start script does.
    /// </summary>
    public static async Task<AppProcess> StartAsync(IDictionary<string, string>? env = null, string? dataHome = null, Uri? cloud = null)
    {
        dataHome ??= Directory.CreateTempSubdirectory("etw-app-").FullName;
        if (cloud != null) SeedPreference(dataHome, "jalnolia_last_base_url", cloud.AbsoluteUri.TrimEnd('/'));
        var app = new AppProcess(OutputDir, dataHome, env);
        var deadline = DateTime.UtcNow.AddSeconds(120);
        while (DateTime.UtcNow < deadline && !app._process.HasExited)
        {
            var match = Regex.Match(app.Output, @"open (http://\S+) in a browser");
            if (match.Success) { app.Address = new Uri(match.Groups[1].Value); return app; }
            await Task.Delay(100);
        }
        var output = app.Output;
        await app.DisposeAsync();
        throw new InvalidOperationException("The program printed no address:\n" + output);
    }

    /// <summary>A Chromium page at the given path of the program, once Blazor has rendered.</summary>
    public async Task<IPage> OpenAsync(string path = "/")
    {
        _playwright ??= await Playwright.CreateAsync();
        _browser ??= await _playwright.Chromium.LaunchAsync(new()
        {
            ExecutablePath = "/usr/bin/chromium",
            Args = new[] { "--no-sandbox", "--disable-gpu", "--disable-background-networking", "--disable-component-update" },
        });
        var page = await _browser.NewPageAsync(new() { ViewportSize = new() { Width = 1400, Height = 900 } });
        await page.GotoAsync(new Uri(Address, path).AbsoluteUri);
        await page.WaitForSelectorAsync(".mud-layout", new() { Timeout = 30000 });
        return page;
    }

    /// <summary>Writes one value into the program's saved preferences (or another of its stores, e.g. "securestorage"), as the start script seeds them.</summary>
    public static void SeedPreference(string dataHome, string key, string value, string store = "preferences")
    {
        var path = Path.Combine(dataHome, "ET_Ducky", "Data", store + ".json");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var prefs = File.Exists(path)
            ? System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path))!
            : new Dictionary<string, string>();
        prefs[key] = value;
        File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(prefs));
    }

    public async ValueTask DisposeAsync()
    {
        if (_browser != null) await _browser.CloseAsync();
        _playwright?.Dispose();
        if (!_process.HasExited) { _process.Kill(entireProcessTree: true); await _process.WaitForExitAsync(); }
        _process.Dispose();
    }

    private static string Configuration =>
        new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent!.Name;

    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "ETWMonitor.slnx"))) dir = dir.Parent;
        return dir?.FullName ?? throw new InvalidOperationException("Repository root not found.");
    }
}
