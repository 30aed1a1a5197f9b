using ETDucky.Core.Analysis;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using EtwMonitor.Desktop.Services;

namespace ETWMonitor.Services
{
    /// <summary>
    /// API Response Examples:
    ///
    /// POST /api/analyze
    /// Response: { "analysis": "Full analysis text..." }
    ///
    /// GET /api/license/current
    /// Response: { "licenseKey": "ABC123...", "status": "active", "tierName": "Plus", ... }
    ///
    /// GET /api/license/validate
    /// Response: { "isValid": true, "message": "Valid license", "tierName": "Plus" }
    ///
    /// POST /api/chat
    /// Response: { "response": "AI response text..." }
    ///
    /// POST /api/session/start
    /// Headers: X-License-Key: ABC123...
    /// Response: { "sessionId": 12345, "message": "Session started" }
    ///
    /// POST /api/session/end
    /// Headers: X-License-Key: ABC123...
    /// Response: { "success": true }
    /// </summary>
    public class CloudAnalysisClient
    {
        /// <summary>
        /// The org-scoping header is sent only when an active org with a non-empty id exists.
        /// </summary>
        private const string OrgHeader = "X-Clerk-Org-Id";
        private readonly HttpClient _httpClient;
        private readonly AuthenticationService _authService;
        private readonly OrgSelectionService? _orgService;
        private readonly ILogger<CloudAnalysisClient>? _logger;
        private string? _cachedLicenseKey;
        private SubscriptionService _subscriptionService;

        private static readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        public CloudAnalysisClient(
            HttpClient httpClient,
            AuthenticationService authService,
            EtwMonitor.Desktop.Services.OrgSelectionService? orgService = null,
            ILogger<CloudAnalysisClient>? logger = null)
        {
            _httpClient = httpClient;
            _authService = authService;
            _orgService = orgService;
            _logger = logger;
            // Shares this client's HttpClient, auth service and org service; it is used only by
            // the obsolete wrappers below.
            _subscriptionService = new SubscriptionService(httpClient, authService, orgService: orgService);
        }

        // Stamp X-Org-Id on cloud calls so server scopes to active org.
        private void AttachOrgHeader(System.Net.Http.HttpRequestMessage request)
        {
            var orgId = _orgService?.ActiveOrg?.Id;
            if (!string.IsNullOrEmpty(orgId))
            {
                // TryAddWithoutValidation skips header format checks and does not throw.
                request.Headers.TryAddWithoutValidation(OrgHeader, orgId);
            }
        }

        // Cached license key from settings (set by TroubleshootEvent)
        public void SetLicenseKey(string licenseKey)
        {
            _cachedLicenseKey = licenseKey;
        }

        private async Task<string?> GetLicenseKeyAsync()
        {
            // Once a key is set, the API is not asked again until ClearLicenseCache. A failed
            // lookup leaves the cache null, so the next call retries.
            if (_cachedLicenseKey != null) return _cachedLicenseKey;
            
            // Fallback to fetching from API
            if (!_authService.IsAuthenticated) return null;
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Get, "/api/license/current");
                // Uses the stored token as is. The IsAuthenticated check above ensures it is not
                // past its expiry.
                request.Headers.Add("Authorization", $"Bearer {_authService.AccessToken}");
                var response = await _httpClient.SendAsync(request);
                if (!response.IsSuccessStatusCode) return null;
                var result = await response.Content.ReadFromJsonAsync<LicenseResponse>();
                _cachedLicenseKey = result?.LicenseKey;
                return _cachedLicenseKey;
            }
            catch { return null; }
        }

        public void ClearLicenseCache() => _cachedLicenseKey = null;

        public async Task<LicenseValidationResult?> ValidateLicenseAsync()
        {
            var key = await GetLicenseKeyAsync();
            // Unlike StartSessionAsync and AnalyzeEventAsync, a missing key here gives an invalid
            // result rather than an exception.
            if (key == null) return new LicenseValidationResult { IsValid = false, Message = "No license key available" };
            
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Get, "/api/license/validate");
                request.Headers.Add("X-License-Key", key);
                var response = await _httpClient.SendAsync(request);
                // Every failure path returns IsValid = false with a message; this method never
                // throws.
                if (!response.IsSuccessStatusCode) return new LicenseValidationResult { IsValid = false, Message = "License validation failed" };
                return await response.Content.ReadFromJsonAsync<LicenseValidationResult>() 
                    ?? new LicenseValidationResult { IsValid = false, Message = "Invalid response from server" };
            }
            catch (Exception ex) { return new LicenseValidationResult { IsValid = false, Message = $"Error: {ex.Message}" }; }
        }

        public async Task<SessionStartResult> StartSessionAsync()
        {
            var key = await GetLicenseKeyAsync();
            if (key == null) throw new InvalidOperationException("No license key");
            
            var request = new HttpRequestMessage(HttpMethod.Post, "/api/session/start");
            request.Headers.Add("X-License-Key", key);
            // Add auth token when authenticated
            if (_authService.IsAuthenticated)
            {
                // Without a live session, the license key alone identifies the caller.
                request.Headers.Add("Authorization", $"Bearer {_authService.AccessToken}");
            }
            
            var response = await _httpClient.SendAsync(request);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<SessionStartResult>() 
                ?? throw new InvalidOperationException("Failed to start session");
        }

        public async Task<bool> EndSessionAsync()
        {
            var key = await GetLicenseKeyAsync();
            if (key == null) return false;
            
            var request = new HttpRequestMessage(HttpMethod.Post, "/api/session/end");
            request.Headers.Add("X-License-Key", key);
            // Add auth token when authenticated
            if (_authService.IsAuthenticated)
            {
                request.Headers.Add("Authorization", $"Bearer {_authService.AccessToken}");
            }
            
            // A non-success status returns false, but a network failure propagates as an
            // exception.
            return (await _httpClient.SendAsync(request)).IsSuccessStatusCode;
        }

        /// <summary>
        /// Analyze a single ETW event using cloud AI
        /// </summary>
        public async Task<AnalysisResult> AnalyzeEventAsync(EventAnalysisRequest eventRequest)
        {
            var key = await GetLicenseKeyAsync();
            if (key == null) throw new InvalidOperationException("No license key");

            var request = new HttpRequestMessage(HttpMethod.Post, "/api/analyze");
            request.Headers.Add("X-License-Key", key);

            // Add auth token when authenticated
            if (_authService.IsAuthenticated)
            {
                request.Headers.Add("Authorization", $"Bearer {_authService.AccessToken}");
            }

            // Only the analyze, chat and enhanced-analysis calls carry the org header; the license
            // and session calls do not.
            AttachOrgHeader(request);

            request.Content = JsonContent.Create(eventRequest);

            var response = await _httpClient.SendAsync(request);
            response.EnsureSuccessStatusCode();

            return await response.Content.ReadFromJsonAsync<AnalysisResult>()
                ?? throw new InvalidOperationException("Failed to analyze event");
        }

        /// <summary>
        /// Send a general chat request to the cloud AI.
        /// Used by both Insights and Chat tabs.
        /// </summary>
        public async Task<ChatResponse> SendChatAsync(string prompt)
        {
            // Must be logged in to use cloud AI
            if (!_authService.IsAuthenticated)
            {
                // This is thrown outside the try, so it reaches the caller without extra logging.
                throw new InvalidOperationException("Not authenticated");
            }

            try
            {
                var accessToken = _authService.AccessToken;

                var request = new HttpRequestMessage(HttpMethod.Post, "/api/chat");
                request.Headers.Add("Authorization", $"Bearer {accessToken}");
                AttachOrgHeader(request);

                var apiRequest = new
                {
                    prompt
                };
                request.Content = JsonContent.Create(apiRequest);

                var response = await _httpClient.SendAsync(request);

                if (!response.IsSuccessStatusCode)
                {
                    var error = await response.Content.ReadAsStringAsync();
                    _logger?.LogError("Cloud AI request failed: {StatusCode} - {Error}", response.StatusCode, error);
                    // The general catch below also catches this exception, so it is logged a
                    // second time before being rethrown.
                    throw new InvalidOperationException($"Cloud AI request failed: {response.StatusCode} - {error}");
                }

                var result = await response.Content.ReadFromJsonAsync<ChatResponse>();
                // A null body becomes a fixed reply instead of an exception.
                return result ?? new ChatResponse { Response = "No response from AI" };
            }
            catch (HttpRequestException ex)
            {
                _logger?.LogError(ex, "Network error while calling cloud AI");
                // Network failures reach callers as InvalidOperationException, with the
                // HttpRequestException as the inner exception.
                throw new InvalidOperationException("Failed to connect to cloud AI service", ex);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to send chat request to cloud AI");
                throw;
            }
        }

        /// <summary>
        /// Get current subscription information.
        /// MOVED TO SubscriptionService - Use subscriptionService.GetSubscriptionStatus() instead
        /// </summary>
        [Obsolete("Use SubscriptionService.GetSubscriptionStatus() instead")]
        public async Task<SubscriptionInfo?> GetSubscriptionInfoAsync()
        {
            if (_subscriptionService == null)
            {
                return null;
            }

            try
            {
                var status = await _subscriptionService.GetSubscriptionStatus();
                if (status == null) return null;

                // Convert SubscriptionStatus to SubscriptionInfo for backward compatibility
                return new SubscriptionInfo
                {
                    IsActive = status.IsActive,
                    TierName = status.TierName,
                    MonthlyQueryQuota = status.MonthlyQueryQuota,
                    CurrentQueries = status.CurrentQueries,
                    RenewalDate = null // SubscriptionStatus doesn't have this field
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Create Stripe checkout session for subscription purchase.
        /// MOVED TO SubscriptionService - Use subscriptionService.StartSubscription() instead
        /// </summary>
        [Obsolete("Use SubscriptionService.StartSubscription() instead")]
        public async Task<string?> CreateSubscriptionCheckoutAsync(int tier)
        {
            if (_subscriptionService == null)
            {
                throw new InvalidOperationException("SubscriptionService not available");
            }

            var email = _authService.Email;
            if (string.IsNullOrEmpty(email))
            {
                throw new InvalidOperationException("User email not available");
            }

            await _subscriptionService.StartSubscription(tier, email);
            return "https://checkout.stripe.com"; // Placeholder URL - actual URL is opened in browser by SubscriptionService
        }

        /// <summary>
        /// Get Stripe customer portal URL for subscription management.
        /// MOVED TO SubscriptionService - Use subscriptionService.ManageSubscription() instead
        /// </summary>
        [Obsolete("Use SubscriptionService.ManageSubscription() instead")]
        public async Task<string?> GetCustomerPortalUrlAsync()
        {
            if (_subscriptionService == null)
            {
                throw new InvalidOperationException("SubscriptionService not available");
            }

            var email = _authService.Email;
            if (string.IsNullOrEmpty(email))
            {
                throw new InvalidOperationException("User email not available");
            }

            await _subscriptionService.ManageSubscription(email);
            return "https://billing.stripe.com"; // Placeholder URL - actual URL is opened in browser by SubscriptionService
        }

        /// <summary>
        /// Sends the full analysis payload to the cloud AI service for enhanced analysis.
        /// Used by TroubleshootEvent for enhanced AI analysis with comprehensive system context.
        /// </summary>
        /// <param name="payload">Comprehensive analysis payload with ETW event, context, and system info</param>
        /// <param name="authToken">JWT token for authentication</param>
        /// <returns>The AI response text, or error message on failure</returns>
        public async Task<string> AnalyzeAsync(ServerAnalysisPayload payload, string authToken)
        {
            // The request goes ahead if either the caller's token or the stored session is
            // available. A non-empty authToken takes precedence in the header.
            if (!_authService.IsAuthenticated && string.IsNullOrEmpty(authToken))
            {
                throw new InvalidOperationException("Not authenticated");
            }

            try
            {
                var request = new HttpRequestMessage(HttpMethod.Post, "/api/analyze/enhanced");
                request.Headers.Add("Authorization", $"Bearer {(string.IsNullOrEmpty(authToken) ? _authService.AccessToken : authToken)}");
                AttachOrgHeader(request);
                request.Content = JsonContent.Create(payload);

                var response = await _httpClient.SendAsync(request);

                if (!response.IsSuccessStatusCode)
                {
                    var errorBody = await response.Content.ReadAsStringAsync();
                    _logger?.LogError("Enhanced analysis failed: {StatusCode} - {Error}", response.StatusCode, errorBody);
                    // This method never throws. Failures come back as text starting with "Analysis
                    // failed:" or "Analysis error:", in the same channel as a real analysis.
                    return $"Analysis failed: {response.StatusCode}";
                }

                // The enhanced endpoint's body has the same "response" shape as chat, so
                // ChatResponse is reused.
                var analysisResponse = await response.Content.ReadFromJsonAsync<ChatResponse>();
                return analysisResponse?.Response ?? "No analysis returned from API";
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to send enhanced analysis request");
                return $"Analysis error: {ex.Message}";
            }
        }
    }
}
