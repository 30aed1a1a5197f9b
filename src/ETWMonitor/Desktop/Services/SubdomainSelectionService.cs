/*
 * Fetches the subdomains the signed-in user can reach and keeps one of them as the active
 * selection. ListAsync caches the server's list in _subdomains. SelectAsync can only pick a slug
 * from that cached list, so a list call must come first. Choosing one stores its slug and base URL
 * in SecureStorage, hands both to ISubdomainContext, and then raises ActiveSubdomainChanged.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using ETWMonitor.Services;
using ETWMonitor_Desktop.Services;
using Microsoft.Extensions.Logging;
using SecureStorage = Microsoft.Maui.Storage.SecureStorage;

namespace EtwMonitor.Desktop.Services;

/// <summary>
/// Replaces OrgSelectionService for v2.3. Lists subdomain records from
/// GET /api/subdomains/me and persists the active selection so authenticated
/// API calls default to the right per-customer subdomain base URL.
/// </summary>
public class SubdomainSelectionService
{
    private readonly HttpClient _httpClient;
    private readonly AuthenticationService _auth;
    private readonly ISubdomainContext _subdomainContext;
    private readonly ILogger<SubdomainSelectionService> _logger;

    private List<SubdomainSummary> _subdomains = [];
    private SubdomainSummary? _activeSubdomain;

    internal const string KEY_ACTIVE_SLUG = "SubdomainSel_ActiveSlug";
    private const string KEY_ACTIVE_URL = "SubdomainSel_ActiveBaseUrl";

    public IReadOnlyList<SubdomainSummary> Subdomains => _subdomains;
    public SubdomainSummary? ActiveSubdomain => _activeSubdomain;
    public bool HasActiveSubdomain => _activeSubdomain != null;
    public event EventHandler? ActiveSubdomainChanged;

    public SubdomainSelectionService(
        IHttpClientFactory httpFactory,
        AuthenticationService auth,
        ISubdomainContext subdomainContext,
        ILogger<SubdomainSelectionService> logger)
    {
        // The named client is created once here and reused by every ListAsync call for the life of
        // this service.
        _httpClient = httpFactory.CreateClient("ETDuckyAPI");
        _auth = auth;
        _subdomainContext = subdomainContext;
        _logger = logger;
    }

    /// <summary>
    /// Load all subdomains the authenticated user has access to.
    /// </summary>
    public async Task<IReadOnlyList<SubdomainSummary>> ListAsync(CancellationToken ct = default)
    {
        if (!_auth.IsAuthenticated) return [];

        try
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "/api/subdomains/me");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _auth.AccessToken);

            // Cancellation through ct throws an exception that the catch below handles, so the
            // caller gets an empty list rather than a thrown cancellation.
            var response = await _httpClient.SendAsync(request, ct);

            // A failed status returns an empty list but keeps the previously cached _subdomains,
            // so SelectAsync can still match slugs from an earlier load.
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("[SubdomainSel] GET /api/subdomains/me → {Status}", response.StatusCode);
                return [];
            }

            // Case-insensitive matching lets a lowercase "subdomains" key fill Subdomains. A JSON
            // null body leaves wrapper null, which yields an empty list.
            var wrapper = await response.Content.ReadFromJsonAsync<SubdomainListResponse>(
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true }, ct);

            _subdomains = wrapper?.Subdomains ?? [];
            _logger.LogInformation("[SubdomainSel] Loaded {Count} subdomains", _subdomains.Count);
            return _subdomains;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[SubdomainSel] ListAsync failed");
            return [];
        }
    }

    /// <summary>Set the active subdomain (e.g., from the user's selection in a switcher UI).</summary>
    public async Task SelectAsync(string slug, CancellationToken ct = default)
    {
        // Slugs are compared with ordinal, case-sensitive equality, and only against the cached
        // list.
        var match = _subdomains.FirstOrDefault(s => s.Slug == slug);
        if (match == null)
        {
            _logger.LogWarning("[SubdomainSel] Subdomain {Slug} not found in list", slug);
            return;
        }

        await SetActiveAsync(match);
    }

    private async Task SetActiveAsync(SubdomainSummary subdomain)
    {
        _activeSubdomain = subdomain;

        await SecureStorage.SetAsync(KEY_ACTIVE_SLUG, subdomain.Slug);
        // A null BaseUrl is stored, and passed to the context, as an empty string.
        await SecureStorage.SetAsync(KEY_ACTIVE_URL, subdomain.BaseUrl ?? "");

        _subdomainContext.SetActive(subdomain.Slug, subdomain.BaseUrl ?? "");

        _logger.LogInformation("[SubdomainSel] Active subdomain: {Slug} ({BaseUrl})",
            subdomain.Slug, subdomain.BaseUrl);

        // The event fires last, after storage and the subdomain context are updated, so handlers
        // already see the new base URL.
        ActiveSubdomainChanged?.Invoke(this, EventArgs.Empty);
    }

    public class SubdomainSummary
    {
        public string Slug { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string? BaseUrl { get; set; }
        public string Role { get; set; } = "";
    }

    private class SubdomainListResponse
    {
        public List<SubdomainSummary> Subdomains { get; set; } = [];
    }
}
