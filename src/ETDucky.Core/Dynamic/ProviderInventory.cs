using ETDucky.Core.Capture;
using Microsoft.Diagnostics.Tracing.Session;
using Serilog;

namespace ETDucky.Core.Dynamic;

/// <summary>How a provider is known: the kernel logger, a Windows component, another program's, or not resolved to a name.</summary>
public enum ProviderTier
{
    Unknown,
    Kernel,
    Windows,
    Application,
}

public sealed record ProviderInventoryEntry(Guid Guid, string Name, ProviderTier Tier);

/// <summary>The ETW providers a capture session can enable on one host.</summary>
public sealed class ProviderInventory
{
    public IReadOnlyList<ProviderInventoryEntry> Providers { get; init; } = Array.Empty<ProviderInventoryEntry>();
}

public static class ProviderInventoryCollector
{
    /// <summary>The providers registered on this machine, named and sorted into tiers.</summary>
    public static ProviderInventory Collect(string hostLabel, ILogger? logger)
    {
        var providers = EtwSession.GetPublishedProviders()
            .Select(guid => (Guid: guid, Name: NameOf(guid)))
            .Select(p => new ProviderInventoryEntry(p.Guid, p.Name ?? p.Guid.ToString("B"), TierOf(p.Guid, p.Name)))
            .ToList();
        logger?.Information("Provider inventory of {Host}: {Count} providers", hostLabel, providers.Count);
        return new ProviderInventory { Providers = providers };
    }

    private static string? NameOf(Guid guid)
    {
        if (guid == RawEtwEvent.KernelProviderGuid) return RawEtwEvent.KernelProviderName;
        if (!OperatingSystem.IsWindows()) return null;
        var name = TraceEventProviders.GetProviderName(guid);
        return string.IsNullOrEmpty(name) || Guid.TryParse(name, out _) ? null : name;
    }

    private static ProviderTier TierOf(Guid guid, string? name) =>
        guid == RawEtwEvent.KernelProviderGuid ? ProviderTier.Kernel
        : name is null ? ProviderTier.Unknown
        : name.StartsWith("Microsoft-Windows-", StringComparison.OrdinalIgnoreCase) ? ProviderTier.Windows
        : ProviderTier.Application;
}
