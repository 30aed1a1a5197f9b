using System;
using System.Collections.Generic;

namespace ETWMonitor_Desktop.Services;

/// <summary>
/// The active subdomain and its base URL, and the hosts API requests may be sent to.
/// </summary>
public interface ISubdomainContext
{
    string BaseUrl { get; }

    string? CurrentSlug { get; }

    IReadOnlyCollection<string> KnownHosts { get; }

    event EventHandler<string?>? Changed;

    void SetActive(string slug, string baseUrl);

    void SetKnownHosts(IEnumerable<string> hosts);

    void Clear();
}
