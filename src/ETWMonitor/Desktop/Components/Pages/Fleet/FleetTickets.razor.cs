/*
 * Fetches the selected organization's support tickets from the fleet API and shows them in a
 * MudBlazor table, with the render tree built by hand instead of from Razor markup. LoadTickets
 * runs on first initialization, on each Refresh click and on each organization selection from the
 * picker. It writes _loading, _error and _tickets, and BuildRenderTree picks what to show from
 * those fields and from the API service's sign-in and organization flags. Each load is stamped
 * with a counter so that only the newest request can change the page state. Each table row is
 * built from one ticket, and the status text picks the colour of the status chip.
 */
using EtwMonitor.Desktop.Components.Shared.Fleet;
using EtwMonitor.Desktop.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace EtwMonitor.Desktop.Components.Pages.Fleet;

/// <summary>
/// Fleet tickets page. Lists tickets for the selected organization (device-submitted end-user support).
/// Same data as web dashboard.
/// </summary>
[Route("/fleet/tickets")]
public class FleetTickets : ComponentBase
{
    /// <summary>
    /// SVG path markup passed as the Refresh button's StartIcon.
    /// </summary>
    private const string RefreshIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17.65 6.35C16.2 4.9 14.21 4 12 4c-4.42 0-7.99 3.58-7.99 8s3.57 8 7.99 8c3.73 0 6.84-2.55 7.73-6h-2.08c-.82 2.33-3.04 4-5.65 4-3.31 0-6-2.69-6-6s2.69-6 6-6c1.66 0 3.14.69 4.22 1.78L13 11h7V4l-2.35 2.35z\"/>";

    /// <summary>
    /// The framework sets these injected services before OnInitializedAsync runs, so lifecycle code
    /// never sees the null! initializers.
    /// </summary>
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private OrgSelectionService OrgService { get; set; } = null!;
    [Inject] private FleetApiService Api { get; set; } = null!;

    /// <summary>
    /// A successful or failed load replaces the whole list with a new instance; it is only cleared
    /// in place when there is no organization context.
    /// </summary>
    private List<TicketListEntry> _tickets = new();
    /// <summary>
    /// True from the start of a load until the newest load ends; while it is true the Refresh
    /// button is disabled and a progress bar replaces the list.
    /// </summary>
    private bool _loading;
    /// <summary>Counts loads, so only the latest one (e.g. for a newly picked org) sets the list and the flag.</summary>
    private int _loadCount;
    /// <summary>
    /// Message of the newest load's FleetApiException; every load that reaches the API call clears
    /// it first.
    /// </summary>
    private string? _error;

    /// <summary>
    /// Sequence numbers are fixed literals so the diff can match frames between renders; keep each
    /// one unique and unchanged when editing. The header and Refresh button are always drawn, and
    /// the body then depends on sign-in state, organization context, loading, errors and the ticket
    /// count.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(b => b.AddContent(2, "Tickets — ET Ducky")));
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "style", "padding: 0 0 2rem;");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "style", "display: flex; justify-content: space-between; align-items: flex-end; margin-bottom: 1.75rem;");
        builder.OpenElement(8, "div");
        builder.OpenComponent<MudText>(9);
        builder.AddComponentParameter(10, "Typo", Typo.h4);
        builder.AddComponentParameter(11, "Style", "font-weight: 800; color: var(--mud-palette-text-primary); margin: 0;");
        builder.AddAttribute(12, "ChildContent", (RenderFragment)(b => b.AddContent(13, "Tickets")));
        builder.CloseComponent();
        builder.OpenComponent<MudText>(15);
        builder.AddComponentParameter(16, "Typo", Typo.body2);
        builder.AddComponentParameter(17, "Style", "color: #9CA3AF; margin-top: 4px;");
        builder.AddAttribute(18, "ChildContent", (RenderFragment)(b => b.AddContent(19, "Support tickets submitted from devices (end users). Same view as the web dashboard.")));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenComponent<MudButton>(21);
        builder.AddComponentParameter(22, "Variant", Variant.Outlined);
        builder.AddComponentParameter(23, "StartIcon", RefreshIcon);
        // Clicking starts a fresh load. Because this is an EventCallback, the page re-renders when
        // the handler yields and when it completes.
        builder.AddComponentParameter(24, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadTickets));
        builder.AddComponentParameter(25, "Size", Size.Small);
        // Disabling the button while loading stops overlapping refreshes from the button; overlaps
        // from the org picker are handled by the load counter instead.
        builder.AddComponentParameter(26, "Disabled", _loading);
        builder.AddAttribute(27, "ChildContent", (RenderFragment)(b => b.AddContent(28, "Refresh")));
        builder.CloseComponent();
        builder.CloseElement();

        // When the user is not signed in, only this warning is shown: no picker and no ticket
        // data.
        if (!Api.IsAuthenticated)
        {
            builder.OpenComponent<MudAlert>(29);
            builder.AddComponentParameter(30, "Severity", Severity.Warning);
            builder.AddAttribute(31, "ChildContent", (RenderFragment)(b => b.AddContent(32, "Sign in to view tickets.")));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<_OrgPicker>(33);
            // Each organization selection starts a new load; any earlier load still in flight is
            // dropped by the counter check in LoadTickets.
            builder.AddComponentParameter(34, "OnOrgSelected", EventCallback.Factory.Create(this, () => LoadTickets()));
            builder.CloseComponent();

            // With no organization context, the picker is the only thing shown under the header.
            if (Api.HasOrgContext)
            {
                // A failed load also empties _tickets, so this alert appears above the empty-state
                // panel instead of above a table.
                if (_error != null)
                {
                    builder.OpenComponent<MudAlert>(35);
                    builder.AddComponentParameter(36, "Severity", Severity.Error);
                    builder.AddComponentParameter(37, "Class", "mb-4");
                    builder.AddAttribute(38, "ChildContent", (RenderFragment)(b => b.AddContent(39, _error)));
                    builder.CloseComponent();
                }

                // While loading, the progress bar takes precedence, so a refresh hides the old
                // list until the new result arrives.
                if (_loading)
                {
                    builder.OpenComponent<MudProgressLinear>(40);
                    builder.AddComponentParameter(41, "Color", Color.Primary);
                    builder.AddComponentParameter(42, "Indeterminate", true);
                    builder.AddComponentParameter(43, "Class", "mb-4");
                    builder.CloseComponent();
                }
                else if (_tickets.Count == 0)
                {
                    builder.OpenComponent<MudPaper>(44);
                    builder.AddComponentParameter(45, "Class", "pa-6");
                    builder.AddComponentParameter(46, "Style", "background: rgba(42,51,72,0.4); border: 1px solid var(--mud-palette-lines-default); border-radius: 10px;");
                    builder.AddAttribute(47, "ChildContent", (RenderFragment)RenderEmptyState);
                    builder.CloseComponent();
                }
                else
                {
                    builder.OpenComponent<MudPaper>(53);
                    builder.AddComponentParameter(54, "Style", "background: rgba(21,26,43,0.6); border: 1px solid var(--mud-palette-lines-default); border-radius: 10px; overflow: hidden;");
                    builder.AddAttribute(55, "ChildContent", (RenderFragment)RenderTicketTable);
                    builder.CloseComponent();
                }
            }
        }

        builder.CloseElement();
    }

    private static void RenderEmptyState(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(48);
        builder.AddComponentParameter(49, "Style", "color: #9CA3AF;");
        builder.AddAttribute(50, "ChildContent", (RenderFragment)(b =>
        {
            b.AddContent(51, "No tickets yet. End users can submit tickets from their device using the ");
            // Adds raw HTML; the content here is a fixed string.
            b.AddMarkupContent(52, "<strong>ET Ducky Support</strong> shortcut.");
        }));
        builder.CloseComponent();
    }

    private void RenderTicketTable(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudTable<TicketListEntry>>(56);
        // Bound to the current list instance; since each load assigns a new list, the table
        // receives a new Items value after every load.
        builder.AddComponentParameter(57, "Items", _tickets);
        builder.AddComponentParameter(58, "Hover", true);
        builder.AddComponentParameter(59, "Dense", true);
        builder.AddComponentParameter(60, "Striped", true);
        builder.AddComponentParameter(61, "Breakpoint", Breakpoint.Sm);
        builder.AddComponentParameter(62, "Style", "background: transparent;");
        builder.AddComponentParameter(63, "HeaderContent", (RenderFragment)RenderTableHeader);
        // MudTable calls this once for each item to build that ticket's row.
        builder.AddComponentParameter(83, "RowTemplate", (RenderFragment<TicketListEntry>)RenderTicketRow);
        builder.CloseComponent();
    }

    private static void RenderTableHeader(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudTh>(64);
        builder.AddAttribute(65, "ChildContent", (RenderFragment)(b => b.AddContent(66, "Ticket")));
        builder.CloseComponent();
        builder.OpenComponent<MudTh>(68);
        builder.AddAttribute(69, "ChildContent", (RenderFragment)(b => b.AddContent(70, "Device / Agent")));
        builder.CloseComponent();
        builder.OpenComponent<MudTh>(72);
        builder.AddAttribute(73, "ChildContent", (RenderFragment)(b => b.AddContent(74, "Status")));
        builder.CloseComponent();
        builder.OpenComponent<MudTh>(76);
        builder.AddAttribute(77, "ChildContent", (RenderFragment)(b => b.AddContent(78, "Submitted by")));
        builder.CloseComponent();
        builder.OpenComponent<MudTh>(80);
        builder.AddAttribute(81, "ChildContent", (RenderFragment)(b => b.AddContent(82, "Created")));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds a fragment that captures the ticket and emits five cells in the same order as the
    /// header columns. DataLabel gives each cell its caption when the table stacks rows below the
    /// Sm breakpoint.
    /// </summary>
    private static RenderFragment RenderTicketRow(TicketListEntry ticket) => builder =>
    {
        builder.OpenComponent<MudTd>(84);
        builder.AddComponentParameter(85, "DataLabel", "Ticket");
        builder.AddAttribute(86, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<MudText>(87);
            cell.AddComponentParameter(88, "Style", "font-weight: 600;");
            cell.AddAttribute(89, "ChildContent", (RenderFragment)(t => t.AddContent(90, ticket.Title)));
            cell.CloseComponent();
            // The snippet line appears only when there is text to show. The visible text is cut
            // off with an ellipsis at 280px, and the Title parameter holds the full snippet.
            if (!string.IsNullOrEmpty(ticket.DescriptionSnippet))
            {
                cell.OpenComponent<MudText>(91);
                cell.AddComponentParameter(92, "Typo", Typo.body2);
                cell.AddComponentParameter(93, "Style", "color: #9CA3AF; margin-top: 2px; max-width: 280px; overflow: hidden; text-overflow: ellipsis; white-space: nowrap;");
                cell.AddComponentParameter(94, "Title", ticket.DescriptionSnippet);
                cell.AddAttribute(95, "ChildContent", (RenderFragment)(t => t.AddContent(96, ticket.DescriptionSnippet)));
                cell.CloseComponent();
            }
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(98);
        builder.AddComponentParameter(99, "DataLabel", "Device / Agent");
        builder.AddAttribute(100, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<MudText>(101);
            cell.AddComponentParameter(102, "Style", "font-size: 0.85rem;");
            // Falls back to AgentId when there is no server name. For example, ServerName "PC-01"
            // and AgentId "a1" show "PC-01" with "a1" as a caption below, while a null ServerName
            // shows just "a1".
            cell.AddAttribute(103, "ChildContent", (RenderFragment)(t => t.AddContent(104, string.IsNullOrEmpty(ticket.ServerName) ? ticket.AgentId : ticket.ServerName)));
            cell.CloseComponent();
            // The caption is skipped when it would repeat the main line, that is when ServerName
            // equals AgentId or is missing.
            if (!string.IsNullOrEmpty(ticket.ServerName) && ticket.ServerName != ticket.AgentId)
            {
                cell.OpenComponent<MudText>(105);
                cell.AddComponentParameter(106, "Typo", Typo.caption);
                cell.AddComponentParameter(107, "Style", "color: #6B7280;");
                cell.AddAttribute(108, "ChildContent", (RenderFragment)(t => t.AddContent(109, ticket.AgentId)));
                cell.CloseComponent();
            }
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(111);
        builder.AddComponentParameter(112, "DataLabel", "Status");
        builder.AddAttribute(113, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<MudChip<string>>(114);
            cell.AddComponentParameter(115, "Size", Size.Small);
            cell.AddComponentParameter(116, "Style", StatusChipStyle(ticket.Status));
            cell.AddAttribute(117, "ChildContent", (RenderFragment)(t => t.AddContent(118, ticket.Status)));
            cell.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(120);
        builder.AddComponentParameter(121, "DataLabel", "Submitted by");
        builder.AddAttribute(122, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<MudText>(123);
            cell.AddComponentParameter(124, "Typo", Typo.body2);
            // A null submitter is shown as an em dash; an empty string is shown as blank.
            cell.AddAttribute(125, "ChildContent", (RenderFragment)(t => t.AddContent(126, ticket.CreatedByUserId ?? "—")));
            cell.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(128);
        builder.AddComponentParameter(129, "DataLabel", "Created");
        builder.AddAttribute(130, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<MudText>(131);
            cell.AddComponentParameter(132, "Typo", Typo.body2);
            cell.AddComponentParameter(133, "Style", "color: #9CA3AF;");
            // The "g" format gives a short date and time in the current culture; the value is
            // shown as received, with no time zone conversion.
            cell.AddAttribute(134, "ChildContent", (RenderFragment)(t => t.AddContent(135, ticket.CreatedAt.ToString("g"))));
            cell.CloseComponent();
        }));
        builder.CloseComponent();
    };

    /// <summary>
    /// The initial load; while it awaits the API, the first render already shows the progress bar
    /// because _loading was set before the await.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadTickets();
    }

    private async Task LoadTickets()
    {
        // Without an organization context there is nothing to fetch, so the list and error are
        // reset and the API is not called.
        if (!Api.HasOrgContext)
        {
            _tickets.Clear();
            _error = null;
            return;
        }

        _error = null;
        _loading = true;
        // Stamps this load. For example, load A gets 1, then the user picks another organization
        // and load B gets 2. When A returns, 1 != 2, so its result is discarded and _loading stays
        // true until B finishes.
        var load = ++_loadCount;
        try
        {
            // The request is sent through OrgGetAsync and the response is deserialized as a list
            // of TicketListEntry.
            var tickets = await Api.OrgGetAsync<List<TicketListEntry>>("/api/tickets");
            // A load overtaken by a later one (another org picked meanwhile) is dropped.
            if (load == _loadCount) _tickets = tickets;
        }
        catch (FleetApiException fex)
        {
            // A failure from an outdated load is ignored, so it cannot put an error on the newer
            // load's view.
            if (load != _loadCount) return;
            _error = fex.Message;
            // Empties the list so that tickets from a previous organization or load do not stay
            // visible next to the error.
            _tickets = new List<TicketListEntry>();
        }
        finally
        {
            // Runs on every exit path of the latest load, so the Refresh button is always
            // re-enabled once it ends.
            if (load == _loadCount) _loading = false;
        }
    }

    /// <summary>
    /// Matching ignores case through ToLowerInvariant; null and any unknown text get the grey
    /// default. For example, "In Progress" becomes "in progress" and is styled amber, while
    /// "In_Progress" matches no case and is styled grey.
    /// </summary>
    private static string StatusChipStyle(string? status)
    {
        return (status?.ToLowerInvariant()) switch
        {
            "open" => "background: rgba(239,68,68,0.15); color: #f87171;",
            "in progress" or "inprogress" => "background: rgba(245,158,11,0.2); color: #fbbf24;",
            "resolved" or "closed" => "background: rgba(34,197,94,0.2); color: #4ade80;",
            _ => "background: rgba(100,116,139,0.2); color: #94a3b8;"
        };
    }

    /// <summary>
    /// The shape that each /api/tickets entry is deserialized into. Non-nullable strings default to
    /// empty, so a field absent from the response is "" and not null.
    /// </summary>
    private class TicketListEntry
    {
        public string TicketId { get; set; } = "";
        public string TicketSystem { get; set; } = "";
        public string Title { get; set; } = "";
        public string? DescriptionSnippet { get; set; }
        public string? Status { get; set; }
        public string AgentId { get; set; } = "";
        public string? ServerName { get; set; }
        public string? CreatedByUserId { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
    }
}
