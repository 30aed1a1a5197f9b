/*
 * Builds the text prompt for the cloud AI from a question and the captured events. Events are
 * sampled twice, once to the correlation cap and then, from that sample, to the prompt cap; Sample
 * always keeps failures first. Local correlation runs on the first sample, and if it throws, the
 * prompt is still built without that section. Sections are written in a fixed order: instructions,
 * conversation, summary, correlation, events, question.
 */
using System.Diagnostics;
using System.Text;
using ETDucky.Core.Analysis;
using ETDucky.Core.Models;
using Serilog;

namespace ETDucky.Core.Services;

/// <summary>
/// Turns a user's question and the captured events into the prompt for the cloud AI: samples the
/// events within the configured caps (failures first), correlates them locally, and writes the
/// conversation so far, the local correlation, the sampled events and the question as sections.
/// </summary>
public class QueryEngine
{
    private readonly ILogger _logger;
    private readonly CorrelationOrchestrator _orchestrator;
    /// <summary>
    /// These defaults apply until SetSamplingCaps is called. Both caps are instance state, shared
    /// by every caller of this instance.
    /// </summary>
    private int _maxEventsForCorrelation = 5000;
    private int _maxEventsInPrompt = 200;

    public QueryEngine(ILogger logger)
    {
        _logger = logger.ForContext<QueryEngine>();
        _orchestrator = new CorrelationOrchestrator(logger);
    }

    public void SetSamplingCaps(int maxEventsForCorrelation, int maxEventsInPrompt)
    {
        _maxEventsForCorrelation = maxEventsForCorrelation;
        _maxEventsInPrompt = maxEventsInPrompt;
    }

    public async Task<QueryPreparation> PrepareQueryAsync(
        string question,
        List<SystemEvent> events,
        List<ConversationMessage>? conversationHistory = null,
        string? conversationSummary = null)
    {
        var stopwatch = Stopwatch.StartNew();
        var prep = new QueryPreparation();
        // When the event count is within the cap, the sample is the caller's own list rather than
        // a copy.
        var sample = Sample(events, _maxEventsForCorrelation);
        prep.EventsAnalyzed = sample.Count;

        ServerAnalysisPayload? payload = null;
        try
        {
            // Correlation sees only the sampled events, never the full list.
            payload = await _orchestrator.PrepareForServerAsync(question, sample);
            prep.CorrelationSucceeded = payload.Success;
            // Confidence stays 0 when there is no local correlation.
            prep.CorrelationConfidence = payload.LocalCorrelation?.ConfidenceScore ?? 0;
            prep.Error = payload.ErrorMessage;
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Local correlation failed; the prompt goes without it");
            // Error records the exception text, and the prompt is still built.
            prep.Error = "Local correlation failed: " + ex.Message;
        }

        var prompt = new StringBuilder();
        prompt.AppendLine("You are ET Ducky's troubleshooting assistant. Answer the user's question about this Windows machine from the captured ETW events below.");
        prompt.AppendLine("Name the processes, paths and results you rely on, and say so when the events do not show the answer.");

        if (conversationHistory is { Count: > 0 })
        {
            prompt.AppendLine();
            prompt.AppendLine("## Conversation so far");
            foreach (var message in conversationHistory)
            {
                // Each turn becomes a "User:" or "Assistant:" line, in list order.
                prompt.AppendLine($"{(message.IsUser ? "User" : "Assistant")}: {message.Text}");
            }
        }

        if (!string.IsNullOrWhiteSpace(conversationSummary))
        {
            prompt.AppendLine();
            prompt.AppendLine("## Earlier conversation (summary)");
            prompt.AppendLine(conversationSummary);
        }

        // When correlation threw, the payload is null and this section is skipped, just as when
        // Success is false.
        if (payload?.Success == true)
        {
            prompt.AppendLine();
            prompt.AppendLine("## Local correlation");
            prompt.AppendLine($"- Root cause candidate: {payload.LocalCorrelation?.Analysis?.RootCause ?? "none found"}");
            // P0 renders 0.82 as about 82%, formatted with the current culture.
            prompt.AppendLine($"- Confidence: {prep.CorrelationConfidence:P0}");
            prompt.AppendLine($"- Failures: {payload.PreprocessedData?.EventSummary.FailureCount}");
            foreach (var missing in payload.LocalCorrelation?.Analysis?.Missing ?? new List<string>())
            {
                prompt.AppendLine($"- Missing evidence: {missing}");
            }
        }

        // The header's second count is the full event list, so 12,000 captured events may read
        // "showing 200 of 12000".
        var shown = Sample(sample, _maxEventsInPrompt);
        prompt.AppendLine();
        prompt.AppendLine($"## Captured events (showing {shown.Count} of {events.Count})");
        if (shown.Count == 0)
        {
            prompt.AppendLine("(none)");
        }
        else
        {
            prompt.AppendLine("Time | Type | Process (PID) | Operation | Path | Result | Details");
            foreach (var e in shown)
            {
                // The destination address and port stand in only when Path is null.
                var path = e.Path ?? (e.DestinationIP != null ? $"{e.DestinationIP}:{e.DestinationPort}" : "");
                // The time is shown without a date, to the millisecond.
                prompt.AppendLine($"{e.Timestamp:HH:mm:ss.fff} | {e.Type} | {e.ProcessName} ({e.ProcessId}) | {e.Operation} | {path} | {e.Result} | {e.Details}");
            }
        }

        prompt.AppendLine();
        prompt.AppendLine("## Question");
        prompt.AppendLine(question);

        prep.Prompt = prompt.ToString();
        prep.ProcessingTimeMs = stopwatch.ElapsedMilliseconds;
        return prep;
    }

    /// <summary>
    /// At most <paramref name="cap"/> events in time order: every failure that fits, then the
    /// newest of the others.
    /// </summary>
    private static List<SystemEvent> Sample(List<SystemEvent> events, int cap)
    {
        // Within the cap, the input list is returned as-is, in its own order and unsorted.
        if (events.Count <= cap) return events;
        // Example: with a cap of 200 and 50 failures among 10,000 events, all 50 failures are kept
        // plus the last 150 other events in list order. If failures alone reach the cap, no other
        // events are kept. The result is then sorted by timestamp.
        var failures = events.Where(CorrelationOrchestrator.IsFailure).TakeLast(cap).ToList();
        var others = events.Where(e => !CorrelationOrchestrator.IsFailure(e)).TakeLast(cap - failures.Count);
        return failures.Concat(others).OrderBy(e => e.Timestamp).ToList();
    }
}

/// <summary>A prompt ready for the cloud AI, with what went into it.</summary>
public class QueryPreparation
{
    public string Prompt { get; set; } = string.Empty;
    /// <summary>
    /// Counts the events after the first sampling, not the total captured.
    /// </summary>
    public int EventsAnalyzed { get; set; }
    public bool CorrelationSucceeded { get; set; }
    public double CorrelationConfidence { get; set; }
    public long ProcessingTimeMs { get; set; }
    /// <summary>
    /// Holds either the correlation's own error message or the text of its exception. Prompt is
    /// filled in either case.
    /// </summary>
    public string? Error { get; set; }
}
