/*
 * Renders a routed MudBlazor page that shows alerts, alert rules, notification channels and
 * resolved-alert history for the active organisation, building its markup in code through
 * RenderTreeBuilder. LoadAll runs when the page initialises, when the org picker reports a
 * selection, and whenever OrgSelectionService raises ActiveOrgChanged. It fills four list fields
 * from three GET calls, and the tab renderers read those lists on every render. Acknowledge,
 * toggle and delete actions each call the API first and change local state only after the call
 * returns without a FleetApiException. The page subscribes to the org event on initialisation and
 * unsubscribes in Dispose.
 */
using EtwMonitor.Desktop.Components.Shared.Fleet;
using EtwMonitor.Desktop.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Color = MudBlazor.Color;
using Size = MudBlazor.Size;

namespace EtwMonitor.Desktop.Components.Pages.Fleet;

/// <summary>
/// Alerting workspace — tabs for Active Alerts, Rules, Channels, and History.
/// Rules are read + toggle + delete only; rules and channels are created on the
/// web dashboard.
/// </summary>
[Route("/fleet/alerts")]
public class FleetAlerts : ComponentBase, IDisposable
{
    /// <summary>
    /// Injected services are set by the framework before OnInitializedAsync runs; the
    /// null-forgiving defaults only silence nullable warnings until then.
    /// </summary>
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private OrgSelectionService OrgService { get; set; } = null!;
    [Inject] private FleetApiService Api { get; set; } = null!;

    /// <summary>
    /// Shared inline style for every table header cell produced by HeaderCells, so the Rules and
    /// History tables keep matching headers.
    /// </summary>
    private const string Th = "color: #6B7280; font-size: 0.75rem; font-weight: 800; text-transform: uppercase; letter-spacing: 0.06em;";

    /// <summary>
    /// Wrapper style shared by the Rules and History tables; overflow hidden keeps the table
    /// corners inside the rounded border.
    /// </summary>
    private const string TablePaperStyle = "background: var(--mud-palette-surface); border: 1px solid var(--mud-palette-lines-default); border-radius: 12px; overflow: hidden;";

    /// <summary>
    /// Icon constants hold raw SVG element markup, which MudBlazor accepts as an Icon string; they
    /// are reused by tab headers, empty states, channel cards and the delete button.
    /// </summary>
    private const string IconActiveAlerts = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M7.58 4.08L6.15 2.65C3.75 4.48 2.17 7.3 2.03 10.5h2c.15-2.65 1.51-4.97 3.55-6.42zm12.39 6.42h2c-.15-3.2-1.73-6.02-4.12-7.85l-1.42 1.43c2.020 1.45 3.39 3.77 3.54 6.42zM18 11c0-3.07-1.64-5.64-4.5-6.32V4c0-.83-.67-1.5-1.5-1.5s-1.5.67-1.5 1.5v.68C7.63 5.36 6 7.920 6 11v5l-2 2v1h16v-1l-2-2v-5zm-6 11c.14 0 .27-.01.4-.04.65-.14 1.18-.58 1.44-1.18.1-.24.15-.5.15-.78h-4c.01 1.1.9 2 2.01 2z\"/>";

    private const string IconAllClear = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm-2 15-5-5 1.41-1.41L10 14.17l7.59-7.59L19 8l-9 9z\"/>";

    private const string IconRules = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M16.54,11L13,7.46l1.41-1.41l2.12,2.12l4.24-4.24l1.41,1.41L16.54,11z M11,7H2v2h9V7z M21,13.41L19.59,12L17,14.59 L14.41,12L13,13.41L15.59,16L13,18.59L14.41,20L17,17.41L19.59,20L21,18.59L18.41,16L21,13.41z M11,15H2v2h9V15z\"/></g>";

    private const string IconChannels = "<rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M8.4,18.2C8.78,18.7,9,19.32,9,20c0,1.66-1.34,3-3,3s-3-1.34-3-3s1.34-3,3-3c0.44,0,0.85,0.09,1.23,0.26l1.41-1.77 c-0.92-1.03-1.29-2.39-1.09-3.69l-2.03-0.68C4.98,11.95,4.06,12.5,3,12.5c-1.66,0-3-1.34-3-3s1.34-3,3-3s3,1.34,3,3 c0,0.07,0,0.14-0.01,0.21l2.03,0.68c0.64-1.21,1.82-2.09,3.22-2.32l0-2.16C9.96,5.57,9,4.4,9,3c0-1.66,1.34-3,3-3s3,1.34,3,3 c0,1.4-0.96,2.57-2.25,2.91v2.16c1.4,0.23,2.58,1.11,3.22,2.32l2.03-0.68C18,9.64,18,9.57,18,9.5c0-1.66,1.34-3,3-3s3,1.34,3,3 s-1.34,3-3,3c-1.06,0-1.98-0.55-2.52-1.37l-2.03,0.68c0.2,1.29-0.16,2.65-1.09,3.69l1.41,1.77C17.15,17.09,17.56,17,18,17 c1.66,0,3,1.34,3,3s-1.34,3-3,3s-3-1.34-3-3c0-0.68,0.22-1.3,0.6-1.8l-1.41-1.77c-1.35,0.75-3.01,0.76-4.37,0L8.4,18.2z\"/>";

    private const string IconDelete = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V7H6v12zM19 4h-3.5l-1-1h-5l-1 1H5v2h14V4z\"/>";

    private const string IconHistory = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M13 3c-4.97 0-9 4.03-9 9H1l3.89 3.89.07.14L9 12H6c0-3.87 3.13-7 7-7s7 3.13 7 7-3.13 7-7 7c-1.93 0-3.68-.79-4.94-2.06l-1.42 1.42C8.27 19.99 10.51 21 13 21c4.97 0 9-4.03 9-9s-4.03-9-9-9zm-1 5v5l4.28 2.54.72-1.21-3.5-2.08V8H12z\"/>";

    /// <summary>
    /// These lists are replaced wholesale by LoadAll and trimmed in place by the acknowledge and
    /// delete handlers; renderers read them directly, so any change shows only after a re-render.
    /// </summary>
    private List<AlertItemDto> _activeAlerts = new();
    private List<AlertRuleDto> _rules = new();
    private List<AlertChannelDto> _channels = new();
    private List<AlertHistoryDto> _history = new();
    /// <summary>
    /// Index of the selected tab, which follows the order of the AddTabPanel calls (0 Active
    /// Alerts, 1 Rules, 2 Channels, 3 History); keeping it here preserves the selection across
    /// re-renders.
    /// </summary>
    private int _tab;
    /// <summary>
    /// True while LoadAll is fetching; the Active Alerts tab and both tables read it to show a
    /// loading state.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// Sequence numbers passed to the builder are fixed literals at each call site so Blazor's diff
    /// can match frames between renders; nested RenderFragment lambdas get their own builder scope,
    /// which is why their numbering restarts at 0.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", TextFragment("Alerting — ET Ducky"));
        builder.CloseComponent();

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "style", "padding: 0 0 2rem;");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "style", "display: flex; justify-content: space-between; align-items: flex-end; margin-bottom: 1.75rem; flex-wrap: wrap; gap: 1rem;");
        builder.OpenElement(6, "div");
        builder.OpenComponent<MudText>(7);
        builder.AddComponentParameter(8, "Typo", Typo.h4);
        builder.AddComponentParameter(9, "Style", "font-weight: 800; color: var(--mud-palette-text-primary); margin: 0;");
        builder.AddComponentParameter(10, "ChildContent", TextFragment("Alerting"));
        builder.CloseComponent();
        builder.OpenComponent<MudText>(11);
        builder.AddComponentParameter(12, "Typo", Typo.body2);
        builder.AddComponentParameter(13, "Style", "color: #9CA3AF; margin-top: 4px;");
        builder.AddComponentParameter(14, "ChildContent", TextFragment("Alert rules, notification channels, and history"));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        // Three states are rendered: signed out shows only a warning, signed in without org
        // context shows only the org picker, and signed in with org context adds the tab set.
        if (!Api.IsAuthenticated)
        {
            builder.OpenComponent<MudAlert>(15);
            builder.AddComponentParameter(16, "Severity", Severity.Warning);
            builder.AddComponentParameter(17, "ChildContent", TextFragment("Sign in to manage alerts."));
            builder.CloseComponent();
        }
        else
        {
            // Choosing an org in the picker reloads every list through LoadAll; the EventCallback
            // targets this component so it re-renders when the load completes.
            builder.OpenComponent<_OrgPicker>(18);
            builder.AddComponentParameter(19, "OnOrgSelected", EventCallback.Factory.Create(this, LoadAll));
            builder.CloseComponent();

            // HasOrgContext is read on each render, so the tabs appear on the first render after
            // an org becomes available.
            if (Api.HasOrgContext)
            {
                builder.OpenComponent<MudTabs>(20);
                builder.AddComponentParameter(21, "Elevation", 0);
                builder.AddComponentParameter(22, "ApplyEffectsToContainer", true);
                builder.AddComponentParameter(23, "Style", "background: transparent; border-bottom: 1px solid var(--mud-palette-lines-default); margin-bottom: 1.5rem;");
                // ActivePanelIndex and ActivePanelIndexChanged form a two-way binding on _tab;
                // without the callback the tab set would snap back to the stored index on the next
                // re-render.
                builder.AddComponentParameter(24, "ActivePanelIndex", _tab);
                builder.AddComponentParameter(25, "ActivePanelIndexChanged", EventCallback.Factory.Create<int>(this, value => _tab = value));
                // The tab contents are passed as method groups converted to RenderFragment, so
                // each panel renders from the current list fields when MudTabs renders it.
                builder.AddComponentParameter(26, "ChildContent", (RenderFragment)(tabs =>
                {
                    AddTabPanel(tabs, "Active Alerts", IconActiveAlerts, RenderActiveAlerts);
                    AddTabPanel(tabs, "Rules", IconRules, RenderRules);
                    AddTabPanel(tabs, "Channels", IconChannels, RenderChannels);
                    AddTabPanel(tabs, "History", IconHistory, RenderHistory);
                }));
                builder.CloseComponent();
            }
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Builds the Active Alerts tab: a progress bar while loading, an all-clear empty state when
    /// the list is empty, otherwise one card per alert with a severity-coloured border and an
    /// Acknowledge button.
    /// </summary>
    private void RenderActiveAlerts(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "padding-top: 1.25rem;");

        // The loading check comes first, so an empty list during a load shows the progress bar
        // rather than the all-clear message.
        if (_loading)
        {
            builder.OpenComponent<MudProgressLinear>(2);
            builder.AddComponentParameter(3, "Color", Color.Primary);
            builder.AddComponentParameter(4, "Indeterminate", true);
            builder.CloseComponent();
        }
        else if (!_activeAlerts.Any())
        {
            AddEmptyState(builder, IconAllClear, "#10b981", "No active alerts", "All systems nominal");
        }
        else
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "style", "display: flex; flex-direction: column; gap: 0.75rem;");
            // Every card reuses the same sequence numbers inside the loop; the frames are
            // distinguished by position because no key is set.
            foreach (var alert in _activeAlerts)
            {
                builder.OpenComponent<MudPaper>(7);
                // Border colour comes from SeverityBorder; for example "High" gives
                // rgba(249,115,22,0.4), and the thicker left border makes that colour stand out as
                // a stripe.
                builder.AddComponentParameter(8, "Style", $"background: var(--mud-palette-surface); border: 1px solid {SeverityBorder(alert.Severity)}; border-left-width: 3px; border-radius: 10px; padding: 1rem 1.25rem;");
                builder.AddComponentParameter(9, "ChildContent", (RenderFragment)(card =>
                {
                    card.OpenElement(0, "div");
                    card.AddAttribute(1, "style", "display: flex; justify-content: space-between; align-items: flex-start; gap: 1rem;");

                    card.OpenElement(2, "div");
                    AddText(card, $"font-weight: 700; color: {SeverityColor(alert.Severity)}; font-size: 0.9rem;", TextFragment(alert.RuleName));
                    AddText(card, "color: #9CA3AF; font-size: 0.82rem; margin-top: 2px;", line =>
                    {
                        line.AddContent(0, alert.ServerName);
                        line.AddContent(1, " · ");
                        line.AddContent(2, TimeAgo(alert.FiredAt));
                    });
                    // The summary line is added only when AiSummary is neither null nor empty.
                    if (!string.IsNullOrEmpty(alert.AiSummary))
                    {
                        AddText(card, "color: var(--mud-palette-text-primary); font-size: 0.85rem; margin-top: 6px;", line =>
                        {
                            line.AddContent(0, "🤖 ");
                            line.AddContent(1, alert.AiSummary);
                        });
                    }
                    card.CloseElement();

                    card.OpenComponent<MudButton>(3);
                    card.AddComponentParameter(4, "Size", Size.Small);
                    card.AddComponentParameter(5, "Variant", Variant.Outlined);
                    // The lambda captures this loop's alert, so each button acknowledges its own
                    // card's alert rather than the last one in the list.
                    card.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AcknowledgeAlert(alert)));
                    card.AddComponentParameter(7, "ChildContent", TextFragment("Acknowledge"));
                    card.CloseComponent();

                    card.CloseElement();
                }));
                builder.CloseComponent();
            }
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Builds the Rules tab as a MudTable bound to _rules; MudTable shows NoRecordsContent when the
    /// list is empty and its own loading indicator while _loading is true.
    /// </summary>
    private void RenderRules(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "padding-top: 1.25rem;");
        builder.OpenComponent<MudPaper>(2);
        builder.AddComponentParameter(3, "Style", TablePaperStyle);
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudTable<AlertRuleDto>>(0);
            // Items is the same list instance that DeleteRule mutates, so a removal shows on the
            // re-render that DeleteRule requests.
            paper.AddComponentParameter(1, "Items", _rules);
            paper.AddComponentParameter(2, "Hover", true);
            paper.AddComponentParameter(3, "Dense", true);
            paper.AddComponentParameter(4, "Loading", _loading);
            paper.AddComponentParameter(5, "Style", "background: transparent;");
            paper.AddComponentParameter(6, "HeaderContent", HeaderCells("Name", "Condition", "Severity", "Tag Filter", "Channels", "Enabled", "Actions"));
            // RowTemplate is a curried lambda: MudTable supplies each AlertRuleDto and receives a
            // fragment that adds one cell per header column, seven in all, which must stay in step
            // with the HeaderCells titles.
            paper.AddComponentParameter(7, "RowTemplate", (RenderFragment<AlertRuleDto>)(rule => row =>
            {
                AddCell(row, null, cell => AddText(cell, "font-weight: 700; color: var(--mud-palette-text-primary); font-size: 0.88rem;", TextFragment(rule.Name)));
                AddCell(row, null, cell => AddText(cell, "color: #9CA3AF; font-size: 0.82rem; font-family: monospace;", TextFragment(rule.ConditionSummary)));
                AddCell(row, null, cell => AddSeverityChip(cell, rule.Severity,
                    $"background: {SeverityBg(rule.Severity)}; color: {SeverityColor(rule.Severity)}; border: 1px solid {SeverityBorder(rule.Severity)}; font-weight: 700; font-size: 0.75rem;"));
                // A rule with no tag filter is shown as applying to all agents.
                AddCell(row, null, cell => AddText(cell, "color: #9CA3AF; font-size: 0.82rem;", TextFragment(rule.TagFilter ?? "All agents")));
                // Channel names are joined with commas; a rule with an empty list renders an empty
                // cell.
                AddCell(row, null, cell => AddText(cell, "color: #9CA3AF; font-size: 0.82rem;", TextFragment(string.Join(", ", rule.Channels ?? new List<string>()))));
                AddCell(row, null, cell =>
                {
                    cell.OpenComponent<MudSwitch<bool>>(0);
                    cell.AddComponentParameter(1, "Value", rule.IsEnabled);
                    cell.AddComponentParameter(2, "Color", Color.Primary);
                    // The callback awaits ToggleRule, so the page re-renders once the PATCH
                    // completes. The switch's Value comes from rule.IsEnabled, which changes only
                    // after the server accepts.
                    cell.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<bool>(this, (bool v) => ToggleRule(rule, v)));
                    cell.CloseComponent();
                });
                // Delete calls the API first; the row disappears only if DeleteRule's request
                // returns without a FleetApiException.
                AddCell(row, null, cell => AddDeleteButton(cell, () => DeleteRule(rule)));
            }));
            // Shown by MudTable when _rules is empty, including after a load that returned no
            // rules or failed.
            paper.AddComponentParameter(8, "NoRecordsContent", (RenderFragment)(empty =>
                AddEmptyState(empty, IconRules, "#4A5568", "No alert rules", "Create a rule on the web dashboard to start monitoring")));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Builds the Channels tab as a responsive grid of cards, one per channel, each with an icon,
    /// name, type and delete button.
    /// </summary>
    private void RenderChannels(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "padding-top: 1.25rem;");

        // This tab does not read _loading, so during a load it shows the empty state or whatever
        // channels are already held.
        if (!_channels.Any())
        {
            AddEmptyState(builder, IconChannels, "#6B7280", "No notification channels", "Add Slack, Teams, email, webhook, or PagerDuty on the web dashboard");
        }
        else
        {
            builder.OpenComponent<MudGrid>(2);
            builder.AddComponentParameter(3, "Spacing", 3);
            builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(grid =>
            {
                // The grid item sizes (12, 6, 4 of a 12-column grid) give one card per row on
                // extra-small screens, two on small and three from medium up.
                foreach (var chan in _channels)
                {
                    grid.OpenComponent<MudItem>(0);
                    grid.AddComponentParameter(1, "xs", 12);
                    grid.AddComponentParameter(2, "sm", 6);
                    grid.AddComponentParameter(3, "md", 4);
                    grid.AddComponentParameter(4, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<MudPaper>(0);
                        item.AddComponentParameter(1, "Style", "background: var(--mud-palette-surface); border: 1px solid var(--mud-palette-lines-default); border-radius: 10px; padding: 1.25rem;");
                        item.AddComponentParameter(2, "ChildContent", (RenderFragment)(card =>
                        {
                            card.OpenElement(0, "div");
                            card.AddAttribute(1, "style", "display: flex; justify-content: space-between; align-items: center;");

                            card.OpenElement(2, "div");
                            card.AddAttribute(3, "style", "display: flex; align-items: center; gap: 10px;");
                            card.OpenComponent<MudIcon>(4);
                            card.AddComponentParameter(5, "Icon", IconChannels);
                            card.AddComponentParameter(6, "Style", "color: #00B4DB;");
                            card.CloseComponent();
                            card.OpenElement(7, "div");
                            AddText(card, "font-weight: 700; color: var(--mud-palette-text-primary); font-size: 0.9rem;", TextFragment(chan.Name));
                            AddText(card, "color: #6B7280; font-size: 0.78rem;", TextFragment(chan.Type));
                            card.CloseElement();
                            card.CloseElement();

                            // The captured chan makes each card's delete button target its own
                            // channel.
                            AddDeleteButton(card, () => DeleteChannel(chan));

                            card.CloseElement();
                        }));
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();
                }
            }));
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Builds the History tab as a five-column MudTable over _history, which LoadAll derives from
    /// resolved entries of the recent-alerts feed.
    /// </summary>
    private void RenderHistory(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "padding-top: 1.25rem;");
        builder.OpenComponent<MudPaper>(2);
        builder.AddComponentParameter(3, "Style", TablePaperStyle);
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudTable<AlertHistoryDto>>(0);
            paper.AddComponentParameter(1, "Items", _history);
            paper.AddComponentParameter(2, "Hover", true);
            paper.AddComponentParameter(3, "Dense", true);
            paper.AddComponentParameter(4, "Loading", _loading);
            paper.AddComponentParameter(5, "Style", "background: transparent;");
            paper.AddComponentParameter(6, "HeaderContent", HeaderCells("Rule", "Server", "Severity", "Fired", "Resolved"));
            // Each row adds five cells, matching the five HeaderCells titles above.
            paper.AddComponentParameter(7, "RowTemplate", (RenderFragment<AlertHistoryDto>)(entry => row =>
            {
                AddCell(row, "font-weight: 600; color: var(--mud-palette-text-primary); font-size: 0.88rem;", TextFragment(entry.RuleName));
                AddCell(row, "color: #9CA3AF; font-size: 0.85rem;", TextFragment(entry.ServerName));
                AddCell(row, null, cell => AddSeverityChip(cell, entry.Severity,
                    $"background: {SeverityBg(entry.Severity)}; color: {SeverityColor(entry.Severity)}; font-size: 0.75rem; font-weight: 700;"));
                // Times are formatted as, for example, "Mar 4, 14:05" in 24-hour form, without
                // converting FiredAt's time zone.
                AddCell(row, "color: #9CA3AF; font-size: 0.82rem;", TextFragment(entry.FiredAt.ToString("MMM d, HH:mm")));
                // Unresolved entries would show a dash, though LoadAll only puts resolved alerts
                // into _history.
                AddCell(row, "color: #9CA3AF; font-size: 0.82rem;", TextFragment(entry.ResolvedAt.HasValue ? entry.ResolvedAt.Value.ToString("MMM d, HH:mm") : "—"));
            }));
            paper.AddComponentParameter(8, "NoRecordsContent", (RenderFragment)(empty =>
                AddEmptyState(empty, IconHistory, "#4A5568", "No alert history", "")));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Wraps a string as a RenderFragment so it can be passed as ChildContent; the parameter
    /// accepts null.
    /// </summary>
    private static RenderFragment TextFragment(string? text) => builder => builder.AddContent(0, text);

    /// <summary>
    /// Returns a fragment with one MudTh per title in the given order, all styled with Th; the
    /// count must equal the cells each row template adds.
    /// </summary>
    private static RenderFragment HeaderCells(params string[] titles) => builder =>
    {
        foreach (var title in titles)
        {
            builder.OpenComponent<MudTh>(0);
            builder.AddComponentParameter(1, "Style", Th);
            builder.AddComponentParameter(2, "ChildContent", TextFragment(title));
            builder.CloseComponent();
        }
    };

    /// <summary>
    /// Adds one MudTabPanel; the order of calls sets each panel's index used by _tab.
    /// </summary>
    private static void AddTabPanel(RenderTreeBuilder builder, string text, string icon, RenderFragment content)
    {
        builder.OpenComponent<MudTabPanel>(0);
        builder.AddComponentParameter(1, "Text", text);
        builder.AddComponentParameter(2, "Icon", icon);
        builder.AddComponentParameter(3, "ChildContent", content);
        builder.CloseComponent();
    }

    private static void AddText(RenderTreeBuilder builder, string style, RenderFragment content)
    {
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Style", style);
        builder.AddComponentParameter(2, "ChildContent", content);
        builder.CloseComponent();
    }

    /// <summary>
    /// Wraps content in a MudTd; when style is null the Style parameter is left off entirely so the
    /// cell keeps MudTd's own default styling.
    /// </summary>
    private static void AddCell(RenderTreeBuilder builder, string? style, RenderFragment content)
    {
        builder.OpenComponent<MudTd>(0);
        if (style != null)
            builder.AddComponentParameter(1, "Style", style);
        builder.AddComponentParameter(2, "ChildContent", content);
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders a small chip whose text is the raw severity string; the caller supplies the colour
    /// style from the severity helpers.
    /// </summary>
    private static void AddSeverityChip(RenderTreeBuilder builder, string severity, string style)
    {
        builder.OpenComponent<MudChip<string>>(0);
        builder.AddComponentParameter(1, "Size", Size.Small);
        builder.AddComponentParameter(2, "Style", style);
        builder.AddComponentParameter(3, "ChildContent", TextFragment(severity));
        builder.CloseComponent();
    }

    /// <summary>
    /// Passes icon, colour and text to the shared empty-state component; the History tab passes an
    /// empty subtitle.
    /// </summary>
    private static void AddEmptyState(RenderTreeBuilder builder, string icon, string color, string title, string subtitle)
    {
        builder.OpenComponent<_EmptyState>(0);
        builder.AddComponentParameter(1, "Icon", icon);
        builder.AddComponentParameter(2, "Color", color);
        builder.AddComponentParameter(3, "Title", title);
        builder.AddComponentParameter(4, "Subtitle", subtitle);
        builder.CloseComponent();
    }

    /// <summary>
    /// Not static because EventCallback.Factory.Create needs this component as the receiver, which
    /// makes Blazor re-render the page after the async click handler finishes.
    /// </summary>
    private void AddDeleteButton(RenderTreeBuilder builder, Func<Task> onClick)
    {
        builder.OpenComponent<MudIconButton>(0);
        builder.AddComponentParameter(1, "Icon", IconDelete);
        builder.AddComponentParameter(2, "Size", Size.Small);
        builder.AddComponentParameter(3, "Color", Color.Error);
        builder.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.CloseComponent();
    }

    /// <summary>
    /// Subscribes to org changes before loading so a change that arrives during the first load
    /// still triggers a reload.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        OrgService.ActiveOrgChanged += OnOrgChanged;
        try
        {
            // Loads only when signed in and when EnsureInitializedAsync returns true; errors not
            // caught inside LoadAll, plus any from the org service, end up in the warning snackbar
            // below.
            if (Api.IsAuthenticated && await OrgService.EnsureInitializedAsync(10000))
                await LoadAll();
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Could not load Alerting: {ex.Message}", Severity.Warning);
        }
    }

    /// <summary>
    /// Handles ActiveOrgChanged, which can be raised outside the renderer's synchronisation
    /// context.
    /// </summary>
    private void OnOrgChanged(object? sender, EventArgs e)
    {
        // InvokeAsync moves the reload onto the renderer's context; the returned task is
        // discarded, so the event handler does not wait for the load.
        _ = InvokeAsync(async () => { await LoadAll(); StateHasChanged(); });
    }

    // A page left stops following org changes.
    public void Dispose() => OrgService.ActiveOrgChanged -= OnOrgChanged;

    /// <summary>
    /// Fetches recent alerts, rules and channels in that order and rebuilds all four lists; a
    /// FleetApiException from any call stops the remaining calls, leaves the lists not yet replaced
    /// at their previous values and shows an error snackbar.
    /// </summary>
    private async Task LoadAll()
    {
        // Guards the call from the org picker and org-change event as well as initialisation.
        if (!Api.IsAuthenticated) return;

        // Setting the flag and rendering before the first await lets the loading indicators appear
        // while the requests are pending.
        _loading = true;
        StateHasChanged();

        try
        {
            // One request supplies both active alerts and history; a null response is treated as
            // an empty list.
            var recent = await Api.OrgGetAsync<List<AlertItemDto>>("/api/alerts/recent?limit=100") ?? new();
            // Active means no ResolvedAt value, so every unresolved alert among the up-to-100
            // returned is shown.
            _activeAlerts = recent.Where(a => a.ResolvedAt == null).ToList();
            // History keeps the first 50 resolved alerts in the order the API returned them,
            // copying AlertId into HistoryId; for example 80 resolved entries give 50 history
            // rows.
            _history = recent.Where(a => a.ResolvedAt != null)
                .Take(50)
                .Select(a => new AlertHistoryDto
                {
                    HistoryId = a.AlertId,
                    RuleName = a.RuleName,
                    ServerName = a.ServerName,
                    Severity = a.Severity,
                    FiredAt = a.FiredAt,
                    ResolvedAt = a.ResolvedAt
                })
                .ToList();

            // Backend returns { rules: [ { alertRuleId, ruleName, description, severity,
            // isEnabled, tags, alertRuleChannels[] } ] } — not the flat shape the table
            // expects. Map it here so the table columns bind cleanly.
            var rulesResp = await Api.OrgGetAsync<AlertRulesApiResponse>("/api/alerts/rules");
            // A null response or null rules array yields an empty list; missing string fields
            // become empty strings so the table never binds nulls, except TagFilter, which stays
            // null to show the all-agents text.
            _rules = rulesResp?.Rules?.Select(r => new AlertRuleDto
            {
                RuleId = r.AlertRuleId?.ToString() ?? "",
                Name = r.RuleName ?? "",
                ConditionSummary = r.Description ?? "",
                Severity = r.Severity ?? "",
                TagFilter = r.Tags,
                IsEnabled = r.IsEnabled,
                Channels = r.AlertRuleChannels?
                    .Select(c => c.ChannelName ?? c.AlertChannel?.ChannelName ?? "")
                    .Where(s => !string.IsNullOrEmpty(s))
                    .ToList() ?? new List<string>()
            }).ToList() ?? new();

            // Channels follow the same pattern: a missing array gives an empty list, and missing
            // fields become empty strings.
            var chansResp = await Api.OrgGetAsync<AlertChannelsApiResponse>("/api/alerts/channels");
            _channels = chansResp?.Channels?.Select(c => new AlertChannelDto
            {
                ChannelId = c.AlertChannelId?.ToString() ?? "",
                Name = c.ChannelName ?? "",
                Type = c.ChannelType ?? ""
            }).ToList() ?? new();
        }
        catch (FleetApiException ex)
        {
            Snackbar.Add($"Load failed: {ex.Message}", Severity.Error);
        }
        finally
        {
            // Runs on success and failure alike, so the loading flag is never left set after a
            // FleetApiException; other exception types also pass through here before propagating
            // to the caller.
            _loading = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Posts an empty JSON object to the alert's acknowledge endpoint and removes the card locally
    /// only after the call succeeds; on failure the alert stays and the error message is shown.
    /// </summary>
    private async Task AcknowledgeAlert(AlertItemDto a)
    {
        try
        {
            await Api.OrgPostAsync($"/api/alerts/{a.AlertId}/acknowledge", new { });
            Snackbar.Add("Alert acknowledged", Severity.Success);
            // Removal is by reference, so it only affects the list if this object came from the
            // current _activeAlerts; a reload in between leaves the new list untouched.
            _activeAlerts.Remove(a);
            StateHasChanged();
        }
        catch (FleetApiException ex)
        {
            Snackbar.Add(ex.Message, Severity.Error);
        }
    }

    /// <summary>
    /// Sends only the isEnabled field in the PATCH body; rule.IsEnabled is updated after success,
    /// so a failed call leaves the switch showing the old value when the page re-renders.
    /// </summary>
    private async Task ToggleRule(AlertRuleDto r, bool enabled)
    {
        try
        {
            await Api.OrgPatchAsync<object?>($"/api/alerts/rules/{r.RuleId}", new { isEnabled = enabled });
            r.IsEnabled = enabled;
        }
        catch (FleetApiException ex)
        {
            Snackbar.Add(ex.Message, Severity.Error);
        }
    }

    /// <summary>
    /// Deletes the rule on the server, then drops it from _rules; on failure the row stays and the
    /// API's error message is shown.
    /// </summary>
    private async Task DeleteRule(AlertRuleDto r)
    {
        try
        {
            await Api.OrgDeleteAsync($"/api/alerts/rules/{r.RuleId}");
            _rules.Remove(r);
            StateHasChanged();
        }
        catch (FleetApiException ex)
        {
            Snackbar.Add(ex.Message, Severity.Error);
        }
    }

    /// <summary>
    /// Mirrors DeleteRule for channels: the server call comes first and the card is removed only on
    /// success.
    /// </summary>
    private async Task DeleteChannel(AlertChannelDto c)
    {
        try
        {
            await Api.OrgDeleteAsync($"/api/alerts/channels/{c.ChannelId}");
            _channels.Remove(c);
            StateHasChanged();
        }
        catch (FleetApiException ex)
        {
            Snackbar.Add(ex.Message, Severity.Error);
        }
    }

    /// <summary>
    /// Matching is exact and case-sensitive: "Critical", "High" and "Medium" get their own colours,
    /// and any other value, including "critical" or an empty string, falls to blue.
    /// </summary>
    private static string SeverityColor(string s) => s switch
    {
        "Critical" => "#ef4444",
        "High" => "#f97316",
        "Medium" => "#f59e0b",
        _ => "#3b82f6"
    };

    /// <summary>
    /// Same keys as SeverityColor at 15% opacity, used as chip backgrounds.
    /// </summary>
    private static string SeverityBg(string s) => s switch
    {
        "Critical" => "rgba(239,68,68,0.15)",
        "High" => "rgba(249,115,22,0.15)",
        "Medium" => "rgba(245,158,11,0.15)",
        _ => "rgba(59,130,246,0.15)"
    };

    /// <summary>
    /// Same keys at 40% opacity, used for card and chip borders.
    /// </summary>
    private static string SeverityBorder(string s) => s switch
    {
        "Critical" => "rgba(239,68,68,0.4)",
        "High" => "rgba(249,115,22,0.4)",
        "Medium" => "rgba(245,158,11,0.4)",
        _ => "rgba(59,130,246,0.4)"
    };

    /// <summary>
    /// Turns an alert time into a coarse relative label by whole minutes, then whole hours, then
    /// whole days.
    /// </summary>
    private static string TimeAgo(DateTime dt)
    {
        // DateTime subtraction ignores Kind, so FiredAt is treated as UTC; the cast truncates,
        // e.g. 59.9 minutes becomes 59.
        var min = (int)(DateTime.UtcNow - dt).TotalMinutes;
        // Future times give a negative count and also read "Just now".
        if (min < 1) return "Just now";
        if (min < 60) return $"{min}m ago";
        var h = min / 60;
        // Worked example: 150 minutes gives h = 2, so "2h ago"; 3000 minutes gives h = 50, so 50 /
        // 24 = 2 and "2d ago".
        return h < 24 ? $"{h}h ago" : $"{h / 24}d ago";
    }

    /// <summary>
    /// Flat shape read from the recent-alerts endpoint; ResolvedAt decides whether an item becomes
    /// an active alert or a history row.
    /// </summary>
    public class AlertItemDto { public string AlertId { get; set; } = ""; public string RuleName { get; set; } = ""; public string ServerName { get; set; } = ""; public string Severity { get; set; } = ""; public DateTime FiredAt { get; set; } public DateTime? ResolvedAt { get; set; } public string? AiSummary { get; set; } }
    /// <summary>
    /// Table-facing rule shape filled by LoadAll; IsEnabled is mutated by ToggleRule and the
    /// instance is removed by reference in DeleteRule.
    /// </summary>
    public class AlertRuleDto   { public string RuleId { get; set; } = ""; public string Name { get; set; } = ""; public string ConditionSummary { get; set; } = ""; public string Severity { get; set; } = ""; public string? TagFilter { get; set; } public List<string> Channels { get; set; } = new(); public bool IsEnabled { get; set; } = true; }
    /// <summary>
    /// Channel card shape; ChannelId is inserted into the delete URL.
    /// </summary>
    public class AlertChannelDto { public string ChannelId { get; set; } = ""; public string Name { get; set; } = ""; public string Type { get; set; } = ""; }
    /// <summary>
    /// History row shape, built only in LoadAll from resolved AlertItemDto entries.
    /// </summary>
    public class AlertHistoryDto { public string HistoryId { get; set; } = ""; public string RuleName { get; set; } = ""; public string ServerName { get; set; } = ""; public string Severity { get; set; } = ""; public DateTime FiredAt { get; set; } public DateTime? ResolvedAt { get; set; } }

    // Backend wire shapes — kept internal to map to the flat
    // AlertRuleDto / AlertChannelDto used by the table.
    private class AlertRulesApiResponse { [JsonPropertyName("rules")] public List<AlertRuleApiDto>? Rules { get; set; } }
    /// <summary>
    /// Wire shape of one rule; JsonPropertyName fixes the camelCase field names regardless of
    /// serializer naming settings.
    /// </summary>
    private class AlertRuleApiDto
    {
        [JsonPropertyName("alertRuleId")] public Guid? AlertRuleId { get; set; }
        [JsonPropertyName("ruleName")] public string? RuleName { get; set; }
        [JsonPropertyName("description")] public string? Description { get; set; }
        [JsonPropertyName("severity")] public string? Severity { get; set; }
        /// <summary>
        /// If the field is absent it keeps the bool default of false, which then replaces
        /// AlertRuleDto's true default during mapping.
        /// </summary>
        [JsonPropertyName("isEnabled")] public bool IsEnabled { get; set; }
        [JsonPropertyName("tags")] public string? Tags { get; set; }
        [JsonPropertyName("alertRuleChannels")] public List<AlertRuleChannelRefDto>? AlertRuleChannels { get; set; }
    }
    /// <summary>
    /// A rule-to-channel link that may carry the name directly, nested under alertChannel, or both;
    /// LoadAll checks them in that order.
    /// </summary>
    private class AlertRuleChannelRefDto
    {
        [JsonPropertyName("channelName")] public string? ChannelName { get; set; }
        [JsonPropertyName("alertChannel")] public AlertChannelRefDto? AlertChannel { get; set; }
    }
    private class AlertChannelRefDto { [JsonPropertyName("channelName")] public string? ChannelName { get; set; } }

    private class AlertChannelsApiResponse { [JsonPropertyName("channels")] public List<AlertChannelApiDto>? Channels { get; set; } }
    /// <summary>
    /// Wire shape of one channel; a null id maps to an empty ChannelId.
    /// </summary>
    private class AlertChannelApiDto
    {
        [JsonPropertyName("alertChannelId")] public Guid? AlertChannelId { get; set; }
        [JsonPropertyName("channelName")] public string? ChannelName { get; set; }
        [JsonPropertyName("channelType")] public string? ChannelType { get; set; }
    }
}
