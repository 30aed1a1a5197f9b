using ETDucky.Core.Capture.Dynamic;
using Microsoft.Diagnostics.Tracing;

namespace ETDucky.Core.Capture.Profiles;

/// <summary>A capture profile of the catalog: what a capture for one kind of issue enables, and for how long by default.</summary>
public sealed class CaptureProfile : SessionProfile
{
    public string Id => $"{Name}@v{Version}";
    public TimeSpan DefaultDuration { get; init; }
}

/// <summary>
/// The capture profiles an investigation picks from, one for each common kind of issue. Each names
/// the kernel event groups and user-mode providers it enables; the description says what it shows.
/// </summary>
public static class ProfileCatalog
{
    private static readonly ProviderSpec DnsClient =
        new(new Guid("1c95126e-7eea-49a9-a3fe-a378b03ddb4d"), "Microsoft-Windows-DNS-Client", ulong.MaxValue, 0, TraceEventLevel.Informational);

    public static IReadOnlyList<CaptureProfile> All { get; } = new[]
    {
        Profile("file-access", 30, "File creates, reads, writes, renames and deletes with the process and result of each: files that fail to open, save, write or delete, access denied, missing or locked files and folders.",
            new KernelProviderConfig { FileSystem = true }),
        Profile("process-lifecycle", 30, "Program starts and exits with their exit codes, and the images they load: crashes, programs that fail to start, launch, hang or quit.",
            new KernelProviderConfig { Process = true, ImageLoad = true }),
        Profile("network", 30, "TCP connections, accepts and disconnects and DNS lookups: connection failures, internet, web, DNS, download and port problems.",
            new KernelProviderConfig { Network = true }, DnsClient),
        Profile("registry", 20, "Registry key and value opens, reads and writes: settings that are not saved or not found, access denied on keys.",
            new KernelProviderConfig { Registry = true }),
        Profile("disk-io", 30, "Physical disk reads and writes and hard page faults: slow disk, high disk activity, storage and memory pressure.",
            new KernelProviderConfig { Disk = true, Memory = true }),
        Profile("power", 60, "Power state changes: sleep, wake, hibernate, battery and shutdown problems.",
            new KernelProviderConfig { Power = true }),
    };

    /// <summary>The profile of that name (case-insensitive), or null.</summary>
    public static CaptureProfile? TryGet(string name) =>
        All.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

    // The capture's own events (its calls to the AI, its reads) are left out of the evidence.
    private static CaptureProfile Profile(string name, int seconds, string description, KernelProviderConfig kernel, params ProviderSpec[] providers) => new()
    {
        Name = name,
        Version = 1,
        Description = description,
        DefaultDuration = TimeSpan.FromSeconds(seconds),
        KernelProviders = kernel,
        UserModeProviders = new UserModeProviderConfig { Providers = providers.ToList() },
        SkipOwnProcessEvents = true,
    };
}
