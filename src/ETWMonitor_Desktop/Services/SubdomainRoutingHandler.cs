using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace ETWMonitor_Desktop.Services;

/// <summary>
/// DelegatingHandler that consults <see cref="ISubdomainContext"/> on every
/// outgoing request. If the request's host is in the known-host allow-list,
/// the host is replaced with <c>ISubdomainContext.BaseUrl</c> (preserving the
/// original path/query) and the request is forwarded. Requests to any other
/// host are logged and refused.
///
/// Register on the DI container as the outermost handler so all other
/// handlers run after the rewrite.
///
/// This is a defense-in-depth safety net. The primary protection against
/// 401s during post-login navigation is making the UI use relative URLs
/// where appropriate.
/// </summary>
public class SubdomainRoutingHandler : DelegatingHandler
{
    private readonly ISubdomainContext _context;
    private readonly ILogger<SubdomainRoutingHandler>? _logger;

    public SubdomainRoutingHandler(ISubdomainContext context, ILogger<SubdomainRoutingHandler>? logger = null)
    {
        _context = context;
        _logger = logger;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Without a URI there is no host to test, so the request passes through unchecked.
        if (request.RequestUri == null)
        {
            return await base.SendAsync(request, cancellationToken);
        }

        var host = request.RequestUri.Host;
        var known = _context.KnownHosts;

        if (!known.Contains(host))
        {
            _logger?.LogError(
                "SubdomainRoutingHandler refused to rewrite request to unknown host {Host} (path {Path}). " +
                "Known hosts: {KnownHosts}. This usually means application code addressed an absolute URL " +
                "that came from a server payload — review the call site.",
                host,
                request.RequestUri.AbsolutePath,
                string.Join(", ", known));

            // Throwing stops the request before any inner handler can send it.
            throw new InvalidOperationException(
                $"SubdomainRoutingHandler refuses to send a request to unknown host '{host}'. " +
                "Add the host to ISubdomainContext.KnownHosts via discovery, or use a different HttpClient.");
        }

        request.RequestUri = new Uri(new Uri(_context.BaseUrl), request.RequestUri.PathAndQuery);

        return await base.SendAsync(request, cancellationToken);
    }
}
