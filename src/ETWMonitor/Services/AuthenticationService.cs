/*
 * Signs the user in with OpenID Connect by opening the system browser and catching the redirect on
 * a localhost HttpListener. The resulting token, refresh token, subject and email are kept in
 * memory and mirrored into SecureStorage. InitializeAsync restores a stored session at startup,
 * and LoginAsync runs the browser flow and then chooses a subdomain. GetFreshTokenAsync renews the
 * token under a one-slot semaphore once fewer than five minutes remain, and ParseToken takes
 * expiry from the JWT exp claim, falling back to one hour from now. Listeners learn of changes
 * through AuthenticationStateChanged, and LocalhostBrowser is the IBrowser handed to the
 * OidcClient.
 */
using Duende.IdentityModel.OidcClient;
using Duende.IdentityModel.OidcClient.Browser;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Storage;
using System.Net;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.IdentityModel.Tokens.Jwt;

namespace ETWMonitor.Services
{
    public class AuthenticationService
    {
        /// <summary>
        /// Holds the identity token when the provider returns one and the access token otherwise;
        /// this is the value exposed as AccessToken and tested by IsAuthenticated.
        /// </summary>
        private string? _accessToken;
        private string? _refreshToken;
        private string? _userId;
        private string? _email;
        /// <summary>
        /// DateTime.MinValue means no known expiry: IsAuthenticated is false with it and
        /// SaveSessionAsync does not persist it.
        /// </summary>
        private DateTime _tokenExpiry = DateTime.MinValue;
        /// <summary>
        /// Lets only one refresh run at a time; other callers wait for it, but at most five
        /// seconds.
        /// </summary>
        private readonly SemaphoreSlim _refreshLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// The constructor always sets this, yet LoginAsync and GetFreshTokenAsync still guard
        /// against null.
        /// </summary>
        private OidcClient? _oidcClient;

        // SecureStorage keys for session persistence
        private const string KEY_ACCESS_TOKEN = "Auth_AccessToken";
        private const string KEY_REFRESH_TOKEN = "Auth_RefreshToken";
        private const string KEY_USER_ID = "Auth_UserId";
        private const string KEY_EMAIL = "Auth_Email";
        private const string KEY_TOKEN_EXPIRY = "Auth_TokenExpiry";

        private const string CLERK_DOMAIN = "auth.example";
        private const string CLIENT_ID = "YOUR_CLIENT_ID"; // Clerk OAuth Client ID
        private const string REDIRECT_URI = "http://localhost:7890/callback";
        /// <summary>
        /// Must match the port in REDIRECT_URI, because LocalhostBrowser listens on this port for
        /// that redirect.
        /// </summary>
        private const int CALLBACK_PORT = 7890;

        /// <summary>
        /// When null, LoginAsync skips the subdomain selection step entirely.
        /// </summary>
        internal EtwMonitor.Desktop.Services.SubdomainSelectionService? _subdomainService;

        // Logger — populated via the optional ctor param below; falls back to
        // null when DI doesn't supply one, in which case logging is skipped.
        private readonly Microsoft.Extensions.Logging.ILogger<AuthenticationService>? _logger;

        /// <summary>
        /// Unlike GetFreshTokenAsync there is no five-minute margin here; a token stays
        /// authenticated until the exact expiry instant.
        /// </summary>
        public bool IsAuthenticated => !string.IsNullOrEmpty(_accessToken) && DateTime.UtcNow < _tokenExpiry;
        public string? AccessToken => _accessToken;
        public string? UserId => _userId;
        public string? Email => _email;

        /// <summary>
        /// The argument is IsAuthenticated at the moment of raising, so LogoutAsync always raises
        /// false.
        /// </summary>
        public event EventHandler<bool>? AuthenticationStateChanged;

        public AuthenticationService(
            EtwMonitor.Desktop.Services.SubdomainSelectionService? subdomainService = null,
            Microsoft.Extensions.Logging.ILogger<AuthenticationService>? logger = null)
        {
            _subdomainService = subdomainService;
            _logger = logger;
            // Built here so the client exists before LoginAsync or a refresh; the stored session
            // is not restored until InitializeAsync is awaited.
            InitializeOidcClient();
        }

        private void InitializeOidcClient()
        {
            // The ETWMONITOR_AUTH_AUTHORITY environment variable, when set, replaces the authority
            // built from the domain constant.
            var options = new OidcClientOptions
            {
                Authority = Environment.GetEnvironmentVariable("ETWMONITOR_AUTH_AUTHORITY") ?? $"https://{CLERK_DOMAIN}",
                ClientId = CLIENT_ID,
                RedirectUri = REDIRECT_URI,
                Scope = "openid profile email",
                Browser = new LocalhostBrowser(CALLBACK_PORT)
            };

            _oidcClient = new OidcClient(options);
        }

        /// <summary>
        /// Try to restore a persisted session from SecureStorage on startup.
        /// Call this once after construction.
        /// </summary>
        public async Task InitializeAsync()
        {
            await TryRestoreSessionAsync();
        }

        /// <summary>
        /// Notifies listeners that authentication state has changed
        /// </summary>
        private void NotifyAuthenticationStateChanged()
        {
            // Handlers run synchronously on the calling thread before this method returns.
            AuthenticationStateChanged?.Invoke(this, IsAuthenticated);
        }

        /// <summary>
        /// Restore a persisted session from SecureStorage if still valid.
        /// </summary>
        private async Task TryRestoreSessionAsync()
        {
            try
            {
                // Each key is read on its own; a key never written comes back null, and the checks
                // below handle each case.
                var savedToken = await SecureStorage.GetAsync(KEY_ACCESS_TOKEN);
                var savedRefresh = await SecureStorage.GetAsync(KEY_REFRESH_TOKEN);
                var savedUserId = await SecureStorage.GetAsync(KEY_USER_ID);
                var savedEmail = await SecureStorage.GetAsync(KEY_EMAIL);
                var savedExpiry = await SecureStorage.GetAsync(KEY_TOKEN_EXPIRY);

                // Without a stored token there is nothing to restore, so the in-memory fields stay
                // empty.
                if (string.IsNullOrEmpty(savedToken))
                    return;

                // Check if the stored token is still valid
                var expiry = DateTime.MinValue;
                // SaveSessionAsync writes the expiry in round-trip "O" format, and RoundtripKind
                // keeps its UTC kind for the comparison with UtcNow; a missing or unparsable value
                // leaves MinValue, which counts as expired.
                if (!string.IsNullOrEmpty(savedExpiry) && DateTime.TryParse(savedExpiry, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsedExpiry))
                {
                    expiry = parsedExpiry;
                }

                // Only an expired token with no refresh token is discarded; an expired token that
                // has a refresh token goes on to the renewal below.
                if (DateTime.UtcNow >= expiry && string.IsNullOrEmpty(savedRefresh))
                {
                    // Token expired and nothing to refresh it with — clear stored session
                    await ClearStoredSessionAsync();
                    return;
                }

                _accessToken = savedToken;
                _refreshToken = savedRefresh;
                _userId = savedUserId;
                _email = savedEmail;
                _tokenExpiry = expiry;
                // An expired token is renewed with the stored refresh token before listeners hear
                // of the session; if that fails, the session stays stored for the next start.
                if (DateTime.UtcNow >= expiry)
                    await GetFreshTokenAsync();
                // Listeners hear only of a session that is valid after restore and any renewal.
                if (IsAuthenticated)
                    NotifyAuthenticationStateChanged();
            }
            catch (Exception)
            {
                // SecureStorage may not be available on all platforms — silently ignore
            }
        }

        /// <summary>
        /// Persist the current session to SecureStorage.
        /// </summary>
        private async Task SaveSessionAsync()
        {
            try
            {
                // Each value is written only when present, so a null field leaves whatever the key
                // already holds; only ClearStoredSessionAsync removes keys.
                if (!string.IsNullOrEmpty(_accessToken))
                    await SecureStorage.SetAsync(KEY_ACCESS_TOKEN, _accessToken);
                if (!string.IsNullOrEmpty(_refreshToken))
                    await SecureStorage.SetAsync(KEY_REFRESH_TOKEN, _refreshToken);
                if (!string.IsNullOrEmpty(_userId))
                    await SecureStorage.SetAsync(KEY_USER_ID, _userId);
                if (!string.IsNullOrEmpty(_email))
                    await SecureStorage.SetAsync(KEY_EMAIL, _email);
                // The "O" format is what TryRestoreSessionAsync parses back with RoundtripKind.
                if (_tokenExpiry != DateTime.MinValue)
                    await SecureStorage.SetAsync(KEY_TOKEN_EXPIRY, _tokenExpiry.ToString("O"));
            }
            catch (Exception)
            {
                // SecureStorage not available — session won't persist
            }
        }

        /// <summary>
        /// Remove session data from SecureStorage.
        /// </summary>
        private async Task ClearStoredSessionAsync()
        {
            try
            {
                // Removes the same five keys that TryRestoreSessionAsync reads.
                SecureStorage.Remove(KEY_ACCESS_TOKEN);
                SecureStorage.Remove(KEY_REFRESH_TOKEN);
                SecureStorage.Remove(KEY_USER_ID);
                SecureStorage.Remove(KEY_EMAIL);
                SecureStorage.Remove(KEY_TOKEN_EXPIRY);
            }
            catch (Exception)
            {
                // Ignore
            }
        }

        public async Task<bool> LoginAsync()
        {
            if (_oidcClient == null)
                return false;

            try
            {
                // OidcClient drives LocalhostBrowser to get the callback URL and then exchanges
                // the code; a browser timeout or listener failure comes back as IsError.
                var result = await _oidcClient.LoginAsync(new LoginRequest());

                if (result.IsError)
                {
                    return false;
                }

                // The identity token wins when present, so the Bearer value CloudAnalysisClient
                // sends from AccessToken is then the identity token.
                _accessToken = result.IdentityToken ?? result.AccessToken;
                _refreshToken = result.RefreshToken;
                // Either claim may be absent from the user's claims, which leaves that field null.
                _userId = result.User.FindFirst("sub")?.Value;
                _email = result.User.FindFirst("email")?.Value;

                // Sets _tokenExpiry from the token's exp; an empty or unreadable token gets one
                // hour from now instead.
                ParseToken(_accessToken ?? "");

                // Ensure token expiry is set
                if (_tokenExpiry <= DateTime.UtcNow)
                {
                    _tokenExpiry = DateTime.UtcNow.AddHours(1);
                }

                // Persist to SecureStorage
                await SaveSessionAsync();
                // Raised after saving and before subdomain selection, so listeners see the
                // signed-in state even if selection later fails.
                NotifyAuthenticationStateChanged();

                // Trigger subdomain selection flow. 0 subdomains → caller redirects to /onboarding;
                // 1 → auto-select; N > 1 → surface UI to choose. Tolerant of
                // failures so a transient API blip won't strand the user post-login.
                try
                {
                    if (_subdomainService != null)
                    {
                        var subdomains = await _subdomainService.ListAsync();
                        // Zero subdomains only logs here; one is selected outright; more than one
                        // tries the last choice, then the picker.
                        if (subdomains.Count == 0)
                        {
                            _logger?.LogInformation("User has no subdomains — redirect to onboarding");
                        }
                        else if (subdomains.Count == 1)
                        {
                            await _subdomainService.SelectAsync(subdomains[0].Slug);
                        }
                        else
                        {
                            // The last active slug is reused only while it is still among the
                            // listed subdomains; for example, a stored slug the user no longer has
                            // falls through to the picker.
                            var lastSelected = await SecureStorage.GetAsync(EtwMonitor.Desktop.Services.SubdomainSelectionService.KEY_ACTIVE_SLUG);
                            if (!string.IsNullOrEmpty(lastSelected)
                                && subdomains.Any(s => s.Slug == lastSelected))
                            {
                                await _subdomainService.SelectAsync(lastSelected);
                            }
                            else
                            {
                                _logger?.LogInformation("User has multiple subdomains — show picker");
                                // Resolves the picker page from the app's service container and
                                // pushes it onto Shell navigation; the actual choice is made in
                                // that page.
                                await Shell.Current.Navigation.PushAsync(IPlatformApplication.Current!.Services.GetRequiredService<ETWMonitor_Desktop.Pages.SubdomainPickerPage>());
                            }
                        }
                    }
                }
                catch (Exception subEx)
                {
                    _logger?.LogError(subEx, "[Auth] Subdomain selection failed (non-fatal)");
                }

                // Login reports success even when the subdomain step threw, since that error is
                // only logged.
                return true;
            }
            catch (Exception)
            {
                // Any exception from the browser flow or token exchange reports as a failed login.
                return false;
            }
        }

        public async Task LogoutAsync()
        {
            // Memory is cleared and listeners are told before stored keys are removed.
            _accessToken = null;
            _refreshToken = null;
            _userId = null;
            _email = null;
            _tokenExpiry = DateTime.MinValue;
            NotifyAuthenticationStateChanged();

            // Clear persisted session
            await ClearStoredSessionAsync();
        }

        private void ParseToken(string token)
        {
            try
            {
                var handler = new JwtSecurityTokenHandler();
                // ReadJwtToken only decodes the token; its ValidTo, taken from exp, is in UTC and
                // becomes the expiry.
                var jwt = handler.ReadJwtToken(token);
                _tokenExpiry = jwt.ValidTo;
            }
            catch
            {
                // Any token that cannot be read as a JWT, including an empty string, is given one
                // hour.
                _tokenExpiry = DateTime.UtcNow.AddHours(1);
            }
        }

        /// <summary>
        /// Returns a valid (non-expired) access token, refreshing if necessary.
        /// </summary>
        public async Task<string?> GetFreshTokenAsync()
        {
            // Token still valid (with 5-minute buffer)
            if (!string.IsNullOrEmpty(_accessToken) && DateTime.UtcNow < _tokenExpiry.AddMinutes(-5))
                return _accessToken;

            // Token expired — try to refresh
            if (string.IsNullOrEmpty(_refreshToken))
                return _accessToken; // no refresh token available, return stale token

            // If another refresh holds the lock for more than 5000 ms, the caller gets the current
            // token unchanged.
            if (!await _refreshLock.WaitAsync(5000))
                return _accessToken; // timed out waiting, return stale token

            try
            {
                // Re-check after acquiring lock (another thread may have refreshed)
                if (!string.IsNullOrEmpty(_accessToken) && DateTime.UtcNow < _tokenExpiry.AddMinutes(-5))
                    return _accessToken;

                if (_oidcClient == null)
                    return _accessToken;

                // Reached once fewer than five minutes remain: a token with exp 12:00 checked at
                // 11:56 falls inside the margin and is refreshed here.
                var refreshResult = await _oidcClient.RefreshTokenAsync(_refreshToken);

                if (refreshResult.IsError)
                    return _accessToken;

                // Values missing from the response keep their previous ones, so the refresh token
                // changes only when the server sends a new one.
                _accessToken = refreshResult.IdentityToken ?? refreshResult.AccessToken ?? _accessToken;
                _refreshToken = refreshResult.RefreshToken ?? _refreshToken;
                ParseToken(_accessToken ?? "");

                // Keeps a refreshed session from being saved with an expiry already in the past.
                if (_tokenExpiry <= DateTime.UtcNow)
                    _tokenExpiry = DateTime.UtcNow.AddHours(1);

                // Persisting lets the next startup restore the renewed token instead of the old
                // one.
                await SaveSessionAsync();
                return _accessToken;
            }
            catch (Exception)
            {
                return _accessToken;
            }
            finally
            {
                // Releasing in finally frees the slot on every path after the wait succeeded,
                // including the early returns and exceptions.
                _refreshLock.Release();
            }
        }
    }

    // Browser implementation that opens system browser and listens on localhost
    public class LocalhostBrowser : Duende.IdentityModel.OidcClient.Browser.IBrowser
    {
        private readonly int _port;

        /// <summary>
        /// The default of 7890 matches CALLBACK_PORT in AuthenticationService.
        /// </summary>
        public LocalhostBrowser(int port = 7890)
        {
            _port = port;
        }

        public async Task<BrowserResult> InvokeAsync(BrowserOptions options, CancellationToken cancellationToken = default)
        {
            using var listener = new HttpListener();
            // The prefix covers every path on this port, so the /callback redirect arrives here.
            listener.Prefixes.Add($"http://localhost:{_port}/");

            try
            {
                // Listening starts before the browser opens, so the redirect cannot arrive before
                // the listener is ready.
                listener.Start();

                // Open system browser with login URL
                Process.Start(new ProcessStartInfo
                {
                    FileName = options.StartUrl,
                    UseShellExecute = true
                });

                // Wait for callback with timeout
                var contextTask = listener.GetContextAsync();
                // A cancelled token ends the delay task too, and WhenAny then returns it, so
                // cancellation is also reported as Timeout.
                var timeoutTask = Task.Delay(TimeSpan.FromMinutes(5), cancellationToken);

                var completedTask = await Task.WhenAny(contextTask, timeoutTask);
                if (completedTask == timeoutTask)
                {
                    return new BrowserResult
                    {
                        ResultType = BrowserResultType.Timeout,
                        Error = "Authentication timed out"
                    };
                }

                // The task has already completed here; awaiting only unwraps the context or
                // rethrows its error.
                var context = await contextTask;
                // The full redirect URL, query string included, is returned as Response for
                // OidcClient to read the code and state from.
                var response = context.Request.Url?.ToString();

                // Send success HTML
                var html = @"<!DOCTYPE html>
<html>
<head>
    <meta charset='UTF-8'>
    <title>Authentication Complete - ET Ducky</title>
    <style>
        * { margin: 0; padding: 0; box-sizing: border-box; }
        body {
            font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, 'Helvetica Neue', Arial, sans-serif;
            display: flex; justify-content: center; align-items: center;
            min-height: 100vh;
            background: linear-gradient(135deg, #667eea 0%, #764ba2 100%);
        }
        .container {
            text-align: center; background: white;
            padding: 60px 80px; border-radius: 16px;
            box-shadow: 0 20px 60px rgba(0,0,0,0.3); max-width: 500px;
        }
        .checkmark {
            width: 80px; height: 80px; border-radius: 50%; display: block;
            stroke-width: 3; stroke: #4CAF50; stroke-miterlimit: 10;
            margin: 0 auto 20px;
            box-shadow: inset 0 0 0 #4CAF50;
            animation: fill .4s ease-in-out .4s forwards, scale .3s ease-in-out .9s both;
        }
        .checkmark-circle {
            stroke-dasharray: 166; stroke-dashoffset: 166; stroke-width: 3;
            stroke-miterlimit: 10; stroke: #4CAF50; fill: none;
            animation: stroke 0.6s cubic-bezier(0.65, 0, 0.45, 1) forwards;
        }
        .checkmark-check {
            transform-origin: 50% 50%; stroke-dasharray: 48; stroke-dashoffset: 48;
            animation: stroke 0.3s cubic-bezier(0.65, 0, 0.45, 1) 0.8s forwards;
        }
        @keyframes stroke { 100% { stroke-dashoffset: 0; } }
        @keyframes scale { 0%, 100% { transform: none; } 50% { transform: scale3d(1.1, 1.1, 1); } }
        @keyframes fill { 100% { box-shadow: inset 0 0 0 30px #4CAF50; } }
        h1 { color: #333; font-size: 28px; font-weight: 600; margin-bottom: 12px; }
        p { color: #666; font-size: 16px; line-height: 1.6; margin-bottom: 8px; }
        .brand { color: #667eea; font-weight: 600; }
    </style>
</head>
<body>
    <div class='container'>
        <svg class='checkmark' xmlns='http://www.w3.org/2000/svg' viewBox='0 0 52 52'>
            <circle class='checkmark-circle' cx='26' cy='26' r='25' fill='none'/>
            <path class='checkmark-check' fill='none' d='M14.1 27.2l7.1 7.2 16.7-16.8'/>
        </svg>
        <h1>Authentication Complete</h1>
        <p>You've successfully signed in to <span class='brand'>ET Ducky</span>.</p>
        <p>You can now close this window and return to the application.</p>
    </div>
</body>
</html>";

                var buffer = Encoding.UTF8.GetBytes(html);
                // ContentLength64 must be set before the body is written so the listener sends a
                // fixed-length response.
                context.Response.ContentLength64 = buffer.Length;
                context.Response.ContentType = "text/html";
                await context.Response.OutputStream.WriteAsync(buffer, 0, buffer.Length, cancellationToken);
                // Closing the output stream completes the response so the browser can render the
                // page.
                context.Response.OutputStream.Close();

                return new BrowserResult
                {
                    Response = response,
                    ResultType = BrowserResultType.Success
                };
            }
            catch (Exception ex)
            {
                // Every failure, such as the port being in use or the browser failing to start, is
                // reported as UserCancel carrying the exception message.
                return new BrowserResult
                {
                    ResultType = BrowserResultType.UserCancel,
                    Error = ex.Message
                };
            }
            finally
            {
                // Stops listening on the success, timeout and error paths alike.
                listener.Stop();
            }
        }
    }
}
