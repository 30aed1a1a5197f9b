// Stand-in for the product's desktop release service: the published desktop version and its
// installer download. The version, auto-update flag and download address are settings (section
// "StandIn:Desktop"); the hash is computed from the bytes served, unless a setting names another.
using System.Security.Cryptography;
using System.Text;

namespace CloudApi;

public class DesktopReleaseSettings
{
    public string Version { get; set; } = "2.3.0";
    public bool AutoUpdate { get; set; }

    /// <summary>Where the installer is published; by default this stand-in's own download address.</summary>
    public string? DownloadUrl { get; set; }

    /// <summary>A hash to publish instead of the served installer's own.</summary>
    public string? Sha256Hash { get; set; }
}

public static class DesktopEndpoints
{
    public static void MapDesktop(this WebApplication app)
    {
        var settings = app.Configuration.GetSection("StandIn:Desktop").Get<DesktopReleaseSettings>() ?? new();
        // Not a Windows installer: bytes that name the release, so the download can be checked.
        var installer = Encoding.UTF8.GetBytes($"ET Ducky Desktop {settings.Version} setup (cloud API stand-in)\n");
        var sha256Hash = settings.Sha256Hash ?? Convert.ToHexString(SHA256.HashData(installer)).ToLowerInvariant();

        // Absolute: on Linux a rooted path such as "/downloads/..." parses as an absolute file URI.
        app.MapGet("/api/desktop/version", (HttpContext c) => Results.Ok(new
        {
            version = settings.Version,
            downloadUrl = settings.DownloadUrl ?? $"{SignInProvider.Issuer(c)}/downloads/JalnoLia_Setup.exe",
            sha256Hash,
            autoUpdate = settings.AutoUpdate,
            releaseNotes = $"Release {settings.Version}.",
        }));

        app.MapGet("/downloads/JalnoLia_Setup.exe", () => Results.File(installer, "application/octet-stream", "JalnoLia_Setup.exe"));
    }
}
