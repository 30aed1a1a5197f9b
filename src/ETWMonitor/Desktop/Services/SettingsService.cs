using System.Text.Json;

namespace EtwMonitor.Desktop.Services;

/// <summary>
/// Loads and saves the application settings (settings.json in %LOCALAPPDATA%\ETWMonitor).
/// A missing or unreadable file gives the defaults.
/// </summary>
public class SettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _settingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ETWMonitor", "settings.json");

    public string GetSettingsPath() => _settingsPath;

    /// <summary>Raised after each save with what was saved (the layout's theme follows it).</summary>
    public event Action<AppSettings>? SettingsSaved;

    /// <summary>
    /// Read from disk on every call, so each caller gets its own copy of the saved state.
    /// </summary>
    public AppSettings GetSettings()
    {
        try
        {
            if (File.Exists(_settingsPath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_settingsPath), JsonOptions) ?? new AppSettings();
        }
        catch (JsonException)
        {
        }
        return new AppSettings();
    }

    public async Task SaveSettingsAsync(AppSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath)!);
        await File.WriteAllTextAsync(_settingsPath, JsonSerializer.Serialize(settings, JsonOptions));
        SettingsSaved?.Invoke(settings);
    }
}

public class AppSettings
{
    public bool DarkMode { get; set; }
    public MonitoringSettings Monitoring { get; set; } = new();
    public AIProviderSettings AIProviders { get; set; } = new();

    /// <summary>Desktop updates: require the installer's hash and a valid (pinned) signature.</summary>
    public bool RequireUpdateHashAndSignature { get; set; }
    public string[]? UpdatePinnedCertThumbprints { get; set; }
}

/// <summary>
/// Kernel and user-mode event sources; the defaults are the Settings page's default profile.
/// </summary>
public class MonitoringSettings
{
    public bool EnableFileSystem { get; set; } = true;
    public bool EnableRegistry { get; set; } = true;
    public bool EnableProcess { get; set; } = true;
    public bool EnableNetwork { get; set; } = true;
    public bool EnableMemory { get; set; }
    public bool EnableDisk { get; set; } = true;
    public bool EnableThread { get; set; }
    public bool EnableImageLoad { get; set; } = true;
    public bool EnableContextSwitch { get; set; }
    public bool EnablePower { get; set; } = true;
    public bool EnableSystemCall { get; set; }
    public bool SkipOwnProcessEvents { get; set; } = true;

    /// <summary>Caps applied to the events a chat question is correlated over and quoted in its prompt.</summary>
    public int ChatMaxEventsForCorrelation { get; set; } = 5000;
    public int ChatMaxEventsInPrompt { get; set; } = 200;

    public ProviderSettings Providers { get; set; } = new();
}

public class ProviderSettings
{
    public bool EnableDotNetRuntime { get; set; } = true;
    public bool EnableDotNetExceptions { get; set; } = true;
    public bool EnableDotNetGC { get; set; }
    public bool EnableDotNetJIT { get; set; }
    public bool EnableDNSClient { get; set; } = true;
    public bool EnableWinHTTP { get; set; } = true;
    public bool EnableWinInet { get; set; } = true;
    public bool EnableGroupPolicy { get; set; } = true;
    public bool EnableWindowsUpdate { get; set; } = true;
    public bool EnableWMI { get; set; } = true;
    public bool EnableRDP { get; set; } = true;
    public bool EnableWindowsDefender { get; set; } = true;
    public bool EnableFirewall { get; set; } = true;
    public bool EnableLSASS { get; set; } = true;
    public bool EnableAppLocker { get; set; } = true;
    public bool EnableUSB { get; set; } = true;
    public bool EnableWiFi { get; set; } = true;
    public bool EnableBluetooth { get; set; } = true;
    public bool EnableStorage { get; set; } = true;
}

/// <summary>Bring-your-own-key AI providers.</summary>
public class AIProviderSettings
{
    public AIProviderConfig Claude { get; set; } = new();
    public AIProviderConfig ChatGPT { get; set; } = new();
    public AzureProviderConfig Copilot { get; set; } = new();
}

public class AIProviderConfig
{
    public bool Enabled { get; set; }
    public string ApiKey { get; set; } = string.Empty;
}

public class AzureProviderConfig : AIProviderConfig
{
    public string Endpoint { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
}
