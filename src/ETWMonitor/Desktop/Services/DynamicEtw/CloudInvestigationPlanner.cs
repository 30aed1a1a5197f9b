/*
 * Builds the planning prompt from the request in fixed sections: the task and the JSON schema,
 * then the issue, optional knowledge, budget, enabled providers, last capture and available
 * providers. It sends the prompt through CloudAiJson.AskAsync, which cuts the JSON object out of
 * the chat reply, and maps the parsed Answer onto an InvestigationPlan. A failure while asking or
 * parsing is logged and becomes a concluding plan, unless the caller cancelled.
 */
using System.Text;
using ETDucky.Core.Dynamic;
using ETWMonitor.Services;
using Microsoft.Diagnostics.Tracing;
using Microsoft.Extensions.Logging;

namespace EtwMonitor.Desktop.Services.DynamicEtw;

/// <summary>
/// Plans each round of a live investigation by asking the cloud AI, with the session's providers,
/// budget, last capture and the host's providers in the prompt. When the AI cannot be asked or its
/// answer cannot be read, the plan concludes with the reason.
/// </summary>
public sealed class CloudInvestigationPlanner : IAiInvestigationPlanner
{
    private readonly CloudAnalysisClient _cloud;
    private readonly ILogger<CloudInvestigationPlanner> _logger;

    public CloudInvestigationPlanner(CloudAnalysisClient cloud, ILogger<CloudInvestigationPlanner> logger)
    {
        _cloud = cloud;
        _logger = logger;
    }

    /// <summary>
    /// The field names in the schema line are the ones Answer and EnableAnswer read, matched
    /// case-insensitively, so "keywordsAny" fills KeywordsAny.
    /// </summary>
    public async Task<InvestigationPlan> PlanNextRoundAsync(InvestigationPlanRequest request, CancellationToken ct)
    {
        var prompt = new StringBuilder()
            .AppendLine("## INVESTIGATION ROUND PLAN")
            .AppendLine($"Plan round {request.RoundIndex} of at most {request.MaxRounds} of a live ETW investigation on a {request.AgentOsFamily} machine: the providers to enable and disable in the running session and how long to capture next, or conclude.")
            .AppendLine("Answer with one JSON object: {\"enable\": [{\"guid\": \"<guid>\", \"name\": \"<name>\", \"keywordsAny\": <number>, \"level\": <0 to 5>}], \"disable\": [\"<guid>\"], \"captureSeconds\": <seconds>, \"rationale\": \"<why>\", \"conclude\": <true or false>, \"conclusionRationale\": \"<what the evidence shows>\", \"confidence\": <0 to 1>}")
            .AppendLine()
            .AppendLine("## REPORTED ISSUE")
            .AppendLine(request.ReportedIssue)
            .AppendLine();
        // The KNOWLEDGE section is written only when the seed has non-whitespace text.
        if (!string.IsNullOrWhiteSpace(request.KnowledgeSeed)) prompt.AppendLine("## KNOWLEDGE").AppendLine(request.KnowledgeSeed).AppendLine();
        prompt.AppendLine("## BUDGET").AppendLine($"At most {request.Budget.MaxProviders} providers and {request.Budget.MaxEventsPerSecond:0} events per second.").AppendLine();
        prompt.AppendLine("## ENABLED PROVIDERS");
        // Keyword masks print in hex, so a mask of 16 shows as keywords=0x10.
        foreach (var p in request.CurrentlyEnabled) prompt.AppendLine($"{p.Guid} {p.Name} keywords=0x{p.KeywordsAny:X} level={p.Level}");
        // An empty list still gets a line, so the section is never blank.
        if (request.CurrentlyEnabled.Count == 0) prompt.AppendLine("(none)");
        prompt.AppendLine().AppendLine("## LAST CAPTURE");
        if (request.PreviousSnapshot is { } snap)
        {
            prompt.AppendLine($"{snap.TotalEvents} events");
            // At most the first 20 breakdown rows are sent, in the order the snapshot holds them.
            foreach (var b in snap.Breakdown.Take(20)) prompt.AppendLine($"{b.ProviderName} | {b.EventId} | {b.TaskName} | {b.Opcode} | {b.Count}");
        }
        else prompt.AppendLine("(none yet)");
        prompt.AppendLine().AppendLine("## AVAILABLE PROVIDERS");
        foreach (var p in request.AvailableProviders) prompt.AppendLine($"{p.Guid} {p.Name} ({p.Tier})");

        try
        {
            // AskAsync throws FormatException when the reply has no braces, and JSON errors
            // surface as exceptions too; both reach the catch below.
            var answer = await CloudAiJson.AskAsync<Answer>(_cloud, prompt.ToString(), ct);
            // A negative captureSeconds is clamped to 0, and a missing rationale becomes empty.
            return new InvestigationPlan
            {
                Enables = answer.Enable.Select(e => new ProviderEnableOp(e.Guid, e.Name, e.KeywordsAny, (TraceEventLevel)e.Level)).ToList(),
                Disables = answer.Disable,
                CaptureSeconds = Math.Max(0, answer.CaptureSeconds),
                Rationale = answer.Rationale ?? string.Empty,
                Conclude = answer.Conclude,
                ConclusionRationale = answer.ConclusionRationale,
                Confidence = answer.Confidence,
            };
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // This is reached only when the caller has not cancelled; after a cancellation the
            // exception propagates instead of becoming a plan.
            _logger.LogWarning(ex, "Investigation planning failed");
            return new InvestigationPlan { Conclude = true, Rationale = $"The AI could not plan the round: {ex.Message}" };
        }
    }

    /// <summary>
    /// A field the AI leaves out keeps its default, so no "enable" or "disable" gives empty lists
    /// and no "confidence" reads as 0.
    /// </summary>
    private sealed class Answer
    {
        public List<EnableAnswer> Enable { get; set; } = new();
        public List<Guid> Disable { get; set; } = new();
        public int CaptureSeconds { get; set; }
        public string? Rationale { get; set; }
        public bool Conclude { get; set; }
        public string? ConclusionRationale { get; set; }
        public double Confidence { get; set; }
    }

    /// <summary>
    /// Guid is read from the JSON string, and KeywordsAny is unsigned 64-bit, so a mask with the
    /// top bit set fits.
    /// </summary>
    private sealed class EnableAnswer
    {
        public Guid Guid { get; set; }
        public string Name { get; set; } = string.Empty;
        public ulong KeywordsAny { get; set; }
        public int Level { get; set; }
    }
}
