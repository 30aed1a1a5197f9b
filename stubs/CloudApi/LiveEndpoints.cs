// Stand-in for the cloud API's live work on agents: collection on an agent, questions about a live
// or multi-agent session, its end, and /api/events/stream (server-sent events). The agents are the
// simulated machines of FleetState: AgentSimulator computes what each would report, second by
// second, from its role, its load and its state, and a timer sends it to the sessions the agent is
// in. There is no language model: answers are computed from the question and the session's events
// and say that they come from the stand-in.
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;

namespace CloudApi;

/// <summary>One event an agent reports, as the event stream sends it.</summary>
public record AgentEvent(string AgentId, string ServerName, DateTime Timestamp, int Level, string ProviderName, string Message);

/// <summary>
/// The server-sent events of one session or job, in order: each new listener gets those sent so
/// far, then the next as they come, until the feed closes.
/// </summary>
public class EventFeed
{
    private readonly List<(string Name, string Data)> _sent = new();
    private readonly List<Channel<(string Name, string Data)>> _listeners = new();
    private bool _closed;

    public void Publish(string name, object data)
    {
        var item = (name, JsonSerializer.Serialize(data, JsonSerializerOptions.Web));
        lock (_sent)
        {
            if (_closed) return;
            _sent.Add(item);
            if (_sent.Count > 5000) _sent.RemoveAt(0);
            foreach (var listener in _listeners) listener.Writer.TryWrite(item);
        }
    }

    public void Close()
    {
        lock (_sent)
        {
            _closed = true;
            foreach (var listener in _listeners) listener.Writer.TryComplete();
        }
    }

    /// <summary>The stream as an HTTP response; <paramref name="connected"/> names a first event sent to each listener.</summary>
    public IResult Stream(HttpContext context, string? connected = null) => Results.Stream(async body =>
    {
        var channel = Channel.CreateUnbounded<(string Name, string Data)>();
        lock (_sent)
        {
            if (connected != null) channel.Writer.TryWrite((connected, "{}"));
            foreach (var item in _sent) channel.Writer.TryWrite(item);
            if (_closed) channel.Writer.TryComplete();
            else _listeners.Add(channel);
        }
        var ct = context.RequestAborted;
        try
        {
            // A comment first, so the listener has the response headers at once.
            await body.WriteAsync(": stream open\n\n"u8.ToArray(), ct);
            await body.FlushAsync(ct);
            await foreach (var (name, data) in channel.Reader.ReadAllAsync(ct))
            {
                await body.WriteAsync(Encoding.UTF8.GetBytes($"event: {name}\ndata: {data}\n\n"), ct);
                await body.FlushAsync(ct);
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            lock (_sent) _listeners.Remove(channel);
        }
    }, "text/event-stream");
}

/// <summary>
/// What a simulated agent's event tracing reports in a given second: performance samples around its
/// load, process starts and exits, connections, and faults or slow answers of its main process
/// (none for ten minutes after its service was restarted). The same second always gives the same
/// events, so an agent's recent activity can be read again. Only agents sending heartbeats report.
/// </summary>
public static class AgentSimulator
{
    public record Role(string Process, string Service, string Provider);

    /// <summary>The main process of a database, web, build or other agent.</summary>
    public static readonly Role[] Roles =
    {
        new("sqlservr.exe", "MSSQLSERVER", "MSSQLSERVER"), new("w3wp.exe", "W3SVC", "Microsoft-Windows-IIS-W3SVC-WP"),
        new("msbuild.exe", "BuildAgent", "BuildAgent"), new("svchost.exe", "wuauserv", "Microsoft-Windows-WindowsUpdateClient"),
    };

    public static Role RoleOf(FleetAgent agent) =>
        agent.Tags.Contains("sql") ? Roles[0] : agent.Tags.Contains("web") ? Roles[1] : agent.Tags.Contains("ci") ? Roles[2] : Roles[3];

    private static readonly string[] Programs = { "svchost.exe", "powershell.exe", "conhost.exe", "taskhostw.exe", "dllhost.exe" };

    public static IEnumerable<AgentEvent> At(FleetAgent agent, long second)
    {
        if (agent.Status != "Online") yield break;
        var role = RoleOf(agent);
        var random = new Random(HashCode.Combine(agent.AgentId, second));
        var restarted = agent.ServiceRestartedAt is { } r && DateTimeOffset.FromUnixTimeSeconds(second).UtcDateTime - r is { TotalMinutes: < 10, Ticks: >= 0 };
        for (int i = 0, count = random.Next(1, 3); i < count; i++)
        {
            var time = DateTimeOffset.FromUnixTimeMilliseconds(second * 1000 + random.Next(1000)).UtcDateTime;
            var program = random.Next(3) == 0 ? role.Process : Programs[random.Next(Programs.Length)];
            var pid = 1000 + random.Next(9000);
            var kind = random.NextDouble();
            AgentEvent Event(int level, string provider, string message) => new(agent.AgentId, agent.ServerName, time, level, provider, message);
            if (kind < 0.3)
            {
                var cpu = Math.Clamp(agent.CpuPercent + (random.NextDouble() - 0.5) * 16, 0, 100);
                var memory = Math.Clamp(agent.MemoryPercent + (random.NextDouble() - 0.5) * 6, 0, 100);
                yield return Event(cpu >= 80 ? 3 : 4, "Microsoft-Windows-Kernel-Processor-Power", $"CPU {cpu:F1}%, memory {memory:F1}%");
            }
            else if (kind < 0.6) yield return Event(4, "Microsoft-Windows-Kernel-Process", $"Process started: {program} (PID {pid})");
            else if (kind < 0.78) yield return Event(4, "Microsoft-Windows-Kernel-Process", $"Process exited: {program} (PID {pid}), exit code 0");
            else if (kind < 0.9) yield return Event(4, "Microsoft-Windows-Kernel-Network", $"TCP connect {program} -> 10.0.{random.Next(4)}.{random.Next(2, 40)}:{(random.Next(2) == 0 ? 443 : 1433)}");
            else if (restarted) yield return Event(4, role.Provider, $"{role.Process} answered in {random.Next(5, 60)} ms");
            else if (kind < 0.94) yield return Event(2, "Application Error", $"Faulting application {role.Process}, exception 0xc0000005");
            else yield return Event(3, role.Provider, $"{role.Process} answered slowly ({random.Next(800, 4000)} ms)");
        }
    }

    /// <summary>The agent's events over the given number of seconds up to now.</summary>
    public static List<AgentEvent> Recent(FleetAgent agent, int seconds)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return Enumerable.Range(0, seconds).SelectMany(i => At(agent, now - seconds + i)).ToList();
    }
}

public static class LiveEndpoints
{
    public record CollectionRequest(int? DurationMinutes, int? DurationSeconds);
    public record QueryRequest(string? Prompt, string? Question);

    /// <summary>Seconds of an agent's activity a session gets when the agent starts sending to it.</summary>
    private const int Backlog = 10;

    public static void MapLive(this WebApplication app)
    {
        var state = app.Services.GetRequiredService<FleetState>();
        var stopping = app.Lifetime.ApplicationStopping;
        _ = Task.Run(async () =>
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
            try { while (await timer.WaitForNextTickAsync(stopping)) SendAgentEvents(state); }
            catch (OperationCanceledException) { }
        });

        app.MapPost("/api/agents/{agentId}/collection/start", (HttpContext c, string agentId, CollectionRequest body) => FleetEndpoints.OnAgent(c, state, agentId, (_, agent) =>
        {
            var seconds = body.DurationSeconds ?? body.DurationMinutes * 60;
            agent.CollectingUntil = seconds is { } s ? DateTime.UtcNow.AddSeconds(s) : DateTime.MaxValue;
            return Results.Ok(new { agentId, collecting = true, until = seconds == null ? (DateTime?)null : agent.CollectingUntil });
        }));

        app.MapPost("/api/sessions/live/{sessionId}/query", (HttpContext c, string sessionId, QueryRequest body) => InSession(c, state, sessionId, (org, session) =>
        {
            var question = (body.Question ?? body.Prompt ?? "").Trim();
            if (question.Length == 0) return FleetEndpoints.Error(400, "Ask a question");
            var agents = session.AgentIds.Select(org.Agent).OfType<FleetAgent>().ToList();
            var queryId = Guid.NewGuid().ToString("N");
            if (session.Events.Count == 0)
            {
                var error = "No events have reached this session yet, so there is nothing to answer from: " + string.Join("; ", agents.Select(a =>
                    a.Status != "Online" ? $"{a.ServerName} sent its last heartbeat {(int)(DateTime.UtcNow - a.LastSeen).TotalMinutes} minutes ago"
                    : session.Kind == "multi" || a.CollectingUntil > DateTime.UtcNow ? $"{a.ServerName} has just started collecting"
                    : $"collection has not been started on {a.ServerName}")) + ".";
                session.Feed.Publish("query.failed", new { queryId, error, errorMessage = error });
                return Results.Ok(new { queryId, answer = (string?)null, error });
            }
            var answer = Answer(question, session.Events);
            session.Feed.Publish("query.response", new { queryId, response = answer, agentId = agents.FirstOrDefault()?.AgentId, serverName = string.Join(", ", agents.Select(a => a.ServerName)) });
            return Results.Ok(new { queryId, answer });
        }));

        app.MapPost("/api/sessions/live/{sessionId}/end", (HttpContext c, string sessionId) => InSession(c, state, sessionId, (org, session) =>
        {
            session.EndedAt = DateTime.UtcNow;
            session.Feed.Publish("session.ended", new { sessionId, endedAt = session.EndedAt });
            session.Feed.Close();
            // Agents in no other open session stop collecting.
            foreach (var agent in session.AgentIds.Select(org.Agent).OfType<FleetAgent>())
                if (!org.Sessions.Any(s => s.EndedAt == null && s.AgentIds.Contains(agent.AgentId))) agent.CollectingUntil = null;
            return Results.NoContent();
        }, allowEnded: true));

        app.MapGet("/api/events/stream", (HttpContext c, string? sessionId) =>
            InSession(c, state, sessionId ?? "", (_, session) => session.Feed.Stream(c), allowEnded: true));
    }

    /// <summary>A handler on an open session of the request's organisation (or an ended one where allowed).</summary>
    private static IResult InSession(HttpContext c, FleetState state, string sessionId, Func<FleetOrg, FleetSession, IResult> handler, bool allowEnded = false) =>
        FleetEndpoints.InOrg(c, state, org =>
        {
            var session = org.Sessions.FirstOrDefault(s => s.SessionId == sessionId && s.Kind != "remote-desktop");
            if (session == null) return FleetEndpoints.Error(404, "Session not found");
            if (session.EndedAt != null && !allowEnded) return FleetEndpoints.Error(409, "The session has ended");
            return handler(org, session);
        });

    /// <summary>
    /// Each second: every open live or multi-agent session gets the activity of its agents that
    /// send to it (all of a multi-agent session's; a live session's once collection started)
    /// since they last sent, at most the backlog.
    /// </summary>
    private static void SendAgentEvents(FleetState state)
    {
        var second = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 1;
        foreach (var org in state.Orgs)
        {
            lock (org)
            {
                foreach (var session in org.Sessions.Where(s => s.EndedAt == null && s.Kind != "remote-desktop"))
                {
                    foreach (var agent in session.AgentIds.Select(org.Agent).OfType<FleetAgent>())
                    {
                        if (session.Kind != "multi" && !(agent.CollectingUntil > DateTime.UtcNow)) continue;
                        var from = Math.Max(session.SentUntil.GetValueOrDefault(agent.AgentId, 0) + 1, second - Backlog);
                        for (var s = from; s <= second; s++)
                        {
                            foreach (var e in AgentSimulator.At(agent, s))
                            {
                                session.Events.Add(e);
                                session.Feed.Publish("event", e);
                            }
                        }
                        session.SentUntil[agent.AgentId] = second;
                    }
                    if (session.Events.Count > 5000) session.Events.RemoveRange(0, session.Events.Count - 5000);
                }
            }
        }
    }

    /// <summary>What each answer and report of the stand-in says first.</summary>
    public const string Notice = "Computed by the cloud stand-in from the agents' events; it stands in for the AI model.";

    private static readonly string[] StopWords = { "what", "which", "when", "where", "have", "there", "this", "that", "with", "from", "about", "right", "last", "does", "were", "agents", "agent", "session", "minute", "show" };

    /// <summary>
    /// The stand-in's answer: what the events hold that the question asks about (processes, load,
    /// errors, connections, or the events naming its words), then next steps from the faults seen.
    /// </summary>
    public static string Answer(string question, IReadOnlyList<AgentEvent> events)
    {
        var q = question.ToLowerInvariant();
        bool About(params string[] words) => words.Any(q.Contains);
        var errors = events.Count(e => e.Level <= 2);
        var warnings = events.Count(e => e.Level == 3);
        var text = new StringBuilder();
        text.AppendLine(Notice).AppendLine();
        text.AppendLine($"**Question:** {question}").AppendLine();
        text.AppendLine($"I read {events.Count} events from {string.Join(", ", events.Select(e => e.ServerName).Distinct())} between " +
                        $"{events[0].Timestamp:HH:mm:ss} and {events[^1].Timestamp:HH:mm:ss} UTC: {errors} errors and {warnings} warnings.");
        var topical = false;

        if (About("process", "start", "launch", "running", "program"))
        {
            topical = true;
            text.AppendLine().AppendLine("## Processes started");
            var n = 0;
            foreach (var g in events.Select(e => (e, m: Regex.Match(e.Message, @"^Process started: (\S+) \(PID (\d+)\)"))).Where(x => x.m.Success)
                         .GroupBy(x => x.m.Groups[1].Value).OrderByDescending(g => g.Count()).Take(6))
                text.AppendLine($"{++n}. `{g.Key}` started {g.Count()} times, last as PID {g.Last().m.Groups[2].Value} on {g.Last().e.ServerName} at {g.Last().e.Timestamp:HH:mm:ss}");
            if (n == 0) text.AppendLine("No process started in these events.");
        }
        if (About("cpu", "memory", "load", "pressure", "slow", "performance", "busy"))
        {
            topical = true;
            var byMemory = About("memory", "pressure");
            text.AppendLine().AppendLine(byMemory ? "## Memory per agent" : "## CPU per agent");
            var samples = events.Select(e => (e, m: Regex.Match(e.Message, @"^CPU ([\d.]+)%, memory ([\d.]+)%"))).Where(x => x.m.Success)
                .GroupBy(x => x.e.ServerName).Select(g => (Server: g.Key, Count: g.Count(),
                    Cpu: g.Average(x => double.Parse(x.m.Groups[1].Value)), Memory: double.Parse(g.Last().m.Groups[2].Value)))
                .OrderByDescending(s => byMemory ? s.Memory : s.Cpu).ToList();
            foreach (var s in samples)
                text.AppendLine($"- **{s.Server}**: memory {s.Memory:F1}% in the latest sample, CPU {s.Cpu:F1}% on average over {s.Count} samples");
            if (samples.Count == 0) text.AppendLine("No performance sample in these events.");
        }
        if (About("error", "fail", "crash", "warning", "wrong", "problem", "fault"))
        {
            topical = true;
            text.AppendLine().AppendLine("## Errors and warnings");
            foreach (var g in events.Where(e => e.Level <= 3).GroupBy(e => (e.ServerName, e.ProviderName, e.Level)).OrderBy(g => g.Key.Level).ThenByDescending(g => g.Count()))
                text.AppendLine($"- {g.Key.ServerName}, {g.Key.ProviderName}: {g.Count()} {(g.Key.Level <= 2 ? "errors" : "warnings")}, last `{g.Last().Message}`");
            if (errors + warnings == 0) text.AppendLine("None: every event is informational.");
        }
        if (About("network", "connect", "tcp", "traffic", "port"))
        {
            topical = true;
            text.AppendLine().AppendLine("## Connections");
            foreach (var g in events.Select(e => Regex.Match(e.Message, @"^TCP connect (\S+) -> (\S+)")).Where(m => m.Success)
                         .GroupBy(m => m.Groups[2].Value).OrderByDescending(g => g.Count()).Take(6))
                text.AppendLine($"- `{g.Key}`: {g.Count()} connections, from {string.Join(", ", g.Select(m => m.Groups[1].Value).Distinct())}");
        }
        var words = AiEndpoints.QuestionWords(question).Where(w => !StopWords.Contains(w)).ToList();
        var matching = events.Where(e => words.Any(w => $"{e.ProviderName} {e.Message}".Contains(w, StringComparison.OrdinalIgnoreCase))).ToList();
        if (matching.Count > 0)
        {
            text.AppendLine().AppendLine($"## Events naming {string.Join(", ", words.Where(w => matching.Any(e => $"{e.ProviderName} {e.Message}".Contains(w, StringComparison.OrdinalIgnoreCase))).Select(w => $"\"{w}\""))}");
            text.AppendLine($"{matching.Count} events; the latest:");
            foreach (var e in matching.TakeLast(5)) text.AppendLine($"- {e.Timestamp:HH:mm:ss} {e.ServerName}: `{e.Message}`");
        }
        else if (!topical)
        {
            text.AppendLine().AppendLine("## Overview").AppendLine("No event names the words of your question. The providers that logged most:");
            foreach (var g in events.GroupBy(e => e.ProviderName).OrderByDescending(g => g.Count()).Take(5))
                text.AppendLine($"- {g.Key}: {g.Count()} events");
        }

        text.AppendLine().AppendLine("## Next steps");
        var faults = events.Where(e => e.Level <= 2).GroupBy(e => e.ServerName).OrderByDescending(g => g.Count()).FirstOrDefault();
        if (faults != null)
        {
            var process = Regex.Match(faults.Last().Message, @"application (\S+),").Groups[1].Value;
            text.AppendLine($"1. `{process}` faulted {faults.Count()} times on {faults.Key}: look at its crash dumps, or restart its service:");
            text.AppendLine("```").AppendLine($"Restart-Service -Name {AgentSimulator.Roles.First(r => r.Process == process).Service}").AppendLine("```");
            text.AppendLine("2. Ask again after the restart to see whether the faults stop.");
        }
        else text.AppendLine("1. Nothing in these events points to a fault; ask about a process, the load or the connections of an agent.");
        return text.ToString();
    }
}
