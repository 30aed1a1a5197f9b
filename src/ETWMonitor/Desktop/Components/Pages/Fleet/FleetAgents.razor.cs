/*
 * Lists the active organisation's agents on a Blazor page. It loads them from the fleet API once
 * sign-in and org selection are ready, and again whenever the active org changes or an agent is
 * deleted. LoadAgents is the single path that refreshes the list and its distinct-tag count, and
 * it reports failures through snackbars. A search string filters the list client-side, and static
 * helpers turn each agent's status, CPU, memory and last-seen time into styles and text.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using EtwMonitor.Desktop.Services;

namespace EtwMonitor.Desktop.Components.Pages.Fleet;

[Route("/fleet/agents")]
public partial class FleetAgents : ComponentBase, IDisposable
{
    [Inject] private IDialogService DialogService { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private OrgSelectionService OrgService { get; set; } = null!;
    [Inject] private FleetApiService Api { get; set; } = null!;

    private const string Th = "color: #6B7280; font-size: 0.75rem; font-weight: 800; text-transform: uppercase; letter-spacing: 0.06em;";

    private string _search = "";
    private List<AgentDto> _agents = new();
    private bool _loading;
    private int _uniqueTagCount;

    /// <summary>
    /// Matches the search case-insensitively against the server name or any tag; agents with null
    /// Tags can match only by name.
    /// </summary>
    private IEnumerable<AgentDto> FilteredAgents =>
        string.IsNullOrWhiteSpace(_search) ? _agents :
        _agents.Where(a => a.ServerName.Contains(_search, StringComparison.OrdinalIgnoreCase) ||
                           (a.Tags?.Any(t => t.Contains(_search, StringComparison.OrdinalIgnoreCase)) ?? false));

    protected override async Task OnInitializedAsync()
    {
        OrgService.ActiveOrgChanged += OnOrgChanged;
        // Short-circuits, so the org wait is skipped entirely when not authenticated and nothing
        // loads.
        var ready = Api.IsAuthenticated && await OrgService.EnsureInitializedAsync(10000);
        if (ready)
            await LoadAgents();
    }

    private void OnOrgChanged(object? sender, EventArgs e)
    {
        // The event can arrive outside the renderer's context, so the reload and re-render run
        // through InvokeAsync; the returned task is not awaited.
        _ = InvokeAsync(async () => { await LoadAgents(); StateHasChanged(); });
    }

    // A page left stops following org changes.
    public void Dispose() => OrgService.ActiveOrgChanged -= OnOrgChanged;

    private async Task LoadAgents()
    {
        _loading = true;
        // Renders the loading state before the await so the indicator shows during the request.
        StateHasChanged();
        try
        {
            // On either caught exception this assignment never happens, so the previous list and
            // tag count stay on screen.
            _agents = await Api.OrgGetAsync<List<AgentDto>>("/api/agents");
            _uniqueTagCount = _agents.SelectMany(a => a.Tags ?? Array.Empty<string>()).Distinct().Count();
        }
        catch (UnauthorizedAccessException)
        {
            Snackbar.Add("Please sign in to view agents.", Severity.Warning);
        }
        catch (FleetApiException ex)
        {
            Snackbar.Add($"Failed to load agents: {ex.Message}", Severity.Error);
        }
        finally { _loading = false; }
    }

    private void OpenAgentDetail(AgentDto agent) { }

    private void OpenLiveSession(AgentDto agent) { }

    private async Task ConfirmDeleteAgent(AgentDto agent)
    {
        var dialog = await DialogService.ShowAsync<MudMessageBox>("Delete Agent", new DialogParameters<MudMessageBox>
        {
            { x => x.Message, $"Remove '{agent.ServerName}' from your fleet? This cannot be undone." },
            { x => x.YesText, "Delete" },
            { x => x.CancelText, "Cancel" }
        });
        var result = await dialog.Result;
        // A null result or a cancelled dialog returns without deleting anything.
        if (result == null || result.Canceled) return;

        try
        {
            await Api.OrgDeleteAsync($"/api/agents/{agent.AgentId}");
            Snackbar.Add($"{agent.ServerName} removed.", Severity.Success);
            await LoadAgents();
        }
        catch (FleetApiException ex)
        {
            Snackbar.Add($"Delete failed: {ex.Message}", Severity.Error);
        }
    }

    private static string OnlineChip(bool on) => on
        ? "background: rgba(16,185,129,0.15); color: #10b981; border: 1px solid rgba(16,185,129,0.3); font-weight: 700; font-size: 0.78rem;"
        : "background: rgba(239,68,68,0.15); color: #ef4444; border: 1px solid rgba(239,68,68,0.3); font-weight: 700; font-size: 0.78rem;";

    /// <summary>
    /// A null value fails both comparisons and falls through to the neutral color; for example, 75
    /// gives amber and 81 gives red.
    /// </summary>
    private static string CpuColor(double? v) => v > 80 ? "#ef4444" : v > 60 ? "#f59e0b" : "#E8EBF0";
    private static string MemColor(double? v) => v > 85 ? "#ef4444" : v > 70 ? "#f59e0b" : "#E8EBF0";
    private static string Pct(double? v) => v.HasValue ? $"{v:F1}%" : "—";
    private static string TimeAgo(DateTime? dt)
    {
        if (dt == null) return "Never";
        // Whole minutes since dt, truncated by the cast and measured against UtcNow.
        var ago = (int)(DateTime.UtcNow - dt.Value).TotalMinutes;
        if (ago < 1) return "Just now";
        if (ago < 60) return $"{ago}m ago";
        var h = ago / 60;
        // For example, 1500 minutes gives 25 hours, which shows as "1d ago"; 90 minutes shows "1h
        // ago".
        return h < 24 ? $"{h}h ago" : $"{h / 24}d ago";
    }

    public class AgentDto
    {
        public string AgentId { get; set; } = "";
        public string ServerName { get; set; } = "";
        public bool IsOnline { get; set; }
        public string? AgentVersion { get; set; }
        public double? CpuPercent { get; set; }
        public double? MemoryPercent { get; set; }
        public string[]? Tags { get; set; }
        public DateTime? LastSeen { get; set; }
    }
}
