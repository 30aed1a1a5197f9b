/*
 * Shows a live monitoring session for one session id: users type questions about it, and the
 * answers arrive over a server event stream instead of as replies to the questions. On
 * initialization a background loop subscribes to that stream, and, when an agent id is in the
 * query string, the page asks that agent to start collecting. RunQuery and the stream loop share
 * _aiResponse, _isTransientMessage and _querying, which decide what the query panel renders. One
 * CancellationTokenSource ends the stream whether the session is ended, the user navigates back or
 * the component is disposed.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using EtwMonitor.Desktop.Services;
using MudBlazor;

namespace EtwMonitor.Desktop.Components.Pages.Fleet;

/// <summary>
/// SessionId comes from the route path and AgentId from the "agentId" query-string value, so a URL
/// such as /fleet/live-session/abc?agentId=7 fills both.
/// </summary>
[Route("/fleet/live-session/{SessionId}")]
public class FleetLiveSession : ComponentBase, IDisposable
{
    /// <summary>
    /// Every rule is scoped under .fleet-live-response, so these styles reach only the response box
    /// and the formatted markup inside it.
    /// </summary>
    private const string ResponseStyles = """
        <style>
            .fleet-live-response {
                margin-top: 1rem;
                padding: 1rem 1.25rem;
                background: var(--mud-palette-surface);
                border: 1px solid var(--mud-palette-lines-default);
                border-radius: 12px;
                color: var(--mud-palette-text-primary);
            }
            .fleet-live-response .ai-formatted-response {
                font-size: 0.875rem;
                line-height: 1.6;
            }
            .fleet-live-response .etd-fmt-section {
                background: rgba(255,255,255,0.03);
                border: 1px solid var(--mud-palette-lines-default);
                border-radius: 8px;
                margin: 0.5rem 0;
            }
            .fleet-live-response .etd-fmt-section[open] {
                border-color: #00B4DB;
            }
            .fleet-live-response .etd-fmt-section-header {
                color: var(--mud-palette-text-primary);
            }
            .fleet-live-response .etd-fmt-section-body {
                color: #C0C8D4;
                border-top-color: var(--mud-palette-lines-default);
            }
            .fleet-live-response .etd-fmt-subheading {
                color: #00B4DB;
            }
            .fleet-live-response .etd-fmt-step-num {
                color: #00B4DB;
            }
            .fleet-live-response .etd-fmt-bullet-dot {
                color: #00B4DB;
            }
            .fleet-live-response .etd-fmt-code {
                background: rgba(255,255,255,0.08);
                color: #d0e0f0;
            }
            .fleet-live-response .etd-fmt-codeblock {
                background: var(--mud-palette-background);
                border: 1px solid var(--mud-palette-lines-default);
                color: #d0e0f0;
            }
        </style>
        """;

    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private OrgSelectionService OrgService { get; set; } = default!;
    [Inject] private FleetApiService Api { get; set; } = default!;
    [SupplyParameterFromQuery(Name = "agentId")] public string? AgentId { get; set; }
    [Parameter] public string SessionId { get; set; } = "";
    /// <summary>
    /// Starts true and becomes false only after a successful EndSession; it then disables the query
    /// field and both buttons and hides the LIVE chip.
    /// </summary>
    private bool _active = true;
    private string _query = "";
    private string _aiResponse = "";
    private bool _ending;
    private bool _querying;
    /// <summary>
    /// True when _aiResponse holds a status or error line to show as plain text, and false when it
    /// holds an AI answer to pass through ResponseFormatter.
    /// </summary>
    private bool _isTransientMessage;
    /// <summary>
    /// Shared by the stream loop and the three exit paths; cancelling it ends the await foreach in
    /// StreamEventsAsync.
    /// </summary>
    private CancellationTokenSource _cts = new();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals so the renderer can match elements between renders,
        // including the conditional LIVE chip at 24–28.
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Live Session — ET Ducky")));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "style", "padding: 0 0 2rem;");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "style", "display: flex; justify-content: space-between; align-items: center; margin-bottom: 1.5rem; flex-wrap: wrap; gap: 0.75rem;");

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "style", "display: flex; align-items: center; gap: 12px;");

        builder.OpenComponent<MudIconButton>(9);
        builder.AddComponentParameter(10, "Icon", Icons.Material.Filled.ArrowBack);
        builder.AddComponentParameter(11, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
        builder.AddComponentParameter(12, "Size", Size.Small);
        builder.AddComponentParameter(13, "Style", "color: #9CA3AF;");
        builder.CloseComponent();

        builder.OpenElement(14, "div");
        builder.OpenComponent<MudText>(15);
        builder.AddComponentParameter(16, "Typo", Typo.h5);
        builder.AddComponentParameter(17, "Style", "font-weight: 800; color: var(--mud-palette-text-primary); margin: 0;");
        builder.AddComponentParameter(18, "ChildContent", (RenderFragment)(text => text.AddContent(19, "Live Session")));
        builder.CloseComponent();
        builder.OpenComponent<MudText>(20);
        builder.AddComponentParameter(21, "Style", "color: #6B7280; font-size: 0.78rem; font-family: monospace;");
        builder.AddComponentParameter(22, "ChildContent", (RenderFragment)(text => text.AddContent(23, SessionId)));
        builder.CloseComponent();
        builder.CloseElement();

        if (_active)
        {
            builder.OpenComponent<MudChip<string>>(24);
            builder.AddComponentParameter(25, "Size", Size.Small);
            builder.AddComponentParameter(26, "Style", "background: rgba(16,185,129,0.15); color: #10b981; border: 1px solid rgba(16,185,129,0.3); font-weight: 700; animation: pulse 2s infinite;");
            builder.AddComponentParameter(27, "ChildContent", (RenderFragment)(chip => chip.AddContent(28, "● LIVE")));
            builder.CloseComponent();
        }
        builder.CloseElement();

        builder.OpenComponent<MudButton>(29);
        builder.AddComponentParameter(30, "Variant", Variant.Outlined);
        builder.AddComponentParameter(31, "Color", Color.Error);
        builder.AddComponentParameter(32, "StartIcon", Icons.Material.Filled.Stop);
        builder.AddComponentParameter(33, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, EndSession));
        // Blocks a second click while the end request is in flight and any click once the session
        // is over.
        builder.AddComponentParameter(34, "Disabled", !_active || _ending);
        builder.AddComponentParameter(35, "ChildContent", (RenderFragment)(button => button.AddContent(36, "End Session")));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenComponent<MudPaper>(37);
        builder.AddComponentParameter(38, "Style", "background: var(--mud-palette-surface); border: 1px solid var(--mud-palette-lines-default); border-radius: 12px; padding: 1.25rem; margin-bottom: 1.25rem;");
        // The panel is a separate RenderFragment, so RenderQueryPanel numbers its own sequence
        // from 0 without clashing with this method.
        builder.AddComponentParameter(39, "ChildContent", (RenderFragment)RenderQueryPanel);
        builder.CloseComponent();
        builder.CloseElement();

        // The style block is emitted as raw markup after the page content on each render.
        builder.AddMarkupContent(40, ResponseStyles);
    }

    private void RenderQueryPanel(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "display: flex; gap: 0.75rem; align-items: flex-end;");

        builder.OpenComponent<MudTextField<string>>(2);
        builder.AddComponentParameter(3, "Label", "Ask about this session");
        builder.AddComponentParameter(4, "Placeholder", "e.g. What processes started in the last minute? (Enter to send)");
        builder.AddComponentParameter(5, "Variant", Variant.Outlined);
        // Immediate makes ValueChanged fire on each keystroke, so _query and the Ask button's
        // enabled state follow the typing before focus leaves the field.
        builder.AddComponentParameter(6, "Immediate", true);
        builder.AddComponentParameter(7, "Disabled", !_active || _querying);
        builder.AddComponentParameter(8, "OnKeyDown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnQueryKeyDown));
        builder.AddComponentParameter(9, "Value", _query);
        builder.AddComponentParameter(10, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _query = value));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(11);
        builder.AddComponentParameter(12, "Variant", Variant.Filled);
        builder.AddComponentParameter(13, "Color", Color.Primary);
        builder.AddComponentParameter(14, "StartIcon", Icons.Material.Filled.AutoAwesome);
        builder.AddComponentParameter(15, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RunQuery));
        // Whitespace-only text counts as empty, which matches the guard in RunQuery and
        // OnQueryKeyDown.
        builder.AddComponentParameter(16, "Disabled", !_active || _querying || string.IsNullOrWhiteSpace(_query));
        builder.AddComponentParameter(17, "Style", "height: 56px; min-width: 100px;");
        builder.AddComponentParameter(18, "ChildContent", (RenderFragment)(button => button.AddContent(19, _querying ? "…" : "Ask AI")));
        builder.CloseComponent();
        builder.CloseElement();

        if (!string.IsNullOrEmpty(_aiResponse))
        {
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "fleet-live-response");
            // Status text is printed as plain text; only a real answer from the stream goes
            // through the formatter as HTML markup.
            if (_isTransientMessage)
            {
                builder.OpenComponent<MudText>(22);
                builder.AddComponentParameter(23, "Style", "color: var(--mud-palette-text-primary); font-size: 0.88rem;");
                builder.AddComponentParameter(24, "ChildContent", (RenderFragment)(text => text.AddContent(25, _aiResponse)));
                builder.CloseComponent();
            }
            else
            {
                builder.OpenElement(26, "div");
                builder.AddAttribute(27, "class", "ai-formatted-response");
                builder.AddContent(28, (MarkupString)ResponseFormatter.Format(_aiResponse));
                builder.CloseElement();
            }
            builder.CloseElement();
        }
    }

    protected override async Task OnInitializedAsync()
    {
        // Not awaited, so initialization does not wait on a stream that runs until cancelled;
        // StreamEventsAsync catches its own errors.
        _ = StreamEventsAsync(_cts.Token);
        // With no agentId the page only listens, and a failed start request is swallowed so the
        // stream stays open anyway.
        if (!string.IsNullOrEmpty(AgentId))
        {
            try
            {
                await Api.OrgPostAsync($"/api/agents/{AgentId}/collection/start", new { durationMinutes = (int?)null });
            }
            catch (FleetApiException) { }
        }
    }

    private async Task StreamEventsAsync(CancellationToken ct)
    {
        try
        {
            // The session id is escaped because it is placed inside a query string; events of any
            // other type are read and ignored.
            await foreach (var (eventType, eventData) in Api.OrgGetStreamAsync($"/api/events/stream?sessionId={Uri.EscapeDataString(SessionId)}", ct))
            {
                if (eventType == "query.response" && !string.IsNullOrEmpty(eventData))
                {
                    try
                    {
                        // Malformed JSON, or a "response" value that is not a string (GetString
                        // then throws), falls into the empty catch and leaves the display
                        // unchanged.
                        var doc = JsonSerializer.Deserialize<JsonElement>(eventData);
                        if (doc.TryGetProperty("response", out var r))
                        {
                            _aiResponse = r.GetString() ?? "No response";
                            _isTransientMessage = false;
                            _querying = false;
                            // The loop keeps running after OnInitializedAsync returns, so state
                            // changes go through InvokeAsync to reach the renderer's dispatcher.
                            await InvokeAsync(StateHasChanged);
                        }
                    }
                    catch { }
                }
                else if (eventType == "query.failed" && !string.IsNullOrEmpty(eventData))
                {
                    try
                    {
                        var doc = JsonSerializer.Deserialize<JsonElement>(eventData);
                        // For data {"error":"timeout"} this shows "timeout"; with no "error"
                        // property, or a null one, it shows "Query failed".
                        _aiResponse = doc.TryGetProperty("error", out var e) ? e.GetString() ?? "Query failed" : "Query failed";
                        _isTransientMessage = true;
                        _querying = false;
                        await InvokeAsync(StateHasChanged);
                    }
                    catch
                    {
                        _aiResponse = "Query failed";
                        _isTransientMessage = true;
                        _querying = false;
                        await InvokeAsync(StateHasChanged);
                    }
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            await InvokeAsync(() => Snackbar.Add($"Stream error: {ex.Message}", Severity.Warning));
        }
    }

    private async Task OnQueryKeyDown(KeyboardEventArgs e)
    {
        // Shift+Enter is left to the text field; the remaining checks repeat the Ask button's
        // disabled rule, so the keyboard cannot send what the button would refuse.
        if (e.Key == "Enter" && !e.ShiftKey && _active && !_querying && !string.IsNullOrWhiteSpace(_query))
        {
            await RunQuery();
        }
    }
    
    /// <summary>
    /// The POST only submits the prompt; the answer is written later by the stream handler when a
    /// query.response or query.failed event arrives.
    /// </summary>
    private async Task RunQuery()
    {
        if (string.IsNullOrWhiteSpace(_query)) return;
        _querying = true;
        // The placeholder counts as transient, so it is shown as plain text until the stream
        // replaces it.
        _aiResponse = "Waiting for response…";
        _isTransientMessage = true;
        try
        {
            // _query is sent as typed and is not cleared afterwards, so the same question can be
            // asked again.
            await Api.OrgPostAsync($"/api/sessions/live/{SessionId}/query", new { prompt = _query });
        }
        catch (FleetApiException ex)
        {
            _aiResponse = $"Error: {ex.Message}";
            _isTransientMessage = true;
        }
        finally { _querying = false; }
    }

    private async Task EndSession()
    {
        _ending = true;
        try
        {
            // The session is marked inactive and the stream cancelled only after the server
            // accepts the end request; on failure the page stays live and shows the error.
            await Api.OrgPostAsync($"/api/sessions/live/{SessionId}/end", new { });
            _active = false;
            _cts.Cancel();
            Snackbar.Add("Session ended", Severity.Success);
        }
        catch (FleetApiException ex) { Snackbar.Add(ex.Message, Severity.Error); }
        finally { _ending = false; }
    }

    private void GoBack()
    {
        // Cancelling first stops the stream loop before the page leaves; Dispose cancels again, so
        // the loop is stopped whichever way the component goes away.
        _cts.Cancel();
        Navigation.NavigateTo("/fleet");
    }

    public void Dispose() => _cts.Cancel();
}
