/*
 * Code-behind for a dashboard card that shows AI insights and lets the user switch analysis on or
 * off, request an analysis, and run two diagnostics. Each diagnostic's result is handed to the
 * analysis service. The card subscribes to the service's InsightGenerated event when it
 * initializes and unsubscribes in Dispose. Each action sets a busy flag, renders, awaits the
 * service, and then clears the flag in a finally block.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using EtwMonitor.Desktop.Services;

namespace EtwMonitor.Desktop.Components.Pages;

/// <summary>
/// Card component for AI insights on the dashboard
/// </summary>
public partial class AIInsightsCard : ComponentBase, IDisposable
{
    [Inject]
    private MonitorStateService MonitorState { get; set; } = null!;
    
    [Inject]
    private DiagnosticsService Diagnostics { get; set; } = null!;
    
    [Inject]
    private AIAnalysisService AIAnalysis { get; set; } = null!;
    /// <summary>
    /// Snapshot of the service's recent insights, newest first. It is rebuilt only by
    /// RefreshInsights.
    /// </summary>
    private List<AIInsight> _insights = new();
    private bool _isEnabled;
    private bool _isAnalyzing;
    private int _availableEvents;
    /// <summary>
    /// Shared by both diagnostic methods, so either one in progress marks the card as busy.
    /// </summary>
    private bool _runningDiag;

    protected override void OnInitialized()
    {
        AIAnalysis.InsightGenerated += OnInsightGenerated;
        _isEnabled = AIAnalysis.IsEnabled;
        _availableEvents = MonitorState.GetCapturedEventsCount();
        RefreshInsights();
    }
    
    protected override void OnAfterRender(bool firstRender)
    {
        // Re-reads IsEnabled once after the first render and re-renders only if it differs from
        // the value read in OnInitialized.
        if (firstRender && _isEnabled != AIAnalysis.IsEnabled)
        {
            _isEnabled = AIAnalysis.IsEnabled;
            StateHasChanged();
        }
    }

    private async Task RunDiskSpaceDiagnostic()
    {
        _runningDiag = true;
        // Rendering before the await lets the busy state show while the diagnostic runs.
        StateHasChanged();
        
        try
        {
            var result = await Diagnostics.RunActionAsync(DiagnosticActionType.CheckFreeDiskSpace);
            await AIAnalysis.AnalyzeDiagnosticResultAsync("Card-triggered: Check free disk space", result);
        }
        finally
        {
            _runningDiag = false;
            StateHasChanged();
        }
    }
    
    private async Task RunLargeFileScan()
    {
        _runningDiag = true;
        StateHasChanged();
        
        try
        {
            var result = await Diagnostics.RunActionAsync(DiagnosticActionType.ScanFolderForLargeFiles, "C:\\");
            await AIAnalysis.AnalyzeDiagnosticResultAsync("Card-triggered: Scan C:\\ for large files", result);
        }
        finally
        {
            _runningDiag = false;
            StateHasChanged();
        }
    }

    private async Task AnalyzeNow()
    {
        _isAnalyzing = true;
        StateHasChanged();
        
        try
        {
            var insight = await AIAnalysis.AnalyzeCurrentEventsAsync();
            // A null insight leaves the displayed list unchanged.
            if (insight != null)
            {
                RefreshInsights();
            }
        }
        finally
        {
            _isAnalyzing = false;
            StateHasChanged();
        }
    }

    private void OnInsightGenerated(object? sender, AIInsight insight)
    {
        // Refresh UI when new insight arrives (called from background thread)
        InvokeAsync(() =>
        {
            RefreshInsights();
            StateHasChanged();
        });
    }

    private void RefreshInsights()
    {
        // ToList builds a new list, so later changes to RecentInsights don't appear until the next
        // refresh.
        _insights = AIAnalysis.RecentInsights
            .OrderByDescending(i => i.Timestamp)
            .ToList();
    }

    private void OnEnabledChanged(bool enabled)
    {
        _isEnabled = enabled;
        
        if (enabled)
        {
            AIAnalysis.Start();
        }
        else
        {
            AIAnalysis.Stop();
        }
        StateHasChanged();
    }

    private Color GetSeverityColor(InsightSeverity severity)
    {
        // Any unlisted severity falls back to Color.Default.
        return severity switch
        {
            InsightSeverity.High => Color.Error,
            InsightSeverity.Medium => Color.Warning,
            InsightSeverity.Low => Color.Success,
            _ => Color.Default
        };
    }

    public void Dispose()
    {
        // Detaches the handler so the service stops calling into a disposed component.
        AIAnalysis.InsightGenerated -= OnInsightGenerated;
    }
}
