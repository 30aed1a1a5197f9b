/*
 * Renders the organization banner for the fleet view and drives org selection through
 * OrgSelectionService. BuildRenderTree picks one of four states from the service's flags in
 * priority order: a picker when a choice is required, the active org with an optional switcher, an
 * error alert with a retry button, or a loading alert shown while a 15-second watchdog runs.
 * Button clicks call SelectOrg or Retry, which set private flags and then call the service. The
 * service's ActiveOrgChanged event is subscribed in OnInitialized and removed in Dispose. Its
 * handler clears those flags and forwards the change to the OnOrgSelected callback.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using EtwMonitor.Desktop.Services;

namespace EtwMonitor.Desktop.Components.Shared.Fleet;

/// <summary>
/// A component built directly with RenderTreeBuilder calls. It is IDisposable so the event
/// subscription and the watchdog token source are released when it leaves the tree.
/// </summary>
public class _OrgPicker : ComponentBase, IDisposable
{
    /// <summary>
    /// SVG path markup passed as the Icon parameter of MudIcon and MudIconButton, used as it
    /// stands.
    /// </summary>
    private const string BusinessIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 7V3H2v18h20V7H12zM6 19H4v-2h2v2zm0-4H4v-2h2v2zm0-4H4V9h2v2zm0-4H4V5h2v2zm4 12H8v-2h2v2zm0-4H8v-2h2v2zm0-4H8V9h2v2zm0-4H8V5h2v2zm10 12h-8v-2h2v-2h-2v-2h2v-2h-2V9h8v10zm-2-8h-2v2h2v-2zm0 4h-2v2h2v-2z\"/>";
    private const string SwapIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M6.99 11L3 15l3.99 4v-3H14v-2H6.99v-3zM21 9l-3.99-4v3H10v2h7.01v3L21 9z\"/>";
    private const string CheckIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M9 16.17L4.83 12l-1.42 1.41L9 19 21 7l-1.41-1.41z\"/>";
    private const string ErrorIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M11 15h2v2h-2zm0-8h2v6h-2zm.99-5C6.47 2 2 6.48 2 12s4.47 10 9.99 10C17.52 22 22 17.52 22 12S17.52 2 11.99 2zM12 20c-4.42 0-8-3.58-8-8s3.58-8 8-8 8 3.58 8 8-3.58 8-8 8z\"/>";

    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private OrgSelectionService OrgService { get; set; } = null!;
    /// <summary>
    /// Invoked after each active-org change that leaves an active org, including the first one set
    /// during startup. No argument is passed, so the parent must read the service itself.
    /// </summary>
    [Parameter] public EventCallback OnOrgSelected { get; set; }

    /// <summary>
    /// While SelectOrgAsync runs, this disables every org button, and _switchingOrgId decides which
    /// button shows the spinner. Both are cleared by OnOrgChanged on success or by the catch in
    /// SelectOrg on failure.
    /// </summary>
    private bool _switching;
    private bool _retrying;
    /// <summary>
    /// Only this flag shows the loading alert. When it is false and the service has no org, no pick
    /// and no failure, the component renders nothing.
    /// </summary>
    private bool _initializing;
    private bool _showSwitcher;
    private string? _switchingOrgId;
    /// <summary>
    /// Cancels the pending watchdog delay. It is replaced on every StartTimeout call and cancelled
    /// on an org change and on disposal.
    /// </summary>
    private CancellationTokenSource? _timeoutCts;

    /// <summary>
    /// The order of checks sets precedence: a required pick wins over an active org, and an active
    /// org wins over a failed init. A leftover InitFailed flag is therefore hidden once an org
    /// exists.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (OrgService.NeedsOrgPicker)
        {
            RenderPicker(builder);
            return;
        }

        if (OrgService.HasActiveOrg)
        {
            RenderActiveOrg(builder);
            return;
        }

        if (OrgService.InitFailed)
        {
            RenderInitFailed(builder);
            return;
        }

        if (_initializing)
            RenderLoading(builder);
    }

    private void RenderPicker(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed per source position so Blazor's diff can match frames across
        // renders. That is why the same numbers repeat for every org in the loop below.
        builder.OpenComponent<MudAlert>(0);
        builder.AddComponentParameter(1, "Severity", Severity.Warning);
        builder.AddComponentParameter(2, "Class", "mb-4");
        builder.AddComponentParameter(3, "Style", "background: rgba(245,158,11,0.1); border: 1px solid rgba(245,158,11,0.3); border-radius: 8px;");
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(alert =>
        {
            alert.OpenElement(5, "div");
            alert.AddAttribute(6, "style", "display: flex; align-items: center; gap: 16px; flex-wrap: wrap;");

            alert.OpenComponent<MudIcon>(7);
            alert.AddComponentParameter(8, "Icon", BusinessIcon);
            alert.AddComponentParameter(9, "Style", "color: #f59e0b;");
            alert.CloseComponent();
            alert.AddMarkupContent(10, "\n            ");

            alert.OpenComponent<MudText>(11);
            alert.AddComponentParameter(12, "Style", "color: var(--mud-palette-text-primary); flex: 1;");
            alert.AddAttribute(13, "ChildContent", (RenderFragment)(text => text.AddContent(14, "Select an organization to manage:")));
            alert.CloseComponent();
            alert.AddMarkupContent(15, "\n            ");

            alert.OpenElement(16, "div");
            alert.AddAttribute(17, "style", "display: flex; gap: 8px; flex-wrap: wrap;");
            foreach (var org in OrgService.Orgs)
            {
                // Each click lambda captures this local, so it selects the org of its own button.
                var captured = org;
                alert.OpenComponent<MudButton>(18);
                alert.AddComponentParameter(19, "Variant", Variant.Filled);
                alert.AddComponentParameter(20, "Size", Size.Small);
                // Every button is disabled while any switch is in flight, so a second SelectOrg
                // cannot start until the first one resets _switching.
                alert.AddComponentParameter(21, "Disabled", _switching);
                alert.AddComponentParameter(22, "Style", "background: rgba(99,102,241,0.2); color: #a5b4fc; border: 1px solid rgba(99,102,241,0.4);");
                // Created with this as receiver, so Blazor re-renders this component once
                // SelectOrg's task completes, after the explicit StateHasChanged at its start.
                alert.AddComponentParameter(23, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectOrg(captured)));
                alert.AddAttribute(24, "ChildContent", (RenderFragment)(button =>
                {
                    // Only the button whose Id matches the org being selected shows the spinner.
                    // For example, clicking B while A and B are listed spins only B, though both
                    // are disabled.
                    if (_switching && _switchingOrgId == captured.Id)
                    {
                        button.OpenComponent<MudProgressCircular>(25);
                        button.AddComponentParameter(26, "Size", Size.Small);
                        button.AddComponentParameter(27, "Indeterminate", true);
                        button.AddComponentParameter(28, "Class", "mr-2");
                        button.CloseComponent();
                    }
                    button.AddContent(29, captured.Name);
                }));
                alert.CloseComponent();
            }
            alert.CloseElement();

            alert.CloseElement();
        }));
        builder.CloseComponent();
    }

    private void RenderActiveOrg(RenderTreeBuilder builder)
    {
        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "style", "display: flex; align-items: center; gap: 8px; margin-bottom: 12px; padding: 6px 12px;\n                background: rgba(16,185,129,0.08); border: 1px solid rgba(16,185,129,0.2);\n                border-radius: 6px; width: fit-content;");

        builder.OpenComponent<MudIcon>(32);
        builder.AddComponentParameter(33, "Icon", BusinessIcon);
        builder.AddComponentParameter(34, "Style", "color: #10b981; font-size: 16px;");
        builder.CloseComponent();
        builder.AddMarkupContent(35, "\n        ");

        builder.OpenComponent<MudText>(36);
        builder.AddComponentParameter(37, "Style", "color: #6ee7b7; font-size: 0.8rem;");
        // ActiveOrg is read with ?. so a null active org renders empty text instead of throwing.
        builder.AddAttribute(38, "ChildContent", (RenderFragment)(text => text.AddContent(39, OrgService.ActiveOrg?.Name)));
        builder.CloseComponent();

        // The swap button appears only with two or more orgs. With one org the switcher panel can
        // never be opened.
        if (OrgService.Orgs.Count > 1)
        {
            builder.OpenComponent<MudIconButton>(40);
            builder.AddComponentParameter(41, "Icon", SwapIcon);
            builder.AddComponentParameter(42, "Size", Size.Small);
            builder.AddComponentParameter(43, "Style", "color: #6ee7b7; padding: 2px;");
            builder.AddComponentParameter(44, "Title", "Switch organization");
            builder.AddComponentParameter(45, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleSwitcher));
            builder.CloseComponent();
        }
        builder.CloseElement();

        // The swap button toggles this flag and OnOrgChanged resets it, so the panel closes on its
        // own after a successful switch.
        if (!_showSwitcher)
            return;

        builder.OpenComponent<MudPaper>(46);
        builder.AddComponentParameter(47, "Style", "background: var(--mud-palette-background-gray); border: 1px solid var(--mud-palette-lines-default); border-radius: 8px; padding: 12px; margin-bottom: 12px;");
        builder.AddAttribute(48, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudText>(49);
            paper.AddComponentParameter(50, "Typo", Typo.caption);
            paper.AddComponentParameter(51, "Style", "color: var(--mud-palette-text-secondary); margin-bottom: 8px; display: block;");
            paper.AddAttribute(52, "ChildContent", (RenderFragment)(text => text.AddContent(53, "Switch organization:")));
            paper.CloseComponent();
            paper.AddMarkupContent(54, "\n            ");

            paper.OpenElement(55, "div");
            paper.AddAttribute(56, "style", "display: flex; gap: 8px; flex-wrap: wrap;");
            foreach (var org in OrgService.Orgs)
            {
                var captured = org;
                // Compared by Id rather than by reference, so an equal org from a refreshed list
                // still counts as active.
                var isActive = OrgService.ActiveOrg?.Id == captured.Id;
                paper.OpenComponent<MudButton>(57);
                paper.AddComponentParameter(58, "Variant", isActive ? Variant.Filled : Variant.Outlined);
                paper.AddComponentParameter(59, "Size", Size.Small);
                // The active org's button is always disabled, so it cannot be selected again from
                // this panel.
                paper.AddComponentParameter(60, "Disabled", _switching || isActive);
                paper.AddComponentParameter(61, "Style", isActive
                    ? "background: rgba(16,185,129,0.2); color: #10b981; border-color: rgba(16,185,129,0.4);"
                    : "color: #9CA3AF; border-color: var(--mud-palette-lines-default);");
                paper.AddComponentParameter(62, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectOrg(captured)));
                paper.AddAttribute(63, "ChildContent", (RenderFragment)(button =>
                {
                    if (_switching && _switchingOrgId == captured.Id)
                    {
                        button.OpenComponent<MudProgressCircular>(64);
                        button.AddComponentParameter(65, "Size", Size.Small);
                        button.AddComponentParameter(66, "Indeterminate", true);
                        button.AddComponentParameter(67, "Class", "mr-2");
                        button.CloseComponent();
                    }
                    button.AddContent(68, captured.Name);
                    if (isActive)
                    {
                        button.OpenComponent<MudIcon>(69);
                        button.AddComponentParameter(70, "Icon", CheckIcon);
                        button.AddComponentParameter(71, "Size", Size.Small);
                        button.AddComponentParameter(72, "Class", "ml-1");
                        button.CloseComponent();
                    }
                }));
                paper.CloseComponent();
            }
            paper.CloseElement();
        }));
        builder.CloseComponent();
    }

    private void RenderInitFailed(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudAlert>(73);
        builder.AddComponentParameter(74, "Severity", Severity.Error);
        builder.AddComponentParameter(75, "Class", "mb-4");
        builder.AddComponentParameter(76, "Style", "background: rgba(239,68,68,0.08); border: 1px solid rgba(239,68,68,0.3); border-radius: 8px;");
        builder.AddAttribute(77, "ChildContent", (RenderFragment)(alert =>
        {
            alert.OpenElement(78, "div");
            alert.AddAttribute(79, "style", "display: flex; align-items: center; gap: 12px; flex-wrap: wrap;");

            alert.OpenComponent<MudIcon>(80);
            alert.AddComponentParameter(81, "Icon", ErrorIcon);
            alert.AddComponentParameter(82, "Style", "color: #f87171;");
            alert.CloseComponent();
            alert.AddMarkupContent(83, "\n            ");

            alert.OpenComponent<MudText>(84);
            alert.AddComponentParameter(85, "Style", "color: var(--mud-palette-text-primary); flex: 1;");
            alert.AddAttribute(86, "ChildContent", (RenderFragment)(text => text.AddContent(87, "Could not load organization list. Check your connection.")));
            alert.CloseComponent();
            alert.AddMarkupContent(88, "\n            ");

            alert.OpenComponent<MudButton>(89);
            alert.AddComponentParameter(90, "Variant", Variant.Outlined);
            alert.AddComponentParameter(91, "Size", Size.Small);
            alert.AddComponentParameter(92, "Style", "color: #f87171; border-color: rgba(239,68,68,0.4);");
            // Disabled during Retry so this button cannot start InitializeAsync a second time
            // while one call is running.
            alert.AddComponentParameter(93, "Disabled", _retrying);
            alert.AddComponentParameter(94, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Retry));
            alert.AddAttribute(95, "ChildContent", (RenderFragment)(button =>
            {
                if (_retrying)
                {
                    button.OpenComponent<MudProgressCircular>(96);
                    button.AddComponentParameter(97, "Size", Size.Small);
                    button.AddComponentParameter(98, "Indeterminate", true);
                    button.AddComponentParameter(99, "Class", "mr-2");
                    button.CloseComponent();
                }
                button.AddMarkupContent(100, "                Retry\n            ");
            }));
            alert.CloseComponent();

            alert.CloseElement();
        }));
        builder.CloseComponent();
    }

    private void RenderLoading(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudAlert>(101);
        builder.AddComponentParameter(102, "Severity", Severity.Info);
        builder.AddComponentParameter(103, "Class", "mb-4");
        builder.AddComponentParameter(104, "Style", "background: rgba(99,102,241,0.08); border: 1px solid rgba(99,102,241,0.25); border-radius: 8px;");
        builder.AddAttribute(105, "ChildContent", (RenderFragment)(alert =>
        {
            alert.OpenElement(106, "div");
            alert.AddAttribute(107, "style", "display: flex; align-items: center; gap: 12px;");

            alert.OpenComponent<MudProgressCircular>(108);
            alert.AddComponentParameter(109, "Size", Size.Small);
            alert.AddComponentParameter(110, "Indeterminate", true);
            alert.AddComponentParameter(111, "Style", "color: #818cf8;");
            alert.CloseComponent();
            alert.AddMarkupContent(112, "\n            ");

            alert.OpenComponent<MudText>(113);
            alert.AddComponentParameter(114, "Style", "color: var(--mud-palette-text-primary);");
            alert.AddAttribute(115, "ChildContent", (RenderFragment)(text => text.AddContent(116, "Loading organization context...")));
            alert.CloseComponent();

            alert.CloseElement();
        }));
        builder.CloseComponent();
    }

    protected override void OnInitialized()
    {
        // Dispose removes this handler. Without that, the service would keep calling into a
        // component that has left the tree.
        OrgService.ActiveOrgChanged += OnOrgChanged;

        // If there is no active org and we're not waiting for a user pick and
        // not in a failed state, start the init timeout so the spinner doesn't
        // run forever.
        if (!OrgService.HasActiveOrg && !OrgService.NeedsOrgPicker && !OrgService.InitFailed)
        {
            StartTimeout();
        }
    }

    /// <summary>
    /// Starts a 15-second watchdog.  If no org context arrives by then we stop
    /// showing the "Loading…" state.
    /// </summary>
    private void StartTimeout()
    {
        // The guard makes repeated calls harmless while a watchdog is pending. _initializing is
        // cleared only by OnOrgChanged or by the watchdog itself. For example, if init stalls, the
        // alert disappears after 15 s, and a later Retry that still yields nothing can start a
        // fresh watchdog because the flag is false again.
        if (_initializing) return;
        _initializing = true;

        // Cancels any earlier token source so its delay ends in TaskCanceledException instead of
        // firing later.
        _timeoutCts?.Cancel();
        _timeoutCts = new CancellationTokenSource();
        var tok = _timeoutCts.Token;

        _ = Task.Run(async () =>
        {
            try
            {
                // When tok is cancelled, Task.Delay throws TaskCanceledException, which the catch
                // below swallows. The callback therefore runs only after the full 15 seconds
                // without cancellation.
                await Task.Delay(15_000, tok);
                // Timeout fired — if we still have nothing, stop showing the spinner.
                await InvokeAsync(() =>
                {
                    // Rechecked on the renderer's context because service state may have changed
                    // during the 15 seconds. Once either flag is set, BuildRenderTree ignores
                    // _initializing anyway.
                    if (!OrgService.HasActiveOrg && !OrgService.NeedsOrgPicker)
                    {
                        _initializing = false;
                        StateHasChanged();
                    }
                });
            }
            catch (TaskCanceledException)
            {
                // Cancelled — nothing to do.
            }
        });
    }

    /// <summary>
    /// The service may raise this event off the renderer's thread, so the state changes, the
    /// re-render and the parent callback all go through InvokeAsync. Every transient flag is reset,
    /// because any change of active org ends a switch, closes the switcher and ends loading.
    /// </summary>
    private void OnOrgChanged(object? sender, EventArgs e)
    {
        InvokeAsync(async () =>
        {
            // Cancel the timeout — we got our answer.
            _timeoutCts?.Cancel();
            _switching = false;
            _switchingOrgId = null;
            _showSwitcher = false;
            _initializing = false;
            StateHasChanged();
            // Skipped when the change left no active org, so the parent is told only about a
            // usable selection.
            if (OrgService.HasActiveOrg)
                await OnOrgSelected.InvokeAsync();
        });
    }

    private async Task SelectOrg(OrgSelectionService.ClerkOrg org)
    {
        // The flags are set and rendered before the await, so the spinner and the disabled buttons
        // show during the service call.
        _switching = true;
        _switchingOrgId = org.Id;
        StateHasChanged();
        try
        {
            // On success the flags stay set here. They are reset by OnOrgChanged once the service
            // raises ActiveOrgChanged.
            await OrgService.SelectOrgAsync(org);
        }
        catch (Exception ex)
        {
            // On failure the message goes to a snackbar and the flags are cleared so the buttons
            // work again. The EventCallback re-renders after this method returns.
            Snackbar.Add($"Failed to select organization: {ex.Message}", Severity.Error);
            _switching = false;
            _switchingOrgId = null;
        }
    }

    private async Task Retry()
    {
        _retrying = true;
        StateHasChanged();
        // Awaited before _retrying is cleared, so the button stays disabled and spinning for the
        // whole reload.
        await OrgService.InitializeAsync();
        _retrying = false;
        // Still no context and no pick needed: restart the timeout.
        if (!OrgService.HasActiveOrg && !OrgService.NeedsOrgPicker)
            StartTimeout();
        StateHasChanged();
    }

    /// <summary>
    /// No StateHasChanged is needed here, because the EventCallback created in RenderActiveOrg
    /// re-renders this component after the toggle.
    /// </summary>
    private void ToggleSwitcher() => _showSwitcher = !_showSwitcher;

    public void Dispose()
    {
        // Cancel comes before Dispose, because cancelling a disposed source throws. Cancelling
        // ends a pending watchdog delay so its callback never runs against this component after
        // disposal.
        _timeoutCts?.Cancel();
        _timeoutCts?.Dispose();
        OrgService.ActiveOrgChanged -= OnOrgChanged;
    }
}
