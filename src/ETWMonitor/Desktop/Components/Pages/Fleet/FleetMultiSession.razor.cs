/*
 * A Blazor page that opens a server-sent event stream for one session, sorts each incoming event
 * into a per-agent buffer by agent id, and renders each buffer as a column of recent lines in a
 * grid. OnInitializedAsync starts the stream loop without awaiting it. The loop adds a buffer the
 * first time an agent id appears, appends events, trims old ones and asks for a rerender. One
 * CancellationTokenSource is shared by ending the session, navigating back and disposal, and
 * cancelling it stops the loop. A text field posts a question to the session's query endpoint and
 * shows the answer above the grid.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using System.Net.Http.Json;
using System.Text.Json;

namespace EtwMonitor.Desktop.Components.Pages.Fleet;

// Multi-agent session view, live
// View N agents' event streams side-by-side in a single session.
// Uses /api/events/stream SSE filtered by sessionId.
// Route: /fleet/multi-session/{SessionId}
[Route("/fleet/multi-session/{SessionId}")]
public class FleetMultiSession : ComponentBase, IDisposable
{
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private Services.OrgSelectionService OrgService { get; set; } = null!;
    [Inject] private Services.FleetApiService Api { get; set; } = null!;

    /// <summary>
    /// Route value, placed into the stream URL through Uri.EscapeDataString and into the query and
    /// end paths as it stands.
    /// </summary>
    [Parameter] public string SessionId { get; set; } = "";

    /// <summary>
    /// Starts true and is set false only by EndSession, after the end request succeeds; it hides
    /// the live chip and disables the query field, the Ask button and the End button.
    /// </summary>
    private bool _active = true;
    private string _query = "";
    private string _aiResponse = "";
    /// <summary>
    /// Created once for the component's lifetime and never replaced, so after any cancel the stream
    /// loop is not restarted.
    /// </summary>
    private CancellationTokenSource _cts = new();

    // Per-agent event buffers
    private List<AgentStream> _agentStreams = new();

    /// <summary>
    /// Medium-breakpoint width out of a 12-unit grid: 1 agent gets 12, 2 get 6, 3 get 4, and 4 or
    /// more get 3, so a fifth agent wraps to a new row.
    /// </summary>
    private int ColSize => _agentStreams.Count switch { 1 => 12, 2 => 6, 3 => 4, _ => 3 };

    /// <summary>
    /// Set while the end or query request is in flight so the matching button stays disabled and
    /// cannot post twice.
    /// </summary>
    private bool _ending;
    private bool _querying;
    /// <summary>
    /// Mirrors _agentStreams.Count and is updated only when a new agent buffer is added.
    /// </summary>
    private int _agentCount;

    /// <summary>
    /// Raw SVG path markup handed to the MudBlazor Icon and StartIcon parameters.
    /// </summary>
    private const string BackIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 11H7.83l5.59-5.59L12 4l-8 8 8 8 1.41-1.41L7.83 13H20v-2z\"/>";
    private const string StopIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M6 6h12v12H6z\"/>";
    private const string SparkleIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 9l1.25-2.75L23 5l-2.75-1.25L19 1l-1.25 2.75L15 5l2.75 1.25L19 9zm-7.5.5L9 4 6.5 9.5 1 12l5.5 2.5L9 20l2.5-5.5L17 12l-5.5-2.5zM19 15l-1.25 2.75L15 19l2.75 1.25L19 23l1.25-2.75L23 19l-2.75-1.25L19 15z\"/>";

    /// <summary>
    /// Sequence numbers are fixed per source position, so the same number is used by every
    /// iteration of the loops below; a new element needs its own number rather than a shifted one.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Multi-Agent Session — ET Ducky")));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "style", "padding: 0 0 2rem;");

        // Header
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "style", "display: flex; justify-content: space-between; align-items: center; margin-bottom: 1.5rem; flex-wrap: wrap; gap: 0.75rem;");

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "style", "display: flex; align-items: center; gap: 12px;");

        builder.OpenComponent<MudIconButton>(9);
        builder.AddComponentParameter(10, "Icon", BackIcon);
        builder.AddComponentParameter(11, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
        builder.AddComponentParameter(12, "Size", Size.Small);
        builder.AddComponentParameter(13, "Style", "color: #9CA3AF;");
        builder.CloseComponent();

        builder.OpenElement(14, "div");
        builder.OpenComponent<MudText>(15);
        builder.AddComponentParameter(16, "Typo", Typo.h5);
        builder.AddComponentParameter(17, "Style", "font-weight: 800; color: var(--mud-palette-text-primary); margin: 0;");
        builder.AddAttribute(18, "ChildContent", (RenderFragment)(text => text.AddContent(19, "Multi-Agent Session")));
        builder.CloseComponent();
        builder.OpenComponent<MudText>(20);
        builder.AddComponentParameter(21, "Style", "color: #6B7280; font-size: 0.78rem; font-family: monospace;");
        builder.AddAttribute(22, "ChildContent", (RenderFragment)(text => text.AddContent(23, SessionId)));
        builder.CloseComponent();
        builder.CloseElement();

        // The chip is shown only while the session is live and reports the agent count seen so
        // far.
        if (_active)
        {
            builder.OpenComponent<MudChip<string>>(24);
            builder.AddComponentParameter(25, "Size", Size.Small);
            builder.AddComponentParameter(26, "Style", "background: rgba(139,92,246,0.15); color: #8B5CF6; border: 1px solid rgba(139,92,246,0.3); font-weight: 700;");
            builder.AddAttribute(27, "ChildContent", (RenderFragment)(chip =>
            {
                chip.AddContent(28, "● LIVE · ");
                chip.AddContent(29, _agentCount);
                chip.AddContent(30, " agents");
            }));
            builder.CloseComponent();
        }
        builder.CloseElement();

        builder.OpenComponent<MudButton>(31);
        builder.AddComponentParameter(32, "Variant", Variant.Outlined);
        builder.AddComponentParameter(33, "Color", Color.Error);
        builder.AddComponentParameter(34, "StartIcon", StopIcon);
        builder.AddComponentParameter(35, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, EndSession));
        // Disabled once the session has ended or while the end request is pending.
        builder.AddComponentParameter(36, "Disabled", !_active || _ending);
        builder.AddAttribute(37, "ChildContent", (RenderFragment)(button => button.AddContent(38, "End Session")));
        builder.CloseComponent();
        builder.CloseElement();

        // AI query
        builder.OpenComponent<MudPaper>(39);
        builder.AddComponentParameter(40, "Style", "background: var(--mud-palette-surface); border: 1px solid var(--mud-palette-lines-default); border-radius: 12px; padding: 1.25rem; margin-bottom: 1.25rem;");
        builder.AddAttribute(41, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenElement(42, "div");
            paper.AddAttribute(43, "style", "display: flex; gap: 0.75rem; align-items: flex-end;");

            paper.OpenComponent<MudTextField<string>>(44);
            paper.AddComponentParameter(45, "Label", "Ask about all agents in this session");
            paper.AddComponentParameter(46, "Placeholder", "e.g. Which agents have the highest memory pressure right now?");
            paper.AddComponentParameter(47, "Variant", Variant.Outlined);
            paper.AddComponentParameter(48, "Immediate", true);
            paper.AddComponentParameter(49, "Disabled", !_active || _querying);
            paper.AddComponentParameter(50, "Value", _query);
            // With Immediate set, every keystroke updates _query, which lets the Ask button's
            // disabled state be rechecked on each rerender.
            paper.AddComponentParameter(51, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _query = value));
            paper.CloseComponent();

            paper.OpenComponent<MudButton>(52);
            paper.AddComponentParameter(53, "Variant", Variant.Filled);
            paper.AddComponentParameter(54, "Color", Color.Primary);
            paper.AddComponentParameter(55, "StartIcon", SparkleIcon);
            paper.AddComponentParameter(56, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RunQuery));
            // A blank or whitespace-only query keeps the button disabled, matching the early
            // return in RunQuery.
            paper.AddComponentParameter(57, "Disabled", !_active || _querying || string.IsNullOrWhiteSpace(_query));
            paper.AddComponentParameter(58, "Style", "height: 56px; min-width: 100px;");
            paper.AddAttribute(59, "ChildContent", (RenderFragment)(button => button.AddContent(60, _querying ? "…" : "Ask AI")));
            paper.CloseComponent();
            paper.CloseElement();

            // RunQuery clears the response before posting, so the panel vanishes while a new
            // answer is pending.
            if (!string.IsNullOrEmpty(_aiResponse))
            {
                paper.OpenElement(61, "div");
                paper.AddAttribute(62, "style", "margin-top: 1rem; padding: 0.875rem; background: rgba(139,92,246,0.08); border: 1px solid rgba(139,92,246,0.2); border-radius: 8px;");
                paper.OpenComponent<MudText>(63);
                paper.AddComponentParameter(64, "Style", "color: var(--mud-palette-text-primary); font-size: 0.88rem; white-space: pre-wrap;");
                paper.AddAttribute(65, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(66, "🤖 ");
                    text.AddContent(67, _aiResponse);
                }));
                paper.CloseComponent();
                paper.CloseElement();
            }
        }));
        builder.CloseComponent();

        // Agent streams
        builder.OpenComponent<MudGrid>(68);
        builder.AddComponentParameter(69, "Spacing", 2);
        builder.AddAttribute(70, "ChildContent", (RenderFragment)(grid =>
        {
            foreach (var agent in _agentStreams)
            {
                grid.OpenComponent<MudItem>(71);
                grid.AddComponentParameter(72, "xs", 12);
                grid.AddComponentParameter(73, "md", ColSize);
                grid.AddAttribute(74, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudPaper>(75);
                    item.AddComponentParameter(76, "Style", "background: #0D1117; border: 1px solid var(--mud-palette-lines-default); border-radius: 10px; overflow: hidden;");
                    item.AddAttribute(77, "ChildContent", (RenderFragment)(card =>
                    {
                        card.OpenElement(78, "div");
                        card.AddAttribute(79, "style", "padding: 0.625rem 1rem; border-bottom: 1px solid var(--mud-palette-lines-default); display: flex; justify-content: space-between;");
                        card.OpenComponent<MudText>(80);
                        card.AddComponentParameter(81, "Style", "font-weight: 700; color: var(--mud-palette-text-primary); font-size: 0.85rem;");
                        // Each foreach iteration captures its own agent variable, so every card's
                        // fragments render that card's agent.
                        card.AddAttribute(82, "ChildContent", (RenderFragment)(text => text.AddContent(83, agent.ServerName)));
                        card.CloseComponent();
                        card.OpenComponent<MudText>(84);
                        card.AddComponentParameter(85, "Style", "color: #4A5568; font-size: 0.75rem;");
                        card.AddAttribute(86, "ChildContent", (RenderFragment)(text =>
                        {
                            // Shows the full buffered count, up to 300, while the list below
                            // renders at most the newest 100.
                            text.AddContent(87, agent.Events.Count);
                            text.AddContent(88, " events");
                        }));
                        card.CloseComponent();
                        card.CloseElement();

                        card.OpenElement(89, "div");
                        card.AddAttribute(90, "style", "height: 280px; overflow-y: auto; font-family: monospace; font-size: 0.72rem; padding: 0.5rem 0.75rem;");
                        foreach (var ev in agent.Events.TakeLast(100))
                        {
                            card.OpenElement(91, "div");
                            // Line colour comes from the event level; the padding is appended to
                            // the colour rule.
                            card.AddAttribute(92, "style", EventStyle(ev.Level) + " padding: 1px 0;");
                            card.OpenElement(93, "span");
                            card.AddAttribute(94, "style", "color: #4A5568;");
                            card.AddContent(95, ev.Timestamp.ToString("HH:mm:ss"));
                            card.CloseElement();
                            card.OpenElement(96, "span");
                            card.AddAttribute(97, "style", "margin-left: 6px;");
                            card.AddContent(98, ev.Message);
                            card.CloseElement();
                            card.CloseElement();
                        }
                        if (!agent.Events.Any())
                        {
                            card.AddMarkupContent(99, "<div style=\"color: #4A5568; padding: 1rem; text-align: center;\">Waiting…</div>");
                        }
                        card.CloseElement();
                    }));
                    item.CloseComponent();
                }));
                grid.CloseComponent();
            }
        }));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// The stream task is started and discarded so the first render does not wait on a long-lived
    /// connection; errors are handled inside the loop itself.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _ = StreamEventsAsync(_cts.Token);
        await Task.CompletedTask;
    }

    /// <summary>
    /// Runs until the server closes the stream, the token is cancelled, or an exception other than
    /// cancellation escapes the enumeration.
    /// </summary>
    private async Task StreamEventsAsync(CancellationToken ct)
    {
        try
        {
            await foreach (var (eventType, data) in Api.OrgGetStreamAsync(
                $"/api/events/stream?sessionId={Uri.EscapeDataString(SessionId)}", ct))
            {
                // Only items of type "event" with a payload are processed; any other event type is
                // skipped.
                if (eventType == "event" && !string.IsNullOrEmpty(data))
                {
                    try
                    {
                        // Case-insensitive matching lets camelCase JSON fill the PascalCase
                        // properties.
                        var ev = JsonSerializer.Deserialize<AgentEventDto>(data,
                            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                        // A JSON null payload is skipped and the loop moves to the next streamed
                        // item.
                        if (ev is null) continue;

                        // Linear search by AgentId; the first event from an unknown agent creates
                        // its buffer, using that event's ServerName for the header.
                        var stream = _agentStreams.FirstOrDefault(s => s.AgentId == ev.AgentId);
                        if (stream is null)
                        {
                            stream = new AgentStream { AgentId = ev.AgentId, ServerName = ev.ServerName };
                            _agentStreams.Add(stream);
                            _agentCount = _agentStreams.Count;
                        }
                        stream.Events.Add(ev);
                        // Caps each buffer at 300: adding the 301st event drops index 0, the
                        // oldest, leaving 300.
                        if (stream.Events.Count > 300) stream.Events.RemoveAt(0);
                        // The loop continues after awaits outside the renderer's context, so the
                        // rerender is marshalled through InvokeAsync.
                        await InvokeAsync(StateHasChanged);
                    }
                    catch { }
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Any other failure ends streaming for good and is reported as a warning snackbar.
            await InvokeAsync(() => Snackbar.Add($"Stream error: {ex.Message}", Severity.Warning));
        }
    }

    /// <summary>
    /// Invoked as an event callback, so the page rerenders when the method completes, after the
    /// finally block clears _querying.
    /// </summary>
    private async Task RunQuery()
    {
        if (string.IsNullOrWhiteSpace(_query)) return;
        _querying = true;
        _aiResponse = "";
        try
        {
            // The anonymous object is serialized as a JSON body with a single question property.
            var result = await Api.OrgPostAsync<QueryResultDto>(
                $"/api/sessions/live/{SessionId}/query",
                new { question = _query });
            // A null result or null answer shows "No response" instead of an empty panel.
            _aiResponse = result?.Answer ?? "No response";
        }
        catch (Services.FleetApiException ex)
        {
            _aiResponse = $"Error: {ex.Message}";
        }
        finally { _querying = false; }
    }

    /// <summary>
    /// Sets _ending so the End button is disabled during the request.
    /// </summary>
    private async Task EndSession()
    {
        _ending = true;
        try
        {
            await Api.OrgPostAsync($"/api/sessions/live/{SessionId}/end", new { });
            // Marking inactive and cancelling the stream happen only after the end request
            // succeeds; on failure the session stays live and streaming continues.
            _active = false;
            _cts.Cancel();
            Snackbar.Add("Session ended", Severity.Success);
        }
        catch (Services.FleetApiException ex) { Snackbar.Add(ex.Message, Severity.Error); }
        finally { _ending = false; }
    }

    private void GoBack()
    {
        // Cancelling before navigating stops the stream loop even before disposal runs.
        _cts.Cancel();
        Navigation.NavigateTo("/fleet", false);
    }

    /// <summary>
    /// Cancels the stream loop when the component is torn down.
    /// </summary>
    public void Dispose() => _cts.Cancel();

    /// <summary>
    /// Levels 1, 2 and 3 map to red, orange and amber text; every other level, including 0, falls
    /// back to grey.
    /// </summary>
    private static string EventStyle(int level) => level switch
    {
        1 => "color: #ef4444;",
        2 => "color: #f97316;",
        3 => "color: #f59e0b;",
        _ => "color: #9CA3AF;"
    };

    /// <summary>
    /// Per-agent buffer holding the identity taken from the agent's first event and its capped
    /// event list.
    /// </summary>
    public class AgentStream
    {
        public string AgentId { get; set; } = "";
        public string ServerName { get; set; } = "";
        public List<AgentEventDto> Events { get; set; } = new();
    }

    /// <summary>
    /// Shape of one streamed event payload, filled by case-insensitive deserialization.
    /// </summary>
    public class AgentEventDto
    {
        public string AgentId { get; set; } = "";
        public string ServerName { get; set; } = "";
        public DateTime Timestamp { get; set; }
        public int Level { get; set; }
        public string ProviderName { get; set; } = "";
        public string Message { get; set; } = "";
    }

    /// <summary>
    /// Response of the live query endpoint; a missing Answer is shown as "No response".
    /// </summary>
    public class QueryResultDto { public string? Answer { get; set; } }
}
