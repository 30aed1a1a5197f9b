/*
 * Builds an analysis of one event on this machine, without the cloud. It turns the request into a
 * SystemEvent and adds it to the captured events from the same provider. That list and a generated
 * question go to CorrelationOrchestrator.PrepareForServerAsync. The root cause, confidence and
 * missing items are then read from the payload's LocalCorrelation.
 */
using ETDucky.Core.Analysis;
using ETDucky.Core.Models;
using EtwMonitor.Desktop.Services;

namespace ETWMonitor.Services;

/// <summary>
/// Analysis on this machine for HybridAnalysisService: correlates the event with the events
/// captured from the same provider through the core library's local correlation
/// </summary>
public class LocalAnalysisService : ILocalAnalysisService
{
    private readonly MonitorStateService _monitorState;
    private readonly CorrelationOrchestrator _orchestrator;

    public LocalAnalysisService(MonitorStateService monitorState, Serilog.ILogger logger)
    {
        _monitorState = monitorState;
        _orchestrator = new CorrelationOrchestrator(logger);
    }

    public async Task<AnalysisResult> AnalyzeEventAsync(EventAnalysisRequest request)
    {
        // ETW levels: 1 critical, 2 error, 3 warning, 4 informational, 5 verbose (0 = always logged).
        var severity = request.Level switch { 1 => "Critical", 2 => "Error", 3 => "Warning", 4 => "Information", _ => "Verbose" };
        // For levels 1 to 3 the result is the upper-cased severity (level 2 gives "ERROR"), so the
        // correlation can treat the event as a failure; every other level reads as "SUCCESS".
        var analyzed = new SystemEvent
        {
            Timestamp = DateTime.Now,
            ProviderName = request.ProviderName,
            Operation = $"{request.EventName} (event {request.EventId})",
            Details = request.Context,
            Result = request.Level is >= 1 and <= 3 ? severity.ToUpperInvariant() : "SUCCESS"
        };
        // The provider match ignores case. The analyzed event is appended last, so the list always
        // holds at least one event.
        var events = _monitorState.GetCapturedEvents()
            .Where(e => string.Equals(e.ProviderName, request.ProviderName, StringComparison.OrdinalIgnoreCase))
            .Append(analyzed)
            .ToList();

        var payload = await _orchestrator.PrepareForServerAsync(
            $"Why did {request.ProviderName} log {request.EventName} (event {request.EventId})?", events);
        var correlation = payload.LocalCorrelation;
        var analysis = correlation?.Analysis?.RootCause
            ?? $"{request.ProviderName} logged {request.EventName} (event {request.EventId}) at level {severity}; no event from this provider reports a failure.";
        // Count minus one leaves out the analyzed event: a list of 2 reads "1 captured event", and
        // a list of 1 reads "0 captured events".
        analysis += $" Correlated locally with {events.Count - 1} captured event{(events.Count == 2 ? "" : "s")} from this provider ({correlation?.ConfidenceScore:P0} confidence).";

        return new AnalysisResult
        {
            Analysis = analysis,
            Severity = severity,
            Recommendations = correlation?.Analysis?.Missing.Select(m => $"Capture again to see: {m}").ToList() ?? new()
        };
    }
}
