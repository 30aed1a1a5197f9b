using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Maui.Storage;

namespace ETWMonitor_Desktop.Services;

/// <summary>
/// Process-wide source of truth for the active subdomain + base URL.
/// All login / callback / API-client code paths read from this instance
/// rather than hardcoding the apex host, so a single login flow can be
/// retargeted at any subdomain without rebuilding the client.
///
/// State is persisted via MAUI Preferences so a restart returns the user
/// to the subdomain they last logged into. The fallback (no slug) is the
/// apex URL.
/// </summary>
public class SubdomainContext : ISubdomainContext
{
    private const string LastSlugKey = "jalnolia_last_subdomain_slug";
    private const string LastBaseUrlKey = "jalnolia_last_base_url";
    private const string DefaultBaseUrl = "https://monitor-cloud.example";
    private const string ApexHost = "monitor-cloud.example";

    private string _baseUrl;
    private string? _currentSlug;
    private HashSet<string> _knownHosts;

    public string BaseUrl => _baseUrl;

    public string? CurrentSlug => _currentSlug;

    public IReadOnlyCollection<string> KnownHosts => _knownHosts;

    public event EventHandler<string?>? Changed;

    public SubdomainContext()
    {
        // A stored empty slug is treated as none, so CurrentSlug is null rather than empty after a
        // restart.
        var slug = Preferences.Default.Get<string>(LastSlugKey, string.Empty);
        _currentSlug = string.IsNullOrEmpty(slug) ? null : slug;

        _baseUrl = Preferences.Default.Get(LastBaseUrlKey, DefaultBaseUrl);

        // The known hosts always hold the apex host, plus the base URL's host when it parses as an
        // absolute URI.
        _knownHosts = BuildBootstrapHosts(_baseUrl);
    }

    public void SetActive(string slug, string baseUrl)
    {
        _currentSlug = slug;
        _baseUrl = baseUrl;

        Preferences.Default.Set(LastSlugKey, slug);
        Preferences.Default.Set(LastBaseUrlKey, baseUrl);

        var newHosts = BuildBootstrapHosts(baseUrl);
        // Sets are replaced whole and never changed after publishing, so a reader holding
        // KnownHosts keeps a consistent snapshot.
        Interlocked.Exchange(ref _knownHosts, newHosts);

        Changed?.Invoke(this, slug);
    }

    /// <summary>
    /// Replaces rather than extends the current list. The apex and current base URL hosts are
    /// always kept, blank entries skipped, the rest trimmed, and case-only duplicates collapse.
    /// </summary>
    public void SetKnownHosts(IEnumerable<string> hosts)
    {
        if (hosts == null) throw new ArgumentNullException(nameof(hosts));

        var newHosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        newHosts.Add(ApexHost);

        if (TryGetHost(_baseUrl, out var currentHost) && !string.IsNullOrEmpty(currentHost))
        {
            newHosts.Add(currentHost);
        }

        foreach (var host in hosts)
        {
            if (string.IsNullOrWhiteSpace(host)) continue;
            newHosts.Add(host.Trim());
        }

        Interlocked.Exchange(ref _knownHosts, newHosts);
    }

    public void Clear()
    {
        _currentSlug = null;
        _baseUrl = DefaultBaseUrl;

        Preferences.Default.Remove(LastSlugKey);
        Preferences.Default.Set(LastBaseUrlKey, DefaultBaseUrl);

        var newHosts = BuildBootstrapHosts(DefaultBaseUrl);
        Interlocked.Exchange(ref _knownHosts, newHosts);

        // Subscribers get an empty string here, while CurrentSlug itself becomes null.
        Changed?.Invoke(this, string.Empty);
    }

    private static HashSet<string> BuildBootstrapHosts(string baseUrl)
    {
        var hosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ApexHost
        };

        if (TryGetHost(baseUrl, out var host) && !string.IsNullOrEmpty(host))
        {
            hosts.Add(host);
        }

        return hosts;
    }

    /// <summary>
    /// Only absolute URIs yield a host, so a relative or malformed base URL leaves just the apex
    /// host allowed.
    /// </summary>
    private static bool TryGetHost(string url, out string host)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            host = uri.Host;
            return true;
        }

        host = string.Empty;
        return false;
    }
}
