/*
 * Defines the records exchanged with a cloud analysis API, a service that chooses between cloud
 * and local event analysis, and a service that calls subscription and usage endpoints over HTTP.
 * HybridAnalysisService needs InitializeAsync first, which stores a license snapshot and whether
 * cloud use is allowed; AnalyzeEventAsync then reads that snapshot on every call.
 * SubscriptionService sends each call through BuildRequestAsync, which attaches a fresh bearer
 * token and, when one is selected, an organization header. Checkout and portal calls open the
 * returned URL and rethrow failures, while status and usage calls return null instead.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using EtwMonitor.Desktop.Services;

namespace ETWMonitor.Services
{
    // Cloud API request/response models
    public record LicenseResponse(string LicenseKey, int Tier, bool IsActive);
    public record SessionStartResult
    {
        public string SessionId { get; init; } = "";
        public bool Success { get; init; }
    }
    public record EventAnalysisRequest
    {
        public string ProviderName { get; init; } = "";
        public int EventId { get; init; }
        public string EventName { get; init; } = "";
        public int Level { get; init; }
        public string? Context { get; init; }
    }
    public record AnalysisResult
    {
        public string Analysis { get; init; } = "";
        public string Severity { get; init; } = "";
        /// <summary>
        /// Initialized to an empty list so a result built without recommendations can still be
        /// enumerated without a null check.
        /// </summary>
        public List<string> Recommendations { get; init; } = new();
        public bool FromCache { get; init; }
    }

    public class ChatResponse
    {
        public string? Response { get; set; }
        public List<string>? SuggestedProviders { get; set; }
    }

    // Hybrid analysis manager
    public class HybridAnalysisService
    {
        private readonly CloudAnalysisClient _cloudClient;
        private readonly AuthenticationService _authService;
        private readonly ILocalAnalysisService _localService;
        /// <summary>
        /// Stays false until InitializeAsync finds a valid license, so an unauthenticated or
        /// uninitialized service always analyzes locally.
        /// </summary>
        private bool _useCloud;
        /// <summary>
        /// Null until InitializeAsync runs with an authenticated user; it is a one-time snapshot
        /// that is not refreshed after analysis calls.
        /// </summary>
        private LicenseValidationResult? _licenseInfo;

        public HybridAnalysisService(
            CloudAnalysisClient cloudClient,
            AuthenticationService authService,
            ILocalAnalysisService localService)
        {
            _cloudClient = cloudClient;
            _authService = authService;
            _localService = localService;
        }

        /// <summary>
        /// Returns the cloud flag. If the user is not authenticated, neither field is reset, so a
        /// later call keeps whatever an earlier successful call stored.
        /// </summary>
        public async Task<bool> InitializeAsync()
        {
            // Try to validate license if user is authenticated
            if (_authService.IsAuthenticated)
            {
                _licenseInfo = await _cloudClient.ValidateLicenseAsync();
                _useCloud = _licenseInfo.IsValid;
            }

            return _useCloud;
        }

        public async Task<AnalysisResult> AnalyzeEventAsync(EventAnalysisRequest request)
        {
            // Both conditions are needed: a valid license whose QuotaInfo is null still falls
            // through to local analysis.
            if (_useCloud && _licenseInfo?.QuotaInfo != null)
            {
                var quota = _licenseInfo.QuotaInfo;
                
                // Check if user has quota remaining
                if (quota.MinutesLimit == -1 || quota.MinutesUsed < quota.MinutesLimit)
                {
                    try
                    {
                        // Any exception from the cloud call is swallowed and the same request is
                        // re-run locally, so callers never see cloud failures.
                        return await _cloudClient.AnalyzeEventAsync(request);
                    }
                    catch
                    {
                        // Fallback to local analysis on error
                        return await _localService.AnalyzeEventAsync(request);
                    }
                }
            }

            // Use local analysis as fallback
            return await _localService.AnalyzeEventAsync(request);
        }

        public bool IsUsingCloud => _useCloud;
        /// <summary>
        /// Exposes the quota from the license snapshot. It is null before initialization or when
        /// the license carried no quota.
        /// </summary>
        public QuotaInfo? CurrentQuota => _licenseInfo?.QuotaInfo;
    }

    public class SubscriptionService
    {
        private readonly HttpClient _httpClient;
        private readonly AuthenticationService _authService;
        private readonly OrgSelectionService? _orgService;
        /// <summary>
        /// Header name used to scope requests to the organization currently selected in
        /// OrgSelectionService.
        /// </summary>
        private const string OrgHeader = "X-Clerk-Org-Id";

        public SubscriptionService(
            HttpClient httpClient,
            AuthenticationService authService,
            OrgSelectionService? orgService = null)
        {
            _httpClient = httpClient;
            _authService = authService;
            _orgService = orgService;
        }

        /// <summary>
        /// Throws InvalidOperationException when no token can be obtained. The path is relative, so
        /// the injected HttpClient must have a BaseAddress for SendAsync to resolve it.
        /// </summary>
        private async Task<HttpRequestMessage> BuildRequestAsync(HttpMethod method, string path)
        {
            var token = await _authService.GetFreshTokenAsync() ?? throw new InvalidOperationException("Failed to get access token");

            var request = new HttpRequestMessage(method, path);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            // Comparing with true covers both a missing org service and no active org. ActiveOrg
            // is then dereferenced with the null-forgiving operator, relying on HasActiveOrg
            // implying a non-null ActiveOrg.
            if (_orgService?.HasActiveOrg == true)
            {
                // TryAddWithoutValidation adds the id as given, without header-format parsing.
                request.Headers.TryAddWithoutValidation(OrgHeader, _orgService.ActiveOrg!.Id);
            }

            return request;
        }

        /// <summary>
        /// Returns true only after the checkout URL is handed to the browser. Every failure is
        /// logged and rethrown, so the method never returns false.
        /// </summary>
        public async Task<bool> StartSubscription(int tier, string email)
        {
            try
            {
                if (!_authService.IsAuthenticated)
                {
                    throw new InvalidOperationException("User must be authenticated to subscribe");
                }

                var request = await BuildRequestAsync(HttpMethod.Post, "/api/stripe/create-checkout-session");
                // The anonymous object is serialized to JSON with these property names. Both
                // return addresses use a custom URI scheme rather than http.
                request.Content = JsonContent.Create(new
                {
                    emailAddress = email,
                    tier,
                    successUrl = "etducky://subscription-success",
                    cancelUrl = "etducky://subscription-cancel"
                });

                var response = await _httpClient.SendAsync(request);

                if (!response.IsSuccessStatusCode)
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    throw new Exception($"Failed to create checkout session: {errorContent}");
                }

                // ReadFromJsonAsync uses web defaults, so property names match case-insensitively.
                // A body with no url field leaves Url null and is rejected below.
                var checkoutSession = await response.Content.ReadFromJsonAsync<CheckoutSessionResponse>();
                if (checkoutSession?.Url == null)
                {
                    throw new Exception("No checkout URL returned from API");
                }

                OpenBrowser(checkoutSession.Url);
                return true;
            }
            catch (Exception ex)
            {
                // A bare throw rethrows the original exception with its stack trace after logging.
                Console.WriteLine($"Error starting subscription: {ex.Message}");
                throw;
            }
        }

        public async Task<bool> ManageSubscription(string email)
        {
            try
            {
                if (!_authService.IsAuthenticated)
                {
                    throw new InvalidOperationException("User must be authenticated to manage subscription");
                }

                // Uses the same token and org header rules as checkout; only the return address is
                // sent in the body.
                var request = await BuildRequestAsync(HttpMethod.Post, "/api/stripe/create-portal-session");
                request.Content = JsonContent.Create(new
                {
                    returnUrl = "https://portal.example/dashboard"
                });

                var response = await _httpClient.SendAsync(request);

                if (!response.IsSuccessStatusCode)
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    throw new Exception($"Failed to create portal session: {errorContent}");
                }

                var portalSession = await response.Content.ReadFromJsonAsync<PortalSessionResponse>();
                if (portalSession?.Url == null)
                {
                    throw new Exception("No portal URL returned from API");
                }

                OpenBrowser(portalSession.Url);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error opening subscription portal: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Makes two requests: subscription info, then current usage. It returns null when
        /// unauthenticated, on a non-success status, on a parse error or null body, or on any
        /// exception. A failed usage call does not fail the whole result.
        /// </summary>
        public async Task<SubscriptionStatus?> GetSubscriptionStatus()
        {
            try
            {
                if (!_authService.IsAuthenticated)
                    return null;

                Console.WriteLine("[SubSvc] Calling /api/subscription/info...");
                var request = await BuildRequestAsync(HttpMethod.Get, "/api/subscription/info");
                var response = await _httpClient.SendAsync(request);

                Console.WriteLine($"[SubSvc] /api/subscription/info status: {response.StatusCode}");

                if (!response.IsSuccessStatusCode)
                {
                    Console.WriteLine($"[SubSvc] Error body: {await response.Content.ReadAsStringAsync()}");
                    return null;
                }

                // Read raw JSON first so we can log it
                var rawJson = await response.Content.ReadAsStringAsync();
                Console.WriteLine("[SubSvc] /api/subscription/info raw: " + rawJson);

                SubscriptionInfoResponse? info;
                try
                {
                    // Deserialize is case-sensitive by default, unlike ReadFromJsonAsync, hence
                    // the explicit case-insensitive option.
                    info = JsonSerializer.Deserialize<SubscriptionInfoResponse>(
                        rawJson, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                }
                catch (Exception parseEx)
                {
                    Console.WriteLine("[SubSvc] Parse error: " + parseEx.Message);
                    return null;
                }

                if (info == null)
                {
                    Console.WriteLine("[SubSvc] Subscription info response was null after parse");
                    return null;
                }

                Console.WriteLine($"[SubSvc] Tier={info.Tier} ({info.TierNumeric}), TierName={info.TierName}, " +
                                  $"IsActive={info.IsActive}, StripeStatus={info.StripeStatus}, " +
                                  $"QueriesPerMonth={info.QueriesPerMonth}");

                // Fetch current usage for the query count
                var usageRequest = await BuildRequestAsync(HttpMethod.Get, "/api/usage/current");
                var usageResponse = await _httpClient.SendAsync(usageRequest);

                // Stays 0 when the usage call fails or returns a null body, so the status still
                // returns with zero queries.
                int currentQueries = 0;
                if (usageResponse.IsSuccessStatusCode)
                {
                    var usage = await usageResponse.Content.ReadFromJsonAsync<UsageInfo>();
                    if (usage != null)
                        currentQueries = usage.QueriesUsed;
                }

                // Use raw StripeStatus (e.g. "active", "canceled", "past_due"), or derive one when absent
                var rawStatus = info.StripeStatus ?? (info.IsActive ? "active" : (info.TierNumeric > 0 ? "canceled" : "none"));

                // Example: StripeStatus null, IsActive false, TierNumeric 2 gives status
                // "canceled", yet IsActive true and the server's TierName. With TierNumeric 0 and
                // IsActive false, the result is "none", inactive, and "Free".
                return new SubscriptionStatus
                {
                    // IsActive must be true for paid tiers even if Stripe status is missing
                    IsActive            = info.IsActive || info.TierNumeric > 0,
                    Tier                = info.TierNumeric,
                    TierName            = info.TierNumeric > 0 ? info.TierName : "Free",
                    StripeStatus        = rawStatus,
                    MonthlyQueryQuota   = info.QueriesPerMonth,
                    CurrentQueries      = currentQueries
                };
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error getting subscription status: " + ex.Message);
                return null;
            }
        }
        /// <summary>
        /// Returns null when unauthenticated, on a non-success status, or on any exception. A JSON
        /// null body also yields null.
        /// </summary>
        public async Task<UsageInfo?> GetUsageInfo()
        {
            try
            {
                if (!_authService.IsAuthenticated)
                    return null;

                var request = await BuildRequestAsync(HttpMethod.Get, "/api/usage/current");
                var response = await _httpClient.SendAsync(request);

                if (!response.IsSuccessStatusCode)
                    return null;

                return await response.Content.ReadFromJsonAsync<UsageInfo>();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error getting usage info: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// UseShellExecute true lets the operating system open the URL with its default handler.
        /// Failures are logged and rethrown to the subscription methods.
        /// </summary>
        private static void OpenBrowser(string url)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to open browser: {ex.Message}");
                throw;
            }
        }
    }

    /// <summary>
    /// Positional record read from the checkout response; only Url is used, and it is checked for
    /// null before opening.
    /// </summary>
    public record CheckoutSessionResponse(string SessionId, string Url);
}
