using EtwMonitor.Desktop.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;

namespace EtwMonitor.Desktop.Components.Pages.Fleet
{
    public partial class FleetTokens : ComponentBase, IDisposable
    {
        [Inject] private IJSRuntime      JS           { get; set; } = null!;
        [Inject] private ISnackbar       Snackbar     { get; set; } = null!;
        [Inject] private OrgSelectionService OrgService{ get; set; } = null!;
        [Inject] private FleetApiService Api          { get; set; } = null!;

        private List<TokenDto> _tokens = new();
        private bool _loading;

        // ── Create form ───────────────────────────────────────────────────────
        private bool   _showCreate;
        private bool   _creating;
        private string _newName             = "";
        private int?   _newMaxAgents        = null;
        private int?   _newExpiresInDays    = 30;
        private bool   _newPublicDownload   = false;

        // ── Reveal panel (once) ───────────────────────────────────────────────
        private TokenRevealDto? _revealToken;

        // ── Script panel ──────────────────────────────────────────────────────
        private TokenDto?  _scriptToken;

        private const string PreStyle =
            "background: rgba(0,0,0,0.35); border: 1px solid var(--mud-palette-lines-default); border-radius: 8px; padding: 1rem; " +
            "font-family: 'Cascadia Code', monospace; font-size: 0.82rem; color: var(--mud-palette-text-primary); overflow-x: auto; white-space: pre-wrap; margin-top: 1rem;";

        // ── Lifecycle ─────────────────────────────────────────────────────────
        protected override async Task OnInitializedAsync()
        {
            OrgService.ActiveOrgChanged += OnOrgChanged;
            if (Api.IsAuthenticated && await OrgService.EnsureInitializedAsync())
                await LoadTokens();
        }

        private void OnOrgChanged(object? sender, EventArgs e)
            => InvokeAsync(async () => { await LoadTokens(); StateHasChanged(); });

        // ── Data ──────────────────────────────────────────────────────────────
        private async Task LoadTokens()
        {
            _loading = true;
            _tokens = new();
            try
            {
                var resp = await Api.OrgGetAsync<TokenListResponse>("/api/agent-tokens/list");
                _tokens = resp?.Tokens ?? new();
            }
            catch (FleetApiException ex) { Snackbar.Add("Failed to load tokens: " + ex.Message, Severity.Error); }
            _loading = false;
        }

        // A page left stops following org changes.
        public void Dispose() => OrgService.ActiveOrgChanged -= OnOrgChanged;

        // ── Create ────────────────────────────────────────────────────────────
        private void OpenCreateForm()
        {
            _showCreate            = true;
            _newName               = "";
            _newMaxAgents          = null;
            _newExpiresInDays      = 30;
            _newPublicDownload     = false;
            _revealToken           = null;
        }

        private async Task CreateToken()
        {
            if (string.IsNullOrWhiteSpace(_newName))
            {
                Snackbar.Add("Token name is required", Severity.Warning);
                return;
            }

            _creating = true;
            try
            {
                var orgId = OrgService.ActiveOrg?.Id ?? "";
                _revealToken = await Api.OrgPostAsync<TokenRevealDto>("/api/agent-tokens/create", new
                {
                    name               = _newName,
                    maxAgents          = _newMaxAgents,
                    expiresInDays      = _newExpiresInDays,
                    orgId,
                    allowPublicDownload = _newPublicDownload,
                });
                _showCreate  = false;
                Snackbar.Add($"Token '{_revealToken.Name}' created — copy it now!", Severity.Success);
                await LoadTokens();
            }
            catch (FleetApiException ex) { Snackbar.Add("Create failed: " + ex.Message, Severity.Error); }
            _creating = false;
        }

        // ── Revoke ────────────────────────────────────────────────────────────
        private async Task RevokeToken(TokenDto t)
        {
            var confirmed = await JS.InvokeAsync<bool>("confirm",
                $"Revoke \"{t.Name}\"?\n\nExisting registered agents keep working, but no new agents can use this token.");
            if (!confirmed) return;

            try
            {
                await Api.OrgPostAsync($"/api/agent-tokens/{t.Id}/revoke", new { });
                Snackbar.Add($"Token \"{t.Name}\" revoked", Severity.Success);
                await LoadTokens();
            }
            catch (FleetApiException ex) { Snackbar.Add(ex.Message, Severity.Error); }
        }

        // ── Delete ────────────────────────────────────────────────────────────
        private async Task DeleteToken(TokenDto t)
        {
            var confirmed = await JS.InvokeAsync<bool>("confirm",
                $"Permanently delete \"{t.Name}\"?\n\nThis cannot be undone. Agents already registered are not affected.");
            if (!confirmed) return;

            try
            {
                await Api.OrgDeleteAsync($"/api/agent-tokens/{t.Id}");
                _tokens.Remove(t);
                if (_scriptToken == t) _scriptToken = null;
                Snackbar.Add($"Token \"{t.Name}\" deleted", Severity.Success);
            }
            catch (FleetApiException ex) { Snackbar.Add(ex.Message, Severity.Error); }
        }

        // ── Download installer ────────────────────────────────────────────────
        private bool _downloading;

        private async Task DownloadInstaller(TokenDto t)
        {
            _downloading = true;
            try
            {
                var bearer  = await Api.GetRawBearerToken();
                var apiBase = Environment.GetEnvironmentVariable("ETWMONITOR_API_BASE") ?? "https://api.agent-portal.example";
                var url     = $"{apiBase}/api/agent-tokens/{t.Id}/installer";
                var safeName = t.Name.Replace(" ", "_");
                await JS.InvokeVoidAsync("ETDucky_DownloadBlob", url, bearer, $"ETDucky_Installer_{safeName}.exe");
            }
            catch (Exception ex)
            {
                Snackbar.Add("Download failed: " + ex.Message, Severity.Error);
            }
            _downloading = false;
        }

        private async Task DownloadInstaller(TokenRevealDto t)
        {
            // Reuse same download via token ID
            await DownloadInstaller(new TokenDto { Id = t.Id, Name = t.Name, IsActive = true, HasInstaller = true });
        }

        private async Task CopyPublicLink(TokenDto t)
        {
            var link = $"https://api.agent-portal.example/api/agent-tokens/{t.Id}/installer/public";
            await Copy(link);
        }
        private async Task Copy(string text)
        {
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", text);
            Snackbar.Add("Copied!", Severity.Success);
        }

        // ── Helpers ───────────────────────────────────────────────────────────
        private static (string Label, string Color) TokenStatus(TokenDto t)
        {
            if (t.IsRevoked) return ("Revoked",       "#ef4444");
            if (t.IsExpired) return ("Expired",        "#f59e0b");
            if (t.MaxAgents.HasValue && t.UsedAgents >= t.MaxAgents.Value) return ("Limit Reached", "#f59e0b");
            if (!t.IsActive) return ("Inactive",       "#6B7280");
            return ("Active",          "#10b981");
        }

        private static string TimeAgo(DateTime dt)
        {
            var s = (int)(DateTime.UtcNow - dt.ToUniversalTime()).TotalSeconds;
            if (s < 60)    return "Just now";
            if (s < 3600)  return $"{s / 60}m ago";
            if (s < 86400) return $"{s / 3600}h ago";
            return $"{s / 86400}d ago";
        }

        private static string PsScript(TokenDto t) => @$"$token    = ""{t.Prefix}...""   # use the full token from the reveal dialog
$installer = ""$env:TEMP\ETDucky_Setup.exe""
Invoke-WebRequest -Uri ""https://www.agent-portal.example/downloads/ETDucky_Setup.exe"" -OutFile $installer
Start-Process $installer -ArgumentList ""/VERYSILENT /REG_TOKEN=$token"" -Wait -Verb RunAs";

        private static string SilentScript(TokenDto t) => @$"ETDucky_Setup.exe /VERYSILENT /REG_TOKEN=<FULL_TOKEN>";

        private static string MecmScript(TokenDto t) => @$"# MECM / Intune — Application Install command:
ETDucky_Setup.exe /VERYSILENT /REG_TOKEN=<FULL_TOKEN>

# Detection rule (Registry):
#   Key path : HKLM\SOFTWARE\ETDucky\Agent
#   Value    : Installed
#   Type     : DWORD   (expected value: 1)";

        private static string CmdScript(TokenDto t)
        {
            var url = $"https://api.agent-portal.example/api/agent-tokens/{t.Id}/installer/public";
            var file = $"ETDucky_{t.Name.Replace(" ", "_")}.exe";
            return $"cmd /c \"mkdir C:\\Temp 2>NUL & curl.exe -L \"{url}\" -o C:\\Temp\\{file} & C:\\Temp\\{file} /VERYSILENT /NORESTART\"";
        }

        // ── DTOs ──────────────────────────────────────────────────────────────
        public class TokenListResponse
        {
            public List<TokenDto> Tokens { get; set; } = new();
        }

        public class TokenDto
        {
            public int      Id                  { get; set; }
            public string   Name                { get; set; } = "";
            public string   Prefix              { get; set; } = "";
            public int?     MaxAgents           { get; set; }
            public int      UsedAgents          { get; set; }
            public bool     IsActive            { get; set; }
            public bool     IsExpired           { get; set; }
            public bool     IsRevoked           => RevokedAt.HasValue;
            public bool     HasInstaller        { get; set; }
            public bool     AllowPublicDownload { get; set; }
            public DateTime CreatedAt           { get; set; }
            public DateTime? ExpiresAt          { get; set; }
            public DateTime? LastUsedAt         { get; set; }
            public DateTime? RevokedAt          { get; set; }
        }

        public class TokenRevealDto
        {
            public int      Id                  { get; set; }
            public string   Token               { get; set; } = "";
            public string   Prefix              { get; set; } = "";
            public string   Name                { get; set; } = "";
            public int?     MaxAgents           { get; set; }
            public bool     HasInstaller        { get; set; }
            public bool     AllowPublicDownload { get; set; }
            public DateTime? ExpiresAt          { get; set; }
            public DateTime  CreatedAt          { get; set; }
        }
    }
}
