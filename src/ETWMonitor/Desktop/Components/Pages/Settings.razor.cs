/*
 * Backs the Settings page with one in-memory AppSettings copy: toggles and bulk actions edit it,
 * and it is written through SettingsService only when a save handler runs. Cloud connection state
 * is read from MAUI Preferences keys prefixed CloudAPI_, and a stored license key starts a
 * background validation through CloudAnalysisClient. For a signed-in user, the tier comes from
 * SubscriptionService and is then raised to the active org's seat tier, taken from the fleet API.
 * After each settings save or BYOK setup, AIProviderService is re-initialized from the same
 * AIProviders section so other pages see the change. Small helpers turn settings and quota numbers
 * into estimates, percentages and MudBlazor colors for the markup.
 */
using EtwMonitor.Desktop.Services;
using Microsoft.AspNetCore.Components;
using ETWMonitor.Services;
using MudBlazor;

namespace EtwMonitor.Desktop.Components.Pages
{
    public partial class Settings : ComponentBase
    {
        [Inject] private NavigationManager Navigation { get; set; } = default!;
        [Inject] private ProviderAvailabilityService ProviderAvail { get; set; } = null!;
        [Inject] private OrgSelectionService OrgService { get; set; } = null!;
        [Inject] private FleetApiService FleetApi { get; set; } = null!;
        [Inject] private ISnackbar Snackbar { get; set; } = default!;
        [Inject] private AuthenticationService AuthService { get; set; } = default!;
        [Inject] private CloudAnalysisClient CloudClient { get; set; } = default!;
        [Inject] private MonitorStateService MonitorState { get; set; } = default!;
        [Inject] private AIProviderService AIService { get; set; } = default!;
        [Inject] private SubscriptionService SubscriptionService { get; set; } = default!;
        [Inject] private SettingsService SettingsService { get; set; } = default!;

        /// <summary>
        /// The working copy of settings. LoadSettings reassigns it from SettingsService, and
        /// toggles and bulk actions change it in place until a save handler writes it out.
        /// </summary>
        private AppSettings _settings = new();

        /// <summary>
        /// _isConnecting and _isSavingByok are set true before an awaited cloud or save call and
        /// cleared in a finally block, so they mark an operation in flight.
        /// </summary>
        private bool _isCloudConnected = false;
        private bool _isConnecting = false;
        private bool _isSavingByok = false;
        private bool _showByokSetup = false;
        /// <summary>
        /// Holds either a key typed by the user or the BYOK pseudo-license made in SaveByokKey;
        /// both paths store it under CloudAPI_LicenseKey.
        /// </summary>
        private string _cloudLicenseKey = string.Empty;
        private string _userApiKey = string.Empty;
        private string _selectedByokProvider = "Claude";
        private string _azureEndpoint = string.Empty;
        private string _azureDeployment = string.Empty;
        /// <summary>
        /// Starts as Free. It is set from GetTierName after a valid license, or to a BYOK label in
        /// SaveByokKey.
        /// </summary>
        private string _cloudTierName = "Free";
        private string _cloudStatusMessage = string.Empty;
        private Severity _cloudMessageSeverity = Severity.Info;
        /// <summary>
        /// Stays null until a license validates; the quota percentage helpers return 0 while it is
        /// null.
        /// </summary>
        private QuotaInfo? _cloudQuotaInfo = null;
        private SubscriptionStatus? _subscriptionStatus = null;

        /// <summary>
        /// Loads settings and cloud preferences synchronously, then awaits the subscription lookup.
        /// The auto-connect started inside LoadCloudSettings may still be running when this
        /// returns.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            LoadSettings();
            LoadCloudSettings();
            await LoadSubscriptionStatus();
        }

        /// <summary>
        /// Re-read settings whenever the page is re-entered. Without this, a
        /// disk save handled outside the current component instance (e.g.
        /// MainLayout.SaveProviderToggle on a toggle in MonitoringControl)
        /// would never propagate to this page's _settings copy, and the toggle
        /// state here would drift from the disk's truth.
        /// </summary>
        protected override async Task OnParametersSetAsync()
        {
            LoadSettings();
            LoadCloudSettings();
            await LoadSubscriptionStatus();
        }

        /// <summary>
        /// Re-reads settings and re-initializes AIService from their AIProviders section before
        /// asking Blazor to re-render.
        /// </summary>
        private void LoadSettings()
        {
            _settings = SettingsService.GetSettings();
            AIService.Initialize(_settings.AIProviders);   // ensure active section is valid (in‑memory only)
            StateHasChanged();
        }

        /// <summary>
        /// Reads the five CloudAPI_ preferences into page fields. Missing keys fall back to empty
        /// strings, and the provider choice falls back to Claude.
        /// </summary>
        private void LoadCloudSettings()
        {
            // Restore saved cloud connection
            _cloudLicenseKey = Microsoft.Maui.Storage.Preferences.Get("CloudAPI_LicenseKey", string.Empty);
            _userApiKey = Microsoft.Maui.Storage.Preferences.Get("CloudAPI_UserApiKey", string.Empty);
            _selectedByokProvider = Microsoft.Maui.Storage.Preferences.Get("CloudAPI_ByokProvider", "Claude");
            _azureEndpoint = Microsoft.Maui.Storage.Preferences.Get("CloudAPI_AzureEndpoint", string.Empty);
            _azureDeployment = Microsoft.Maui.Storage.Preferences.Get("CloudAPI_AzureDeployment", string.Empty);

            // If we have a saved license, auto-connect
            if (!string.IsNullOrEmpty(_cloudLicenseKey))
            {
                // The task is discarded rather than awaited, so page load does not wait for
                // license validation. TryAutoConnect catches its own exceptions and re-renders on
                // success.
                _ = TryAutoConnect();
            }
        }

        /// <summary>
        /// When the user is not signed in, nothing runs: _subscriptionStatus keeps its previous
        /// value and no re-render is requested.
        /// </summary>
        private async Task LoadSubscriptionStatus()
        {
            if (AuthService.IsAuthenticated)
            {
                try
                {
                    // If this call throws, _subscriptionStatus keeps whatever it held before,
                    // which may be null.
                    _subscriptionStatus = await SubscriptionService.GetSubscriptionStatus();
                }
                catch
                {
                    // Subscription status is optional
                }

                // If the active org has a paid seat tier, override the tier
                // display. Org seats grant the paid tier for every member — the
                // user-level SubscriptionService endpoint doesn't know about
                // that. Without this override, members of a paid seat-org would
                // see "Free" because their personal endpoint reports no
                // subscription. The org's API (agent-seats/info) returns the
                // org tier; we surface it here so Settings reflects the user's
                // actual access.
                if (OrgService.HasActiveOrg)
                {
                    try
                    {
                        // Only a positive Tier replaces the label. For example, a null user-level
                        // status plus an org response with Tier 2 produces a new status carrying
                        // the org's SubscriptionTier text with IsActive true.
                        var info = await FleetApi.OrgGetAsync<OrgSeatSnapshot>("/api/agent-seats/info");
                        if (info is not null && info.Tier > 0)
                        {
                            // ??= creates a status only when the user-level lookup returned none
                            // or failed, so other fields of an existing status are kept.
                            _subscriptionStatus ??= new SubscriptionStatus();
                            _subscriptionStatus.TierName = info.SubscriptionTier;
                            _subscriptionStatus.IsActive = true;
                        }
                    }
                    catch
                    {
                        // Org fetch failure — fall through with the user-level
                        // tier we already loaded.
                    }
                }

                // Re-renders only for signed-in users, after both the user and org lookups have
                // finished.
                StateHasChanged();
            }
        }

        // Parsed from /api/agent-seats/info. Tier 0 = Free; SubscriptionTier
        // is the human label.
        private record OrgSeatSnapshot(int Tier, string SubscriptionTier);

        /// <summary>
        /// Re-fetches the subscription after login so the tier shown matches the new account. An
        /// exception from login shows a single error snackbar, and the success message is skipped.
        /// </summary>
        private async Task SignIn()
        {
            try
            {
                await AuthService.LoginAsync();
                await LoadSubscriptionStatus();
                StateHasChanged();
                Snackbar.Add("Successfully signed in!", Severity.Success);
            }
            catch (Exception ex)
            {
                Snackbar.Add($"Sign in failed: {ex.Message}", Severity.Error);
            }
        }

        /// <summary>
        /// Clears only the subscription status; the cloud license fields and CloudAPI_ preferences
        /// are left as they are.
        /// </summary>
        private async Task SignOut()
        {
            try
            {
                await AuthService.LogoutAsync();
                _subscriptionStatus = null;
                StateHasChanged();
                Snackbar.Add("Successfully signed out", Severity.Info);
            }
            catch (Exception ex)
            {
                Snackbar.Add($"Sign out failed: {ex.Message}", Severity.Error);
            }
        }

        /// <summary>
        /// Runs the same validation as ConnectToCloud but shows no message or snackbar and writes
        /// no preference. A null or invalid result leaves the page disconnected without a
        /// re-render.
        /// </summary>
        private async Task TryAutoConnect()
        {
            try
            {
                CloudClient.SetLicenseKey(_cloudLicenseKey);
                var result = await CloudClient.ValidateLicenseAsync();

                if (result != null && result.IsValid)
                {
                    _isCloudConnected = true;
                    _cloudTierName = GetTierName(result.Tier);
                    _cloudQuotaInfo = result.QuotaInfo;
                    StateHasChanged();
                }
            }
            catch
            {
                // Silently fail auto-connect
            }
        }

        /// <summary>
        /// Sums a fixed weight for each enabled kernel provider plus 50 for each enabled user-mode
        /// provider. For example, file system, registry and process on with three user-mode
        /// providers gives 1250 + 1500 + 50 + 3 × 50 = 2950.
        /// </summary>
        private int EstimateEventRate()
        {
            int rate = 0;
            if (_settings.Monitoring.EnableFileSystem) rate += 1250;
            if (_settings.Monitoring.EnableRegistry) rate += 1500;
            if (_settings.Monitoring.EnableProcess) rate += 50;
            if (_settings.Monitoring.EnableNetwork) rate += 300;
            if (_settings.Monitoring.EnableMemory) rate += 5000;
            if (_settings.Monitoring.EnableDisk) rate += 2000;
            if (_settings.Monitoring.EnableThread) rate += 3000;
            if (_settings.Monitoring.EnableImageLoad) rate += 500;
            if (_settings.Monitoring.EnableContextSwitch) rate += 50000;
            if (_settings.Monitoring.EnablePower) rate += 10;
            if (_settings.Monitoring.EnableSystemCall) rate += 100000;
            
            // Add user-mode estimates
            int userModeCount = GetUserModeEnabledCount();
            rate += userModeCount * 50; // User-mode providers typically generate fewer events
            
            return rate;
        }
        
        /// <summary>
        /// Counts how many of the eleven kernel toggles are on, by putting them in an array and
        /// counting the true entries.
        /// </summary>
        private int GetKernelEnabledCount()
        {
            return new[] { _settings.Monitoring.EnableFileSystem, _settings.Monitoring.EnableRegistry, 
                          _settings.Monitoring.EnableProcess, _settings.Monitoring.EnableNetwork, 
                          _settings.Monitoring.EnableMemory, _settings.Monitoring.EnableDisk, 
                          _settings.Monitoring.EnableThread, _settings.Monitoring.EnableImageLoad, 
                          _settings.Monitoring.EnableContextSwitch, _settings.Monitoring.EnablePower,
                          _settings.Monitoring.EnableSystemCall }.Count(x => x);
        }

        // Ordered list of user-mode provider names the host OS doesn't
        // register. Drives the Provider Availability banner.
        private List<string> GetMissingProviderNames()
        {
            // Display names passed to ProviderAvail.IsAvailable; their order here sets the order
            // in the banner.
            var allProviders = new[] {
                ".NET Runtime", "DNS Client", "WinHTTP", "WinInet",
                "Group Policy", "Windows Update", "WMI", "Remote Desktop",
                "Windows Defender", "Firewall", "LSASS", "AppLocker",
                "USB", "WiFi", "Bluetooth", "Storage",
            };
            var missing = new List<string>();
            foreach (var name in allProviders)
            {
                // Only the .NET Runtime entry is relabelled for display; every other missing name
                // is shown exactly as it was looked up.
                if (!ProviderAvail.IsAvailable(name))
                    missing.Add(name == ".NET Runtime" ? ".NET CLR (all keywords)" : name);
            }
            return missing;
        }
        
        /// <summary>
        /// Counts the nineteen user-mode toggles that are on. The four EnableDotNet options count
        /// separately, so all four on adds 4.
        /// </summary>
        private int GetUserModeEnabledCount()
        {
            return new[] { _settings.Monitoring.Providers.EnableDotNetRuntime,
                          _settings.Monitoring.Providers.EnableDotNetExceptions,
                          _settings.Monitoring.Providers.EnableDotNetGC,
                          _settings.Monitoring.Providers.EnableDotNetJIT,
                          _settings.Monitoring.Providers.EnableDNSClient,
                          _settings.Monitoring.Providers.EnableWinHTTP,
                          _settings.Monitoring.Providers.EnableWinInet,
                          _settings.Monitoring.Providers.EnableGroupPolicy,
                          _settings.Monitoring.Providers.EnableWindowsUpdate,
                          _settings.Monitoring.Providers.EnableWMI,
                          _settings.Monitoring.Providers.EnableRDP,
                          _settings.Monitoring.Providers.EnableWindowsDefender,
                          _settings.Monitoring.Providers.EnableFirewall,
                          _settings.Monitoring.Providers.EnableLSASS,
                          _settings.Monitoring.Providers.EnableAppLocker,
                          _settings.Monitoring.Providers.EnableUSB,
                          _settings.Monitoring.Providers.EnableWiFi,
                          _settings.Monitoring.Providers.EnableBluetooth,
                          _settings.Monitoring.Providers.EnableStorage }.Count(x => x);
        }

        /// <summary>
        /// Below 500 is Success, 500 to 999 is Info, and 1000 or more is Warning. Process plus
        /// Power alone (60) shows Success, while File System alone (1250) already shows Warning.
        /// </summary>
        private Color GetEventRateColor()
        {
            var rate = EstimateEventRate();
            return rate < 500 ? Color.Success : 
                   rate < 1000 ? Color.Info : Color.Warning;
        }

        /// <summary>
        /// Validates the typed license with CloudAnalysisClient. Only on a valid result is the key
        /// stored under CloudAPI_LicenseKey, which lets LoadCloudSettings auto-connect on a later
        /// visit.
        /// </summary>
        private async Task ConnectToCloud()
        {
            // An empty or whitespace key returns with a warning message before the cloud is
            // contacted.
            if (string.IsNullOrWhiteSpace(_cloudLicenseKey))
            {
                _cloudStatusMessage = "Please enter a license key";
                _cloudMessageSeverity = Severity.Warning;
                return;
            }

            _isConnecting = true;
            _cloudStatusMessage = string.Empty;
            // Re-renders before the await so the in-progress state and the cleared message show
            // while validation runs.
            StateHasChanged();

            try
            {
                CloudClient.SetLicenseKey(_cloudLicenseKey);
                var result = await CloudClient.ValidateLicenseAsync();

                if (result != null && result.IsValid)
                {
                    _isCloudConnected = true;
                    _cloudTierName = GetTierName(result.Tier);
                    _cloudQuotaInfo = result.QuotaInfo;
                    
                    // Save to preferences
                    Microsoft.Maui.Storage.Preferences.Set("CloudAPI_LicenseKey", _cloudLicenseKey);
                    
                    _cloudStatusMessage = $"Successfully connected! {_cloudTierName} tier";
                    _cloudMessageSeverity = Severity.Success;
                    Snackbar.Add($"Connected to ET Ducky Cloud - {_cloudTierName} tier", Severity.Success);
                }
                else
                {
                    // A null result is handled the same way as an invalid one.
                    _cloudStatusMessage = "Invalid license key";
                    _cloudMessageSeverity = Severity.Error;
                }
            }
            catch (Exception ex)
            {
                _cloudStatusMessage = $"Connection failed: {ex.Message}";
                _cloudMessageSeverity = Severity.Error;
                Snackbar.Add($"Connection failed: {ex.Message}", Severity.Error);
            }
            finally
            {
                // Clears the in-progress flag on a valid result, a rejection or an exception
                // alike.
                _isConnecting = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Sets up bring-your-own-key use. It checks inputs, writes the key and provider choices to
        /// Preferences, copies the key into the matching AIProviders section, saves settings.json
        /// and re-initializes AIService.
        /// </summary>
        private async Task SaveByokKey()
        {
            if (string.IsNullOrWhiteSpace(_userApiKey))
            {
                _cloudStatusMessage = "Please enter your API key";
                _cloudMessageSeverity = Severity.Warning;
                return;
            }

            // Validate provider-specific fields
            if (_selectedByokProvider == "Copilot" && string.IsNullOrWhiteSpace(_azureEndpoint))
            {
                _cloudStatusMessage = "Please enter your Azure endpoint";
                _cloudMessageSeverity = Severity.Warning;
                return;
            }

            _isSavingByok = true;
            StateHasChanged();

            try
            {
                // Keep the legacy pseudo-license so anything still gated on
                // CloudClient.ValidateLicense* sees a populated value.
                _cloudLicenseKey = $"BYOK-{_selectedByokProvider.ToUpper()}-{Guid.NewGuid().ToString("N").Substring(0, 12).ToUpper()}";

                // These Preferences writes happen before settings.json is saved. If that save
                // throws, Preferences already hold the new values while the page reports a setup
                // failure.
                Microsoft.Maui.Storage.Preferences.Set("CloudAPI_UserApiKey", _userApiKey);
                Microsoft.Maui.Storage.Preferences.Set("CloudAPI_LicenseKey", _cloudLicenseKey);
                Microsoft.Maui.Storage.Preferences.Set("CloudAPI_ByokProvider", _selectedByokProvider);

                // Copilot also persists the Azure endpoint and the Azure
                // deployment (used as the model name).
                if (_selectedByokProvider == "Copilot")
                {
                    Microsoft.Maui.Storage.Preferences.Set("CloudAPI_AzureEndpoint", _azureEndpoint);
                    Microsoft.Maui.Storage.Preferences.Set("CloudAPI_AzureDeployment", _azureDeployment);
                }

                // Enable the selected provider in settings with the user's key
                if (_selectedByokProvider == "Claude")
                {
                    _settings.AIProviders.Claude.Enabled = true;
                    // StripNonPrintableAscii keeps only characters 0x21–0x7E, so ordinary spaces, tabs
                    // and line breaks are removed too. For example, " sk-ab c\n" becomes "sk-abc",
                    // and null becomes "". Preferences above still hold the key exactly as typed.
                    _settings.AIProviders.Claude.ApiKey = StripNonPrintableAscii(_userApiKey);
                }
                else if (_selectedByokProvider == "ChatGPT")
                {
                    _settings.AIProviders.ChatGPT.Enabled = true;
                    _settings.AIProviders.ChatGPT.ApiKey = StripNonPrintableAscii(_userApiKey);
                }
                else if (_selectedByokProvider == "Copilot")
                {
                    _settings.AIProviders.Copilot.Enabled = true;
                    // In this branch the key goes into settings as typed, without StripNonPrintableAscii.
                    _settings.AIProviders.Copilot.ApiKey = _userApiKey;
                    _settings.AIProviders.Copilot.Endpoint = _azureEndpoint;
                    _settings.AIProviders.Copilot.Model = _azureDeployment;
                }

                // Persist to settings.json
                await SettingsService.SaveSettingsAsync(_settings);

                // Refresh AIService with new settings so the chat tab sees the change immediately
                AIService.Initialize(_settings.AIProviders);

                // Reached only after the save and re-initialization succeed. On an exception the
                // earlier connection state stays, except _cloudLicenseKey, which has already been
                // replaced.
                _isCloudConnected = true;
                _cloudTierName = $"Free (BYOK - {_selectedByokProvider})";
                _showByokSetup = false;

                _cloudStatusMessage = "BYOK setup complete! You can now use AI analysis with your own API key.";
                _cloudMessageSeverity = Severity.Success;
                Snackbar.Add("BYOK configured successfully!", Severity.Success);
            }
            catch (Exception ex)
            {
                _cloudStatusMessage = $"Setup failed: {ex.Message}";
                _cloudMessageSeverity = Severity.Error;
            }
            finally
            {
                _isSavingByok = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Clears the cloud fields and removes all five CloudAPI_ preferences. AIProviders in
        /// settings and _selectedByokProvider are not changed, so a BYOK key copied into settings
        /// remains there.
        /// </summary>
        private void DisconnectFromCloud()
        {
            _isCloudConnected = false;
            _cloudQuotaInfo = null;
            _cloudLicenseKey = string.Empty;
            _userApiKey = string.Empty;
            _azureEndpoint = string.Empty;
            _azureDeployment = string.Empty;
            _cloudTierName = "Free";
            
            Microsoft.Maui.Storage.Preferences.Remove("CloudAPI_LicenseKey");
            Microsoft.Maui.Storage.Preferences.Remove("CloudAPI_UserApiKey");
            Microsoft.Maui.Storage.Preferences.Remove("CloudAPI_ByokProvider");
            Microsoft.Maui.Storage.Preferences.Remove("CloudAPI_AzureEndpoint");
            Microsoft.Maui.Storage.Preferences.Remove("CloudAPI_AzureDeployment");
            
            _cloudStatusMessage = "Disconnected from Cloud API";
            _cloudMessageSeverity = Severity.Info;
            Snackbar.Add("Disconnected from Cloud API", Severity.Info);
            StateHasChanged();
        }

        /// <summary>
        /// Returns 0 when there is no quota, sessions are unlimited or the limit is zero, which
        /// also avoids dividing by zero. For example, 45 sessions used of 60 gives 75.
        /// </summary>
        private double GetSessionsPercentage()
        {
            if (_cloudQuotaInfo == null || _cloudQuotaInfo.IsUnlimitedSessions || _cloudQuotaInfo.SessionLimit == 0)
                return 0;
            return (_cloudQuotaInfo.SessionsUsed / (double)_cloudQuotaInfo.SessionLimit) * 100;
        }

        /// <summary>
        /// Same rules as the sessions percentage, applied to queries; 9 used of 10 gives 90.
        /// </summary>
        private double GetQueryPercentage()
        {
            if (_cloudQuotaInfo == null || _cloudQuotaInfo.IsUnlimitedQueries || _cloudQuotaInfo.QueryLimit == 0)
                return 0;
            return (_cloudQuotaInfo.QueriesUsed / (double)_cloudQuotaInfo.QueryLimit) * 100;
        }

        /// <summary>
        /// 90 or more is Error, 75 up to 90 is Warning, and below 75 is Success. Exactly 75 is
        /// Warning, and the unlimited case (0) is Success.
        /// </summary>
        private Color GetSessionsColor()
        {
            var pct = GetSessionsPercentage();
            return pct >= 90 ? Color.Error : pct >= 75 ? Color.Warning : Color.Success;
        }

        private Color GetQueryColor()
        {
            var pct = GetQueryPercentage();
            return pct >= 90 ? Color.Error : pct >= 75 ? Color.Warning : Color.Success;
        }

        /// <summary>
        /// N0 adds group separators for the current culture and drops decimals, so 12345 becomes
        /// "12,345 queries" under an en-US culture.
        /// </summary>
        private string FormatQueries(int queries)
        {
            return $"{queries:N0} queries";
        }

        // Styles each provider paper differently when the user has flipped its
        // toggle on, via the provider-enabled CSS class.
        private string GetProviderPaperClass(bool isEnabled)
            => isEnabled ? "pa-3 provider-enabled" : "pa-3";

        /// <summary>
        /// Strip every non-printable, non-ASCII character from a credential.
        /// Used at persistence time so a key pasted out of Word/Outlook
        /// (smart quotes, em-dashes, non-breaking spaces, etc.) doesn't end
        /// up serialised as raw UTF-8 → fails to round-trip through
        /// JsonSerializer → response.Content.ReadAsStringAsync throws
        /// "Character decoding failed".
        /// </summary>
        private static string StripNonPrintableAscii(string? s)
            => System.Text.RegularExpressions.Regex.Replace(s ?? "", @"[^\x21-\x7E]", "");

        /// <summary>
        /// Writes the working copy, re-initializes AIService from it, then reloads through
        /// LoadSettings so the page shows what SettingsService returns. On failure the in-memory
        /// edits stay and an error snackbar appears.
        /// </summary>
        private async Task SaveSettings()
        {
            try
            {
                await SettingsService.SaveSettingsAsync(_settings);
                
                // Refresh AIService with new settings
                AIService.Initialize(_settings.AIProviders);
                
                Snackbar.Add("Settings saved successfully!", Severity.Success);
                
                // Reload settings to ensure UI reflects saved values
                LoadSettings();
            }
            catch (Exception ex)
            {
                Snackbar.Add($"Error saving settings: {ex.Message}", Severity.Error);
            }
        }

        /// <summary>
        /// Only the theme flag is changed, but SaveSettingsAsync writes the whole working copy, so
        /// any unsaved toggle edits on the page are written too. AIService is not re-initialized
        /// here.
        /// </summary>
        private async Task OnDarkModeChanged(bool darkMode)
        {
            _settings.DarkMode = darkMode;

            try
            {
                await SettingsService.SaveSettingsAsync(_settings);
            }
            catch (Exception ex)
            {
                Snackbar.Add($"Error saving theme preference: {ex.Message}", Severity.Error);
            }
        }

        /// <summary>
        /// Bulk-toggle the safe providers on (everything except the high-volume
        /// kernel ones: memory, thread, context switch and system call). The
        /// change applies to the in-memory settings; it is written to disk when
        /// the user saves.
        /// </summary>
        private void EnableAllProviders()
        {
            // The four high-volume kernel toggles are not assigned, so any of them that were
            // already on stay on. All nineteen user-mode toggles are turned on.
            _settings.Monitoring.EnableFileSystem     = true;
            _settings.Monitoring.EnableRegistry       = true;
            _settings.Monitoring.EnableProcess        = true;
            _settings.Monitoring.EnableNetwork        = true;
            _settings.Monitoring.EnableDisk           = true;
            _settings.Monitoring.EnableImageLoad      = true;
            _settings.Monitoring.EnablePower          = true;
            _settings.Monitoring.Providers.EnableDotNetRuntime     = true;
            _settings.Monitoring.Providers.EnableDotNetExceptions  = true;
            _settings.Monitoring.Providers.EnableDotNetGC          = true;
            _settings.Monitoring.Providers.EnableDotNetJIT         = true;
            _settings.Monitoring.Providers.EnableDNSClient         = true;
            _settings.Monitoring.Providers.EnableWinHTTP           = true;
            _settings.Monitoring.Providers.EnableWinInet           = true;
            _settings.Monitoring.Providers.EnableGroupPolicy       = true;
            _settings.Monitoring.Providers.EnableWindowsUpdate     = true;
            _settings.Monitoring.Providers.EnableWMI               = true;
            _settings.Monitoring.Providers.EnableRDP               = true;
            _settings.Monitoring.Providers.EnableWindowsDefender   = true;
            _settings.Monitoring.Providers.EnableFirewall          = true;
            _settings.Monitoring.Providers.EnableLSASS             = true;
            _settings.Monitoring.Providers.EnableAppLocker         = true;
            _settings.Monitoring.Providers.EnableUSB               = true;
            _settings.Monitoring.Providers.EnableWiFi              = true;
            _settings.Monitoring.Providers.EnableBluetooth         = true;
            _settings.Monitoring.Providers.EnableStorage           = true;

            Snackbar.Add("Safe providers enabled", Severity.Success);
            StateHasChanged();
        }

        /// <summary>
        /// Bulk-toggle every provider off, including the kernel-level ones. The
        /// change applies to the in-memory settings; it is written to disk when
        /// the user saves.
        /// </summary>
        private void DisableAllProviders()
        {
            // Covers all eleven kernel and nineteen user-mode toggles; SkipOwnProcessEvents is
            // left as it is.
            _settings.Monitoring.EnableFileSystem      = false;
            _settings.Monitoring.EnableRegistry        = false;
            _settings.Monitoring.EnableProcess         = false;
            _settings.Monitoring.EnableNetwork         = false;
            _settings.Monitoring.EnableMemory          = false;
            _settings.Monitoring.EnableDisk            = false;
            _settings.Monitoring.EnableThread          = false;
            _settings.Monitoring.EnableImageLoad       = false;
            _settings.Monitoring.EnableContextSwitch   = false;
            _settings.Monitoring.EnablePower           = false;
            _settings.Monitoring.EnableSystemCall      = false;
            _settings.Monitoring.Providers.EnableDotNetRuntime     = false;
            _settings.Monitoring.Providers.EnableDotNetExceptions  = false;
            _settings.Monitoring.Providers.EnableDotNetGC          = false;
            _settings.Monitoring.Providers.EnableDotNetJIT         = false;
            _settings.Monitoring.Providers.EnableDNSClient         = false;
            _settings.Monitoring.Providers.EnableWinHTTP           = false;
            _settings.Monitoring.Providers.EnableWinInet           = false;
            _settings.Monitoring.Providers.EnableGroupPolicy       = false;
            _settings.Monitoring.Providers.EnableWindowsUpdate     = false;
            _settings.Monitoring.Providers.EnableWMI               = false;
            _settings.Monitoring.Providers.EnableRDP               = false;
            _settings.Monitoring.Providers.EnableWindowsDefender   = false;
            _settings.Monitoring.Providers.EnableFirewall          = false;
            _settings.Monitoring.Providers.EnableLSASS             = false;
            _settings.Monitoring.Providers.EnableAppLocker         = false;
            _settings.Monitoring.Providers.EnableUSB               = false;
            _settings.Monitoring.Providers.EnableWiFi              = false;
            _settings.Monitoring.Providers.EnableBluetooth         = false;
            _settings.Monitoring.Providers.EnableStorage           = false;

            Snackbar.Add("All providers disabled", Severity.Info);
            StateHasChanged();
        }

        /// <summary>
        /// Reset the provider checkboxes to default values.
        /// </summary>
        private void LoadDefaultProfile()
        {
            // Turns off the four high-volume kernel providers and the .NET GC and JIT options, and
            // turns on every other toggle. With these values EstimateEventRate gives 5610 for the
            // kernel providers plus 17 × 50 = 850, a total of 6460.
            _settings.Monitoring.EnableFileSystem      = true;
            _settings.Monitoring.EnableRegistry        = true;
            _settings.Monitoring.EnableProcess         = true;
            _settings.Monitoring.EnableNetwork         = true;
            _settings.Monitoring.EnableMemory          = false;
            _settings.Monitoring.EnableDisk            = true;
            _settings.Monitoring.EnableThread          = false;
            _settings.Monitoring.EnableImageLoad       = true;
            _settings.Monitoring.EnableContextSwitch   = false;
            _settings.Monitoring.EnablePower           = true;
            _settings.Monitoring.EnableSystemCall      = false;
            _settings.Monitoring.Providers.EnableDotNetRuntime     = true;
            _settings.Monitoring.Providers.EnableDotNetExceptions  = true;
            _settings.Monitoring.Providers.EnableDotNetGC          = false;
            _settings.Monitoring.Providers.EnableDotNetJIT         = false;
            _settings.Monitoring.Providers.EnableDNSClient         = true;
            _settings.Monitoring.Providers.EnableWinHTTP           = true;
            _settings.Monitoring.Providers.EnableWinInet           = true;
            _settings.Monitoring.Providers.EnableGroupPolicy       = true;
            _settings.Monitoring.Providers.EnableWindowsUpdate     = true;
            _settings.Monitoring.Providers.EnableWMI               = true;
            _settings.Monitoring.Providers.EnableRDP               = true;
            _settings.Monitoring.Providers.EnableWindowsDefender   = true;
            _settings.Monitoring.Providers.EnableFirewall          = true;
            _settings.Monitoring.Providers.EnableLSASS             = true;
            _settings.Monitoring.Providers.EnableAppLocker         = true;
            _settings.Monitoring.Providers.EnableUSB               = true;
            _settings.Monitoring.Providers.EnableWiFi              = true;
            _settings.Monitoring.Providers.EnableBluetooth         = true;
            _settings.Monitoring.Providers.EnableStorage           = true;
            // Unlike the bulk enable and disable actions, the default profile also sets this flag.
            _settings.Monitoring.SkipOwnProcessEvents              = true;

            Snackbar.Add("Default configuration restored", Severity.Success);
            StateHasChanged();
        }

        /// <summary>
        /// Opens the folder holding the settings file in Windows Explorer. An empty directory name
        /// is skipped, and a launch failure shows an error snackbar.
        /// </summary>
        private void OpenSettingsFolder()
        {
            try
            {
                var folder = Path.GetDirectoryName(SettingsService.GetSettingsPath());
                if (!string.IsNullOrEmpty(folder))
                {
                    System.Diagnostics.Process.Start("explorer.exe", folder);
                }
            }
            catch (Exception ex)
            {
                Snackbar.Add($"Error opening folder: {ex.Message}", Severity.Error);
            }
        }

        /// <summary>
        /// Maps the numeric tier returned by license validation to a label; any value outside 0 to
        /// 3 shows Unknown.
        /// </summary>
        private string GetTierName(int tier)
        {
            return tier switch
            {
                0 => "Free",
                1 => "Professional",
                2 => "Business",
                3 => "Enterprise",
                _ => "Unknown"
            };
        }
    }
}
