/*
 * Blazor page that shows a remote machine's screen on a canvas through JavaScript interop, next to
 * a chat panel backed by a live diagnostics session on that machine's agent. After the first
 * render it fetches a bearer token and hands the canvas id, session id, API base and token to a JS
 * connect function. It then looks up the agent behind the remote session and starts a live session
 * in the background. Questions are posted to that live session, and answers arrive separately over
 * a server-sent event stream that appends them to the message list, with each background UI change
 * sent through InvokeAsync. Disconnect ends the live session, the JS connection and the remote
 * session in that order, while Dispose cancels both token sources and fires the same end calls
 * without awaiting them.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;
using System.Text.Json;
using EtwMonitor.Desktop.Services;

namespace EtwMonitor.Desktop.Components.Pages.Fleet
{
    // ── Remote Desktop page ───────────────────────────────────
    // URL: /fleet/remote-desktop/{SessionId}
    // The agent screen appears on an HTML5 <canvas> element; a side panel chats with Ducky.

    [Route("/fleet/remote-desktop/{SessionId}")]
    public class FleetRemoteDesktop : ComponentBase, IDisposable
    {
        [Inject] private IJSRuntime           JS         { get; set; } = default!;
        [Inject] private NavigationManager    Navigation { get; set; } = default!;
        [Inject] private ISnackbar            Snackbar   { get; set; } = default!;
        [Inject] private OrgSelectionService  OrgService { get; set; } = default!;
        /// <summary>
        /// Client for every REST and event-stream call the page makes; it supplies the bearer token
        /// and base URL used for the JS connection as well.
        /// </summary>
        [Inject] private FleetApiService      Api        { get; set; } = default!;

        /// <summary>
        /// Route value from the URL; it is shown under the title and built into every
        /// remote-desktop endpoint path and the JS connect call.
        /// </summary>
        [Parameter] public string SessionId { get; set; } = "";

        private bool   _connected;
        /// <summary>
        /// Starts true so the first render shows the connecting spinner before OnAfterRenderAsync
        /// has run; it is cleared on both success and failure.
        /// </summary>
        private bool   _connecting = true;
        /// <summary>
        /// True while EndSession runs; it disables the Disconnect button so a second click cannot
        /// start another end sequence.
        /// </summary>
        private bool   _ending;
        /// <summary>
        /// Only visible in the failure panel, which shows when the page is neither connected nor
        /// connecting; OnAfterRenderAsync overwrites it with the exception text.
        /// </summary>
        private string _statusMessage = "Disconnected";
        /// <summary>
        /// Cancels the status lookup, live-session start, collection start and query posts; GoBack
        /// and Dispose cancel it.
        /// </summary>
        private readonly CancellationTokenSource _cts = new();

        // ── Ducky chat panel state ───────────────────────────
        private bool _showChat    = true;   // open by default
        /// <summary>
        /// Set when a question is sent and cleared by a response, a failure event, session end, a
        /// stream error or a failed post; while true the input and send button are disabled.
        /// </summary>
        private bool _chatLoading;
        /// <summary>
        /// True only while the live-session start request is in flight, which shows a small spinner
        /// in the chat header.
        /// </summary>
        private bool   _sessionStarting;
        private string _chatInput = "";

        // Cached agent ID and name — fetched after the connection is live
        private string? _agentId;
        /// <summary>
        /// Falls back to the agent id when the status response has no name.
        /// </summary>
        private string? _agentName;

        /// <summary>
        /// Rendered in insertion order; the Role of each entry decides whether its Text or its Html
        /// is shown.
        /// </summary>
        private List<DuckyMsg> _chatMessages = new();

        // Live collection session state
        private string? _liveSessionId;
        /// <summary>
        /// Kept separate from _cts so the event stream can be cancelled on its own; GoBack and
        /// Dispose cancel both.
        /// </summary>
        private CancellationTokenSource _sseCts = new();

        // ── Layout ────────────────────────────────────────────

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The tree is built by hand, so each sequence number is a fixed literal tied to its
            // source position; the renderer's diff relies on them staying constant between
            // renders, so they must never be computed at runtime or reordered.
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Remote Desktop — ET Ducky")));
            builder.CloseComponent();

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "style", "padding: 0 0 2rem;");

            // Header row
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "style", "display: flex; justify-content: space-between; align-items: center; margin-bottom: 1.25rem; flex-wrap: wrap; gap: 0.75rem;");

            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "style", "display: flex; align-items: center; gap: 12px;");

            builder.OpenComponent<MudIconButton>(10);
            builder.AddComponentParameter(11, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 11H7.83l5.59-5.59L12 4l-8 8 8 8 1.41-1.41L7.83 13H20v-2z\"/>");
            builder.AddComponentParameter(12, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
            builder.AddComponentParameter(13, "Size", Size.Small);
            builder.AddComponentParameter(14, "Style", "color: #9CA3AF;");
            builder.CloseComponent();

            builder.OpenElement(16, "div");
            builder.OpenComponent<MudText>(17);
            builder.AddComponentParameter(18, "Typo", Typo.h5);
            builder.AddComponentParameter(19, "Style", "font-weight: 800; color: var(--mud-palette-text-primary); margin: 0;");
            builder.AddAttribute(20, "ChildContent", (RenderFragment)(text => text.AddContent(21, "Remote Desktop")));
            builder.CloseComponent();
            builder.OpenComponent<MudText>(23);
            builder.AddComponentParameter(24, "Style", "color: #6B7280; font-size: 0.78rem; font-family: monospace;");
            builder.AddAttribute(25, "ChildContent", (RenderFragment)(text => text.AddContent(26, SessionId)));
            builder.CloseComponent();
            builder.CloseElement();

            // Connected takes precedence over connecting; after a failed connection neither flag
            // is set, so no chip is shown.
            if (_connected)
            {
                builder.OpenComponent<MudChip<string>>(27);
                builder.AddComponentParameter(28, "Size", Size.Small);
                builder.AddComponentParameter(29, "Style", "background: rgba(0,180,219,0.15); color: #00B4DB; border: 1px solid rgba(0,180,219,0.3); font-weight: 700;");
                builder.AddAttribute(30, "ChildContent", (RenderFragment)(chip => chip.AddMarkupContent(31, "● Connected")));
                builder.CloseComponent();
            }
            else if (_connecting)
            {
                builder.OpenComponent<MudChip<string>>(32);
                builder.AddComponentParameter(33, "Size", Size.Small);
                builder.AddComponentParameter(34, "Style", "background: rgba(245,158,11,0.15); color: #f59e0b; font-weight: 700;");
                builder.AddAttribute(35, "ChildContent", (RenderFragment)(chip => chip.AddMarkupContent(36, "Connecting…")));
                builder.CloseComponent();
            }
            builder.CloseElement();

            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "style", "display: flex; gap: 0.5rem; align-items: center;");
            // Rendered hidden under the fixed id rdp-display; nothing in this component ever
            // changes its display style.
            builder.AddMarkupContent(40, "<div id=\"rdp-display\" title=\"Switch the active remote monitor\" style=\"display: none;\"></div>");

            builder.OpenComponent<MudTooltip>(41);
            builder.AddComponentParameter(42, "Text", "Full screen");
            builder.AddAttribute(43, "ChildContent", (RenderFragment)(tip =>
            {
                tip.OpenComponent<MudIconButton>(44);
                tip.AddComponentParameter(45, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M7 14H5v5h5v-2H7v-3zm-2-4h2V7h3V5H5v5zm12 7h-3v2h5v-5h-2v3zM14 5v2h3v3h2V5h-5z\"/>");
                tip.AddComponentParameter(46, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, GoFullscreen));
                tip.AddComponentParameter(47, "Size", Size.Small);
                tip.AddComponentParameter(48, "Style", "color: #9CA3AF;");
                tip.CloseComponent();
            }));
            builder.CloseComponent();

            builder.OpenComponent<MudButton>(50);
            builder.AddComponentParameter(51, "Variant", Variant.Outlined);
            builder.AddComponentParameter(52, "StartIcon", "<g><rect fill=\"none\" height=\"24\" width=\"24\" y=\"0\"/></g><g><path d=\"M20,9V7c0-1.1-0.9-2-2-2h-3c0-1.66-1.34-3-3-3S9,3.34,9,5H6C4.9,5,4,5.9,4,7v2c-1.66,0-3,1.34-3,3c0,1.66,1.34,3,3,3v4 c0,1.1,0.9,2,2,2h12c1.1,0,2-0.9,2-2v-4c1.66,0,3-1.34,3-3C23,10.34,21.66,9,20,9z M7.5,11.5C7.5,10.67,8.17,10,9,10 s1.5,0.67,1.5,1.5S9.83,13,9,13S7.5,12.33,7.5,11.5z M16,17H8v-2h8V17z M15,13c-0.83,0-1.5-0.67-1.5-1.5S14.17,10,15,10 s1.5,0.67,1.5,1.5S15.83,13,15,13z\"/></g>");
            builder.AddComponentParameter(53, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleChat));
            // Appends a tinted background while the chat panel is open, so the button also shows
            // the toggle state.
            builder.AddComponentParameter(54, "Style", "border-color: var(--mud-palette-lines-default); color: #00B4DB; font-size: 0.82rem; " + (_showChat ? "background:rgba(0,180,219,0.08);" : ""));
            builder.AddAttribute(55, "ChildContent", (RenderFragment)(btn => btn.AddMarkupContent(56, "Ask Ducky")));
            builder.CloseComponent();

            builder.OpenComponent<MudButton>(58);
            builder.AddComponentParameter(59, "Variant", Variant.Outlined);
            builder.AddComponentParameter(60, "Color", Color.Error);
            builder.AddComponentParameter(61, "StartIcon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 6.41L17.59 5 12 10.59 6.41 5 5 6.41 10.59 12 5 17.59 6.41 19 12 13.41 17.59 19 19 17.59 13.41 12z\"/>");
            builder.AddComponentParameter(62, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, EndSession));
            // Bound to _ending, so the button stays disabled until EndSession's finally block
            // runs.
            builder.AddComponentParameter(63, "Disabled", _ending);
            builder.AddAttribute(64, "ChildContent", (RenderFragment)(btn => btn.AddMarkupContent(65, "Disconnect")));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            // Main row: canvas + chat panel
            builder.OpenElement(67, "div");
            builder.AddAttribute(68, "style", "display: flex; gap: 1rem; align-items: stretch;");

            builder.OpenElement(69, "div");
            builder.AddAttribute(70, "style", "flex: 1; min-width: 0; display: flex; flex-direction: column; gap: 0.4rem;");

            builder.OpenComponent<MudPaper>(71);
            builder.AddComponentParameter(72, "Style", "background: #000; border: 1px solid var(--mud-palette-lines-default); border-radius: 12px; overflow: hidden; position: relative; flex: 1;");
            builder.AddAttribute(73, "ChildContent", (RenderFragment)(screen =>
            {
                screen.OpenElement(74, "canvas");
                screen.AddAttribute(75, "id", "remote-desktop-canvas");
                // The canvas is always in the DOM, because the JS connect call finds it by the id
                // remote-desktop-canvas right after the first render. While connecting it is
                // hidden and absolutely positioned so the spinner overlay sets the height. After a
                // failure it is hidden but relatively positioned, and once connected it is visible
                // and relative.
                screen.AddAttribute(76, "style", "display: block; width: 100%; cursor: crosshair; max-height: 70vh; object-fit: contain; visibility: " + (_connected ? "visible" : "hidden") + "; position: " + (_connecting ? "absolute" : "relative") + ";");
                screen.AddAttribute(77, "tabindex", "0");
                screen.CloseElement();

                // Exactly one overlay shows at a time: the spinner while connecting, the failure
                // panel when not connected, and none once connected.
                if (_connecting)
                {
                    screen.OpenElement(78, "div");
                    screen.AddAttribute(79, "style", "height: 500px; display: flex; align-items: center; justify-content: center; flex-direction: column; gap: 1rem; position: relative; z-index: 1;");
                    screen.OpenComponent<MudProgressCircular>(80);
                    screen.AddComponentParameter(81, "Indeterminate", true);
                    screen.AddComponentParameter(82, "Color", Color.Primary);
                    screen.AddComponentParameter(83, "Size", Size.Large);
                    screen.CloseComponent();
                    screen.OpenComponent<MudText>(85);
                    screen.AddComponentParameter(86, "Style", "color: #9CA3AF;");
                    screen.AddAttribute(87, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(88, "Establishing remote desktop connection…")));
                    screen.CloseComponent();
                    screen.CloseElement();
                }
                else if (!_connected)
                {
                    screen.OpenElement(89, "div");
                    screen.AddAttribute(90, "style", "height: 500px; display: flex; align-items: center; justify-content: center; flex-direction: column; gap: 1rem; position: relative; z-index: 1;");
                    screen.OpenComponent<MudIcon>(91);
                    screen.AddComponentParameter(92, "Icon", "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M23 16c0 1.1-.9 2-2 2h-1l-2-2h3V4H6L4 2h17c1.1 0 2 .9 2 2v12zm-5.5 2l-2-2zm-2.6 0l6 6 1.3-1.3-4.7-4.7-2-2L1.2 1.8 0 3.1l1 1V16c0 1.1.9 2 2 2h7v2H8v2h8v-2h-2v-2h.9zM3 16V6.1l9.9 9.9H3z\"/>");
                    screen.AddComponentParameter(93, "Style", "font-size: 3rem; color: #4A5568;");
                    screen.CloseComponent();
                    screen.OpenComponent<MudText>(95);
                    screen.AddComponentParameter(96, "Style", "color: #9CA3AF;");
                    screen.AddAttribute(97, "ChildContent", (RenderFragment)(text => text.AddContent(98, _statusMessage)));
                    screen.CloseComponent();
                    screen.OpenComponent<MudButton>(100);
                    screen.AddComponentParameter(101, "Variant", Variant.Outlined);
                    screen.AddComponentParameter(102, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
                    screen.AddAttribute(103, "ChildContent", (RenderFragment)(btn => btn.AddContent(104, "Return to Dashboard")));
                    screen.CloseComponent();
                    screen.CloseElement();
                }
            }));
            builder.CloseComponent();

            // The input hint only appears once the JS connection has been made.
            if (_connected)
            {
                builder.OpenComponent<MudText>(105);
                builder.AddComponentParameter(106, "Style", "color: #4A5568; font-size: 0.75rem; text-align: center;");
                builder.AddAttribute(107, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(108, "Click canvas to capture keyboard and mouse · Scroll to zoom")));
                builder.CloseComponent();
            }
            builder.CloseElement();

            // Both the header button and the close button in the panel call ToggleChat; hiding the
            // panel removes its subtree but keeps the messages and the live session.
            if (_showChat)
            {
                builder.OpenComponent<MudPaper>(109);
                builder.AddComponentParameter(110, "Style", "width: 360px; flex-shrink: 0; background: var(--mud-palette-surface); border: 1px solid var(--mud-palette-lines-default); border-radius: 12px; padding: 1rem 1.1rem; display: flex; flex-direction: column; gap: 0.75rem; min-height: 500px; max-height: 75vh;");
                builder.AddAttribute(111, "ChildContent", (RenderFragment)(chat =>
                {
                    chat.OpenElement(112, "div");
                    chat.AddAttribute(113, "style", "display: flex; justify-content: space-between; align-items: center;");
                    chat.OpenElement(114, "div");
                    chat.AddAttribute(115, "style", "display: flex; align-items: center; gap: 8px;");
                    chat.OpenComponent<MudIcon>(116);
                    chat.AddComponentParameter(117, "Icon", "<g><rect fill=\"none\" height=\"24\" width=\"24\" y=\"0\"/></g><g><path d=\"M20,9V7c0-1.1-0.9-2-2-2h-3c0-1.66-1.34-3-3-3S9,3.34,9,5H6C4.9,5,4,5.9,4,7v2c-1.66,0-3,1.34-3,3c0,1.66,1.34,3,3,3v4 c0,1.1,0.9,2,2,2h12c1.1,0,2-0.9,2-2v-4c1.66,0,3-1.34,3-3C23,10.34,21.66,9,20,9z M7.5,11.5C7.5,10.67,8.17,10,9,10 s1.5,0.67,1.5,1.5S9.83,13,9,13S7.5,12.33,7.5,11.5z M16,17H8v-2h8V17z M15,13c-0.83,0-1.5-0.67-1.5-1.5S14.17,10,15,10 s1.5,0.67,1.5,1.5S15.83,13,15,13z\"/></g>");
                    chat.AddComponentParameter(118, "Style", "color: #00B4DB; font-size: 1.1rem;");
                    chat.CloseComponent();
                    chat.OpenComponent<MudText>(120);
                    chat.AddComponentParameter(121, "Style", "font-weight: 700; color: var(--mud-palette-text-primary); font-size: 0.9rem;");
                    chat.AddAttribute(122, "ChildContent", (RenderFragment)(text => text.AddContent(123, "Ask Ducky")));
                    chat.CloseComponent();
                    // The header indicator is a green dot while a live session id is held, a
                    // spinner while one is starting, and nothing after a start failure, a session
                    // end or a stream error.
                    if (_liveSessionId != null)
                    {
                        chat.AddMarkupContent(124, "<div style=\"width: 7px; height: 7px; border-radius: 50%; background: #22c55e; margin-left: 2px;\" title=\"Live session active\"></div>");
                    }
                    else if (_sessionStarting)
                    {
                        chat.OpenComponent<MudProgressCircular>(125);
                        chat.AddComponentParameter(126, "Indeterminate", true);
                        chat.AddComponentParameter(127, "Size", Size.Small);
                        chat.AddComponentParameter(128, "Color", Color.Primary);
                        chat.AddComponentParameter(129, "Style", "width:14px;height:14px;");
                        chat.CloseComponent();
                    }
                    chat.CloseElement();

                    chat.OpenComponent<MudIconButton>(131);
                    chat.AddComponentParameter(132, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 6.41L17.59 5 12 10.59 6.41 5 5 6.41 10.59 12 5 17.59 6.41 19 12 13.41 17.59 19 19 17.59 13.41 12z\"/>");
                    chat.AddComponentParameter(133, "Size", Size.Small);
                    chat.AddComponentParameter(134, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleChat));
                    chat.AddComponentParameter(135, "Style", "color: #6B7280;");
                    chat.CloseComponent();
                    chat.CloseElement();

                    chat.OpenComponent<MudText>(137);
                    chat.AddComponentParameter(138, "Style", "color: #4A5568; font-size: 0.75rem; margin-top: -0.25rem;");
                    chat.AddAttribute(139, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(140, "ask about this machine's kernel events, processes, and performance")));
                    chat.CloseComponent();

                    // ScrollChat scrolls this element by its id, so the id must match the string
                    // passed there.
                    chat.OpenElement(142, "div");
                    chat.AddAttribute(143, "id", "ducky-chat-scroll");
                    chat.AddAttribute(144, "style", "flex: 1; overflow-y: auto; display: flex; flex-direction: column; gap: 0.5rem; padding: 0.25rem 0; min-height: 0;");
                    // The placeholder shows only until the first message is added, and system
                    // messages count as messages.
                    if (!_chatMessages.Any())
                    {
                        chat.OpenComponent<MudText>(145);
                        chat.AddComponentParameter(146, "Style", "color: #4A5568; font-size: 0.83rem; text-align: center; padding: 1.5rem 0.5rem;");
                        chat.AddAttribute(147, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(148, "Ask anything about the remote machine — kernel events, CPU spikes, error logs…")));
                        chat.CloseComponent();
                    }
                    foreach (var msg in _chatMessages)
                    {
                        // User and system entries render their plain Text through AddContent,
                        // which the renderer encodes. Every other role renders Html as raw markup,
                        // taken either from the response formatter or from an encoded error span.
                        if (msg.Role == "user")
                        {
                            chat.OpenElement(149, "div");
                            chat.AddAttribute(150, "style", "display: flex; justify-content: flex-end;");
                            chat.OpenElement(151, "div");
                            chat.AddAttribute(152, "style", "background: rgba(0,180,219,0.12); border: 1px solid rgba(0,180,219,0.22); border-radius: 10px 10px 2px 10px; padding: 0.5rem 0.85rem; max-width: 90%; color: var(--mud-palette-text-primary); font-size: 0.85rem;");
                            chat.AddContent(153, msg.Text);
                            chat.CloseElement();
                            chat.CloseElement();
                        }
                        else if (msg.Role == "system")
                        {
                            chat.OpenElement(154, "div");
                            chat.AddAttribute(155, "style", "text-align: center;");
                            chat.OpenElement(156, "span");
                            chat.AddAttribute(157, "style", "color: #4A5568; font-size: 0.78rem; font-style: italic;");
                            chat.AddContent(158, msg.Text);
                            chat.CloseElement();
                            chat.CloseElement();
                        }
                        else
                        {
                            chat.OpenElement(159, "div");
                            chat.AddAttribute(160, "style", "display: flex; justify-content: flex-start;");
                            chat.OpenElement(161, "div");
                            chat.AddAttribute(162, "class", "ducky-chat-bubble");
                            chat.AddAttribute(163, "style", "background: var(--mud-palette-background-gray); border: 1px solid var(--mud-palette-lines-default); border-radius: 2px 10px 10px 10px; padding: 0.5rem 0.85rem; max-width: 95%; color: var(--mud-palette-text-primary); font-size: 0.85rem; line-height: 1.65;");
                            // Html is inserted as markup without further encoding, so every
                            // producer of an agent message sets Html to formatted or encoded
                            // content.
                            chat.AddContent(164, (MarkupString)msg.Html);
                            chat.CloseElement();
                            chat.CloseElement();
                        }
                    }
                    // Shown after the message list while a question is waiting for its streamed
                    // answer.
                    if (_chatLoading)
                    {
                        chat.OpenElement(165, "div");
                        chat.AddAttribute(166, "style", "display: flex; align-items: center; gap: 8px; color: #9CA3AF; font-size: 0.82rem; padding-left: 2px;");
                        chat.OpenComponent<MudProgressCircular>(167);
                        chat.AddComponentParameter(168, "Indeterminate", true);
                        chat.AddComponentParameter(169, "Size", Size.Small);
                        chat.AddComponentParameter(170, "Color", Color.Primary);
                        chat.CloseComponent();
                        chat.AddMarkupContent(171, "Ducky is thinking…");
                        chat.CloseElement();
                    }
                    chat.CloseElement();

                    chat.OpenElement(173, "div");
                    chat.AddAttribute(174, "style", "display: flex; gap: 0.5rem; align-items: flex-end;");
                    chat.OpenComponent<MudTextField<string>>(175);
                    chat.AddComponentParameter(176, "Placeholder", "Ask Ducky…");
                    chat.AddComponentParameter(177, "Variant", Variant.Outlined);
                    chat.AddComponentParameter(178, "Immediate", true);
                    chat.AddComponentParameter(179, "OnKeyDown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnChatKeyDown));
                    // The input stays disabled until a live session id exists, so no question can
                    // be typed before StartLiveSessionAsync succeeds or after the session ends.
                    chat.AddComponentParameter(180, "Disabled", _chatLoading || _liveSessionId == null);
                    chat.AddComponentParameter(181, "Style", "font-size: 0.88rem;");
                    chat.AddComponentParameter(182, "Value", _chatInput);
                    // With Immediate set, the value updates _chatInput on each keystroke, so the
                    // send button's enabled state and the Enter handler see the current text.
                    chat.AddComponentParameter(183, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => _chatInput = value));
                    chat.CloseComponent();

                    chat.OpenComponent<MudIconButton>(185);
                    chat.AddComponentParameter(186, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M2.01 21L23 12 2.01 3 2 10l15 2-15 2z\"/>");
                    chat.AddComponentParameter(187, "Color", Color.Primary);
                    chat.AddComponentParameter(188, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SendChat));
                    // Matches SendChat's early-return guard, so the button is only enabled when a
                    // send would go through.
                    chat.AddComponentParameter(189, "Disabled", _chatLoading || string.IsNullOrWhiteSpace(_chatInput) || _liveSessionId == null);
                    chat.AddComponentParameter(190, "Size", Size.Large);
                    chat.CloseComponent();
                    chat.CloseElement();
                }));
                builder.CloseComponent();
            }
            builder.CloseElement();
            builder.CloseElement();

            // The rules are scoped under the agent bubble class, so the section, step, bullet and
            // code classes in formatted replies only style assistant messages in this panel.
            builder.AddMarkupContent(192, """
<style>
    /* ResponseFormatter accordion styles for the Ducky chat panel */
    .ducky-chat-bubble .etd-fmt-section {
        background: rgba(255,255,255,0.03);
        border: 1px solid var(--mud-palette-lines-default);
        border-radius: 8px;
        margin: 0.4rem 0;
        overflow: hidden;
    }
    .ducky-chat-bubble .etd-fmt-section[open] {
        border-color: #00B4DB;
    }
    .ducky-chat-bubble .etd-fmt-section-header {
        display: flex;
        align-items: center;
        gap: 8px;
        padding: 8px 12px;
        cursor: pointer;
        user-select: none;
        list-style: none;
        font-weight: 700;
        font-size: 0.78rem;
        letter-spacing: 0.05em;
        text-transform: uppercase;
        color: var(--mud-palette-text-primary);
        background: rgba(255,255,255,0.02);
    }
    .ducky-chat-bubble .etd-fmt-section-header::-webkit-details-marker { display: none; }
    .ducky-chat-bubble .etd-fmt-section-header::marker { display: none; content: ''; }
    .ducky-chat-bubble .etd-fmt-section-title { flex: 1; }
    .ducky-chat-bubble .etd-fmt-section-chevron {
        font-size: 11px;
        color: #6B7280;
        transition: transform 0.2s;
    }
    .ducky-chat-bubble .etd-fmt-section[open] .etd-fmt-section-chevron {
        transform: rotate(90deg);
    }
    .ducky-chat-bubble .etd-fmt-section-body {
        padding: 6px 12px 10px 20px;
        font-size: 0.82rem;
        line-height: 1.65;
        color: #C0C8D4;
        border-top: 1px solid var(--mud-palette-lines-default);
    }
    .ducky-chat-bubble .etd-fmt-preamble {
        font-size: 0.82rem;
        line-height: 1.65;
        color: #C0C8D4;
        margin-bottom: 0.4rem;
    }
    .ducky-chat-bubble .etd-fmt-subheading {
        font-weight: 600;
        font-size: 0.8rem;
        color: #00B4DB;
        margin: 8px 0 3px;
    }
    .ducky-chat-bubble .etd-fmt-step { margin: 2px 0; }
    .ducky-chat-bubble .etd-fmt-step-num { color: #00B4DB; font-weight: 600; }
    .ducky-chat-bubble .etd-fmt-bullet { margin: 2px 0; }
    .ducky-chat-bubble .etd-fmt-bullet-dot { color: #00B4DB; margin-right: 4px; }
    .ducky-chat-bubble .etd-fmt-code {
        background: rgba(255,255,255,0.08);
        padding: 1px 4px;
        border-radius: 3px;
        font-family: 'Cascadia Code', 'Fira Code', Consolas, monospace;
        font-size: 0.78rem;
        color: #d0e0f0;
    }
    .ducky-chat-bubble .etd-fmt-codeblock {
        background: var(--mud-palette-background);
        border: 1px solid var(--mud-palette-lines-default);
        border-radius: 6px;
        padding: 8px 10px;
        font-family: 'Cascadia Code', 'Fira Code', Consolas, monospace;
        font-size: 0.78rem;
        line-height: 1.5;
        color: #d0e0f0;
        overflow-x: auto;
        margin: 4px 0;
        white-space: pre-wrap;
    }
</style>
""");
        }

        /// <summary>
        /// Runs its body only once, on the first render, because the JS connect call needs the
        /// canvas element to exist in the DOM.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (!firstRender) return;

            try
            {
                await Task.Delay(50); // yield to Blazor's dispatcher before JS interop

                // Get token
                var token = await Api.GetRawBearerToken();

                // API base is BaseUrl + "/api"
                var rawBase = (Api.BaseUrl ?? "").TrimEnd('/');
                // A trailing slash is trimmed before /api is appended, so a base of x/ and a base
                // of x both give x/api. A null or empty base passes an empty string to the JS
                // side.
                var apiBase = string.IsNullOrEmpty(rawBase) ? "" : rawBase + "/api";

                // Awaited, so a failure here or in the token fetch jumps to the outer catch and
                // leaves the page in the failed state with the exception message.
                await JS.InvokeVoidAsync(
                    "JalnoLiaRemoteDesktop.connect",
                    "remote-desktop-canvas", SessionId, apiBase, token);

                // Both flags change only after connect returns without throwing; the next render
                // then makes the canvas visible and removes the overlay.
                _connected  = true;
                _connecting = false;

                // Fetch session info (agent name) to populate the chat panel
                try
                {
                    // Uses _cts, so leaving the page cancels the lookup. A failure leaves _agentId
                    // null, and StartLiveSessionAsync then returns without starting a session.
                    var info = await Api.OrgGetAsync<SessionStatusResponse>(
                        $"/api/remote-desktop/sessions/{SessionId}/status", _cts.Token);
                    _agentId   = info?.Session?.AgentId;
                    _agentName = info?.Session?.AgentName ?? _agentId;
                }
                catch { /* session info optional — chat still works without it */ }

                // Start live kernel/ETW collection for the chat panel
                _ = StartLiveSessionAsync(); // fire-and-forget — don't block render
            }
            catch (Exception ex)
            {
                // _connected stays false, so the next render shows the failure panel with this
                // message and the chat input stays disabled.
                _statusMessage = $"Connection failed: {ex.Message}";
                _connecting    = false;
            }

            // A re-render has to be requested explicitly, because changing fields inside
            // OnAfterRenderAsync does not trigger one on its own.
            StateHasChanged();
        }

        /// <summary>
        /// Cancelling both token sources stops any in-flight API calls and the event stream loop.
        /// The live-session end call and the JS disconnect are started but never awaited, so their
        /// failures are not observed.
        /// </summary>
        public void Dispose()
        {
            _cts.Cancel();
            _sseCts.Cancel();
            // Best-effort end the live ETW session
            if (_liveSessionId is not null)
                _ = Api.OrgPostAsync($"/api/sessions/live/{_liveSessionId}/end", new { });
            _ = JS.InvokeVoidAsync("JalnoLiaRemoteDesktop.disconnect");
        }

        /// <summary>
        /// Ends resources from the inside out: the live diagnostics session, then the JS canvas
        /// connection, then the remote-desktop session on the server.
        /// </summary>
        private async Task EndSession()
        {
            _ending = true;
            try
            {
                // Stop the live ETW diagnostics session first
                if (_liveSessionId is not null)
                {
                    try { await Api.OrgPostAsync($"/api/sessions/live/{_liveSessionId}/end", new { }); }
                    catch { /* best-effort — don't block disconnect */ }
                    // Clearing the id here stops Dispose, which runs when navigation leaves the
                    // page, from posting a second end for the same live session.
                    _liveSessionId = null;
                }

                // If the disconnect or the remote end call throws FleetApiException, the error is
                // shown and the page stays put; other exception types are not caught here. In
                // every case the finally block re-enables the button.
                await JS.InvokeVoidAsync("JalnoLiaRemoteDesktop.disconnect");
                await Api.OrgPostAsync($"/api/remote-desktop/sessions/{SessionId}/end", new { });
                _connected = false;
                Snackbar.Add("Remote session ended", Severity.Success);
                Navigation.NavigateTo("/fleet");
            }
            catch (FleetApiException ex) { Snackbar.Add(ex.Message, Severity.Error); }
            finally                     { _ending = false; }
        }

        private async Task GoFullscreen()
        {
            await JS.InvokeVoidAsync("JalnoLiaRemoteDesktop.requestFullscreen", "remote-desktop-canvas");
        }

        /// <summary>
        /// Cancels outstanding calls and the stream, then leaves without ending any sessions
        /// itself; navigating away disposes the page, and Dispose issues the end calls.
        /// </summary>
        private void GoBack()
        {
            _cts.Cancel();
            _sseCts.Cancel();
            Navigation.NavigateTo("/fleet");
        }

        // ── Chat panel ────────────────────────────────────────

        private void ToggleChat() => _showChat = !_showChat;

        /// <summary>
        /// Only a plain Enter sends, so Shift+Enter never triggers a send.
        /// </summary>
        private async Task OnChatKeyDown(KeyboardEventArgs e)
        {
            if (e.Key == "Enter" && !e.ShiftKey)
                await SendChat();
        }

        private async Task SendChat()
        {
            // The same conditions disable the send button, but the Enter key path reaches here
            // directly, so the guard is repeated.
            if (string.IsNullOrWhiteSpace(_chatInput) || _chatLoading || _liveSessionId is null) return;

            var q = _chatInput.Trim();
            // The input is cleared and the loading flag set before any await, so a second Enter
            // during the post finds empty input and a busy flag and returns.
            _chatInput   = "";
            _chatLoading = true;

            // The user's text is shown as typed, trimmed, and stays in the list even if the post
            // later fails.
            _chatMessages.Add(new DuckyMsg { Role = "user", Text = q, Html = HtmlEncode(q) });
            StateHasChanged();
            await ScrollChat();

            try
            {
                // The post only submits the question; _chatLoading stays true until the stream
                // delivers a query.response, query.failed or session.ended event.
                await Api.OrgPostAsync(
                    $"/api/sessions/live/{_liveSessionId}/query",
                    new { question = q },
                    _cts.Token);
                // Response arrives via the SSE stream — StreamLiveSessionAsync handles it
            }
            catch (Exception ex)
            {
                // A failed post is shown as an agent bubble with the encoded exception text in
                // red, and loading is cleared here because no stream event will follow for it.
                var errHtml = "<span style='color:#ef4444;'>" + HtmlEncode(ex.Message) + "</span>";
                _chatMessages.Add(new DuckyMsg { Role = "agent", Text = ex.Message, Html = errHtml });
                _chatLoading = false;
                StateHasChanged();
                await ScrollChat();
            }
        }

        // ── Live session wire types ──────────────────────────

        private class LiveSessionStartResp { public string? SessionId { get; set; } }
        /// <summary>
        /// Shapes of the JSON payloads read from the live-session endpoints and the event stream;
        /// every property is nullable, so missing fields arrive as null.
        /// </summary>
        private class QueryResponseEvent   { public string? QueryId { get; set; }  public string? Response { get; set; }
                                             public string? AgentId  { get; set; }  public string? ServerName { get; set; } }
        private class QueryFailedEvent     { public string? ErrorMessage { get; set; } }
        private class SessionStatusResponse { public SessionInfo? Session { get; set; } }
        private class SessionInfo          { public string? AgentId { get; set; }  public string? AgentName { get; set; }
                                             public string? Status  { get; set; } }

        /// <summary>
        /// Case-insensitive matching lets camelCase JSON bind to these PascalCase properties; the
        /// writing option only matters if these options are used to serialize.
        /// </summary>
        private static readonly JsonSerializerOptions _jsonOptions = new()
        {
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        };

        /// <summary>
        /// Text keeps the plain content; Html is what gets rendered for agent-role entries and is
        /// encoded or formatted when the message is created.
        /// </summary>
        private record DuckyMsg
        {
            public string Role { get; init; } = "agent";
            public string Text { get; init; } = "";
            public string Html { get; init; } = "";
        }

        // Once connected to a machine, immediately start a live ETW session so
        // collection runs in the background while the user explores.
        private async Task StartLiveSessionAsync()
        {
            // Runs only when the status lookup produced an agent id; otherwise no live session
            // starts and the chat input stays disabled.
            if (string.IsNullOrEmpty(_agentId)) return;

            _sessionStarting = true;
            // InvokeAsync keeps the render on the component's dispatcher whichever thread this
            // method resumes on, since the caller does not await it.
            await InvokeAsync(StateHasChanged);

            try
            {
                var started = await Api.OrgPostAsync<LiveSessionStartResp>(
                    "/api/sessions/live/start",
                    new { agentId = _agentId },
                    _cts.Token);

                // A null response or a missing SessionId leaves _liveSessionId null, which takes
                // the else branch below and keeps chat disabled.
                _liveSessionId = started?.SessionId;
                _sessionStarting = false;

                if (!string.IsNullOrEmpty(_liveSessionId))
                {
                    // Add a system message reminding the user to wait before querying
                    AddSystemMessage("ET Ducky connected — collecting kernel events. " +
                        "For the most detailed analysis, wait 20–30 seconds before your first question " +
                        "so ETW has time to capture activity.");
                    await InvokeAsync(StateHasChanged);

                    // Stream response events back from the server (fire-and-forget)
                    _ = StreamLiveSessionAsync(_liveSessionId);

                    // Kick off diagnostic data collection on the agent.
                    try
                    {
                        // Sends a null duration, and any failure is ignored because the live
                        // session and its stream are already running.
                        await Api.OrgPostAsync(
                            $"/api/agents/{_agentId}/collection/start",
                            new { durationSeconds = (int?)null },
                            _cts.Token);
                    }
                    catch { /* collection trigger is best-effort; chat still works */ }
                }
                else
                {
                    AddSystemMessage("Could not start diagnostics session — no session ID returned.");
                    await InvokeAsync(StateHasChanged);
                }
            }
            catch (Exception ex)
            {
                // Any failure of the start request clears the spinner and leaves _liveSessionId
                // null, so the chat stays disabled with the reason shown as a system message.
                _sessionStarting = false;
                AddSystemMessage($"Diagnostics unavailable: {ex.Message}");
                await InvokeAsync(StateHasChanged);
            }
        }

        // SSE loop: connect to /api/events/stream?sessionId= and handle
        // query.response events, appending them to the chat panel.
        private async Task StreamLiveSessionAsync(string sessionId)
        {
            try
            {
                // The id is percent-escaped because it is placed in a query string.
                var path = "/api/events/stream?sessionId=" + Uri.EscapeDataString(sessionId);
                // Each item is a pair of event type and raw JSON data; unknown event types fall
                // through the switch and are ignored.
                await foreach (var (evtType, evtData) in Api.OrgGetStreamAsync(path, _sseCts.Token))
                {
                    switch (evtType)
                    {
                        case "query.response":
                            var resp = JsonSerializer.Deserialize<QueryResponseEvent>(evtData, _jsonOptions);
                            // A response event without a Response body adds nothing and leaves the
                            // loading indicator on.
                            if (resp?.Response is not null)
                            {
                                await InvokeAsync(() =>
                                {
                                    // Formatting happens on the dispatcher together with the list
                                    // change, and its output is stored as the Html that the agent
                                    // bubble renders as raw markup.
                                    var html = ResponseFormatter.Format(resp.Response);
                                    _chatMessages.Add(new DuckyMsg
                                    {
                                        Role = "agent",
                                        Text = resp.Response,
                                        Html = html
                                    });
                                    _chatLoading = false;
                                    StateHasChanged();
                                    ScrollChat();
                                });
                            }
                            break;

                        case "query.failed":
                            // An empty or unparsable-to-null payload still produces a bubble with
                            // the default text Query failed.
                            var fail = JsonSerializer.Deserialize<QueryFailedEvent>(evtData, _jsonOptions);
                            await InvokeAsync(() =>
                            {
                                var msg = fail?.ErrorMessage ?? "Query failed";
                                var errHtml = $"<span style='color:#ef4444;'>{HtmlEncode(msg)}</span>";
                                _chatMessages.Add(new DuckyMsg
                                {
                                    Role = "agent",
                                    Text = msg,
                                    Html = errHtml
                                });
                                _chatLoading = false;
                                StateHasChanged();
                                ScrollChat();
                            });
                            break;

                        // Clearing the id disables the input and removes the green indicator, and
                        // returning ends the loop, so no later events are read for this session.
                        case "session.ended":
                            await InvokeAsync(() =>
                            {
                                AddSystemMessage("Live session ended.");
                                _liveSessionId = null;
                                _chatLoading = false;
                                StateHasChanged();
                            });
                            return;
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Any other error, including a JSON parse failure, ends the stream, and chat stays
                // disabled because the id is cleared.
                await InvokeAsync(() =>
                {
                    AddSystemMessage($"Session stream interrupted: {ex.Message}");
                    _liveSessionId = null;
                    _chatLoading = false;
                    StateHasChanged();
                });
            }
        }

        /// <summary>
        /// System messages render their plain Text; Html is still filled with the encoded text so
        /// every entry carries both forms.
        /// </summary>
        private void AddSystemMessage(string text) =>
            _chatMessages.Add(new DuckyMsg
            {
                Role = "system",
                Text = text,
                Html = HtmlEncode(text)
            });

        /// <summary>
        /// JS errors are swallowed so a failed scroll, for example after the connection has gone,
        /// never breaks sending or receiving messages.
        /// </summary>
        private async Task ScrollChat()
        {
            try { await JS.InvokeVoidAsync("JalnoLiaSmartReports.scrollBottom", "ducky-chat-scroll"); }
            catch { }
        }

        /// <summary>
        /// Used for every piece of text that ends up in Html, so user input and error messages are
        /// encoded before any raw-markup rendering.
        /// </summary>
        private static string HtmlEncode(string s)
            => System.Web.HttpUtility.HtmlEncode(s);
    }
}
