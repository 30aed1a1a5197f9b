/*
 * Produces AI insights from captured events and from diagnostic results, and keeps the latest 100
 * in order. Start launches a single background loop that analyses only events newer than the
 * watermark _analyzedUntil. Stop cancels that loop. _lock guards the insight list and the loop's
 * start and stop. Add appends under the lock, then logs and raises InsightGenerated outside it, on
 * whichever thread produced the insight.
 */
using System.Text;
using ETDucky.Core.Analysis;
using ETDucky.Core.Models;
using ETWMonitor.Services;
using Serilog;

namespace EtwMonitor.Desktop.Services;

/// <summary>
/// How much attention an insight needs (ordered: sorting by severity puts High first)
/// </summary>
public enum InsightSeverity
{
    Low,
    Medium,
    High
}

/// <summary>
/// One finding of the AI monitoring: an analysis of captured events or of a diagnostic's result
/// </summary>
public class AIInsight
{
    /// <summary>
    /// Local time at the moment the insight is created.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.Now;
    public string Title { get; set; } = string.Empty;
    public string Analysis { get; set; } = string.Empty;
    public InsightSeverity Severity { get; set; }
    public int EventCount { get; set; }
    /// <summary>
    /// AnalyzeAsync fills this with at most 100 events; diagnostic insights leave it empty.
    /// </summary>
    public List<SystemEvent> RelatedEvents { get; set; } = new();
}

/// <summary>
/// AI monitoring shared by the dashboard card and the insights page. While enabled it analyses the
/// events captured since its last analysis, 10 seconds after it is enabled and then every 30
/// seconds, with the core library's local correlation and, when signed in, the cloud AI. It also
/// turns diagnostic results into insights. InsightGenerated is raised off the UI thread.
/// </summary>
public class AIAnalysisService
{
    /// <summary>
    /// Adding the 101st insight drops the oldest one.
    /// </summary>
    private const int MaxInsights = 100;
    private const int MaxRelatedEvents = 100;
    private static readonly TimeSpan FirstAnalysisDelay = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan AnalysisInterval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// The question handed to local correlation with every batch.
    /// </summary>
    private const string Question = "What happened on this system while it was monitored? Name any failed operations and their likely cause.";

    private readonly MonitorStateService _monitorState;
    private readonly CloudAnalysisClient _cloudClient;
    private readonly AuthenticationService _authService;
    private readonly CorrelationOrchestrator _orchestrator;
    private readonly ILogger _logger;
    private readonly object _lock = new();
    private readonly List<AIInsight> _insights = new();
    private CancellationTokenSource? _loop;
    /// <summary>
    /// Events count as new only when their timestamp is strictly later than this. An event arriving
    /// later with the same timestamp as the previous maximum is therefore skipped.
    /// </summary>
    private DateTime _analyzedUntil = DateTime.MinValue;

    public AIAnalysisService(MonitorStateService monitorState, CloudAnalysisClient cloudClient, AuthenticationService authService, ILogger logger)
    {
        _monitorState = monitorState;
        _cloudClient = cloudClient;
        _authService = authService;
        _logger = logger.ForContext<AIAnalysisService>();
        _orchestrator = new CorrelationOrchestrator(logger);
    }

    public event EventHandler<AIInsight>? InsightGenerated;

    public bool IsEnabled => _loop != null;

    /// <summary>The insights so far, oldest first (a copy).</summary>
    public IEnumerable<AIInsight> RecentInsights
    {
        get { lock (_lock) return _insights.ToList(); }
    }

    public void Start()
    {
        lock (_lock)
        {
            // A second Start while the loop runs does nothing. RunAsync is not awaited, and it
            // handles its own exceptions.
            if (IsEnabled) return;
            _loop = new CancellationTokenSource();
            _ = RunAsync(_loop.Token);
        }
    }

    public void Stop()
    {
        lock (_lock)
        {
            // Cancelling ends a pending delay. An analysis already running has no token, so it
            // finishes first, and the next delay then ends the loop.
            _loop?.Cancel();
            _loop = null;
        }
    }

    private async Task RunAsync(CancellationToken ct)
    {
        try
        {
            await Task.Delay(FirstAnalysisDelay, ct);
            while (true)
            {
                try
                {
                    // Only events past the watermark are analysed; an empty batch leaves the
                    // watermark and the insights unchanged.
                    var newEvents = _monitorState.GetCapturedEvents().Where(e => e.Timestamp > _analyzedUntil).ToList();
                    if (newEvents.Count > 0) await AnalyzeAsync(newEvents);
                }
                catch (Exception ex)
                {
                    // A failed batch is logged and the loop goes on. The watermark already moved
                    // at the start of AnalyzeAsync, so that batch is not retried.
                    _logger.Warning(ex, "Periodic AI analysis failed");
                }
                await Task.Delay(AnalysisInterval, ct);
            }
        }
        catch (OperationCanceledException)
        {
            // Stopped.
        }
    }

    /// <summary>Analyses every captured event now; null when none are captured.</summary>
    public async Task<AIInsight?> AnalyzeCurrentEventsAsync()
    {
        var events = _monitorState.GetCapturedEvents();
        // This also moves the watermark, so the loop will not analyse these events again.
        return events.Count == 0 ? null : await AnalyzeAsync(events);
    }

    private async Task<AIInsight> AnalyzeAsync(List<SystemEvent> events)
    {
        // The watermark moves before any await, so a batch that fails is still counted as done.
        _analyzedUntil = events.Max(e => e.Timestamp);
        var payload = await _orchestrator.PrepareForServerAsync(Question, events);
        var failures = events.Where(CorrelationOrchestrator.IsFailure).ToList();
        var confidence = payload.LocalCorrelation?.ConfidenceScore ?? 0;
        var rootCause = payload.LocalCorrelation?.Analysis?.RootCause;

        var text = new StringBuilder();
        text.AppendLine(rootCause != null
            ? $"Likely cause ({confidence:P0} confidence): {rootCause}"
            : "No operation failed in these events.");
        text.AppendLine();
        // Total seconds are rounded for display, so a 42.6-second span prints as 43s.
        text.AppendLine($"Activity over {payload.PreprocessedData?.EventSummary.TimeSpan.TotalSeconds:F0}s:");
        // Trigger clusters are left out of the activity list.
        foreach (var cluster in payload.PreprocessedData?.Clusters.Where(c => c.Type != ClusterType.Trigger) ?? Enumerable.Empty<CompressedCluster>())
        {
            text.AppendLine($"- {cluster.Name}");
        }
        text.AppendLine($"Data quality: {payload.AIContext?.DataQuality?.Quality}");
        if (rootCause != null)
        {
            // A non-null root cause came through Analysis?.RootCause, so LocalCorrelation and
            // Analysis are both non-null here.
            foreach (var missing in payload.LocalCorrelation!.Analysis!.Missing)
            {
                text.AppendLine($"Not captured: {missing}");
            }
        }

        if (_authService.IsAuthenticated)
        {
            // The cloud step runs only when signed in. A null token is sent as an empty string,
            // and the reply is appended as text.
            var cloudAnalysis = await _cloudClient.AnalyzeAsync(payload, await _authService.GetFreshTokenAsync() ?? string.Empty);
            text.AppendLine();
            text.AppendLine("Cloud AI:");
            text.AppendLine(cloudAnalysis);
        }

        // With one failure in 1,234 events, the title reads "1 failed operation in 1,234 events".
        // Severity is Low with no failures, High with failures at confidence of at least 0.75, and
        // Medium otherwise. RelatedEvents holds the last 100 failures, or the last 100 events when
        // nothing failed.
        return Add(new AIInsight
        {
            Title = failures.Count == 0
                ? $"Normal activity: {events.Count:N0} events, no failures"
                : $"{failures.Count:N0} failed operation{(failures.Count == 1 ? "" : "s")} in {events.Count:N0} events",
            Analysis = text.ToString().TrimEnd(),
            Severity = failures.Count == 0 ? InsightSeverity.Low : confidence >= 0.75 ? InsightSeverity.High : InsightSeverity.Medium,
            EventCount = events.Count,
            RelatedEvents = (failures.Count > 0 ? failures : events).TakeLast(MaxRelatedEvents).ToList()
        });
    }

    /// <summary>Turns a diagnostic's result into an insight.</summary>
    public Task AnalyzeDiagnosticResultAsync(string description, DiagnosticResult result)
    {
        // Severity is copied from the diagnostic result, and EventCount stays 0.
        Add(new AIInsight
        {
            Title = result.Summary,
            Analysis = $"{description}\n\n{result.Details}",
            Severity = result.Severity
        });
        return Task.CompletedTask;
    }

    private AIInsight Add(AIInsight insight)
    {
        lock (_lock)
        {
            _insights.Add(insight);
            if (_insights.Count > MaxInsights) _insights.RemoveAt(0);
        }
        _logger.Information("AI insight ({Severity}): {Title}", insight.Severity, insight.Title);
        // Raised outside the lock, on the caller's thread; for the loop that is a background
        // thread.
        InsightGenerated?.Invoke(this, insight);
        return insight;
    }
}
