/*
 * Renders a MudBlazor dialog, built by hand on the render tree, that starts a troubleshooting job
 * for one agent, follows it to its end and shows the outcome. On load it fetches the agent's
 * tickets and preselects the first one. Run posts either the chosen ticket, held as
 * "TicketId|TicketSystem", or a typed issue, then runs a live event stream and a 2.5 s status poll
 * side by side under one cancellation source. Stream events become coloured log lines, and an
 * "action_proposed" event opens a panel whose approve, edit or skip choice is posted back through
 * SubmitActionDecision. When the poll sees Completed or Failed, Run cancels the stream and the
 * result view replaces the form. Every render reads the state fields, so each handler changes
 * fields and then asks for a render.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using EtwMonitor.Desktop.Services;

namespace EtwMonitor.Desktop.Components.Pages.Fleet;

/// <summary>
/// Implements IDisposable so the dialog's removal can cancel the stream and poll of a run that is
/// still going.
/// </summary>
public class RunTroubleshootingDialog : ComponentBase, IDisposable
{
    /// <summary>
    /// Cascaded by the hosting dialog; when it is null, Close does nothing.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance? MudDialog { get; set; }
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private FleetApiService Api { get; set; } = default!;

    /// <summary>
    /// Set by the opener; when it is empty, LoadTicketsAsync and Run return without sending any
    /// request.
    /// </summary>
    [Parameter] public string AgentId { get; set; } = "";
    [Parameter] public string ServerName { get; set; } = "";

    /// <summary>
    /// SVG path markup passed as a button's StartIcon, which MudBlazor places inside its own svg
    /// element.
    /// </summary>
    private const string SendIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M2.01 21L23 12 2.01 3 2 10l15 2-15 2z\"/>";
    private const string CheckIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M9 16.17L4.83 12l-1.42 1.41L9 19 21 7l-1.41-1.41z\"/>";
    private const string EditIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M3 17.25V21h3.75L17.81 9.94l-3.75-3.75L3 17.25zM20.71 7.04c.39-.39.39-1.02 0-1.41l-2.34-2.34c-.39-.39-1.02-.39-1.41 0l-1.83 1.83 3.75 3.75 1.83-1.83z\"/>";
    private const string SkipIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M6 18l8.5-6L6 6v12zM16 6v12h2V6h-2z\"/>";

    private readonly List<TicketSummaryDto> _tickets = new();
    /// <summary>
    /// Holds a radio value "TicketId|TicketSystem", or empty for the no-ticket radio; Run splits it
    /// at the first '|'.
    /// </summary>
    private string _selectedTicketId = string.Empty;
    private string _reportedIssue = "";
    /// <summary>
    /// Chooses between the running view and the input form; only Run changes it.
    /// </summary>
    private bool _running;
    private string? _error;
    /// <summary>
    /// Latest status read by PollJobAsync; once its Status is "Completed" or "Failed", the body
    /// shows only the result view.
    /// </summary>
    private TroubleshootingJobDto? _job;
    private bool _pushing;
    /// <summary>
    /// Job id from the run response, used in the stream, poll, action and push URLs.
    /// </summary>
    private string? _currentJobId;
    /// <summary>
    /// One source per run: cancelling it ends the stream directly and the poll through its linked
    /// token, and Dispose cancels it.
    /// </summary>
    private CancellationTokenSource? _streamCts;
    private readonly List<StreamLogEntry> _streamLog = new();
    /// <summary>
    /// Proposal awaiting a decision; the stream sets it, and a sent decision, a 404 reply or a
    /// completed/failed event clears it.
    /// </summary>
    private PendingActionDto? _pendingAction;
    private bool _actionEditMode;
    private string _pendingActionEditedCommand = "";
    /// <summary>
    /// Disables the decision buttons while a decision POST is in flight.
    /// </summary>
    private bool _actionSending;

    /// <summary>
    /// The integers in each builder call are Blazor sequence numbers used to diff renders, so each
    /// must stay a fixed literal per source position.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Gives MudDialog three fragments for its title, body and action slots; each one reads the
        // fields current at render time.
        builder.OpenComponent<MudDialog>(0);
        builder.AddAttribute(1, "TitleContent", new RenderFragment(RenderTitle));
        builder.AddAttribute(2, "DialogContent", new RenderFragment(RenderDialogContent));
        builder.AddAttribute(3, "DialogActions", new RenderFragment(RenderDialogActions));
        builder.CloseComponent();
    }

    private void RenderTitle(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(10);
        builder.AddAttribute(11, "Typo", Typo.h6);
        builder.AddAttribute(12, "ChildContent", (RenderFragment)(b =>
        {
            b.AddContent(13, "Run troubleshooting — ");
            b.AddContent(14, ServerName);
        }));
        builder.CloseComponent();
    }

    private void RenderDialogContent(RenderTreeBuilder builder)
    {
        // The alert comes before the view chosen below, so an error can show together with the
        // input form or the result.
        if (_error != null)
        {
            builder.OpenComponent<MudAlert>(20);
            builder.AddAttribute(21, "Severity", Severity.Error);
            builder.AddAttribute(22, "Class", "mb-3");
            builder.AddAttribute(23, "ChildContent", (RenderFragment)(b => b.AddContent(24, _error)));
            builder.CloseComponent();
        }

        // This check looks only at the job status, so once a finished job is stored, the result
        // view is shown even while _running is still true.
        if (_job != null && (_job.Status == "Completed" || _job.Status == "Failed"))
        {
            RenderJobResult(builder);
            return;
        }

        if (_running)
        {
            RenderRunning(builder);
        }
        else
        {
            RenderInputForm(builder);
        }
    }

    /// <summary>
    /// The alert's colour follows the status; the summary appears only for a completed job with
    /// text, and the push button also needs a ticket id.
    /// </summary>
    private void RenderJobResult(RenderTreeBuilder builder)
    {
        // Not null here, because RenderDialogContent checked _job before calling.
        var job = _job!;
        var completed = job.Status == "Completed";

        builder.OpenComponent<MudAlert>(30);
        builder.AddAttribute(31, "Severity", completed ? Severity.Success : Severity.Error);
        builder.AddAttribute(32, "Class", "mb-3");
        builder.AddAttribute(33, "ChildContent", (RenderFragment)(b =>
        {
            b.AddContent(34, completed ? "Troubleshooting completed." : "Troubleshooting failed.");
            if (!string.IsNullOrEmpty(job.Error))
            {
                b.OpenElement(35, "span");
                b.AddContent(36, job.Error);
                b.CloseElement();
            }
        }));
        builder.CloseComponent();

        // Failed jobs and empty summaries end after the alert.
        if (!completed || string.IsNullOrEmpty(job.ReportSummary)) return;

        builder.OpenComponent<MudText>(40);
        builder.AddAttribute(41, "Typo", Typo.body1);
        builder.AddAttribute(42, "Class", "mb-2");
        builder.AddAttribute(43, "Style", "white-space: pre-wrap;");
        builder.AddAttribute(44, "ChildContent", (RenderFragment)(b => b.AddContent(45, job.ReportSummary)));
        builder.CloseComponent();

        if (string.IsNullOrEmpty(job.TicketId)) return;

        builder.OpenComponent<MudButton>(50);
        builder.AddAttribute(51, "Variant", Variant.Outlined);
        builder.AddAttribute(52, "Color", Color.Primary);
        builder.AddAttribute(53, "StartIcon", SendIcon);
        builder.AddAttribute(54, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, PushToTicket));
        // Stays disabled while PushToTicket's request runs, so a double click cannot push twice.
        builder.AddAttribute(55, "Disabled", _pushing);
        builder.AddAttribute(56, "Class", "mt-2");
        builder.AddAttribute(57, "ChildContent", (RenderFragment)(b => b.AddContent(58, "Push summary to ticket")));
        builder.CloseComponent();
    }

    /// <summary>
    /// Shows an indeterminate progress bar, then the proposal panel if one is open, then the log in
    /// arrival order.
    /// </summary>
    private void RenderRunning(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudProgressLinear>(60);
        builder.AddAttribute(61, "Color", Color.Primary);
        builder.AddAttribute(62, "Indeterminate", true);
        builder.AddAttribute(63, "Class", "mb-2");
        builder.CloseComponent();

        builder.OpenComponent<MudText>(64);
        builder.AddAttribute(65, "Typo", Typo.body2);
        builder.AddAttribute(66, "Style", "color: #9CA3AF;");
        builder.AddAttribute(67, "ChildContent", (RenderFragment)(b => b.AddContent(68, "Running troubleshooting…")));
        builder.CloseComponent();

        if (_pendingAction != null)
        {
            builder.OpenComponent<MudPaper>(70);
            builder.AddAttribute(71, "Class", "mt-3 pa-3");
            builder.AddAttribute(72, "Style", "background: #1e293b; border: 1px solid #00B4DB; border-radius: 12px;");
            builder.AddAttribute(73, "ChildContent", new RenderFragment(RenderPendingAction));
            builder.CloseComponent();
        }

        if (_streamLog.Count > 0)
        {
            builder.OpenElement(80, "div");
            builder.AddAttribute(81, "class", "mt-3");
            builder.AddAttribute(82, "style", "max-height: 280px; overflow-y: auto; background: rgba(0,0,0,0.2); border-radius: 8px; padding: 0.75rem; font-family: Consolas, monospace; font-size: 0.8rem;");
            // Reusing sequence numbers 83–85 for every entry is allowed inside a loop; rows appear
            // in _streamLog insertion order.
            foreach (var entry in _streamLog)
            {
                builder.OpenElement(83, "div");
                // A margin rule is appended to the entry's style, so each Style string set in this
                // class ends with ';'.
                builder.AddAttribute(84, "style", entry.Style + " margin-bottom: 4px;");
                builder.AddContent(85, entry.Text);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
    }

    /// <summary>
    /// In edit mode it shows a text box with "Approve edited command" and Cancel; otherwise it
    /// shows the command read-only with Approve, Edit and Skip.
    /// </summary>
    private void RenderPendingAction(RenderTreeBuilder builder)
    {
        var action = _pendingAction!;

        builder.OpenComponent<MudText>(100);
        builder.AddAttribute(101, "Typo", Typo.subtitle1);
        builder.AddAttribute(102, "Style", "color: var(--mud-palette-text-primary); font-weight: 600; margin-bottom: 8px;");
        builder.AddAttribute(103, "ChildContent", (RenderFragment)(b =>
        {
            b.AddContent(104, "Action ");
            b.AddContent(105, action.Index);
            b.AddContent(106, ": Review and approve, edit, or skip");
        }));
        builder.CloseComponent();

        if (_actionEditMode)
        {
            builder.OpenComponent<MudTextField<string>>(110);
            builder.AddAttribute(111, "Label", "Command");
            builder.AddAttribute(112, "Variant", Variant.Outlined);
            builder.AddAttribute(113, "Lines", 2);
            builder.AddAttribute(114, "FullWidth", true);
            builder.AddAttribute(115, "Class", "mb-2");
            builder.AddAttribute(116, "Style", "--mud-palette-background: #0f172a;");
            builder.AddAttribute(117, "Value", _pendingActionEditedCommand);
            // Writes each change back, so ApproveAction later sends the text as typed.
            builder.AddAttribute(118, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _pendingActionEditedCommand = value));
            builder.CloseComponent();

            builder.OpenElement(120, "div");
            builder.AddAttribute(121, "style", "display: flex; gap: 8px;");

            builder.OpenComponent<MudButton>(122);
            builder.AddAttribute(123, "Variant", Variant.Filled);
            builder.AddAttribute(124, "Color", Color.Primary);
            // The same ApproveAction as the plain Approve button; it sees _actionEditMode is true
            // and sends the edited text.
            builder.AddAttribute(125, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ApproveAction));
            builder.AddAttribute(126, "Disabled", _actionSending);
            builder.AddAttribute(127, "ChildContent", (RenderFragment)(b => b.AddContent(128, "Approve edited command")));
            builder.CloseComponent();

            builder.OpenComponent<MudButton>(130);
            builder.AddAttribute(131, "Variant", Variant.Text);
            // Only leaves edit mode; the next Edit click refills the box from the proposal.
            builder.AddAttribute(132, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _actionEditMode = false; }));
            builder.AddAttribute(133, "ChildContent", (RenderFragment)(b => b.AddContent(134, "Cancel")));
            builder.CloseComponent();

            builder.CloseElement();
            return;
        }

        builder.OpenElement(140, "pre");
        builder.AddAttribute(141, "class", "mb-3");
        builder.AddAttribute(142, "style", "background: rgba(0,0,0,0.3); padding: 12px; border-radius: 8px; color: #e2e8f0; font-size: 0.85rem; overflow-x: auto; margin: 0;");
        builder.AddContent(143, action.Command);
        builder.CloseElement();

        builder.OpenElement(150, "div");
        builder.AddAttribute(151, "style", "display: flex; gap: 8px; flex-wrap: wrap;");

        builder.OpenComponent<MudButton>(152);
        builder.AddAttribute(153, "Variant", Variant.Filled);
        builder.AddAttribute(154, "Color", Color.Primary);
        builder.AddAttribute(155, "StartIcon", CheckIcon);
        builder.AddAttribute(156, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ApproveAction));
        builder.AddAttribute(157, "Disabled", _actionSending);
        builder.AddAttribute(158, "ChildContent", (RenderFragment)(b => b.AddContent(159, "Approve")));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(160);
        builder.AddAttribute(161, "Variant", Variant.Outlined);
        builder.AddAttribute(162, "Color", Color.Primary);
        builder.AddAttribute(163, "StartIcon", EditIcon);
        builder.AddAttribute(164, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
        {
            _actionEditMode = true;
            // Refills the box from the proposal each time Edit is clicked, dropping any earlier
            // edits.
            _pendingActionEditedCommand = _pendingAction!.Command;
        }));
        builder.AddAttribute(165, "Disabled", _actionSending);
        builder.AddAttribute(166, "ChildContent", (RenderFragment)(b => b.AddContent(167, "Edit")));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(170);
        builder.AddAttribute(171, "Variant", Variant.Outlined);
        builder.AddAttribute(172, "Color", Color.Default);
        builder.AddAttribute(173, "StartIcon", SkipIcon);
        builder.AddAttribute(174, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SkipAction));
        builder.AddAttribute(175, "Disabled", _actionSending);
        builder.AddAttribute(176, "ChildContent", (RenderFragment)(b => b.AddContent(177, "Skip")));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// The ticket radio group appears only when tickets loaded; the issue box and the Run button
    /// always appear.
    /// </summary>
    private void RenderInputForm(RenderTreeBuilder builder)
    {
        if (_tickets.Count > 0)
        {
            builder.OpenComponent<MudText>(200);
            builder.AddAttribute(201, "Typo", Typo.subtitle2);
            builder.AddAttribute(202, "Class", "mb-2");
            builder.AddAttribute(203, "ChildContent", (RenderFragment)(b => b.AddContent(204, "Select a ticket (optional)")));
            builder.CloseComponent();

            builder.OpenComponent<MudRadioGroup<string>>(210);
            builder.AddAttribute(211, "Class", "mb-3");
            builder.AddAttribute(212, "Value", _selectedTicketId);
            builder.AddAttribute(213, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _selectedTicketId = value));
            builder.AddAttribute(214, "ChildContent", new RenderFragment(RenderTicketOptions));
            builder.CloseComponent();
        }

        builder.OpenComponent<MudText>(220);
        builder.AddAttribute(221, "Typo", Typo.subtitle2);
        builder.AddAttribute(222, "Class", "mb-2");
        builder.AddAttribute(223, "ChildContent", (RenderFragment)(b => b.AddContent(224, _tickets.Count > 0 ? "Or describe the issue" : "Describe the issue")));
        builder.CloseComponent();

        builder.OpenComponent<MudTextField<string>>(230);
        builder.AddAttribute(231, "Label", "What's the reported issue?");
        builder.AddAttribute(232, "Variant", Variant.Outlined);
        builder.AddAttribute(233, "Lines", 3);
        builder.AddAttribute(234, "Class", "mb-3");
        // Immediate updates _reportedIssue on each keystroke, so the Run button's state and
        // Ctrl+Enter see the current text.
        builder.AddAttribute(235, "Immediate", true);
        builder.AddAttribute(236, "OnKeyDown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnDescriptionKeyDown));
        builder.AddAttribute(237, "HelperText", "Ctrl+Enter to run");
        builder.AddAttribute(238, "Value", _reportedIssue);
        builder.AddAttribute(239, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _reportedIssue = value));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(240);
        builder.AddAttribute(241, "Variant", Variant.Filled);
        builder.AddAttribute(242, "Color", Color.Primary);
        builder.AddAttribute(243, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Run));
        // && binds tighter than ||: the button is disabled while running, or when the issue is
        // blank and no ticket is chosen. For example, "  " with an empty selection is disabled,
        // while "  " with "42|sys" is enabled.
        builder.AddAttribute(244, "Disabled", _running || string.IsNullOrWhiteSpace(_reportedIssue) && string.IsNullOrEmpty(_selectedTicketId));
        builder.AddAttribute(245, "ChildContent", (RenderFragment)(b => b.AddContent(246, "Run troubleshooting")));
        builder.CloseComponent();
    }

    private void RenderTicketOptions(RenderTreeBuilder builder)
    {
        foreach (var ticket in _tickets)
        {
            builder.OpenComponent<MudRadio<string>>(300);
            // Run splits this value at the first '|'; for example, "A|sys" gives ticketId "A" and
            // ticketSystem "sys".
            builder.AddAttribute(301, "Value", ticket.TicketId + "|" + ticket.TicketSystem);
            builder.AddAttribute(302, "Color", Color.Primary);
            builder.AddAttribute(303, "ChildContent", (RenderFragment)(b =>
            {
                b.AddContent(304, ticket.Title);
                if (!string.IsNullOrEmpty(ticket.Status))
                {
                    b.OpenComponent<MudChip<string>>(305);
                    b.AddAttribute(306, "Size", Size.Small);
                    b.AddAttribute(307, "Style", "margin-left: 6px;");
                    b.AddAttribute(308, "ChildContent", (RenderFragment)(c => c.AddContent(309, ticket.Status)));
                    b.CloseComponent();
                }
            }));
            builder.CloseComponent();
        }

        builder.OpenComponent<MudRadio<string>>(310);
        // An empty value is how Run recognises that no ticket was picked and requires typed text
        // instead.
        builder.AddAttribute(311, "Value", string.Empty);
        builder.AddAttribute(312, "Color", Color.Primary);
        builder.AddAttribute(313, "ChildContent", (RenderFragment)(b => b.AddContent(314, "No ticket — I'll describe the issue below")));
        builder.CloseComponent();
    }

    private void RenderDialogActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(400);
        builder.AddAttribute(401, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddAttribute(402, "ChildContent", (RenderFragment)(b => b.AddContent(403, "Close")));
        builder.CloseComponent();
    }

    /// <summary>
    /// Ctrl+Enter in the issue box calls Run under the same conditions that enable the Run button.
    /// </summary>
    private async Task OnDescriptionKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Enter" && e.CtrlKey && !_running)
        {
            if (!string.IsNullOrWhiteSpace(_reportedIssue) || !string.IsNullOrEmpty(_selectedTicketId ?? "") && _selectedTicketId != "")
            {
                await Run();
            }
        }
    }

    /// <summary>
    /// Shape of the run response; Run reads only JobId.
    /// </summary>
    private class RunTroubleshootingResponseDto
    {
        public string? JobId { get; set; }
        public string? Status { get; set; }
        public string? Message { get; set; }
    }

    /// <summary>
    /// One ticket row; the radios display Title and Status.
    /// </summary>
    private class TicketSummaryDto
    {
        public string TicketId { get; set; } = "";
        public string TicketSystem { get; set; } = "";
        public string Title { get; set; } = "";
        public string? DescriptionSnippet { get; set; }
        public string? Status { get; set; }
        public string? Link { get; set; }
    }

    /// <summary>
    /// Poll result; Status is compared with "Completed" and "Failed" exactly, so the case must
    /// match.
    /// </summary>
    private class TroubleshootingJobDto
    {
        public string? JobId { get; set; }
        public string? Status { get; set; }
        public string? ReportSummary { get; set; }
        public string? ReportJson { get; set; }
        public string? Error { get; set; }
        public string? TicketId { get; set; }
        public string? TicketSystem { get; set; }
    }

    /// <summary>
    /// One log line, carrying its inline CSS.
    /// </summary>
    private class StreamLogEntry
    {
        public string Text { get; set; } = "";
        public string Style { get; set; } = "";
    }

    /// <summary>
    /// Payload of an action_proposed event; Index is sent back in the decision POST.
    /// </summary>
    private class PendingActionDto
    {
        public int Index { get; set; }
        public string Command { get; set; } = "";
        public string? Message { get; set; }
    }

    /// <summary>
    /// Preselecting the first ticket lets the form open with Run enabled whenever any ticket
    /// exists.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadTicketsAsync();
        if (_tickets.Count > 0)
            _selectedTicketId = $"{_tickets[0].TicketId}|{_tickets[0].TicketSystem}";
        else
            _selectedTicketId = string.Empty;
    }

    /// <summary>Load tickets from GET agents/{id}/ticketing/tickets.</summary>
    private async Task LoadTicketsAsync()
    {
        if (string.IsNullOrEmpty(AgentId)) return;
        try
        {
            // A null response leaves the list empty.
            var list = await Api.OrgGetAsync<List<TicketSummaryDto>>($"/api/agents/{AgentId}/ticketing/tickets");
            _tickets.Clear();
            if (list != null) _tickets.AddRange(list);
        }
        catch (Exception)
        {
            // Any failure leaves no tickets, so the form shows only the issue box.
            _tickets.Clear();
        }
    }

    private async Task Run()
    {
        if (string.IsNullOrEmpty(AgentId)) return;
        _error = null;
        _running = true;
        // Renders before the first await so the running view appears at once.
        StateHasChanged();
        try
        {
            object? body;
            // Split with a limit of 2: "123|sys" gives two parts and takes the ticket path; ""
            // gives one part and takes the typed-issue path.
            var parts = (_selectedTicketId ?? "").Split('|', 2);
            if (parts.Length == 2 && !string.IsNullOrEmpty(parts[0]))
                body = new { ticketId = parts[0], ticketSystem = parts[1], reportedIssue = _reportedIssue?.Trim() ?? "" };
            else
            {
                var issue = _reportedIssue?.Trim();
                if (string.IsNullOrEmpty(issue))
                {
                    // Returning here still runs the finally block, which resets _running and
                    // renders.
                    _error = "Describe the issue or select a ticket.";
                    _running = false;
                    return;
                }
                body = new { reportedIssue = issue };
            }
            // Each FleetApiException or other exception from this call ends the run with its
            // message shown.
            var result = await Api.OrgPostAsync<RunTroubleshootingResponseDto>($"/api/agents/{AgentId}/troubleshooting/run", body!);
            _currentJobId = result?.JobId;
            if (string.IsNullOrEmpty(_currentJobId))
            {
                _error = "No job ID returned.";
                _running = false;
                return;
            }

            // Each run starts with an empty log.
            _streamLog.Clear();
            _streamCts = new CancellationTokenSource();
            // Not awaited, so the stream runs alongside the polling below; both depend on
            // _streamCts.
            var streamTask = StreamJobAsync(_streamCts.Token);
            await PollJobAsync();
            // Polling ends on a finished job, the timeout or disposal; the stream is then
            // cancelled and awaited, and its cancellation exception is swallowed.
            _streamCts.Cancel();
            try { await streamTask; } catch (OperationCanceledException) { }
        }
        catch (FleetApiException ex)
        {
            _error = ex.Message;
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
        finally
        {
            // After this the body depends on _job: the result view if the job finished, otherwise
            // the form again.
            _running = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Polls the job status until it finishes, the time cap passes or the run's source is
    /// cancelled.
    /// </summary>
    private async Task PollJobAsync()
    {
        if (string.IsNullOrEmpty(_currentJobId)) return;
        // The whole wait is capped at 6 minutes, and ends when the dialog goes. With a 2.5 s delay
        // before each request, that is at most about 144 polls.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(_streamCts!.Token);
        cts.CancelAfter(TimeSpan.FromMinutes(6));
        while (!cts.Token.IsCancellationRequested)
        {
            // Waits before each request, so the first poll comes 2.5 s after start; cancellation
            // leaves the loop and reaches the timeout message.
            try { await Task.Delay(2500, cts.Token); }
            catch (OperationCanceledException) { break; }
            try
            {
                // Each reply overwrites _job, so the last status read is what the result view
                // uses.
                _job = await Api.OrgGetAsync<TroubleshootingJobDto>($"/api/troubleshooting/jobs/{_currentJobId}");
                // Returning here skips the timeout message.
                if (_job?.Status == "Completed" || _job?.Status == "Failed")
                    return;
            }
            catch { /* keep polling */ }
            // Routes the render through the component's dispatcher.
            await InvokeAsync(StateHasChanged);
        }
        // Also reached when disposal cancels the linked token, not only at the 6-minute cap.
        _error = "Polling timed out.";
    }

    /// <summary>
    /// Turns server events into log lines and proposals until the token is cancelled or the stream
    /// fails.
    /// </summary>
    private async Task StreamJobAsync(CancellationToken ct)
    {
        if (string.IsNullOrEmpty(_currentJobId)) return;
        try
        {
            await foreach (var (evtType, data) in Api.OrgGetStreamAsync($"/api/troubleshooting/jobs/{_currentJobId}/stream", ct))
            {
                // Events without data are dropped before any handling.
                if (string.IsNullOrEmpty(data)) continue;
                // A proposal is stored through InvokeAsync and the loop moves on; if parsing
                // fails, the event falls through and is logged as "[action_proposed] data".
                if (evtType == "action_proposed")
                {
                    var action = ParseActionProposed(data);
                    if (action != null)
                    {
                        await InvokeAsync(() =>
                        {
                            _pendingAction = action;
                            _actionEditMode = false;
                            _pendingActionEditedCommand = action.Command;
                        });
                        _streamLog.Add(new StreamLogEntry { Text = $"⏳ Action {action.Index} proposed: {action.Message ?? "Review and approve, edit, or skip."}", Style = "color: #fbbf24;" });
                        await InvokeAsync(StateHasChanged);
                        continue;
                    }
                }
                var style = "color: #9CA3AF;";
                // A finish event closes any open proposal panel.
                if (evtType == "completed" || evtType == "failed")
                    await InvokeAsync(() => { _pendingAction = null; _actionEditMode = false; });
                // "status" yields null when its JSON lacks a string "message", and that line is
                // dropped below; "summary" always gives non-empty text, even when the summary is
                // missing.
                var text = evtType switch
                {
                    "connected" => "✓ Stream connected.",
                    "status" => ParseMessage(data, "message"),
                    "thinking" => "💭 " + (ParseMessage(data, "message") ?? data),
                    "query_start" => "▶ " + FormatQueryStart(data),
                    "query_answer" => "✔ " + FormatQueryAnswer(data),
                    "summary" => "📋 Summary: " + ParseMessage(data, "summary"),
                    "completed" => "✓ Completed.",
                    "failed" => "✗ Failed: " + ParseMessage(data, "error"),
                    _ => $"[{evtType}] {data}"
                };
                if (string.IsNullOrEmpty(text)) continue;
                // The colour is chosen per event type; other types keep the grey default set
                // above.
                if (evtType == "failed") style = "color: #f87171;";
                else if (evtType == "completed" || evtType == "summary") style = "color: #34d399;";
                else if (evtType == "query_start") style = "color: #93c5fd;";
                else if (evtType == "query_answer") style = "color: #a7f3d0;";
                else if (evtType == "thinking") style = "color: #a5b4fc;";
                _streamLog.Add(new StreamLogEntry { Text = text, Style = style });
                await InvokeAsync(StateHasChanged);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception)
        {
            _streamLog.Add(new StreamLogEntry { Text = "(Stream ended)", Style = "color: #6b7280;" });
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Returns the named string property, or null when the JSON is invalid, is not an object, or
    /// the value is not a string, because each of these throws and is caught.
    /// </summary>
    private static string? ParseMessage(string json, string key)
    {
        try
        {
            var el = JsonSerializer.Deserialize<JsonElement>(json);
            return el.TryGetProperty(key, out var v) ? v.GetString() : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// For example, index 2, total 3, isFollowUp true and a 100-character question give "Query 2/3
    /// (follow-up): " plus the first 77 characters and "…". When total is at most 1, the prefix is
    /// just "Query".
    /// </summary>
    private static string FormatQueryStart(string json)
    {
        try
        {
            var el = JsonSerializer.Deserialize<JsonElement>(json);
            var index = el.TryGetProperty("index", out var i) ? i.GetInt32() : 0;
            var total = el.TryGetProperty("total", out var t) ? t.GetInt32() : 0;
            var question = el.TryGetProperty("question", out var q) ? q.GetString() ?? "" : "";
            var isFollowUp = el.TryGetProperty("isFollowUp", out var f) && f.GetBoolean();
            var prefix = total > 1 ? $"Query {index}/{total}" : "Query";
            if (isFollowUp) prefix += " (follow-up)";
            return $"{prefix}: {(question.Length > 80 ? question[..77] + "…" : question)}";
        }
        catch { return json; }
    }

    /// <summary>
    /// Question and answer are cut to 47 and 117 characters plus "…" once they pass 50 and 120; for
    /// example, a 130-character answer shows 117 characters and "…".
    /// </summary>
    private static string FormatQueryAnswer(string json)
    {
        try
        {
            var el = JsonSerializer.Deserialize<JsonElement>(json);
            var question = el.TryGetProperty("question", out var q) ? q.GetString() ?? "" : "";
            var answer = el.TryGetProperty("answer", out var a) ? a.GetString() ?? "" : "";
            if (question.Length > 50) question = question[..47] + "…";
            if (answer.Length > 120) answer = answer[..117] + "…";
            return $"{question} → {answer}";
        }
        catch { return json; }
    }

    /// <summary>
    /// Missing fields default to 0, "" and null; any parse error returns null, which makes the
    /// stream log the raw event.
    /// </summary>
    private static PendingActionDto? ParseActionProposed(string json)
    {
        try
        {
            var el = JsonSerializer.Deserialize<JsonElement>(json);
            var index = el.TryGetProperty("index", out var i) ? i.GetInt32() : 0;
            var command = el.TryGetProperty("command", out var c) ? c.GetString() ?? "" : "";
            var message = el.TryGetProperty("message", out var m) ? m.GetString() : null;
            return new PendingActionDto { Index = index, Command = command, Message = message };
        }
        catch { return null; }
    }

    /// <summary>
    /// Posts a decision for the proposal on screen; it returns at once when there is no job or no
    /// open proposal.
    /// </summary>
    private async Task SubmitActionDecision(string decision, string? command = null)
    {
        if (string.IsNullOrEmpty(_currentJobId) || _pendingAction == null) return;
        // Captured before the await, so a proposal that replaces it during the POST can be told
        // apart.
        var decided = _pendingAction;
        _actionSending = true;
        StateHasChanged();
        try
        {
            // command is sent only when non-blank; Skip never passes one, and Approve outside edit
            // mode sends the proposal's own command.
            object body = string.IsNullOrWhiteSpace(command)
                ? new { index = _pendingAction.Index, decision }
                : new { index = _pendingAction.Index, decision, command = command.Trim() };
            await Api.OrgPostAsync($"/api/troubleshooting/jobs/{_currentJobId}/action", body);
            // Clearing the proposal only after a successful POST leaves the panel in place for a
            // retry when the request fails. A newer proposal that arrived meanwhile stays.
            if (_pendingAction == decided)
            {
                _pendingAction = null;
                _actionEditMode = false;
            }
            // A success is recorded both in the log and as a snackbar.
            _streamLog.Add(new StreamLogEntry { Text = decision == "skip" ? "⊘ Action skipped." : "✓ Action approved.", Style = "color: #34d399;" });
            Snackbar.Add(decision == "skip" ? "Action skipped." : "Action approved.", Severity.Success);
        }
        catch (FleetApiException ex)
        {
            // On 404, the panel is closed with a warning so the user is not left with buttons that
            // cannot succeed; other errors keep the panel open for another try.
            if (ex.StatusCode == 404)
            {
                Snackbar.Add("Server does not support approving or skipping actions yet (endpoint not found). The run may stay waiting until the API adds POST .../jobs/{id}/action.", Severity.Warning);
                _pendingAction = null;
                _actionEditMode = false;
                _streamLog.Add(new StreamLogEntry { Text = "⊘ Action response not supported by server — run may not continue until API supports it.", Style = "color: #fbbf24;" });
            }
            else
                Snackbar.Add(ex.Message, Severity.Error);
        }
        finally
        {
            // Re-enables the buttons whether the POST succeeded or failed.
            _actionSending = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// In edit mode it sends the edited text, otherwise the proposal's command, or "" when no
    /// proposal is open.
    /// </summary>
    private Task ApproveAction() => SubmitActionDecision("approve", _actionEditMode ? _pendingActionEditedCommand : _pendingAction?.Command ?? "");
    private Task SkipAction() => SubmitActionDecision("skip");

    /// <summary>Push the completed report summary to the assigned ticket.</summary>
    private async Task PushToTicket()
    {
        // Needs a job id and a polled job; the POST body is an empty object.
        if (string.IsNullOrEmpty(_currentJobId) || _job == null) return;
        _pushing = true;
        StateHasChanged();
        try
        {
            await Api.OrgPostAsync($"/api/troubleshooting/jobs/{_currentJobId}/push-to-ticket", new { });
            Snackbar.Add("Summary pushed to ticket.", Severity.Success);
        }
        catch (FleetApiException ex)
        {
            // Only a FleetApiException is caught here and shown as a snackbar.
            Snackbar.Add(ex.Message, Severity.Error);
        }
        finally
        {
            _pushing = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Closes the dialog only. A run still polling stops when the dialog is disposed.
    /// </summary>
    private void Close() => MudDialog?.Close();

    /// <summary>Ends the stream and the polling of a run still going when the dialog goes.</summary>
    public void Dispose() => _streamCts?.Cancel();
}
