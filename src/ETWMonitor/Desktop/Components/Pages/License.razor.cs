/*
 * Renders the license and subscription page as a Blazor component whose whole render tree is built
 * in code instead of Razor markup. On initialization it checks whether a user is signed in and, if
 * so, copies the subscription service's status into a private SubscriptionInfo kept in
 * _subscriptionStatus, which every render method reads. The page stacks cards for account status
 * and actions, a plan grid shown only without an active subscription, a static feature table and
 * an FAQ list. Button clicks run SignIn, SignOut, Subscribe or ManageSubscription, which report
 * outcomes through snackbar messages and refresh the shared state. Static helpers wrap MudBlazor
 * components and reserve fixed blocks of sequence numbers per call site.
 */
using System.Text;
using ETWMonitor.Services;
using MudBlazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;

namespace EtwMonitor.Desktop.Components.Pages;

/// <summary>
/// Deriving from ComponentBase with no markup means the BuildRenderTree override below produces all
/// of the page's output.
/// </summary>
[Route("/license")]
public class License : ComponentBase
{
    /// <summary>
    /// SVG inner markup handed to MudButton's StartIcon parameter in RenderAccountActions, where it
    /// is drawn as an icon rather than shown as text.
    /// </summary>
    private const string ManageAccountsIcon = "<g><path d=\"M0,0h24v24H0V0z\" fill=\"none\"/></g><g><g><circle cx=\"10\" cy=\"8\" r=\"4\"/><path d=\"M10.67,13.02C10.45,13.01,10.23,13,10,13c-2.42,0-4.68,0.67-6.61,1.82C2.51,15.34,2,16.32,2,17.35V20h9.26 C10.47,18.87,10,17.49,10,16C10,14.93,10.25,13.93,10.67,13.02z\"/><path d=\"M20.75,16c0-0.22-0.03-0.42-0.06-0.63l1.14-1.01l-1-1.73l-1.45,0.49c-0.32-0.27-0.68-0.48-1.08-0.63L18,11h-2l-0.3,1.49 c-0.4,0.15-0.76,0.36-1.08,0.63l-1.45-0.49l-1,1.73l1.14,1.01c-0.03,0.21-0.06,0.41-0.06,0.63s0.03,0.42,0.06,0.63l-1.14,1.01 l1,1.73l1.45-0.49c0.32,0.27,0.68,0.48,1.08,0.63L16,21h2l0.3-1.49c0.4-0.15,0.76-0.36,1.08-0.63l1.45,0.49l1-1.73l-1.14-1.01 C20.72,16.42,20.75,16.22,20.75,16z M17,18c-1.1,0-2-0.9-2-2s0.9-2,2-2s2,0.9,2,2S18.1,18,17,18z\"/></g></g>";
    private const string UpgradeIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M16,18v2H8v-2H16z M11,7.99V16h2V7.99h3L12,4L8,7.99H11z\"/></g>";
    private const string LoginIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M11,7L9.6,8.4l2.6,2.6H2v2h10.2l-2.6,2.6L11,17l5-5L11,7z M20,19h-8v2h8c1.1,0,2-0.9,2-2V5c0-1.1-0.9-2-2-2h-8v2h8V19z\"/></g>";

    /// <summary>
    /// Built once when the type is initialized, since the table never changes; RenderFeatureTable
    /// inserts this string as raw markup on every render.
    /// </summary>
    private static readonly string FeatureTableHtml = BuildFeatureTable();

    /// <summary>
    /// Rendered in this order as expansion panels by RenderFaq; answers are inserted as markup, so
    /// any HTML in them is interpreted rather than escaped.
    /// </summary>
    private static readonly (string Question, string Answer)[] FaqEntries =
    {
        ("What does 'Bring Your Own API Key' mean?",
            "You can use your own Claude, ChatGPT, or other AI provider API key to perform local AI analysis. " +
            "This is completely free in ET Ducky, but you'll be billed by your AI provider based on their usage rates."),
        ("What are queries?",
            "A query is a single AI analysis request. Each time you analyze an event with cloud AI, it counts as one query. " +
            "Queries reset monthly on your billing date. Local analysis with your own API key doesn't count toward this limit."),
        ("Can I upgrade or downgrade my plan?",
            "Yes! You can upgrade at any time and the change takes effect immediately. Downgrades take effect " +
            "at the start of your next billing cycle. Unused queries don't roll over."),
        ("What happens if I exceed my monthly quota?",
            "When you exceed your cloud query quota, the app automatically falls back to local AI analysis using " +
            "your own API key (if configured). Your monitoring and other features continue working normally. You can " +
            "upgrade your plan at any time to get more queries."),
        ("Is there a free trial?",
            "ET Ducky is completely free for personal, non-commercial use with unlimited access to all monitoring " +
            "features. You can also use your own AI provider API key for analysis at no cost to you (beyond what " +
            "your provider charges). Paid plans are for commercial use and pre-paid cloud AI queries."),
        ("Can I use the app without any subscription?",
            "Absolutely! The Free tier gives you full access to ET Ducky's monitoring capabilities. You just need " +
            "to bring your own API key from Claude, ChatGPT, or another AI provider for analysis features. All core " +
            "event monitoring works without any API key or subscription.")
    };

    /// <summary>
    /// Set by the framework's injection before OnInitializedAsync runs; the null! initializers only
    /// silence nullable warnings until then.
    /// </summary>
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private SubscriptionService SubscriptionService { get; set; } = null!;
    [Inject] private CloudAnalysisClient CloudClient { get; set; } = null!;
    [Inject] private AuthenticationService AuthService { get; set; } = null!;

    /// <summary>
    /// Starts true because the first render happens while OnInitializedAsync is still awaiting, so
    /// that render shows the progress bar.
    /// </summary>
    private bool _isLoading = true;
    /// <summary>
    /// Stays null when signed out, when the service returns no status, or when loading throws;
    /// render methods treat null the same as an inactive subscription.
    /// </summary>
    private SubscriptionInfo? _subscriptionStatus;

    /// <summary>
    /// ComponentBase renders again once this task completes, so clearing the flag here removes the
    /// progress bar on that render. The flag is cleared even after a failed load, because
    /// LoadSubscriptionInfo catches its own exceptions.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadSubscriptionInfo();
        _isLoading = false;
    }

    /// <summary>
    /// Copies the service's status field by field into the page-local SubscriptionInfo, with
    /// RenewalDate set to null, so the renewal row in RenderAccountStatus is not drawn. When no
    /// user is signed in or the service returns null, the current value is left as it is rather
    /// than cleared.
    /// </summary>
    private async Task LoadSubscriptionInfo()
    {
        try
        {
            if (AuthService.IsAuthenticated)
            {
                var status = await SubscriptionService.GetSubscriptionStatus();
                if (status != null)
                {
                    _subscriptionStatus = new SubscriptionInfo
                    {
                        IsActive = status.IsActive,
                        TierName = status.TierName,
                        MonthlyQueryQuota = status.MonthlyQueryQuota,
                        CurrentQueries = status.CurrentQueries,
                        RenewalDate = null
                    };
                }
            }
        }
        catch (Exception ex)
        {
            // Errors become a snackbar message instead of propagating, so callers carry on and the
            // page still renders.
            Snackbar.Add($"Error loading subscription info: {ex.Message}", Severity.Error);
        }
    }

    /// <summary>
    /// Reached through an EventCallback bound to this component, so the page also re-renders after
    /// the task ends; the explicit StateHasChanged requests a render as soon as the status has been
    /// reloaded. A false result and a thrown exception both end in an error snackbar.
    /// </summary>
    private async Task SignIn()
    {
        try
        {
            var success = await AuthService.LoginAsync();
            if (success)
            {
                // Reload subscription info after login
                await Task.Delay(100);
                await LoadSubscriptionInfo();
                StateHasChanged();
                Snackbar.Add($"Successfully signed in as {AuthService.Email}!", Severity.Success);
            }
            else
            {
                Snackbar.Add("Sign in failed", Severity.Error);
            }
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Sign in failed: {ex.Message}", Severity.Error);
        }
    }

    /// <summary>
    /// Clearing _subscriptionStatus drops the previous account's tier and quota so they are not
    /// shown after sign-out. It only happens after LogoutAsync returns; if that throws, the old
    /// status stays and an error message is shown.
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
    /// The tier number comes from RenderPlans: 1 for Professional, 2 for Business, 3 for
    /// Enterprise. The sign-in check backs up the disabled plan buttons, and the email must be
    /// non-empty because it goes to StartSubscription along with the tier. The info message appears
    /// only when StartSubscription returns without throwing.
    /// </summary>
    private async Task Subscribe(int tier)
    {
        if (!AuthService.IsAuthenticated)
        {
            Snackbar.Add("Please sign in first", Severity.Warning);
            return;
        }

        try
        {
            var email = AuthService.Email;
            if (string.IsNullOrEmpty(email))
            {
                Snackbar.Add("Email not found. Please sign in again.", Severity.Warning);
                return;
            }
            
            await SubscriptionService.StartSubscription(tier, email);
            Snackbar.Add("Opening payment page...", Severity.Info);
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Failed to start subscription: {ex.Message}", Severity.Error);
        }
    }

    /// <summary>
    /// Uses the same guards as Subscribe, but reports a missing email as an error; the bool
    /// returned by ManageSubscription picks the success or failure message.
    /// </summary>
    private async Task ManageSubscription()
    {
        if (!AuthService.IsAuthenticated)
        {
            Snackbar.Add("Please sign in first", Severity.Warning);
            return;
        }

        try
        {
            var email = AuthService.Email;
            if (string.IsNullOrEmpty(email))
            {
                Snackbar.Add("Email address not found. Please sign in again.", Severity.Error);
                return;
            }
            
            if (await SubscriptionService.ManageSubscription(email))
            {
                Snackbar.Add("Opening subscription portal...", Severity.Info);
            }
            else
            {
                Snackbar.Add("Failed to open subscription portal.", Severity.Error);
            }
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Failed to open subscription portal: {ex.Message}", Severity.Error);
        }
    }

    /// <summary>
    /// Sequence numbers are fixed per source position so the renderer can match frames between
    /// renders; PageTitle takes 0–1 and the container 2–5, with the page body supplied by
    /// RenderPage as the container's ChildContent.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", Markup("License & Subscription - ET Ducky"));
        builder.CloseComponent();

        builder.OpenComponent<MudContainer>(2);
        builder.AddComponentParameter(3, "MaxWidth", MaxWidth.Large);
        builder.AddComponentParameter(4, "Class", "mt-4");
        builder.AddAttribute(5, "ChildContent", (RenderFragment)RenderPage);
        builder.CloseComponent();
    }

    /// <summary>
    /// Each top-level card gets a block of ten sequence numbers starting at 20, 30, 40 and 50, and
    /// AddCard uses offsets up to +3, so blocks never overlap. The plans card gets the id
    /// "upgrade-plans", which the View Available Plans button links to with "#upgrade-plans".
    /// </summary>
    private void RenderPage(RenderTreeBuilder builder)
    {
        AddText(builder, 0, Markup("License & Subscription"), Typo.h4, cssClass: "mb-4");

        if (_isLoading)
        {
            builder.OpenComponent<MudProgressLinear>(10);
            builder.AddComponentParameter(11, "Color", Color.Primary);
            builder.AddComponentParameter(12, "Indeterminate", true);
            builder.AddComponentParameter(13, "Class", "mb-4");
            builder.CloseComponent();
        }

        AddCard(builder, 20, "mb-4", null, RenderAccountGrid);

        // True when signed out, when no status was loaded, or when the status is inactive;
        // comparing with != true folds a null status into the inactive case.
        if (!AuthService.IsAuthenticated || _subscriptionStatus?.IsActive != true)
        {
            AddCard(builder, 30, null, "upgrade-plans", RenderPlans);
        }

        AddCard(builder, 40, "mt-4", null, RenderFeatureTable);
        AddCard(builder, 50, "mt-4 mb-4", null, RenderFaq);
    }

    /// <summary>
    /// Two columns of md 6 sit side by side on medium screens and wider, and stack at full width
    /// below that because AddGridItem sets xs to 12; the second column centres the action buttons.
    /// </summary>
    private void RenderAccountGrid(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudGrid>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(gridBuilder =>
        {
            AddGridItem(gridBuilder, 0, 6, null, RenderAccountStatus);
            AddGridItem(gridBuilder, 10, 6, "d-flex flex-column justify-center align-center", RenderAccountActions);
        }));
        builder.CloseComponent();
    }

    private void RenderAccountStatus(RenderTreeBuilder builder)
    {
        AddText(builder, 0, Text("Account Status"), Typo.h6, cssClass: "mb-2");

        if (!AuthService.IsAuthenticated)
        {
            builder.OpenComponent<MudAlert>(10);
            builder.AddComponentParameter(11, "Severity", Severity.Info);
            builder.AddComponentParameter(12, "Class", "mb-2");
            builder.AddAttribute(13, "ChildContent", Markup("Sign in to manage your subscription and access cloud AI analysis."));
            builder.CloseComponent();
            return;
        }

        // A null status counts as inactive, which shows the grey FREE chip and skips every detail
        // row after it.
        var isActive = _subscriptionStatus?.IsActive ?? false;

        AddText(builder, 20, Field("Email:", AuthService.Email ?? "Unknown"));
        AddText(builder, 30, statusBuilder =>
        {
            statusBuilder.AddMarkupContent(0, "<strong>Status:</strong> ");
            statusBuilder.OpenComponent<MudChip<string>>(1);
            statusBuilder.AddComponentParameter(2, "Size", Size.Small);
            statusBuilder.AddComponentParameter(3, "Color", isActive ? Color.Success : Color.Default);
            statusBuilder.AddAttribute(4, "ChildContent", Text(isActive ? "ACTIVE" : "FREE"));
            statusBuilder.CloseComponent();
        }, cssClass: "mb-2");

        if (!isActive)
            return;

        // The null-forgiving operator holds because isActive can only be true when
        // _subscriptionStatus is set.
        var status = _subscriptionStatus!;
        AddText(builder, 40, Field("Tier:", status.TierName));

        // A quota of -1 marks unlimited queries, so only usage is shown for such tiers. "N0" adds
        // group separators and no decimals, so 50000 prints as "50,000" under an English culture.
        if (status.IsUnlimitedQueries)
        {
            AddText(builder, 50, Markup("<strong>Query Usage:</strong> Unlimited (BYOK)"));
            AddText(builder, 60, Field("Queries Used:", status.CurrentQueries.ToString("N0"), " this month"));
        }
        else
        {
            AddText(builder, 70, Field("Monthly Quota:", status.MonthlyQueryQuota.ToString("N0"), " queries"));
            AddText(builder, 80, Field("Used This Month:",
                $"{status.CurrentQueries.ToString("N0")} / {status.MonthlyQueryQuota.ToString("N0")}", " queries"));
            // With a quota of 1,000 and 250 used, the rows read "250 / 1,000" and a remaining
            // count of 750.
            AddText(builder, 90, Field("Remaining:", status.QueriesRemaining.ToString("N0"), " queries"));
        }

        // Formatted as abbreviated month name, two-digit day and four-digit year.
        if (status.RenewalDate.HasValue)
        {
            AddText(builder, 100, Field("Renewal Date:", status.RenewalDate.Value.ToString("MMM dd, yyyy")));
        }
    }

    /// <summary>
    /// Signed out, only the sign-in button appears. Signed in, Manage Subscription appears only for
    /// an active status whose tier name is not "Free"; otherwise an outlined button jumps to the
    /// plans card. Sign Out is always added once signed in.
    /// </summary>
    private void RenderAccountActions(RenderTreeBuilder builder)
    {
        if (!AuthService.IsAuthenticated)
        {
            AddButton(builder, 0, "Sign In / Create Account", Variant.Filled, Color.Primary,
                onClick: SignIn, startIcon: LoginIcon);
            return;
        }

        if ((_subscriptionStatus?.IsActive ?? false) && _subscriptionStatus?.TierName != "Free")
        {
            AddButton(builder, 10, "Manage Subscription", Variant.Filled, Color.Primary,
                onClick: ManageSubscription, cssClass: "mb-2", startIcon: ManageAccountsIcon);
        }
        else
        {
            AddButton(builder, 20, "View Available Plans", Variant.Outlined, Color.Info,
                href: "#upgrade-plans", cssClass: "mb-2", startIcon: UpgradeIcon);
        }

        AddButton(builder, 30, "Sign Out", Variant.Outlined, Color.Default, onClick: SignOut);
    }

    /// <summary>
    /// Each plan uses md 3, so four fit across one row on medium screens. Plans take sequence
    /// blocks of ten because AddGridItem uses offsets up to +4. The Free plan passes a null tier,
    /// which RenderPlanContent turns into a disabled Current Plan button; the others pass 1 to 3
    /// for Subscribe.
    /// </summary>
    private void RenderPlans(RenderTreeBuilder builder)
    {
        AddText(builder, 0, Text("Choose Your Plan"), Typo.h6, cssClass: "mb-4");

        builder.OpenComponent<MudGrid>(10);
        builder.AddAttribute(11, "ChildContent", (RenderFragment)(gridBuilder =>
        {
            AddPlan(gridBuilder, 0, "Free (BYOK)", "$0", null, new[]
            {
                "✓ Unlimited Queries", "✓ Bring Your Own API Key", "✓ Local AI Analysis", "✓ Personal Use Only"
            });
            AddPlan(gridBuilder, 10, "Professional", "$39", 1, new[]
            {
                "✓ 1,000 Queries/Month", "✓ Cloud AI Analysis", "✓ Commercial Use", "✓ Email Support"
            });
            AddPlan(gridBuilder, 20, "Business", "$99", 2, new[]
            {
                "✓ 5,000 Queries/Month", "✓ Priority Cloud AI", "✓ Team Licensing", "✓ Priority Support"
            }, popular: true);
            AddPlan(gridBuilder, 30, "Enterprise", "$249", 3, new[]
            {
                "✓ 50,000 Queries/Month", "✓ Dedicated Processing", "✓ Custom Integrations", "✓ Dedicated Support"
            });
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Marking a plan popular adds a primary-colour border here and a POPULAR chip in
    /// RenderPlanContent.
    /// </summary>
    private void AddPlan(RenderTreeBuilder builder, int sequence, string name, string price, int? tier,
        string[] features, bool popular = false)
    {
        AddGridItem(builder, sequence, 3, null, itemBuilder =>
        {
            itemBuilder.OpenComponent<MudCard>(0);
            itemBuilder.AddComponentParameter(1, "Outlined", true);
            itemBuilder.AddComponentParameter(2, "Class", "pa-3");
            if (popular)
                itemBuilder.AddComponentParameter(3, "Style", "border: 2px solid var(--mud-palette-primary);");
            itemBuilder.AddAttribute(4, "ChildContent", (RenderFragment)(cardBuilder =>
            {
                cardBuilder.OpenComponent<MudCardContent>(0);
                cardBuilder.AddAttribute(1, "ChildContent", (RenderFragment)(contentBuilder =>
                    RenderPlanContent(contentBuilder, name, price, tier, features, popular)));
                cardBuilder.CloseComponent();
            }));
            itemBuilder.CloseComponent();
        });
    }

    private void RenderPlanContent(RenderTreeBuilder builder, string name, string price, int? tier,
        string[] features, bool popular)
    {
        if (popular)
        {
            builder.OpenComponent<MudChip<string>>(0);
            builder.AddComponentParameter(1, "Size", Size.Small);
            builder.AddComponentParameter(2, "Color", Color.Primary);
            builder.AddComponentParameter(3, "Class", "mb-2");
            builder.AddAttribute(4, "ChildContent", Text("POPULAR"));
            builder.CloseComponent();
        }

        AddText(builder, 10, Text(name), Typo.h6, Align.Center, "mb-2");
        AddText(builder, 20, Text(price), Typo.h4, Align.Center, "mb-2");
        AddText(builder, 30, Text("Per month"), Typo.body2, Align.Center, "mb-3 mud-text-secondary");

        builder.OpenComponent<MudDivider>(40);
        builder.AddComponentParameter(41, "Class", "mb-3");
        builder.CloseComponent();

        // Only the last feature gets the larger mb-3 margin to set it apart from the button; with
        // four features, indices 0 to 2 get mb-2 and index 3 gets mb-3.
        for (var i = 0; i < features.Length; i++)
        {
            AddText(builder, 50, Markup(features[i]), Typo.body2,
                cssClass: i == features.Length - 1 ? "mb-3" : "mb-2");
        }

        // The tier is unwrapped into a non-nullable local that the click lambda captures. When no
        // user is signed in the button is both relabelled and disabled.
        if (tier.HasValue)
        {
            var selectedTier = tier.Value;
            AddButton(builder, 60, AuthService.IsAuthenticated ? "Subscribe" : "Sign In to Subscribe",
                Variant.Filled, Color.Primary,
                onClick: () => Subscribe(selectedTier),
                disabled: !AuthService.IsAuthenticated);
        }
        else
        {
            AddButton(builder, 70, "Current Plan", Variant.Outlined, Color.Default, disabled: true);
        }
    }

    /// <summary>
    /// The caption below the table explains the asterisk on "Unlimited*" in the table's first row.
    /// </summary>
    private void RenderFeatureTable(RenderTreeBuilder builder)
    {
        AddText(builder, 0, Text("What's Included"), Typo.h6, cssClass: "mb-3");

        builder.OpenComponent<MudSimpleTable>(10);
        builder.AddComponentParameter(11, "Hover", true);
        builder.AddComponentParameter(12, "Dense", true);
        builder.AddAttribute(13, "ChildContent", Markup(FeatureTableHtml));
        builder.CloseComponent();

        AddText(builder, 20, Markup("* Free tier requires bringing your own API key (Claude, ChatGPT, etc.)"),
            Typo.caption, cssClass: "mt-2 mud-text-secondary");
    }

    /// <summary>
    /// Each panel's question is passed as the plain Text parameter, while the answer goes through
    /// Markup as its child content.
    /// </summary>
    private void RenderFaq(RenderTreeBuilder builder)
    {
        AddText(builder, 0, Text("Frequently Asked Questions"), Typo.h6, cssClass: "mb-3");

        builder.OpenComponent<MudExpansionPanels>(10);
        builder.AddAttribute(11, "ChildContent", (RenderFragment)(panelsBuilder =>
        {
            foreach (var (question, answer) in FaqEntries)
            {
                panelsBuilder.OpenComponent<MudExpansionPanel>(0);
                panelsBuilder.AddComponentParameter(1, "Text", question);
                panelsBuilder.AddAttribute(2, "ChildContent", (RenderFragment)(panelBuilder =>
                    AddText(panelBuilder, 0, Markup(answer))));
                panelsBuilder.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Parameters take offsets +1 to +9 from sequence, so callers space buttons ten apart (0, 10,
    /// 20, 30 and 60, 70). Optional values that are null are skipped and their offsets stay unused.
    /// Creating the EventCallback with this as receiver makes the component re-render after the
    /// handler's task completes. FullWidth is always true and Disabled is always sent, false by
    /// default.
    /// </summary>
    private void AddButton(RenderTreeBuilder builder, int sequence, string label, Variant variant, Color color,
        Func<Task>? onClick = null, string? href = null, string? cssClass = null, string? startIcon = null,
        bool disabled = false)
    {
        builder.OpenComponent<MudButton>(sequence);
        builder.AddComponentParameter(sequence + 1, "Variant", variant);
        builder.AddComponentParameter(sequence + 2, "Color", color);
        if (onClick != null)
            builder.AddComponentParameter(sequence + 3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        if (href != null)
            builder.AddComponentParameter(sequence + 4, "Href", href);
        if (cssClass != null)
            builder.AddComponentParameter(sequence + 5, "Class", cssClass);
        builder.AddComponentParameter(sequence + 6, "FullWidth", true);
        if (startIcon != null)
            builder.AddComponentParameter(sequence + 7, "StartIcon", startIcon);
        builder.AddComponentParameter(sequence + 8, "Disabled", disabled);
        builder.AddAttribute(sequence + 9, "ChildContent", Text(label));
        builder.CloseComponent();
    }

    /// <summary>
    /// Wraps the content in a MudCard holding a MudCardContent, using offsets +1 to +3; the
    /// optional id lets anchor links such as "#upgrade-plans" target the card.
    /// </summary>
    private static void AddCard(RenderTreeBuilder builder, int sequence, string? cssClass, string? id, RenderFragment content)
    {
        builder.OpenComponent<MudCard>(sequence);
        if (cssClass != null)
            builder.AddComponentParameter(sequence + 1, "Class", cssClass);
        if (id != null)
            builder.AddComponentParameter(sequence + 2, "id", id);
        builder.AddAttribute(sequence + 3, "ChildContent", (RenderFragment)(cardBuilder =>
        {
            cardBuilder.OpenComponent<MudCardContent>(0);
            cardBuilder.AddAttribute(1, "ChildContent", content);
            cardBuilder.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// xs 12 gives full width on small screens, while md sets how many of twelve columns the item
    /// spans on medium and wider screens.
    /// </summary>
    private static void AddGridItem(RenderTreeBuilder builder, int sequence, int md, string? cssClass, RenderFragment content)
    {
        builder.OpenComponent<MudItem>(sequence);
        builder.AddComponentParameter(sequence + 1, "xs", 12);
        builder.AddComponentParameter(sequence + 2, "md", md);
        if (cssClass != null)
            builder.AddComponentParameter(sequence + 3, "Class", cssClass);
        builder.AddAttribute(sequence + 4, "ChildContent", content);
        builder.CloseComponent();
    }

    /// <summary>
    /// Uses offsets +1 to +4; Typo, Align and Class are sent only when given, so MudText keeps its
    /// own defaults otherwise.
    /// </summary>
    private static void AddText(RenderTreeBuilder builder, int sequence, RenderFragment content,
        Typo? typo = null, Align? align = null, string? cssClass = null)
    {
        builder.OpenComponent<MudText>(sequence);
        if (typo.HasValue)
            builder.AddComponentParameter(sequence + 1, "Typo", typo.Value);
        if (align.HasValue)
            builder.AddComponentParameter(sequence + 2, "Align", align.Value);
        if (cssClass != null)
            builder.AddComponentParameter(sequence + 3, "Class", cssClass);
        builder.AddAttribute(sequence + 4, "ChildContent", content);
        builder.CloseComponent();
    }

    /// <summary>
    /// Text is HTML-encoded by the renderer, while Markup inserts its string as raw HTML.
    /// </summary>
    private static RenderFragment Text(string text) => builder => builder.AddContent(0, text);

    private static RenderFragment Markup(string html) => builder => builder.AddMarkupContent(0, html);

    /// <summary>
    /// The label is inserted as markup to wrap it in strong tags, but the value and suffix are
    /// added as encoded text, so an email address is shown literally rather than parsed as HTML.
    /// </summary>
    private static RenderFragment Field(string label, string value, string? suffix = null) => builder =>
    {
        builder.AddMarkupContent(0, $"<strong>{label}</strong> ");
        builder.AddContent(1, value);
        if (suffix != null)
            builder.AddContent(2, suffix);
    };

    /// <summary>
    /// Writes a header row and then six feature rows, each with one cell per plan in the header's
    /// order: Free, Professional, Business, Enterprise.
    /// </summary>
    private static string BuildFeatureTable()
    {
        var html = new StringBuilder();
        html.Append("<thead><tr><th>Feature</th>");
        foreach (var plan in new[] { "Free", "Professional", "Business", "Enterprise" })
            html.Append($"<th style=\"text-align: center;\">{plan}</th>");
        html.Append("</tr></thead><tbody>");

        AppendFeatureRow(html, "Monthly Queries", "Unlimited*", "1,000", "5,000", "50,000");
        AppendFeatureRow(html, "Cloud AI Analysis", "–", "✓", "✓", "✓");
        AppendFeatureRow(html, "Local AI Analysis (BYOK)", "✓", "✓", "✓", "✓");
        AppendFeatureRow(html, "Commercial Use", "–", "✓", "✓", "✓");
        AppendFeatureRow(html, "Priority Processing", "–", "–", "✓", "✓");
        AppendFeatureRow(html, "Dedicated Support", "–", "–", "–", "✓");

        html.Append("</tbody>");
        return html.ToString();
    }

    /// <summary>
    /// Cells must be given in the same plan order as the header columns; their count is not checked
    /// against the header.
    /// </summary>
    private static void AppendFeatureRow(StringBuilder html, string feature, params string[] cells)
    {
        html.Append($"<tr><td>{feature}</td>");
        foreach (var cell in cells)
            html.Append($"<td style=\"text-align: center;\">{cell}</td>");
        html.Append("</tr>");
    }

    /// <summary>
    /// Page-local copy of the subscription status read by the render methods; TierName defaults to
    /// "Free" when not set.
    /// </summary>
    private class SubscriptionInfo
    {
        public bool IsActive { get; set; }
        public string TierName { get; set; } = "Free";
        public int MonthlyQueryQuota { get; set; }
        public int CurrentQueries { get; set; }
        /// <summary>
        /// The -1 unlimited marker passes straight through. Otherwise the difference is not
        /// clamped, so 1,200 used of a 1,000 quota gives -200.
        /// </summary>
        public int QueriesRemaining
        {
            get
            {
                if (MonthlyQueryQuota == -1) // Unlimited
                    return -1;
                return MonthlyQueryQuota - CurrentQueries;
            }
        }
        public bool IsUnlimitedQueries => MonthlyQueryQuota == -1;
        public DateTime? RenewalDate { get; set; }
    }
}
