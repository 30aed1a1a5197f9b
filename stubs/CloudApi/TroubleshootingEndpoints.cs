// Stand-in for the cloud API's troubleshooting runs on agents: a run reads the simulated agent's
// recent events (AgentSimulator), asks its questions of them, proposes restarting the agent's main
// service when it faults, carries out the decision on the simulated agent, and reports each step on
// the job's event stream, then a summary. There is no language model: questions, answers and the
// summary are computed from the reported issue and the events, and say that they come from the stand-in.
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CloudApi;

public static class TroubleshootingEndpoints
{
    public record RunRequest(string? TicketId, string? TicketSystem, string? ReportedIssue);
    public record ActionRequest(int Index, string? Decision, string? Command);

    /// <summary>The pause between steps of a run, and how long a proposed action waits for its decision.</summary>
    private static readonly TimeSpan StepPause = TimeSpan.FromMilliseconds(700);
    private static readonly TimeSpan DecisionWait = TimeSpan.FromMinutes(3);

    public static void MapTroubleshooting(this WebApplication app)
    {
        var state = app.Services.GetRequiredService<FleetState>();

        app.MapPost("/api/agents/{agentId}/troubleshooting/run", (HttpContext c, string agentId, RunRequest body) => FleetEndpoints.OnAgent(c, state, agentId, (org, agent) =>
        {
            FleetTicket? ticket = null;
            if (!string.IsNullOrEmpty(body.TicketId))
            {
                ticket = org.Tickets.FirstOrDefault(t => t.TicketId == body.TicketId && t.AgentId == agentId);
                if (ticket == null) return FleetEndpoints.Error(404, "Ticket not found on this agent");
            }
            var issue = string.Join(" ", new[] { ticket?.Title, ticket?.DescriptionSnippet, body.ReportedIssue?.Trim() }.Where(s => !string.IsNullOrEmpty(s)));
            if (issue.Length == 0) return FleetEndpoints.Error(400, "Describe the issue or select a ticket.");
            var job = new TroubleshootingJob { AgentId = agentId, Issue = issue, TicketId = ticket?.TicketId, TicketSystem = ticket?.TicketSystem };
            org.Jobs.Add(job);
            _ = Task.Run(() => RunAsync(org, agent, job));
            return Results.Ok(new { job.JobId, job.Status, message = $"Troubleshooting queued on {agent.ServerName}" });
        }));

        app.MapGet("/api/troubleshooting/jobs/{jobId}", (HttpContext c, string jobId) => InJob(c, state, jobId, (_, job) => Results.Ok(new
        {
            job.JobId, job.Status, job.ReportSummary, job.ReportJson, job.Error, job.TicketId, job.TicketSystem,
        })));

        app.MapGet("/api/troubleshooting/jobs/{jobId}/stream", (HttpContext c, string jobId) => InJob(c, state, jobId, (_, job) => job.Feed.Stream(c, "connected")));

        app.MapPost("/api/troubleshooting/jobs/{jobId}/action", (HttpContext c, string jobId, ActionRequest body) => InJob(c, state, jobId, (_, job) =>
        {
            if (body.Decision is not ("approve" or "skip")) return FleetEndpoints.Error(400, "The decision is approve or skip");
            if (job.PendingAction == null || body.Index != 1) return FleetEndpoints.Error(409, $"No action {body.Index} is waiting for a decision");
            return job.PendingAction.TrySetResult((body.Decision, string.IsNullOrWhiteSpace(body.Command) ? null : body.Command.Trim()))
                ? Results.NoContent() : FleetEndpoints.Error(409, $"Action {body.Index} was already decided");
        }));

        app.MapPost("/api/troubleshooting/jobs/{jobId}/push-to-ticket", (HttpContext c, string jobId) => InJob(c, state, jobId, (org, job) =>
        {
            var ticket = org.Tickets.FirstOrDefault(t => t.TicketId == job.TicketId);
            if (ticket == null) return FleetEndpoints.Error(400, "The job has no ticket");
            if (job.Status != "Completed" || job.ReportSummary == null) return FleetEndpoints.Error(409, "The job has not completed");
            ticket.Notes.Add(job.ReportSummary);
            ticket.UpdatedAt = DateTime.UtcNow;
            return Results.NoContent();
        }));
    }

    private static IResult InJob(HttpContext c, FleetState state, string jobId, Func<FleetOrg, TroubleshootingJob, IResult> handler) =>
        FleetEndpoints.InOrg(c, state, org => org.Jobs.FirstOrDefault(j => j.JobId == jobId) is { } job ? handler(org, job) : FleetEndpoints.Error(404, "Job not found"));

    private static async Task RunAsync(FleetOrg org, FleetAgent agent, TroubleshootingJob job)
    {
        var feed = job.Feed;
        var role = AgentSimulator.RoleOf(agent);
        var server = agent.ServerName;
        job.Status = "Running";
        feed.Publish("status", new { message = $"Troubleshooting on {server}: {job.Issue}" });
        await Task.Delay(StepPause);
        if (agent.Status != "Online")
        {
            job.Error = $"{server} did not answer: its last heartbeat was {(int)(DateTime.UtcNow - agent.LastSeen).TotalMinutes} minutes ago.";
            job.Status = "Failed";
            feed.Publish("failed", new { error = job.Error });
            feed.Close();
            return;
        }

        List<AgentEvent> events;
        lock (org) events = AgentSimulator.Recent(agent, 120);
        feed.Publish("status", new { message = $"Read {events.Count} events of the last 2 minutes from {server}." });
        feed.Publish("thinking", new { message = "The cloud stand-in (in place of the AI) picks its questions from the reported issue and the events." });
        await Task.Delay(StepPause);

        var faults = events.Count(e => e.Level <= 2 && e.Message.Contains(role.Process));
        var slow = events.Count(e => e.Level == 3 && e.Message.Contains(role.Process));
        var words = AiEndpoints.QuestionWords(job.Issue).ToList();
        var naming = events.Where(e => words.Any(w => e.Message.Contains(w, StringComparison.OrdinalIgnoreCase))).ToList();
        var busiest = events.Select(e => Regex.Match(e.Message, @"^Process started: (\S+)")).Where(m => m.Success)
            .GroupBy(m => m.Groups[1].Value).OrderByDescending(g => g.Count()).Take(3).Select(g => $"{g.Key} ({g.Count()})").ToList();
        var queries = new (string Question, string Answer)[]
        {
            ($"Which errors and warnings did {server} log?", $"{faults} faults and {slow} slow answers of {role.Process}; {events.Count(e => e.Level <= 3)} errors and warnings in all."),
            ($"Which processes started most often on {server}?", busiest.Count > 0 ? string.Join(", ", busiest) : "No process started."),
            ($"Which events name the words of the issue ({string.Join(", ", words.Take(4))})?", naming.Count > 0
                ? $"{naming.Count} events, the latest: {naming[^1].Message}" : "None: the issue's words appear in no event."),
        };
        for (var i = 0; i < queries.Length; i++)
        {
            feed.Publish("query_start", new { index = i + 1, total = queries.Length, question = queries[i].Question, isFollowUp = i == queries.Length - 1 });
            await Task.Delay(StepPause);
            feed.Publish("query_answer", new { question = queries[i].Question, answer = queries[i].Answer });
        }

        var action = "No action was needed.";
        if (faults + slow > 0)
        {
            var command = $"Restart-Service -Name {role.Service}";
            job.PendingAction = new TaskCompletionSource<(string, string?)>(TaskCreationOptions.RunContinuationsAsynchronously);
            feed.Publish("action_proposed", new { index = 1, command, message = $"{role.Process} faulted {faults} times and answered slowly {slow} times: restart {role.Service}?" });
            var decided = await Task.WhenAny(job.PendingAction.Task, Task.Delay(DecisionWait)) == job.PendingAction.Task;
            var (decision, edited) = decided ? job.PendingAction.Task.Result : ("skip", null);
            job.PendingAction = null;
            if (decision == "approve")
            {
                var run = edited ?? command;
                if (Regex.IsMatch(run, $@"^Restart-Service\s+(-Name\s+)?{role.Service}$", RegexOptions.IgnoreCase))
                {
                    var restarted = DateTime.UtcNow;
                    lock (org) agent.ServiceRestartedAt = restarted;
                    // Then the agent's activity in the whole seconds since the restart.
                    await Task.Delay(TimeSpan.FromSeconds(2));
                    List<AgentEvent> after;
                    lock (org) after = AgentSimulator.Recent(agent, (int)(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - new DateTimeOffset(restarted).ToUnixTimeSeconds() - 1));
                    action = $"Action 1 ran on {server}: `{run}` restarted {role.Service}; {after.Count(e => e.Level <= 3 && e.Message.Contains(role.Process))} faults or slow answers of {role.Process} in the {after.Count} events since.";
                }
                else action = $"Action 1 ran on {server}: `{run}` changed nothing on the simulated agent, which knows only `Restart-Service -Name {role.Service}`.";
            }
            else action = decided ? "Action 1 skipped: nothing was run." : $"Action 1 got no decision within {DecisionWait.TotalMinutes} minutes: skipped.";
            feed.Publish("status", new { message = action });
            await Task.Delay(StepPause);
        }

        job.ReportSummary = $"{LiveEndpoints.Notice}\n\nReported issue on {server}: {job.Issue}\n" +
                            string.Join("\n", queries.Select(q => $"- {q.Question} {q.Answer}")) + $"\n{action}";
        job.ReportJson = JsonSerializer.Serialize(new { server, events = events.Count, faults, slow, busiest, naming = naming.Count, action }, JsonSerializerOptions.Web);
        feed.Publish("summary", new { summary = job.ReportSummary });
        await Task.Delay(StepPause);
        job.Status = "Completed";
        feed.Publish("completed", new { job.JobId });
        feed.Close();
    }
}
