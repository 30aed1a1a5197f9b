using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;
using JalnoLia.Agent.Security;
using Microsoft.Extensions.Logging;

namespace EtwMonitor.Desktop.Services;

/// <summary>
/// Checks the admin-published desktop version and, when the server advertises a
/// newer release flagged for auto-update, downloads the official setup EXE,
/// verifies its SHA-256, and hands off to it (silent, relaunch) before exiting.
///
/// Self-update model:
///   GET /api/desktop/version → { version, downloadUrl, sha256Hash,
///       autoUpdate, minimumVersion, releaseNotes, message }
/// Auto-update only runs in the MSI install scope — a packaged (Store/MSIX) app
/// is updated by Store Update Service, so this service no-ops there.
/// </summary>
public sealed class DesktopUpdateService
{
    private sealed class DesktopVersionInfo
    {
        [JsonPropertyName("version")] public string Version { get; set; } = "";
        [JsonPropertyName("downloadUrl")] public string? DownloadUrl { get; set; }
        [JsonPropertyName("sha256Hash")] public string? Sha256Hash { get; set; }
        [JsonPropertyName("autoUpdate")] public bool AutoUpdate { get; set; }
        [JsonPropertyName("releaseNotes")] public string? ReleaseNotes { get; set; }
        [JsonPropertyName("minimumVersion")] public string? MinimumVersion { get; set; }
        [JsonPropertyName("message")] public string? Message { get; set; }
    }

    /// <summary>
    /// Postpone is also the result when there is no main page or the sheet is dismissed.
    /// </summary>
    private enum UpdateChoice { Postpone, Update, UpdateAndRelaunch }

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly SettingsService _settingsService;
    /// <summary>
    /// Optional. Every log call is null-conditional so the service runs without a logger.
    /// </summary>
    private readonly ILogger<DesktopUpdateService>? _logger;

    public DesktopUpdateService(IHttpClientFactory httpClientFactory,
        SettingsService settingsService,
        ILogger<DesktopUpdateService>? logger = null)
    {
        _httpClientFactory = httpClientFactory;
        _settingsService = settingsService;
        _logger = logger;
    }

    /// <summary>
    /// Entry point. Safe to call repeatedly; no-ops if not applicable or the
    /// check fails. <paramref name="interactive"/> enables the user prompt; when
    /// false the update is applied without asking.
    /// </summary>
    public async Task CheckForUpdatesAsync(bool interactive = true)
    {
        // Every failure below ends up in the catch, so callers never see an exception from this
        // method.
        try
        {
            if (IsPackaged())
            {
                _logger?.LogInformation("Desktop update check skipped: packaged (Store/MSIX) install.");
                return;
            }

            var current = GetCurrentVersion();
            var info = await GetLatestAsync();
            if (info == null || string.IsNullOrWhiteSpace(info.Version))
            {
                _logger?.LogDebug("Desktop update check: no version info from server.");
                return;
            }

            if (!Version.TryParse(NormalizeVersion(info.Version), out var serverVersion))
            {
                _logger?.LogWarning("Desktop update check: server returned unparseable version '{Version}'.", info.Version);
                return;
            }

            if (serverVersion <= current)
            {
                _logger?.LogInformation("Desktop is up to date (current {Current}, server {Server}).", current, serverVersion);
                return;
            }

            if (!info.AutoUpdate)
            {
                _logger?.LogInformation("Desktop update {Version} not marked for auto-update; skipping.", serverVersion);
                return;
            }

            _logger?.LogInformation("Desktop update available: {New} (current {Current}).", serverVersion, current);

            // Non-interactive runs always ask the installer to relaunch the app.
            bool relaunchAfter = true;
            if (interactive)
            {
                var choice = await PromptAsync(serverVersion, info.ReleaseNotes);
                if (choice == UpdateChoice.Postpone)
                {
                    _logger?.LogInformation("User postponed desktop update {Version}.", serverVersion);
                    return;
                }
                relaunchAfter = choice == UpdateChoice.UpdateAndRelaunch;
            }

            // The file is downloaded before any check. Every rejection path below deletes it
            // again.
            var installerPath = await DownloadInstallerAsync(info);
            if (installerPath == null) return;

            // --- Integrity gate ---
            // We refuse to run ANY installer that (a) ships no hash or (b) has a
            // bad hash. When RequireUpdateHashAndSignature is ON it must also
            // (c) be signed by a pinned vendor certificate; when OFF the
            // signature isn't checked.
            var settings = _settingsService.GetSettings();
            bool enforce = settings.RequireUpdateHashAndSignature;
            _logger?.LogInformation("Desktop update integrity enforcement: {State}",
                enforce ? "ON (hash mandatory + signature pin)" : "OFF (hash mandatory)");

            // (a) hash presence
            if (string.IsNullOrEmpty(info.Sha256Hash))
            {
                _logger?.LogError("Server omitted sha256Hash - aborting desktop update.");
                TryDeleteFile(installerPath);
                await ShowMessageAsync("Update failed", "The update could not be verified and was not installed. Please try again later.");
                return;
            }
            else if (!await VerifyHashAsync(installerPath, info.Sha256Hash))
            {
                // (b) hash mismatch — always aborts when a hash IS supplied
                _logger?.LogError("Desktop update hash mismatch - aborting install of {Path}.", installerPath);
                TryDeleteFile(installerPath);
                await ShowMessageAsync("Update failed", "The downloaded installer failed its integrity check and was not run. Please try again later.");
                return;
            }

            // (c) Signature pin — only enforced under the toggle. When ON, refuse
            // the installer unless it carries a valid Authenticode signature AND
            // (if configured) the signing cert is on the operator's pin list.
            if (enforce && !VerifyAuthenticodeSignature(installerPath, settings.UpdatePinnedCertThumbprints))
            {
                TryDeleteFile(installerPath);
                await ShowMessageAsync("Update failed", "The downloaded installer failed its signature check and was not run. Please try again later.");
                return;
            }

            LaunchInstallerAndExit(installerPath, relaunchAfter);
        }
        catch (Exception ex)
        {
            // Non-fatal: a failed update check must never break the app.
            _logger?.LogWarning(ex, "Desktop update check failed (non-fatal).");
        }
    }

    private static Version GetCurrentVersion()
    {
        try
        {
            // Falls back to 0.0.0 when the version can't be read, which makes any parsed server
            // version count as newer.
            return Microsoft.Maui.ApplicationModel.AppInfo.Current.Version ?? new Version(0, 0, 0);
        }
        catch
        {
            return new Version(0, 0, 0);
        }
    }

    private static string NormalizeVersion(string raw)
    {
        // A single-component version gets ".0" appended so it parses.
        var parts = raw.Trim().Split('.');
        // "5" and " 5 " both become "5.0". Two or more components are returned trimmed and
        // otherwise unchanged. A value like "1.2-beta" still fails TryParse afterwards.
        return parts.Length >= 2 ? raw.Trim() : raw.Trim() + ".0";
    }

    private async Task<DesktopVersionInfo?> GetLatestAsync()
    {
        var client = _httpClientFactory.CreateClient("JalnoLiaAPI");
        // A non-success status yields null. Network errors and malformed JSON throw to the catch
        // in CheckForUpdatesAsync instead.
        using var resp = await client.GetAsync("/api/desktop/version");
        if (!resp.IsSuccessStatusCode)
        {
            _logger?.LogDebug("Desktop version check returned {Status}.", resp.StatusCode);
            return null;
        }
        var json = await resp.Content.ReadAsStringAsync();
        // A body of JSON null deserializes to null and is handled as no version info.
        return JsonSerializer.Deserialize<DesktopVersionInfo>(json, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        });
    }

    private static async Task<UpdateChoice> PromptAsync(Version version, string? notes)
    {
        var page = Microsoft.Maui.Controls.Application.Current?.MainPage;
        // Without a main page nobody can be asked, so the update is postponed rather than applied.
        if (page == null) return UpdateChoice.Postpone;

        var body = $"ET Ducky {version} is available";
        if (!string.IsNullOrWhiteSpace(notes)) body += $"\n\nWhat's new:\n{notes}";
        body += "\n\nThe app will close to apply the update.";

        // MAUI requires the action sheet to fire on the UI thread.
        var action = await Microsoft.Maui.ApplicationModel.MainThread.InvokeOnMainThreadAsync(() =>
            page.DisplayActionSheet(body, "Later", null,
                "Update and relaunch", "Update without relaunching"));

        // Matched against the exact button labels passed above, so renaming one means changing
        // both.
        if (action == "Update and relaunch") return UpdateChoice.UpdateAndRelaunch;
        if (action == "Update without relaunching") return UpdateChoice.Update;
        return UpdateChoice.Postpone; // "Later" / dismissed
    }

    /// <summary>Shows a modal error/info alert on the UI thread.</summary>
    private static async Task ShowMessageAsync(string title, string message)
    {
        var page = Microsoft.Maui.Controls.Application.Current?.MainPage;
        if (page == null) return;
        await Microsoft.Maui.ApplicationModel.MainThread.InvokeOnMainThreadAsync(() =>
            page.DisplayAlert(title, message, "OK"));
    }

    private async Task<string?> DownloadInstallerAsync(DesktopVersionInfo info)
    {
        try
        {
            var client = _httpClientFactory.CreateClient("JalnoLiaAPI");
            var url = info.DownloadUrl;
            if (string.IsNullOrWhiteSpace(url)) url = "/downloads/JalnoLia_Setup.exe";

            // Resolve relative download URLs against the API base address.
            Uri? requestUri;
            if (Uri.TryCreate(url, UriKind.Absolute, out var abs))
            {
                requestUri = abs;
            }
            else
            {
                // A relative URL needs the named client to have a BaseAddress. Without one this
                // throws and is reported as a download failure.
                requestUri = new Uri(client.BaseAddress!, url);
            }

            // Fixed file name. FileMode.Create makes each download overwrite the previous one.
            var tempPath = Path.Combine(Path.GetTempPath(), "JalnoLia_Setup.exe");

            _logger?.LogInformation("Downloading desktop update from {Url} -> {Dest}", requestUri, tempPath);
            // Reading only the headers first lets the body stream to disk instead of buffering the
            // whole installer in memory.
            using var resp = await client.GetAsync(requestUri, HttpCompletionOption.ResponseHeadersRead);
            resp.EnsureSuccessStatusCode();
            await using (var src = await resp.Content.ReadAsStreamAsync())
            await using (var fs = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                await src.CopyToAsync(fs);
            }
            return tempPath;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to download desktop update.");
            await ShowMessageAsync("Update failed", "Could not download the update. Please try again later.");
            return null;
        }
    }

    private static async Task<bool> VerifyHashAsync(string filePath, string expectedHashHex)
    {
        using var sha256 = SHA256.Create();
        await using var stream = File.OpenRead(filePath);
        var hash = await sha256.ComputeHashAsync(stream);
        var computed = Convert.ToHexString(hash).ToLowerInvariant();

        // Convert.ToHexString yields uppercase, so both sides are lowercased and the server may
        // send either case. Whitespace around the expected value is ignored.
        return string.Equals(computed, expectedHashHex.Trim().ToLowerInvariant(), StringComparison.Ordinal);
    }

    private bool VerifyAuthenticodeSignature(string filePath, string[]? pinnedThumbprints)
    {
        try
        {
            // (c1) Must carry a valid Authenticode signature.
            if (!AuthenticodeVerifier.HasValidSignature(filePath))
            {
                _logger?.LogError("Installer Authenticode signature invalid or missing - aborting desktop update.");
                return false;
            }

            // (c2) Pin the signing certificate thumbprint when the operator configured
            // a list. Empty list = any valid signature accepted; populate
            // UpdatePinnedCertThumbprints to harden.
            using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath));
            if (pinnedThumbprints == null || pinnedThumbprints.Length == 0)
            {
                _logger?.LogWarning("No pinned cert thumbprints configured - accepting any validly-signed installer.");
                return true;
            }
            // The match ignores case and surrounding spaces. Null or blank entries never match.
            if (pinnedThumbprints.Any(t => string.Equals(t?.Trim(), cert.Thumbprint, StringComparison.OrdinalIgnoreCase)))
            {
                _logger?.LogInformation("Desktop installer signature verified (signer {Thumbprint}).", cert.Thumbprint);
                return true;
            }
            _logger?.LogError("Desktop installer signed by UNPINNED cert {Thumbprint} ({Subject}) - aborting update.",
                cert.Thumbprint, cert.Subject);
            return false;
        }
        catch (Exception ex)
        {
            // This also covers a file with no embedded certificate, since CreateFromSignedFile
            // throws for it.
            _logger?.LogError(ex, "Authenticode verification failed - aborting desktop update.");
            return false;
        }
    }

    private void TryDeleteFile(string path)
    {
        // A failed delete is only logged. The rejected file then stays in the temp folder until
        // the next download overwrites it.
        try { File.Delete(path); } catch (Exception ex) { _logger?.LogDebug(ex, "Could not delete rejected installer {Path}.", path); }
    }

    private void LaunchInstallerAndExit(string installerPath, bool relaunch)
    {
        // The installer needs elevation (UAC consent prompt). If the operator
        // declines UAC, Process.Start throws — we catch it and stay running.
        try
        {
            // /SILENT keeps the install UI minimal; /RELAUNCH asks the setup to
            // restart the app after install.
            var args = "/SILENT /NORESTART /SUPPRESSMSGBOXES /CLOSEAPPLICATIONS";
            if (relaunch) args += " /RELAUNCH";

            // Verb "runas" only takes effect when UseShellExecute is true, so both are required
            // for elevation.
            Process.Start(new ProcessStartInfo
            {
                FileName = installerPath,
                Arguments = args,
                UseShellExecute = true,
                Verb = "runas"
            });

            // Exit so the running executable's files can be replaced.
            Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() =>
            {
                // Reached only after Process.Start returned, so a declined or failed launch never
                // closes the app.
                Microsoft.Maui.Controls.Application.Current?.Quit();
            });
        }
        catch (Exception ex)
        {
            // Most commonly a declined UAC prompt, but could also be a missing
            // installer. Either way: log and stay alive.
            _logger?.LogWarning(ex, "Desktop installer launch was cancelled or failed.");
        }
    }

    /// <summary>
    /// Self-update only makes sense in the MSI install scope; a packaged
    /// (Store/MSIX) build is updated by Store Update Service.
    /// </summary>
    private static bool IsPackaged()
    {
        try
        {
            // Package.Current throws for a process without package identity. That exception is
            // caught below and treated as an MSI install.
            return Windows.ApplicationModel.Package.Current != null;
        }
        catch
        {
            return false;
        }
    }
}
