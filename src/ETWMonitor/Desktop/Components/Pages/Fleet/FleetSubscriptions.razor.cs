/*
 * Renders a page that shows the active organisation's query plan, agent seats and data retention
 * in three cards, with buttons that open an external billing portal. BuildRenderTree builds the
 * markup by hand: a header, then either a sign-in warning or the org picker, then a three-card
 * grid, with one render method per card reading its DTO. LoadAllAsync fetches all three sources in
 * parallel through FleetApiService and re-renders. It runs on first init, when the picker reports
 * a selection, and when OrgSelectionService raises ActiveOrgChanged. Each loader toggles its own
 * flag so its card shows a skeleton until its data arrives.
 */
using EtwMonitor.Desktop.Components.Shared.Fleet;
using EtwMonitor.Desktop.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace EtwMonitor.Desktop.Components.Pages.Fleet
{
    /// <summary>
    /// Implementing IDisposable lets the framework call Dispose when the page leaves the render
    /// tree, which unhooks the event attached in OnInitializedAsync.
    /// </summary>
    [Route("/fleet/subscriptions")]
    public class FleetSubscriptions : ComponentBase, IDisposable
    {
        /// <summary>
        /// The framework sets injected services before OnInitializedAsync runs; null! only silences
        /// nullable warnings until then.
        /// </summary>
        [Inject] private ISnackbar Snackbar { get; set; } = null!;
        [Inject] private OrgSelectionService OrgService { get; set; } = null!;
        [Inject] private FleetApiService Api { get; set; } = null!;

        /// <summary>
        /// There is one flag per card, so each card shows a skeleton on its own while its request
        /// is in flight; all start false.
        /// </summary>
        private bool _loadingSeats, _loadingSubscription, _loadingRetention;
        /// <summary>
        /// Each DTO stays null until its request returns a body; on null the plan and seat cards
        /// show "Free" and zero counts, while the retention card renders nothing past its loading
        /// check.
        /// </summary>
        private SeatInfoDto? _seatInfo;
        private SubInfoDto? _subInfo;
        private RetentionInfoDto? _retentionInfo;
        /// <summary>
        /// Holds the queries used this month from the usage endpoint; it is 0 when that response is
        /// null.
        /// </summary>
        private int _usedQueries;

        /// <summary>
        /// SVG path markup passed as the manage buttons' StartIcon.
        /// </summary>
        private const string OpenInNewIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 19H5V5h7V3H5c-1.11 0-2 .9-2 2v14c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2v-7h-2v7zM14 3v2h3.59l-9.83 9.83 1.41 1.41L19 6.41V10h2V3h-7z\"/>";
        private const string CardLabelStyle = "color: #9CA3AF; font-size: 0.78rem; font-weight: 700; text-transform: uppercase; letter-spacing: 0.08em; margin-bottom: 0.5rem;";
        private const string CardValueStyle = "font-size: 1.8rem; font-weight: 800; color: var(--mud-palette-text-primary); line-height: 1; margin-bottom: 0.4rem;";
        /// <summary>
        /// Only the plan card gets the gradient; the seat and retention cards use SurfacePaperStyle
        /// built on theme variables.
        /// </summary>
        private const string PlanPaperStyle = "background: linear-gradient(135deg, rgba(0,180,219,0.08) 0%, rgba(107,63,160,0.08) 100%); border: 1px solid rgba(0,180,219,0.2); border-radius: 14px; padding: 1.5rem; height: 100%;";
        private const string SurfacePaperStyle = "background: var(--mud-palette-surface); border: 1px solid var(--mud-palette-lines-default); border-radius: 14px; padding: 1.5rem; height: 100%;";

        public class SubInfoDto
        {
            public bool IsActive { get; set; }
            public string Tier { get; set; } = "Free";
            public string TierName { get; set; } = "Free";
            /// <summary>
            /// A value of -1 renders as unlimited queries; QueryPct treats any value of 0 or less
            /// as 0%.
            /// </summary>
            public int QueriesPerMonth { get; set; }
        }
        public class UsageDto { public int QueriesUsed { get; set; } }

        /// <summary>
        /// Of these, the seats card shows SubscriptionTier, UsedSeats, AvailableSeats and
        /// FreeSeatsIncluded.
        /// </summary>
        public class SeatInfoDto
        {
            public int TotalSeats { get; set; }
            public int UsedSeats { get; set; }
            public int AvailableSeats { get; set; }
            public int FreeSeatsIncluded { get; set; }
            public int PurchasedSeats { get; set; }
            public int Tier { get; set; }
            public string SubscriptionTier { get; set; } = "Free";
        }

        /// <summary>
        /// RetentionTier selects the headline colour through RetentionTierColor; EstimatedMonthly
        /// is displayed exactly as received, already formatted.
        /// </summary>
        public class RetentionInfoDto
        {
            public int RetentionTier { get; set; }
            public string TierName { get; set; } = "Free";
            public int RetentionDays { get; set; }
            public int BilledAgents { get; set; }
            public string EstimatedMonthly { get; set; } = "$0.00";
        }

        /// <summary>
        /// Sequence numbers are fixed literals per call site so Blazor's diff can match frames
        /// between renders; nested helpers restart at 0 inside their own regions or child
        /// fragments.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(0, "Subscriptions — ET Ducky")));
            builder.CloseComponent();

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "style", "padding: 0 0 2rem;");

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "style", "display: flex; justify-content: space-between; align-items: flex-end; margin-bottom: 1.75rem;");
            builder.OpenElement(6, "div");
            AddText(builder, 7, "font-weight: 800; color: var(--mud-palette-text-primary); margin: 0;", "Subscriptions", Typo.h4);
            AddText(builder, 8, "color: #9CA3AF; margin-top: 4px;", "Manage your query plan and agent seats", Typo.body2);
            builder.CloseElement();
            builder.CloseElement();

            // When not signed in, only the header and this warning render; OnInitializedAsync
            // checks the same flag, so no loads run either.
            if (!Api.IsAuthenticated)
            {
                builder.OpenComponent<MudAlert>(9);
                builder.AddComponentParameter(10, "Severity", Severity.Warning);
                builder.AddAttribute(11, "ChildContent", (RenderFragment)(alert => alert.AddContent(0, "Sign in to manage subscriptions.")));
                builder.CloseComponent();
            }
            else
            {
                builder.OpenComponent<_OrgPicker>(12);
                // Choosing an org in the picker reloads all three cards; creating the callback
                // with this as receiver makes the page re-render after it completes.
                builder.AddComponentParameter(13, "OnOrgSelected", EventCallback.Factory.Create(this, LoadAllAsync));
                builder.CloseComponent();

                // The cards appear only once an org context exists; until then the picker shows
                // alone.
                if (Api.HasOrgContext)
                {
                    builder.OpenComponent<MudGrid>(14);
                    builder.AddComponentParameter(15, "Spacing", 3);
                    builder.AddComponentParameter(16, "Class", "mb-4");
                    builder.AddAttribute(17, "ChildContent", (RenderFragment)(grid =>
                    {
                        // Each card gets its own region sequence, 0 to 2, inside the grid
                        // fragment, and the method group converts to a RenderFragment.
                        AddCard(grid, 0, PlanPaperStyle, RenderPlanCard);
                        AddCard(grid, 1, SurfacePaperStyle, RenderSeatsCard);
                        AddCard(grid, 2, SurfacePaperStyle, RenderRetentionCard);
                    }));
                    builder.CloseComponent();
                }
            }

            builder.CloseElement();
        }

        private void RenderPlanCard(RenderTreeBuilder builder)
        {
            // While loading, the skeleton replaces the whole card, including the manage button.
            if (_loadingSubscription)
            {
                AddSkeleton(builder, 0);
                return;
            }

            AddText(builder, 1, CardLabelStyle, "Query Plan");
            AddText(builder, 2, CardValueStyle, _subInfo?.TierName ?? "Free");

            // The property pattern also null-checks _subInfo, so the usage block and its
            // dereferences are skipped when nothing has loaded.
            if (_subInfo is { IsActive: true })
            {
                builder.OpenElement(3, "div");
                builder.AddAttribute(4, "style", "margin-top: 1rem; padding-top: 1rem; border-top: 1px solid rgba(255,255,255,0.06);");
                // Unlimited plans get a single line, with no progress bar or remaining count.
                if (_subInfo.QueriesPerMonth == -1)
                {
                    AddText(builder, 5, "color: #10b981; font-size: 0.85rem; font-weight: 600;", "Unlimited AI queries");
                }
                else
                {
                    builder.OpenElement(6, "div");
                    builder.AddAttribute(7, "style", "display: flex; justify-content: space-between; margin-bottom: 6px;");
                    AddText(builder, 8, "color: #9CA3AF; font-size: 0.82rem;", "Queries used");
                    AddText(builder, 9, "color: var(--mud-palette-text-primary); font-size: 0.82rem; font-weight: 600;",
                        $"{_usedQueries} / {_subInfo.QueriesPerMonth}");
                    builder.CloseElement();

                    builder.OpenComponent<MudProgressLinear>(10);
                    builder.AddComponentParameter(11, "Value", QueryPct());
                    // For a 500-query plan, 450 used gives 90 and stays Primary, while 460 used
                    // gives 92 and turns the bar Error.
                    builder.AddComponentParameter(12, "Color", QueryPct() > 90 ? MudBlazor.Color.Error : MudBlazor.Color.Primary);
                    builder.AddComponentParameter(13, "Rounded", true);
                    builder.CloseComponent();

                    // The remaining count is the plan limit minus the queries used, with no cap
                    // applied.
                    AddText(builder, 14, "color: #6B7280; font-size: 0.78rem; margin-top: 4px;",
                        $"{_subInfo.QueriesPerMonth - _usedQueries} remaining this month");
                }
                builder.CloseElement();
            }

            AddManageButton(builder, 15, "border-color: rgba(0,180,219,0.3); color: #00B4DB; margin-top: 1rem;", "Manage Plan");
        }

        private void RenderSeatsCard(RenderTreeBuilder builder)
        {
            if (_loadingSeats)
            {
                AddSkeleton(builder, 0);
                return;
            }

            AddText(builder, 1, CardLabelStyle, "Agent Seats");
            // Shows the seat tier, or "Free" with zero counters when seat info is missing.
            AddText(builder, 2, CardValueStyle, _seatInfo?.SubscriptionTier ?? "Free");

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "style", "display: flex; gap: 1.5rem; margin-top: 1rem; padding-top: 1rem; border-top: 1px solid rgba(255,255,255,0.06);");
            AddStat(builder, 5, "#10b981", _seatInfo?.UsedSeats ?? 0, "Used");
            AddStat(builder, 6, "#00B4DB", _seatInfo?.AvailableSeats ?? 0, "Available");
            AddStat(builder, 7, "#6B7280", _seatInfo?.FreeSeatsIncluded ?? 0, "Free");
            builder.CloseElement();
        }

        private void RenderRetentionCard(RenderTreeBuilder builder)
        {
            if (_loadingRetention)
            {
                AddSkeleton(builder, 0);
                return;
            }

            // If loading finished without a result, the paper is left empty.
            if (_retentionInfo != null)
            {
                // For example, tier 2 gives #10b981, and any tier outside 1 to 3 gives grey.
                var color = RetentionTierColor(_retentionInfo.RetentionTier);

                AddText(builder, 1, CardLabelStyle, "Data Retention");

                builder.OpenElement(2, "div");
                builder.AddAttribute(3, "style", "display: flex; align-items: baseline; gap: 8px; margin-bottom: 4px;");
                builder.OpenElement(4, "span");
                builder.AddAttribute(5, "style", "font-size: 1.4rem; font-weight: 800; color: " + color + ";");
                builder.AddContent(6, _retentionInfo.TierName);
                builder.CloseElement();
                AddText(builder, 7, "color: #9CA3AF; font-size: 0.85rem;", $"{_retentionInfo.RetentionDays} days");
                builder.CloseElement();

                // Renders, for example, "3 billed agents · $12.00/mo", with the monthly string
                // used verbatim.
                AddText(builder, 8, "color: #6B7280; font-size: 0.82rem; margin-bottom: 1rem;",
                    $"{_retentionInfo.BilledAgents} billed agents · {_retentionInfo.EstimatedMonthly}/mo");

                AddManageButton(builder, 9, "border-color: rgba(0,180,219,0.3); color: #00B4DB;", "Manage Retention");
            }
        }

        /// <summary>
        /// Wraps the content in a MudItem that spans the full row on extra-small screens and a
        /// third of it from md up, inside a MudPaper with the given style. The region gives the
        /// inner frames their own sequence space, so each call can reuse 0 to 3.
        /// </summary>
        private static void AddCard(RenderTreeBuilder builder, int sequence, string paperStyle, RenderFragment content)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<MudItem>(0);
            builder.AddComponentParameter(1, "xs", 12);
            builder.AddComponentParameter(2, "md", 4);
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudPaper>(0);
                item.AddComponentParameter(1, "Style", paperStyle);
                item.AddAttribute(2, "ChildContent", content);
                item.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        private static void AddText(RenderTreeBuilder builder, int sequence, string style, string text, Typo? typo = null)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<MudText>(0);
            // Typo is added only when supplied; otherwise MudText keeps its default typography.
            if (typo.HasValue)
                builder.AddComponentParameter(1, "Typo", typo.Value);
            builder.AddComponentParameter(2, "Style", style);
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Uses sequence and sequence + 1 with no region; callers pass 0 and return straight after,
        /// so these numbers never meet the card's other frames.
        /// </summary>
        private static void AddSkeleton(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenComponent<MudSkeleton>(sequence);
            builder.AddComponentParameter(sequence + 1, "Height", "100px");
            builder.CloseComponent();
        }

        /// <summary>
        /// Stacks a coloured number above a grey caption inside a div.
        /// </summary>
        private static void AddStat(RenderTreeBuilder builder, int sequence, string color, int value, string caption)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            AddText(builder, 1, $"font-size: 1.2rem; font-weight: 700; color: {color};", value.ToString());
            AddText(builder, 2, "color: #9CA3AF; font-size: 0.75rem;", caption);
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Every manage button, whatever its label, opens the same billing portal.
        /// </summary>
        private void AddManageButton(RenderTreeBuilder builder, int sequence, string style, string text)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<MudButton>(0);
            builder.AddComponentParameter(1, "Variant", Variant.Outlined);
            builder.AddComponentParameter(2, "Size", MudBlazor.Size.Small);
            builder.AddComponentParameter(3, "StartIcon", OpenInNewIcon);
            builder.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenBillingPortal));
            builder.AddComponentParameter(5, "Style", style);
            builder.AddAttribute(6, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        protected override async Task OnInitializedAsync()
        {
            // The handler is attached before any await, so org changes are followed from the
            // start.
            OrgService.ActiveOrgChanged += OnOrgChanged;
            // Loads only when signed in and EnsureInitializedAsync returns true; otherwise data
            // arrives later through the picker or the org-change event.
            if (Api.IsAuthenticated && await OrgService.EnsureInitializedAsync())
                await LoadAllAsync();
        }

        private void OnOrgChanged(object? sender, EventArgs e)
        {
            // The event may fire off the renderer's context, so the work is marshalled through
            // InvokeAsync; discarding the task lets the handler return at once.
            _ = InvokeAsync(async () => { await LoadAllAsync(); StateHasChanged(); });
        }

        // A page left stops following org changes.
        public void Dispose() => OrgService.ActiveOrgChanged -= OnOrgChanged;

        private async Task LoadAllAsync()
        {
            // The three loads run concurrently, and each catches its own exceptions, so WhenAll
            // completes even when one request fails.
            await Task.WhenAll(LoadSubscriptionAsync(), LoadSeatInfoAsync(), LoadRetentionAsync());
            // Triggers one re-render after all three loads finish.
            StateHasChanged();
        }

        private async Task LoadSubscriptionAsync()
        {
            _loadingSubscription = true;
            try
            {
                _subInfo = await Api.GetAsync<SubInfoDto>("/api/subscription/info");
                // The two calls run one after the other; an exception from either is swallowed.
                // For example, a failing usage call keeps the new plan but leaves the previous
                // query count.
                var usage = await Api.GetAsync<UsageDto>("/api/usage/current");
                _usedQueries = usage?.QueriesUsed ?? 0;
            }
            catch { }
            // The flag is reset after the try/catch, so the skeleton clears even when a request
            // fails.
            _loadingSubscription = false;
        }

        private async Task LoadSeatInfoAsync()
        {
            _loadingSeats = true;
            // Unlike the other two loaders, a failure here is reported as a warning snackbar.
            try { _seatInfo = await Api.OrgGetAsync<SeatInfoDto>("/api/agent-seats/info"); }
            catch (Exception ex) { Snackbar.Add($"Seats: {ex.Message}", Severity.Warning); }
            _loadingSeats = false;
        }

        private async Task LoadRetentionAsync()
        {
            _loadingRetention = true;
            try
            {
                // With no active org, the id is an empty string, so the query parameter is sent
                // empty.
                var oid = OrgService.ActiveOrg?.Id ?? "";
                _retentionInfo = await Api.OrgGetAsync<RetentionInfoDto>($"/api/stripe/retention-info?organizationId={oid}");
            }
            catch { }
            _loadingRetention = false;
        }

        /// <summary>
        /// Requests a portal session with a fixed return address, then opens the returned link
        /// through the MAUI Launcher.
        /// </summary>
        private async Task OpenBillingPortal()
        {
            try
            {
                var resp = await Api.OrgPostAsync<PortalSessionDto>("/api/stripe/create-portal-session",
                    new { returnUrl = "https://jalnolia.com/dashboard" });
                // Nothing opens when the response or its Url is null or empty; any exception
                // becomes an error snackbar.
                if (!string.IsNullOrEmpty(resp?.Url))
                    await Microsoft.Maui.ApplicationModel.Launcher.OpenAsync(resp.Url);
            }
            catch (Exception ex) { Snackbar.Add($"Could not open billing portal: {ex.Message}", Severity.Error); }
        }

        public class PortalSessionDto { public string? Url { get; set; } }

        /// <summary>
        /// Returns 0 when no info has loaded or the limit is 0 or less, since a null comparison is
        /// false; otherwise it caps at 100, so 120 of 100 gives 100.
        /// </summary>
        private double QueryPct() => _subInfo?.QueriesPerMonth > 0
            ? Math.Min(100, _usedQueries * 100.0 / _subInfo.QueriesPerMonth) : 0;

        /// <summary>
        /// Tiers 1 to 3 map to distinct colours; 0 and every other value fall to grey.
        /// </summary>
        private static string RetentionTierColor(int tier) => tier switch
        {
            1 => "#00B4DB",
            2 => "#10b981",
            3 => "#A855F7",
            _ => "#6B7280"
        };
    }
}
