using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using ETWMonitor.Services;
using Microsoft.Extensions.Logging;
using SecureStorage = Microsoft.Maui.Storage.SecureStorage;

namespace EtwMonitor.Desktop.Services;

/// <summary>
/// Holds org-context state for users with multiple organizations attached to their
/// Clerk User. Replaced by SubdomainSelectionService; do not add new callers.
/// </summary>
[Obsolete("Use SubdomainSelectionService — v2.3")]
public class OrgSelectionService
{
    private readonly AuthenticationService _auth;
    private readonly IHttpClientFactory _httpFactory;
    private readonly ILogger<OrgSelectionService> _logger;

    /// <summary>
    /// Replaced as a whole on each successful load and emptied on logout. A failed load leaves the
    /// previous list in place.
    /// </summary>
    private List<ClerkOrg> _orgs = [];
    private ClerkOrg? _activeOrg;
    private const string KEY_ORG_ID = "OrgSel_ActiveOrgId";
    private const string KEY_ORG_NAME = "OrgSel_ActiveOrgName";

    public IReadOnlyList<ClerkOrg> Orgs => _orgs;
    public ClerkOrg? ActiveOrg => _activeOrg;
    public bool HasActiveOrg => _activeOrg != null;
    /// <summary>
    /// True only with two or more orgs and nothing chosen. One org is auto-selected in
    /// InitializeAsync, and zero orgs sets InitFailed instead.
    /// </summary>
    public bool NeedsOrgPicker => _orgs.Count > 1 && _activeOrg == null;

    /// <summary>
    /// Set to true when LoadOrgsAsync returns zero orgs even though the user is
    /// authenticated. EnsureInitializedAsync uses this as an unblock signal so the
    /// waiting consumer can show a clean error instead of hanging for the full
    /// timeout.
    /// </summary>
    public bool InitFailed { get; private set; }

    /// <summary>
    /// Raised when the active org changes (after init completes or user picks an org).
    /// </summary>
    public event EventHandler? ActiveOrgChanged;

    public OrgSelectionService(
        AuthenticationService auth,
        IHttpClientFactory httpFactory,
        ILogger<OrgSelectionService> logger)
    {
        _auth = auth;
        _httpFactory = httpFactory;
        _logger = logger;

        // Subscribe to auth state — when login completes, load orgs
        _auth.AuthenticationStateChanged += OnAuthStateChanged;
    }

    private void OnAuthStateChanged(object? sender, bool isAuthenticated)
    {
        if (isAuthenticated)
        {
            // Not awaited because the handler is synchronous. Waiters learn the outcome through
            // ActiveOrgChanged or EnsureInitializedAsync.
            _ = InitializeAsync();
        }
        else
        {
            ClearSelection();
        }
    }

    /// <summary>
    /// Load orgs from server and resolve the active org using this priority chain:
    /// 1. JWT o.id — always matches current token
    /// 2. SecureStorage saved org — fallback if JWT has no org context
    /// 3. Single org → auto-select
    /// 4. Multiple orgs → NeedsOrgPicker = true, UI shows picker
    ///
    /// In all cases, ActiveOrgChanged fires at the end to unblock waiting services.
    /// </summary>
    public async Task InitializeAsync()
    {
        if (!_auth.IsAuthenticated) return;

        // Reset failure flag at start of every init attempt so a previously-failed
        // attempt doesn't get short-circuited by the unblock check in EnsureInitializedAsync.
        InitFailed = false;

        // LoadOrgsAsync swallows errors, so an empty list is the only failure signal that reaches
        // this method.
        await LoadOrgsAsync();
        // A logout while the list was loading has already cleared the selection.
        if (!_auth.IsAuthenticated) return;

        // If the user has zero orgs OR the orgs endpoint failed, we MUST still fire
        // ActiveOrgChanged so consumers waiting on EnsureInitializedAsync unblock
        // instead of hanging for the full timeout. Surface the no-orgs case explicitly
        // so the consumer can show a clean error.
        if (_orgs.Count == 0)
        {
            // Set before raising the event so handlers and the re-check in EnsureInitializedAsync
            // already see the failure.
            InitFailed = true;
            ActiveOrgChanged?.Invoke(this, EventArgs.Empty);
            _logger.LogWarning("[OrgSel] No orgs loaded — user has no orgs or /api/auth/organizations failed");
            return;
        }

        // Priority 1: JWT o.id
        var tokenOrgId = ExtractOrgIdFromCurrentToken();
        if (!string.IsNullOrEmpty(tokenOrgId))
        {
            var match = _orgs.FirstOrDefault(o => o.Id == tokenOrgId);
            if (match != null)
            {
                // The token's org is persisted so a later start whose token has no "o" claim still
                // resolves it through the saved id.
                await SetActiveOrgAsync(match, persist: true);
                return;
            }
        }

        // Priority 2: SecureStorage saved org
        var savedId = await SecureStorage.GetAsync(KEY_ORG_ID);
        if (!string.IsNullOrEmpty(savedId))
        {
            var saved = _orgs.FirstOrDefault(o => o.Id == savedId);
            if (saved != null)
            {
                await SetActiveOrgAsync(saved, persist: false);
                return;
            }
        }

        // Priority 3: Single org → auto-select
        if (_orgs.Count == 1)
        {
            await SetActiveOrgAsync(_orgs[0], persist: true);
            return;
        }

        // Priority 4: Multiple orgs, none resolved → UI must show picker
        _logger.LogInformation("[OrgSel] {Count} orgs, awaiting user selection", _orgs.Count);

        // Fire ActiveOrgChanged so UI can show picker (ActiveOrg is null = picker mode)
        ActiveOrgChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Load org list from server.
    /// </summary>
    public async Task LoadOrgsAsync()
    {
        if (!_auth.IsAuthenticated) return;

        try
        {
            // The relative path below needs a base address on this named client. Without one
            // SendAsync throws, and the catch leaves _orgs unchanged.
            var client = _httpFactory.CreateClient("ETDuckyAPI");
            var request = new HttpRequestMessage(HttpMethod.Get, "/api/auth/organizations");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _auth.AccessToken);

            var response = await client.SendAsync(request);

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("[OrgSel] /api/auth/organizations → {Status}", response.StatusCode);
                return;
            }

            // Server wraps org list in { "organizations": [...] }
            var wrapper = await response.Content.ReadFromJsonAsync<OrgListResponse>(
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            // A list that arrives after a logout is dropped, so ClearSelection's empty list stays.
            if (!_auth.IsAuthenticated) return;
            // A null body becomes an empty list, which InitializeAsync treats as failure.
            _orgs = wrapper?.Organizations ?? [];
            _logger.LogInformation("[OrgSel] Loaded {Count} orgs", _orgs.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[OrgSel] LoadOrgs failed");
        }
    }

    /// <summary>
    /// User explicitly selects an org from the picker. Persists to SecureStorage.
    /// </summary>
    public async Task SelectOrgAsync(ClerkOrg org)
    {
        _logger.LogInformation("[OrgSel] Selected org {OrgId} ({Name})", org.Id, org.Name);
        await SetActiveOrgAsync(org, persist: true);
    }

    /// <summary>
    /// Compatibility alias: persist the chosen org and fire the event.
    /// </summary>
    public Task LoginWithOrgAsync(ClerkOrg org) => SelectOrgAsync(org);

    /// <summary>
    /// If nothing is selected, trigger init (when no orgs are loaded yet) and wait
    /// for ActiveOrgChanged.
    ///
    /// Returns true if an active org is available after the call completes.
    /// Returns false if init failed, the user has no orgs or the wait timed out.
    /// </summary>
    public async Task<bool> EnsureInitializedAsync(int timeoutMs = 10000)
    {
        // Once InitFailed is set, this returns false at once until InitializeAsync or
        // ClearSelection resets the flag.
        if (HasActiveOrg || InitFailed) return HasActiveOrg;
        if (!_auth.IsAuthenticated) return false;

        // If we haven't started loading yet, kick off now
        if (_orgs.Count == 0 && !InitFailed)
        {
            // With orgs loaded but none chosen, no new init starts. The wait ends on a user pick,
            // a logout or the timeout.
            _ = InitializeAsync();
        }

        // Keeps the awaiting continuation from running inline inside the event Invoke or the token
        // callback.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        void OnChanged(object? s, EventArgs e)
        {
            ActiveOrgChanged -= OnChanged;
            // Any raise ends the wait, including the picker-mode and logout ones. The result is
            // whether an org is set at that moment.
            tcs.TrySetResult(HasActiveOrg);
        }

        ActiveOrgChanged += OnChanged;

        // Check current state once more after subscribing (race safety)
        if (HasActiveOrg || InitFailed)
        {
            ActiveOrgChanged -= OnChanged;
            return HasActiveOrg;
        }

        // The default of 10000 ms is 10 seconds. A timeout of 0 cancels at once, so the callback
        // runs during Register and the call returns false. A value below -1 throws.
        using var cts = new CancellationTokenSource(timeoutMs);
        cts.Token.Register(() =>
        {
            ActiveOrgChanged -= OnChanged;
            // Whichever of the event or the timeout comes first decides. The later TrySetResult
            // does nothing.
            tcs.TrySetResult(false);
        });

        return await tcs.Task;
    }

    /// <summary>
    /// Clear org selection on logout.
    /// </summary>
    public void ClearSelection()
    {
        _orgs = [];
        _activeOrg = null;
        // Cleared so the next login starts a fresh init instead of hitting the early return.
        InitFailed = false;
        SecureStorage.Remove(KEY_ORG_ID);
        SecureStorage.Remove(KEY_ORG_NAME);
        // Releases any EnsureInitializedAsync waiter with false.
        ActiveOrgChanged?.Invoke(this, EventArgs.Empty);
    }

    // ── Private ───────────────────────────────────────────────────────

    private async Task SetActiveOrgAsync(ClerkOrg org, bool persist)
    {
        // The storage writes finish before the event, so handlers reading SecureStorage see the
        // new values.
        _activeOrg = org;

        if (persist)
        {
            await SecureStorage.SetAsync(KEY_ORG_ID, org.Id);
            await SecureStorage.SetAsync(KEY_ORG_NAME, org.Name);
        }

        ActiveOrgChanged?.Invoke(this, EventArgs.Empty);
        _logger.LogInformation("[OrgSel] Active org: {Name} ({Id})", org.Name, org.Id);
    }

    /// <summary>
    /// JWT may contain org context under the "o" claim as a JSON object.
    /// This extracts its "id" if present.
    /// </summary>
    private string? ExtractOrgIdFromCurrentToken()
    {
        try
        {
            if (string.IsNullOrEmpty(_auth.AccessToken)) return null;

            var handler = new JwtSecurityTokenHandler();
            // ReadJwtToken only decodes; no signature or lifetime check happens here. The id only
            // picks an entry from the server's list.
            var jwt = handler.ReadJwtToken(_auth.AccessToken);
            var orgClaim = jwt.Claims.FirstOrDefault(c => c.Type == "o")?.Value;
            if (string.IsNullOrEmpty(orgClaim)) return null;

            // The claim value is itself JSON text, e.g. {"id":"org_1"}.
            using var doc = JsonDocument.Parse(orgClaim);
            // GetString returns null for a JSON null and throws for a number or object, which the
            // catch turns into null.
            return doc.RootElement.TryGetProperty("id", out var idProp) ? idProp.GetString() : null;
        }
        catch
        {
            return null;
        }
    }

    // ── Inner types ───────────────────────────────────────────────────

    public class ClerkOrg
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string? Slug { get; set; }
        public string Role { get; set; } = "";
    }

    private class OrgListResponse
    {
        public List<ClerkOrg> Organizations { get; set; } = [];
    }
}
