/*
 * Renders the organization fleet dashboard at "/fleet" by building the Blazor render tree by hand
 * with MudBlazor components. It shows summary cards, an agent table and status side panels, and
 * lets the user start single-agent or multi-agent sessions. OnInitializedAsync subscribes to
 * organization changes and loads data through Refresh, which fills _summary and _fleetRows from
 * two report endpoints; every later org switch triggers Refresh again. Row clicks and checkbox
 * buttons add or remove agent ids in _selectedAgents, which drives row highlighting, the selection
 * banner and the multi-session button. Launch handlers set _launching to disable the row actions,
 * post to a session endpoint and navigate to the returned session id.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using EtwMonitor.Desktop.Components.Shared.Fleet;
using EtwMonitor.Desktop.Services;

namespace EtwMonitor.Desktop.Components.Pages.Fleet;

[Route("/fleet")]
public class FleetDashboard : ComponentBase, IDisposable
{
    /// <summary>
    /// Filled by Refresh from the summary report; the stat cards render only TotalAgents,
    /// ActiveAgents, EventsToday and Correlations24h.
    /// </summary>
    public class SummaryDto
    {
        public int ActiveAgents { get; set; }
        public int TotalAgents { get; set; }
        public long EventsToday { get; set; }
        public int ActiveLiveSessions { get; set; }
        public int Correlations24h { get; set; }
        public int Patterns24h { get; set; }
    }

    /// <summary>
    /// One table row per agent from the fleet-overview report. Status defaults to "Offline", so a
    /// row without a status gets disabled action buttons, a red dot and the Offline count. A null
    /// CpuPercent or MemoryPercent shows as a dash, and a null LastSeen shows as "Never".
    /// </summary>
    public class FleetRowDto
    {
        public string AgentId { get; set; } = "";
        public string ServerName { get; set; } = "";
        public string Status { get; set; } = "Offline";
        public string? AgentVersion { get; set; }
        public double? CpuPercent { get; set; }
        public double? MemoryPercent { get; set; }
        public DateTime? LastSeen { get; set; }
    }

    /// <summary>
    /// Only the session id is read from each launch response, and it becomes the last segment of
    /// the navigation URL.
    /// </summary>
    public class SessionStartDto
    {
        public string SessionId { get; set; } = "";
    }

    [Inject] private IDialogService DialogService { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private OrgSelectionService OrgService { get; set; } = default!;
    /// <summary>
    /// Every data and launch call goes through this service. IsAuthenticated gates both rendering
    /// and loading. Failures are caught only as FleetApiException and turned into snackbar
    /// messages.
    /// </summary>
    [Inject] private FleetApiService Api { get; set; } = default!;

    /// <summary>
    /// Starts as an empty DTO so the cards render zeros before the first load completes or when it
    /// fails.
    /// </summary>
    private SummaryDto _summary = new();
    private List<FleetRowDto> _fleetRows = new();
    /// <summary>
    /// _loading shows the progress bar and disables Refresh. _launching disables the per-row
    /// session buttons and the multi-session button while a launch request is in flight.
    /// </summary>
    private bool _loading;
    private bool _launching;

    /// <summary>
    /// Shared inline style for every table header cell, applied by RenderHeaderCell.
    /// </summary>
    private const string Th = "color: #6B7280; font-size: 0.75rem; font-weight: 800; text-transform: uppercase; letter-spacing: 0.06em;";

    /// <summary>
    /// SVG markup strings passed directly as MudBlazor Icon parameters, reused across the header,
    /// table rows, stat cards and the Session Types panel.
    /// </summary>
    private const string HubIcon = "<rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M8.4,18.2C8.78,18.7,9,19.32,9,20c0,1.66-1.34,3-3,3s-3-1.34-3-3s1.34-3,3-3c0.44,0,0.85,0.09,1.23,0.26l1.41-1.77 c-0.92-1.03-1.29-2.39-1.09-3.69l-2.03-0.68C4.98,11.95,4.06,12.5,3,12.5c-1.66,0-3-1.34-3-3s1.34-3,3-3s3,1.34,3,3 c0,0.07,0,0.14-0.01,0.21l2.03,0.68c0.64-1.21,1.82-2.09,3.22-2.32l0-2.16C9.96,5.57,9,4.4,9,3c0-1.66,1.34-3,3-3s3,1.34,3,3 c0,1.4-0.96,2.570-2.25,2.91v2.16c1.4,0.23,2.58,1.11,3.22,2.32l2.03-0.68C18,9.64,18,9.57,18,9.5c0-1.66,1.34-3,3-3s3,1.34,3,3 s-1.34,3-3,3c-1.06,0-1.98-0.55-2.52-1.37l-2.03,0.68c0.2,1.29-0.16,2.65-1.09,3.69l1.41,1.77C17.15,17.09,17.56,17,18,17 c1.66,0,3,1.34,3,3s-1.34,3-3,3s-3-1.34-3-3c0-0.68,0.22-1.3,0.6-1.8l-1.41-1.77c-1.35,0.75-3.01,0.76-4.37,0L8.4,18.2z\"/>";
    private const string RefreshIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17.65 6.35C16.2 4.9 14.21 4 12 4c-4.42 0-7.99 3.58-7.99 8s3.57 8 7.99 8c3.73 0 6.84-2.55 7.73-6h-2.08c-.82 2.33-3.04 4-5.65 4-3.31 0-6-2.69-6-6s2.69-6 6-6c1.66 0 3.14.69 4.22 1.78L13 11h7V4l-2.35 2.35z\"/>";
    private const string DevicesIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M4 6h18V4H4c-1.1 0-2 .9-2 2v11H0v3h14v-3H4V6zm19 2h-6c-.55 0-1 .45-1 1v10c0 .55.45 1 1 1h6c.55 0 1-.45 1-1V9c0-.55-.45-1-1-1zm-1 9h-4v-7h4v7z\"/>";
    private const string OnlineIcon = "<path d=\"M24 24H0V0h24v24z\" fill=\"none\"/><circle cx=\"12\" cy=\"12\" r=\"8\"/>";
    private const string TimelineIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g><g><path d=\"M23,8c0,1.1-0.9,2-2,2c-0.18,0-0.35-0.02-0.51-0.07l-3.56,3.55C16.98,13.64,17,13.82,17,14c0,1.1-0.9,2-2,2s-2-0.9-2-2 c0-0.18,0.02-0.36,0.07-0.52l-2.55-2.55C10.36,10.98,10.18,11,10,11s-0.36-0.02-0.52-0.07l-4.55,4.56C4.98,15.65,5,15.82,5,16 c0,1.1-0.9,2-2,2s-2-0.9-2-2s0.9-2,2-2c0.18,0,0.35,0.02,0.51,0.07l4.56-4.55C8.02,9.36,8,9.18,8,9c0-1.1,0.9-2,2-2s2,0.9,2,2 c0,0.18-0.02,0.36-0.07,0.52l2.55,2.55C14.64,12.02,14.82,12,15,12s0.36,0.02,0.52,0.07l3.55-3.56C19.02,8.35,19,8.18,19,8 c0-1.1,0.9-2,2-2S23,6.9,23,8z\"/></g></g></g>";
    private const string VisibilityIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 4.5C7 4.5 2.73 7.61 1 12c1.73 4.39 6 7.5 11 7.5s9.27-3.11 11-7.5c-1.73-4.39-6-7.5-11-7.5zM12 17c-2.76 0-5-2.24-5-5s2.24-5 5-5 5 2.24 5 5-2.24 5-5 5zm0-8c-1.66 0-3 1.34-3 3s1.34 3 3 3 3-1.34 3-3-1.34-3-3-3z\"/>";
    private const string MonitorIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M20 3H4c-1.1 0-2 .9-2 2v10c0 1.1.9 2 2 2h6v2H8v2h8v-2h-2v-2h6c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2\"/></g>";
    private const string BuildIcon = "<path clip-rule=\"evenodd\" d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M22.7 19l-9.1-9.1c.9-2.3.4-5-1.5-6.9-2-2-5-2.4-7.4-1.3L9 6 6 9 1.6 4.7C.4 7.1.9 10.1 2.9 12.1c1.9 1.9 4.6 2.4 6.9 1.5l9.1 9.1c.4.4 1 .4 1.4 0l2.3-2.3c.5-.4.5-1.1.1-1.4z\"/>";
    private const string CheckedIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 3H5c-1.11 0-2 .9-2 2v14c0 1.1.89 2 2 2h14c1.11 0 2-.9 2-2V5c0-1.1-.89-2-2-2zm-9 14l-5-5 1.41-1.41L10 14.17l7.59-7.59L19 8l-9 9z\"/>";
    private const string UncheckedIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19 5v14H5V5h14m0-2H5c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h14c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2z\"/>";

    /// <summary>
    /// Holds the agent ids chosen for a multi-agent session. It is a set, so toggling the same id
    /// twice returns to the starting state.
    /// </summary>
    private HashSet<string> _selectedAgents = new();

    /// <summary>
    /// Sequence numbers are fixed per source position so the Blazor diff can match frames between
    /// renders. Helpers that emit several frames wrap them in OpenRegion, which lets each helper
    /// number its own frames from 0 without clashing with the caller.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Fleet Dashboard — ET Ducky")));
        builder.CloseComponent();

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "style", "padding: 0 0 2rem;");

        RenderPageHeader(builder, 4);

        // While unauthenticated, only the header and a warning render. OnInitializedAsync and
        // Refresh also return early in this state, so no data is requested.
        if (!Api.IsAuthenticated)
        {
            builder.OpenComponent<MudAlert>(5);
            builder.AddComponentParameter(6, "Severity", Severity.Warning);
            builder.AddComponentParameter(7, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Sign in to view your fleet dashboard.")));
            builder.CloseComponent();
        }
        else
        {
            if (_loading)
            {
                builder.OpenComponent<MudProgressLinear>(8);
                builder.AddComponentParameter(9, "Color", Color.Primary);
                builder.AddComponentParameter(10, "Indeterminate", true);
                builder.AddComponentParameter(11, "Style", "margin-bottom: 1rem;");
                builder.CloseComponent();
            }

            builder.OpenComponent<MudGrid>(12);
            builder.AddComponentParameter(13, "Spacing", 3);
            builder.AddComponentParameter(14, "Class", "mb-4");
            // With xs 6 and md 3, the four cards sit two per row on small screens and four per row
            // from the md breakpoint up. EventsToday is shortened by FormatNum, while the other
            // counts print in full.
            builder.AddComponentParameter(15, "ChildContent", (RenderFragment)(grid =>
            {
                RenderStatCard(grid, 0, "Total Agents", _summary.TotalAgents.ToString(), "registered", DevicesIcon, "#00B4DB");
                RenderStatCard(grid, 1, "Online Now", _summary.ActiveAgents.ToString(), "last heartbeat < 2 min", OnlineIcon, "#10b981");
                RenderStatCard(grid, 2, "Events Today", FormatNum(_summary.EventsToday), "across fleet", TimelineIcon, "#8B5CF6");
                RenderStatCard(grid, 3, "Correlations (24h)", _summary.Correlations24h.ToString(), "", HubIcon, "#f59e0b");
            }));
            builder.CloseComponent();

            // Appears from the first selected agent, while the launch button in the header needs
            // at least two. Pluralizing on the count gives "1 agent selected" and "3 agents
            // selected".
            if (_selectedAgents.Count > 0)
            {
                builder.OpenComponent<MudAlert>(16);
                builder.AddComponentParameter(17, "Severity", Severity.Info);
                builder.AddComponentParameter(18, "Class", "mb-3");
                builder.AddComponentParameter(19, "Dense", true);
                builder.AddComponentParameter(20, "ChildContent", (RenderFragment)(b =>
                {
                    b.AddContent(0, _selectedAgents.Count);
                    b.AddContent(1, " agent");
                    b.AddContent(2, _selectedAgents.Count == 1 ? "" : "s");
                    b.AddContent(3, " selected for multi-agent session. ");
                    b.OpenComponent<MudButton>(4);
                    b.AddComponentParameter(5, "Size", Size.Small);
                    // The callback is created with this as receiver, so the component re-renders
                    // after Clear and the banner, highlighting and header button all update.
                    b.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _selectedAgents.Clear()));
                    b.AddComponentParameter(7, "Style", "margin-left: 8px;");
                    b.AddComponentParameter(8, "ChildContent", (RenderFragment)(c => c.AddContent(0, "Clear")));
                    b.CloseComponent();
                }));
                builder.CloseComponent();
            }

            // The 12-column grid gives the agent table 8 columns and the side panels 4 from md up,
            // and stacks them full-width below that.
            builder.OpenComponent<MudGrid>(21);
            builder.AddComponentParameter(22, "Spacing", 3);
            builder.AddComponentParameter(23, "ChildContent", (RenderFragment)(grid =>
            {
                grid.OpenComponent<MudItem>(0);
                grid.AddComponentParameter(1, "xs", 12);
                grid.AddComponentParameter(2, "md", 8);
                grid.AddComponentParameter(3, "ChildContent", (RenderFragment)RenderAgentOverview);
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(4);
                grid.AddComponentParameter(5, "xs", 12);
                grid.AddComponentParameter(6, "md", 4);
                grid.AddComponentParameter(7, "ChildContent", (RenderFragment)RenderSidePanels);
                grid.CloseComponent();
            }));
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Called with a single caller sequence number and wrapped in a region, so the numbers 0 to 21
    /// inside cannot collide with the sequence numbers in BuildRenderTree.
    /// </summary>
    private void RenderPageHeader(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "display: flex; justify-content: space-between; align-items: flex-end; margin-bottom: 1.75rem; flex-wrap: wrap; gap: 1rem;");

        builder.OpenElement(2, "div");
        RenderText(builder, 3, "font-weight: 800; color: var(--mud-palette-text-primary); margin: 0;", "Fleet Dashboard", Typo.h4);
        RenderText(builder, 4, "color: #9CA3AF; margin-top: 4px;", "Organization-wide agent health and activity", Typo.body2);
        builder.CloseElement();

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "style", "display: flex; gap: 0.75rem; align-items: center;");
        // Shown only for two or more selected agents, matching the minimum that StartMultiSession
        // enforces.
        if (_selectedAgents.Count > 1)
        {
            builder.OpenComponent<MudButton>(7);
            builder.AddComponentParameter(8, "Variant", Variant.Filled);
            builder.AddComponentParameter(9, "Color", Color.Secondary);
            builder.AddComponentParameter(10, "StartIcon", HubIcon);
            builder.AddComponentParameter(11, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, StartMultiSession));
            builder.AddComponentParameter(12, "Disabled", _launching);
            builder.AddComponentParameter(13, "Style", "font-weight: 700;");
            builder.AddComponentParameter(14, "ChildContent", (RenderFragment)(b => b.AddContent(0, $"Multi-Agent Session ({_selectedAgents.Count})")));
            builder.CloseComponent();
        }
        builder.OpenComponent<MudButton>(15);
        builder.AddComponentParameter(16, "Variant", Variant.Outlined);
        builder.AddComponentParameter(17, "StartIcon", RefreshIcon);
        builder.AddComponentParameter(18, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Refresh));
        builder.AddComponentParameter(19, "Size", Size.Small);
        // Disabling the button during a load prevents a second overlapping Refresh from the UI.
        // Org-change refreshes bypass this button.
        builder.AddComponentParameter(20, "Disabled", _loading);
        builder.AddComponentParameter(21, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Refresh")));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Passed as a RenderFragment into the grid. It reads _fleetRows and _selectedAgents at render
    /// time, so it always reflects the latest refresh and selection.
    /// </summary>
    private void RenderAgentOverview(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Style", "background: var(--mud-palette-surface); border: 1px solid var(--mud-palette-lines-default); border-radius: 12px; overflow: hidden;");
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenElement(0, "div");
            paper.AddAttribute(1, "style", "padding: 1rem 1.25rem; border-bottom: 1px solid var(--mud-palette-lines-default); display: flex; justify-content: space-between; align-items: center;");
            RenderText(paper, 2, "font-weight: 700; color: var(--mud-palette-text-primary);", "Agent Overview");
            RenderText(paper, 3, "color: #6B7280; font-size: 0.78rem;", "Click row to select for multi-agent session");
            paper.CloseElement();

            paper.OpenComponent<MudTable<FleetRowDto>>(4);
            paper.AddComponentParameter(5, "Items", _fleetRows);
            paper.AddComponentParameter(6, "Dense", true);
            paper.AddComponentParameter(7, "Hover", true);
            paper.AddComponentParameter(8, "Style", "background: transparent;");
            // RowClass is evaluated per row on each render, so selection changes re-highlight rows
            // without rebuilding _fleetRows.
            paper.AddComponentParameter(9, "RowClassFunc", new Func<FleetRowDto, int, string>(RowClass));
            // Clicking anywhere on a row toggles its selection through the same path as the
            // checkbox action button.
            paper.AddComponentParameter(10, "OnRowClick", EventCallback.Factory.Create<TableRowClickEventArgs<FleetRowDto>>(this, ToggleSelect));
            paper.AddComponentParameter(11, "HeaderContent", (RenderFragment)(header =>
            {
                RenderHeaderCell(header, 0, "Server");
                RenderHeaderCell(header, 1, "CPU");
                RenderHeaderCell(header, 2, "Memory");
                RenderHeaderCell(header, 3, "Last Seen");
                RenderHeaderCell(header, 4, "Sessions");
            }));
            // The outer lambda takes the row and returns the fragment that emits that row's five
            // MudTd cells, in the same order as the five header cells.
            paper.AddComponentParameter(12, "RowTemplate", (RenderFragment<FleetRowDto>)(row => cells => RenderAgentRow(cells, row)));
            // Rendered by MudTable when _fleetRows is empty, including before the first load and
            // after a failed one.
            paper.AddComponentParameter(13, "NoRecordsContent", (RenderFragment)(empty =>
            {
                empty.OpenComponent<_EmptyState>(0);
                empty.AddComponentParameter(1, "Icon", DevicesIcon);
                empty.AddComponentParameter(2, "Color", "#4A5568");
                empty.AddComponentParameter(3, "Title", "No agents yet");
                empty.AddComponentParameter(4, "Subtitle", "Deploy an agent to get started");
                empty.CloseComponent();
            }));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Emits cells in header order: server with status dot, CPU, memory, last seen, then the action
    /// buttons. Colors come from the threshold helpers below.
    /// </summary>
    private void RenderAgentRow(RenderTreeBuilder builder, FleetRowDto row)
    {
        builder.OpenComponent<MudTd>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenElement(0, "div");
            cell.AddAttribute(1, "style", "display: flex; align-items: center; gap: 6px;");
            cell.OpenElement(2, "span");
            cell.AddAttribute(3, "style", "color: " + StatusColor(row.Status) + "; font-size: 10px;");
            cell.AddContent(4, "●");
            cell.CloseElement();
            RenderText(cell, 5, "font-weight: 700; color: var(--mud-palette-text-primary); font-size: 0.88rem;", row.ServerName);
            cell.CloseElement();
        }));
        builder.CloseComponent();

        RenderValueCell(builder, 2, "color: " + CpuColor(row.CpuPercent) + "; font-size: 0.85rem; font-weight: 600;", Pct(row.CpuPercent));
        RenderValueCell(builder, 3, "color: " + MemColor(row.MemoryPercent) + "; font-size: 0.85rem; font-weight: 600;", Pct(row.MemoryPercent));
        RenderValueCell(builder, 4, "color: #6B7280; font-size: 0.82rem;", TimeAgo(row.LastSeen));

        builder.OpenComponent<MudTd>(5);
        builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(cell =>
        {
            // Computed inside the cell fragment, so it picks up the current Status and _launching
            // on each render. For example, a "Stale" agent keeps its session buttons enabled,
            // while an "Offline" one does not.
            var unavailable = row.Status == "Offline" || _launching;
            var selected = _selectedAgents.Contains(row.AgentId);

            cell.OpenElement(0, "div");
            cell.AddAttribute(1, "style", "display: flex; gap: 4px;");
            RenderActionButton(cell, 2, "Live Session — real-time ETW event monitoring", VisibilityIcon,
                "color: #10b981; padding: 4px;", unavailable,
                EventCallback.Factory.Create<MouseEventArgs>(this, () => StartLiveSession(row)));
            RenderActionButton(cell, 3, "Remote Desktop — view and control the agent machine", MonitorIcon,
                "color: #00B4DB; padding: 4px;", unavailable,
                EventCallback.Factory.Create<MouseEventArgs>(this, () => StartRemoteDesktop(row)));
            RenderActionButton(cell, 4, "Run troubleshooting — ticket-driven or describe issue", BuildIcon,
                "color: #f59e0b; padding: 4px;", unavailable,
                EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenRunTroubleshooting(row)));
            // The selection toggle ignores Offline status and _launching. It is disabled only when
            // the row has no AgentId, since an empty id cannot be put in the set.
            RenderActionButton(cell, 5, "Add to / remove from multi-agent session", selected ? CheckedIcon : UncheckedIcon,
                selected ? "color: #8B5CF6; padding: 4px;" : "color: #4A5568; padding: 4px;", string.IsNullOrEmpty(row.AgentId),
                EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleSelectById(row.AgentId)));
            cell.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Both panels are static except the three status counts.
    /// </summary>
    private void RenderSidePanels(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Style", "background: var(--mud-palette-surface); border: 1px solid var(--mud-palette-lines-default); border-radius: 12px; padding: 1.25rem;");
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(paper =>
        {
            RenderText(paper, 0, "font-weight: 700; color: var(--mud-palette-text-primary); margin-bottom: 1rem;", "Agent Status");
            // Counts use exact string matches, so a status other than "Online", "Stale" or
            // "Offline" is counted in none of the three rows.
            RenderStatusRow(paper, 1, "Online", _fleetRows.Count(r => r.Status == "Online"), "#10b981");
            RenderStatusRow(paper, 2, "Stale (> 5 min)", _fleetRows.Count(r => r.Status == "Stale"), "#f59e0b");
            RenderStatusRow(paper, 3, "Offline", _fleetRows.Count(r => r.Status == "Offline"), "#ef4444");
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudPaper>(3);
        builder.AddComponentParameter(4, "Style", "background: var(--mud-palette-surface); border: 1px solid var(--mud-palette-lines-default); border-radius: 12px; padding: 1.25rem; margin-top: 1rem;");
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(paper =>
        {
            RenderText(paper, 0, "font-weight: 700; color: var(--mud-palette-text-primary); margin-bottom: 0.75rem;", "Session Types");
            paper.OpenElement(1, "div");
            paper.AddAttribute(2, "style", "display: flex; flex-direction: column; gap: 0.6rem;");
            RenderSessionType(paper, 3, VisibilityIcon, "#10b981", "Live Session", "Real-time ETW event stream + AI analysis");
            RenderSessionType(paper, 4, MonitorIcon, "#00B4DB", "Remote Desktop", "View and control agent machine");
            RenderSessionType(paper, 5, BuildIcon, "#f59e0b", "Run troubleshooting", "Ticket-driven or describe issue → automated report");
            RenderSessionType(paper, 6, HubIcon, "#8B5CF6", "Multi-Agent Session", "Select 2+ agents, then click Multi-Agent Session");
            paper.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Typo is added only when given, so callers that omit it leave MudText's own default in place.
    /// </summary>
    private static void RenderText(RenderTreeBuilder builder, int sequence, string style, string text, Typo? typo = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudText>(0);
        if (typo.HasValue)
            builder.AddComponentParameter(1, "Typo", typo.Value);
        builder.AddComponentParameter(2, "Style", style);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(b => b.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Wraps each card in a MudItem so it takes part in the enclosing MudGrid layout. The values
    /// arrive already formatted as strings.
    /// </summary>
    private static void RenderStatCard(RenderTreeBuilder builder, int sequence, string label, string value, string sub, string icon, string color)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudItem>(0);
        builder.AddComponentParameter(1, "xs", 6);
        builder.AddComponentParameter(2, "md", 3);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<_FleetStatCard>(0);
            b.AddComponentParameter(1, "Label", label);
            b.AddComponentParameter(2, "Value", value);
            b.AddComponentParameter(3, "Sub", sub);
            b.AddComponentParameter(4, "Icon", icon);
            b.AddComponentParameter(5, "Color", color);
            b.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private static void RenderHeaderCell(RenderTreeBuilder builder, int sequence, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudTh>(0);
        builder.AddComponentParameter(1, "Style", Th);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(b => b.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private static void RenderValueCell(RenderTreeBuilder builder, int sequence, string style, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudTd>(0);
        builder.AddComponentParameter(1, "Style", style);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(b => b.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Puts the icon button inside a tooltip. The callback is built by the caller so that each
    /// row's lambda captures its own FleetRowDto.
    /// </summary>
    private static void RenderActionButton(RenderTreeBuilder builder, int sequence, string tooltip, string icon, string style, bool disabled, EventCallback<MouseEventArgs> onClick)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudTooltip>(0);
        builder.AddComponentParameter(1, "Text", tooltip);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<MudIconButton>(0);
            b.AddComponentParameter(1, "Icon", icon);
            b.AddComponentParameter(2, "Size", Size.Small);
            b.AddComponentParameter(3, "Style", style);
            b.AddComponentParameter(4, "Disabled", disabled);
            b.AddComponentParameter(5, "OnClick", onClick);
            b.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private static void RenderStatusRow(RenderTreeBuilder builder, int sequence, string label, int count, string color)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<_StatusRow>(0);
        builder.AddComponentParameter(1, "Label", label);
        builder.AddComponentParameter(2, "Count", count);
        builder.AddComponentParameter(3, "Color", color);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private static void RenderSessionType(RenderTreeBuilder builder, int sequence, string icon, string color, string title, string description)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "display: flex; align-items: center; gap: 10px;");
        builder.OpenComponent<MudIcon>(2);
        builder.AddComponentParameter(3, "Icon", icon);
        builder.AddComponentParameter(4, "Style", "color: " + color + "; font-size: 1.1rem;");
        builder.CloseComponent();
        builder.OpenElement(5, "div");
        RenderText(builder, 6, "color: var(--mud-palette-text-primary); font-size: 0.85rem; font-weight: 600;", title);
        RenderText(builder, 7, "color: #6B7280; font-size: 0.75rem;", description);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The handler is subscribed before the auth and readiness checks, so Dispose always has a
    /// matching subscription to remove even when no data loads.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        OrgService.ActiveOrgChanged += OnOrgChanged;
        if (!Api.IsAuthenticated) return;
        // Waits for the org selection service, passing 10000, and skips the first load if it
        // reports not ready. A later ActiveOrgChanged event still triggers a Refresh.
        var ready = await OrgService.EnsureInitializedAsync(10000);
        if (!ready) return;
        await Refresh();
    }

    /// <summary>
    /// The event may be raised outside the renderer's context, so the refresh is marshalled through
    /// InvokeAsync. The returned task is discarded, so the event raiser does not wait for the
    /// reload.
    /// </summary>
    private void OnOrgChanged(object? sender, EventArgs e)
    {
        _ = InvokeAsync(async () =>
        {
            await Refresh();
            StateHasChanged();
        });
    }

    // A page left stops following org changes.
    public void Dispose() => OrgService.ActiveOrgChanged -= OnOrgChanged;

    /// <summary>
    /// Reloads both datasets for the active organization. Refresh is reached from initialization,
    /// the Refresh button and org changes.
    /// </summary>
    private async Task Refresh()
    {
        if (!Api.IsAuthenticated) return;
        _loading = true;
        // Renders immediately so the progress bar and disabled Refresh button appear before the
        // first await.
        StateHasChanged();

        try
        {
            _summary   = await Api.OrgGetAsync<SummaryDto>("/api/reports/summary");
            // The two requests run one after the other. If the summary succeeds and the fleet
            // request throws, _summary is new while _fleetRows keeps its previous list.
            _fleetRows = await Api.OrgGetAsync<List<FleetRowDto>>("/api/reports/fleet-overview");
        }
        catch (FleetApiException ex)
        {
            Snackbar.Add($"Dashboard error: {ex.Message}", Severity.Error);
        }
        finally
        {
            // Clearing the flag in finally means even a failed load removes the progress bar and
            // re-enables Refresh.
            _loading = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Starts a single-agent live session and navigates to its page. The button is already disabled
    /// while _launching is set, and the empty-id guard covers direct calls.
    /// </summary>
    private async Task StartLiveSession(FleetRowDto agent)
    {
        if (string.IsNullOrEmpty(agent.AgentId))
        {
            Snackbar.Add("Agent ID unavailable", Severity.Warning);
            return;
        }
        _launching = true;
        StateHasChanged();
        try
        {
            // The server's session id is used as-is in the path. On FleetApiException the user
            // stays on the dashboard.
            var result = await Api.OrgPostAsync<SessionStartDto>(
                "/api/sessions/live/start",
                new { serverAgentId = agent.AgentId });
            // Uri.EscapeDataString keeps an id with reserved characters as one query value; for
            // example, "a b" becomes "a%20b".
            var agentIdQuery = string.IsNullOrEmpty(agent.AgentId) ? "" : $"?agentId={Uri.EscapeDataString(agent.AgentId)}";
            Navigation.NavigateTo($"/fleet/live-session/{result.SessionId}{agentIdQuery}");
        }
        catch (FleetApiException ex)
        {
            Snackbar.Add($"Could not start live session: {ex.Message}", Severity.Error);
        }
        finally
        {
            // No StateHasChanged here, because the EventCallback that invoked this handler
            // re-renders the component when the task finishes, re-enabling the row buttons.
            _launching = false;
        }
    }

    /// <summary>
    /// Follows the same guard, flag and error path as StartLiveSession but posts to the
    /// remote-desktop endpoint with monitor index 0 and adds no query string.
    /// </summary>
    private async Task StartRemoteDesktop(FleetRowDto agent)
    {
        if (string.IsNullOrEmpty(agent.AgentId))
        {
            Snackbar.Add("Agent ID unavailable", Severity.Warning);
            return;
        }
        _launching = true;
        StateHasChanged();
        try
        {
            var result = await Api.OrgPostAsync<SessionStartDto>(
                "/api/remote-desktop/sessions",
                new { serverAgentId = agent.AgentId, shareMonitorIndex = 0 });
            Navigation.NavigateTo($"/fleet/remote-desktop/{result.SessionId}");
        }
        catch (FleetApiException ex)
        {
            Snackbar.Add($"Could not start remote session: {ex.Message}", Severity.Error);
        }
        finally
        {
            _launching = false;
        }
    }

    /// <summary>
    /// Opens a dialog instead of calling the API, so it neither sets _launching nor waits for the
    /// dialog result.
    /// </summary>
    private void OpenRunTroubleshooting(FleetRowDto agent)
    {
        if (string.IsNullOrEmpty(agent.AgentId)) { Snackbar.Add("Agent ID unavailable", Severity.Warning); return; }
        // The parameter names "AgentId" and "ServerName" must match the parameters of
        // RunTroubleshootingDialog.
        var p = new DialogParameters { ["AgentId"] = agent.AgentId, ["ServerName"] = agent.ServerName ?? agent.AgentId };
        DialogService.ShowAsync<RunTroubleshootingDialog>("Run troubleshooting", p, new DialogOptions { MaxWidth = MaxWidth.Medium, FullWidth = true });
    }

    /// <summary>
    /// Sends every selected id in one request. _selectedAgents may include agents currently shown
    /// as Offline, because selection does not check status.
    /// </summary>
    private async Task StartMultiSession()
    {
        // The header button only appears at two or more selections, so this guard matters only if
        // the method is reached another way.
        if (_selectedAgents.Count < 2)
        {
            Snackbar.Add("Select at least 2 agents", Severity.Warning);
            return;
        }
        _launching = true;
        StateHasChanged();
        try
        {
            var result = await Api.OrgPostAsync<SessionStartDto>(
                "/api/sessions/live/multi/start",
                new { serverAgentIds = _selectedAgents.ToList() });
            // The selection is cleared only on success, before navigating away. After a failure it
            // stays, so the user can retry.
            _selectedAgents.Clear();
            Navigation.NavigateTo($"/fleet/multi-session/{result.SessionId}");
        }
        catch (FleetApiException ex)
        {
            Snackbar.Add($"Could not start multi-agent session: {ex.Message}", Severity.Error);
        }
        finally
        {
            _launching = false;
        }
    }

    /// <summary>
    /// args.Item can be null, and rows with no AgentId are ignored to match the disabled checkbox
    /// button.
    /// </summary>
    private void ToggleSelect(TableRowClickEventArgs<FleetRowDto> args)
    {
        if (!string.IsNullOrEmpty(args.Item?.AgentId))
            ToggleSelectById(args.Item.AgentId);
    }

    /// <summary>
    /// HashSet.Add returns false when the id is already present, which turns the add into a
    /// removal. StateHasChanged refreshes the banner, header button and row classes.
    /// </summary>
    private void ToggleSelectById(string? agentId)
    {
        if (string.IsNullOrEmpty(agentId)) return;
        if (!_selectedAgents.Add(agentId))
            _selectedAgents.Remove(agentId);
        StateHasChanged();
    }

    /// <summary>
    /// "mud-selected-item" is MudBlazor's selected-item class, reused here to highlight selected
    /// rows. The unused index parameter exists to fit RowClassFunc's signature.
    /// </summary>
    private string RowClass(FleetRowDto row, int _)
    {
        return _selectedAgents.Contains(row.AgentId ?? "")
            ? "mud-selected-item"
            : "";
    }

    /// <summary>
    /// Anything other than "Online" or "Stale" falls through to red, so unknown statuses look the
    /// same as Offline.
    /// </summary>
    private static string StatusColor(string s) => s switch
    {
        "Online"  => "#22C55E",
        "Stale"   => "#f59e0b",
        _         => "#ef4444"
    };

    /// <summary>
    /// Comparisons on a null double? are false, so null falls to the neutral color. For example,
    /// CPU 75 gives amber and 81 gives red, while memory 75 gives amber and 86 gives red.
    /// </summary>
    private static string CpuColor(double? v) => v > 80 ? "#ef4444" : v > 60 ? "#f59e0b" : "#E8EBF0";
    private static string MemColor(double? v) => v > 85 ? "#ef4444" : v > 70 ? "#f59e0b" : "#E8EBF0";
    /// <summary>
    /// F1 keeps one decimal under the current culture, so 42.345 renders as "42.3%".
    /// </summary>
    private static string Pct(double? v) => v is null ? "—" : $"{v:F1}%";

    /// <summary>
    /// Divides by a double so the result keeps a fraction. For example, 1,234,567 gives "1.2M",
    /// 45,300 gives "45.3K" and 999 stays "999".
    /// </summary>
    private static string FormatNum(long n) => n >= 1_000_000 ? $"{n / 1_000_000d:F1}M" : n >= 1_000 ? $"{n / 1_000d:F1}K" : n.ToString();
    /// <summary>
    /// Measures against DateTime.UtcNow, so LastSeen is treated as UTC. The minutes are truncated
    /// to whole numbers before bucketing.
    /// </summary>
    private static string TimeAgo(DateTime? dt)
    {
        if (dt is null) return "Never";
        // A LastSeen in the future gives negative minutes, which also show as "Just now". For
        // example, 135 minutes gives h = 2, "2h ago", and 3000 minutes gives h = 50, "2d ago".
        var m = (int)(DateTime.UtcNow - dt.Value).TotalMinutes;
        if (m < 1) return "Just now";
        if (m < 60) return $"{m}m ago";
        var h = m / 60;
        return h < 24 ? $"{h}h ago" : $"{h / 24}d ago";
    }
}
