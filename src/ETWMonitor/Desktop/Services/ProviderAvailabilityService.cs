using System.Collections.Generic;
using ETDucky.Core.Capture;
using Microsoft.Extensions.Logging;

namespace EtwMonitor.Desktop.Services;

/// <summary>
/// On the user's machine, query which ETW providers are actually published
/// (registered) by the host OS. Surfaces a per-key availability map so
/// Settings can disable toggles that would produce no telemetry.
///
///   Approach: enumerate published providers via
///   TraceEventProviders.GetPublishedProviders() (re-enumerated when older than
///   one minute, or on explicit Refresh), then map each subscription key to its
///   provider GUID using ProviderMap below. A key is "available" if its mapped
///   GUID is in the published set. Keys with no mapped GUID are always
///   considered "available".
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class ProviderAvailabilityService
{
    private readonly ILogger<ProviderAvailabilityService> _logger;
    /// <summary>
    /// Null means never loaded or the last enumeration failed. In both cases every mapped key
    /// reports available.
    /// </summary>
    private HashSet<Guid>? _published;
    private DateTime _lastRefreshUtc = DateTime.MinValue;

    /// <summary>
    /// Mapping from subscription name -> provider GUID.
    /// When this dictionary lacks an entry for a name, that name is always
    /// treated as "available".
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Guid> ProviderMap =
        new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase)
        {
            // .NET CLR runtime provider — several subscription keys share this provider;
            // availability check is per-key, but the underlying GUID is one.
            [".NET Runtime"] = new Guid("e13c0d23-ccbc-4e12-931b-d9cc2eee27e4"),
            [".NET Exceptions"] = new Guid("e13c0d23-ccbc-4e12-931b-d9cc2eee27e4"),
            [".NET GC"] = new Guid("e13c0d23-ccbc-4e12-931b-d9cc2eee27e4"),
            [".NET JIT"] = new Guid("e13c0d23-ccbc-4e12-931b-d9cc2eee27e4"),

            // Microsoft-Windows-DNS-Client
            ["DNS Client"] = new Guid("1c95126e-7eea-49a9-a3fe-a378b03ddb4d"),

            ["WinHTTP"] = new Guid("7d44233d-3055-4b9c-ba64-0d47ca40a232"),

            // Microsoft-Windows-WinINet
            ["WinInet"] = new Guid("43d1a55c-76d6-4f7e-995c-64c711e5cafe"),

            ["Group Policy"] = new Guid("aea1b4fa-97d1-45f2-a64c-4d69fffd92c9"),
            ["Windows Update"] = new Guid("945a8954-c147-4acd-923f-40c45405a658"),
            ["WMI"] = new Guid("1418ef04-b0b4-4623-bf7e-d74ab47bbdaa"),
            ["Remote Desktop"] = new Guid("c76baa63-ae81-421c-b425-340b4b24157f"),
            ["Windows Defender"] = new Guid("11cd958a-c507-4ef3-b3f2-5fd9dfbd2c78"),
            ["Firewall"] = new Guid("5444519f-2484-45a2-991e-953e4b54c8e0"),
            ["LSASS"] = new Guid("cc85922f-db41-11d2-9244-006008269001"),
            ["AppLocker"] = new Guid("cbda4dbf-8d5d-4f69-9578-be14aa540d22"),
            ["USB"] = new Guid("7426a56b-e2d5-4b30-bdef-b31815c1a74a"),
            ["WiFi"] = new Guid("9580d7dd-0379-4658-9870-d5be7d52d6de"),
            ["Bluetooth"] = new Guid("1d6540ce-a81b-4e74-aab1-4cef0a4ce53f"),
            ["Storage"] = new Guid("88c09888-118d-48fc-8863-e1c6d39ca4df"),
    };

    public ProviderAvailabilityService(ILogger<ProviderAvailabilityService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Returns true if the operator should believe this provider is reachable on
    /// the local machine. Unmapped names return true — i.e. absence of evidence
    /// is not negative evidence. The warning is for configured-but-unpublished
    /// providers only.
    /// </summary>
    public bool IsAvailable(string friendlyName)
    {
        // The lookup ignores case, so ".net gc" finds the ".NET GC" entry.
        if (!ProviderMap.TryGetValue(friendlyName, out var guid))
            return true;          // no mapping → assume available (no penalty to user)

        EnsureLoaded();
        // Null here means enumeration failed, so the key is reported available.
        return _published == null || _published.Contains(guid);
    }

    /// <summary>
    /// Returns the expected ETW provider GUID for a subscription name, or null
    /// when unmapped.
    /// </summary>
    public Guid? GetProviderGuid(string friendlyName) =>
        ProviderMap.TryGetValue(friendlyName, out var guid) ? guid : null;

    /// <summary>
    /// Coverage report — how many of the distinct mapped providers are published
    /// on the host.
    /// </summary>
    public (int Present, int Mapped) GetCoverage()
    {
        EnsureLoaded();
        // When enumeration failed, both numbers are the key count, which is 20 with the current
        // map.
        if (_published == null)
            return (ProviderMap.Count, ProviderMap.Count);   // unknown — assume full

        // The four .NET keys share one GUID, so 20 keys give 17 distinct providers. A successful
        // check reports present out of 17.
        var distinctGuids = ProviderMap.Values.Distinct().ToList();
        var present = distinctGuids.Count(g => _published.Contains(g));
        return (present, distinctGuids.Count);
    }

    /// <summary>Force a re-enumeration of the published providers.</summary>
    public void Refresh()
    {
        try
        {
            _published = EtwSession.GetPublishedProviders().ToHashSet();
            // The timestamp moves only on success.
            _lastRefreshUtc = DateTime.UtcNow;
            _logger.LogInformation("ProviderAvailabilityService refreshed: {Count} providers published on host",
                _published.Count);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Could not enumerate ETW providers — every Settings toggle will appear available");
            // A null set makes every later EnsureLoaded retry the enumeration.
            _published = null;
        }
    }

    private void EnsureLoaded()
    {
        // Lazy enumeration; re-enumerate when the cached list is older than one minute.
        if (_published != null &&
            (DateTime.UtcNow - _lastRefreshUtc) < TimeSpan.FromMinutes(1))
            return;
        // Refresh catches every exception, so callers never see an enumeration failure.
        Refresh();
    }
}
