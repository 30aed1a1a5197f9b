/*
 * Turns a user question plus captured system events into a Markdown/HTML report built from
 * collapsible details blocks. The correlation orchestrator preprocesses the events into a payload
 * first. If the local root-cause analysis is confident enough, the report is built from that
 * analysis alone. Otherwise the payload goes to the cloud client when a token is present, or falls
 * back to the local root cause when it is not. Every path shares the same helpers for the event
 * timeline, failure events and remediation steps, and all of them read only from the payload.
 */
using System.Runtime.Versioning;
using System.Text;
using Serilog;
using ETDucky.Core.Analysis;
using ETDucky.Core.Models;

namespace EtwMonitor.Desktop.Services;

/// <summary>
/// Enhanced analysis service that combines local preprocessing with server-side AI reasoning.
/// </summary>
[SupportedOSPlatform("windows10.0.19041.0")]
public class EnhancedAnalysisService
{
    private readonly ILogger _logger;
    private readonly ETWMonitor.Services.CloudAnalysisClient _cloudClient;
    /// <summary>
    /// Built in the constructor from the same logger, so preprocessing logs go to the same sink as
    /// this service.
    /// </summary>
    private readonly CorrelationOrchestrator _orchestrator;

    public EnhancedAnalysisService(ILogger logger, ETWMonitor.Services.CloudAnalysisClient cloudClient)
    {
        _logger = logger;
        _cloudClient = cloudClient;
        _orchestrator = new CorrelationOrchestrator(logger);
    }

    /// <summary>
    /// Analyzes user question with real event data using correlation and server AI.
    /// </summary>
    public async Task<string> AnalyzeWithCorrelationAsync(
        string userQuestion,
        List<SystemEvent> events,
        string? authToken = null,
        List<ChatHistoryMessage>? conversationHistory = null)
    {
        // Any exception thrown inside this block is logged and returned as text beginning
        // "Analysis error:", so the caller gets a display string rather than a thrown exception.
        try
        {
            _logger.Information("Starting enhanced analysis for: {Question} with {EventCount} events", 
                userQuestion, events.Count);

            // Step 1: Local preprocessing
            var payload = await _orchestrator.PrepareForServerAsync(userQuestion, events);

            // A failed preprocessing stops the flow here, before any cloud call. The caller gets
            // the orchestrator's error text, or a fixed fallback when that text is null.
            if (!payload.Success)
            {
                _logger.Warning("Preprocessing failed: {Error}", payload.ErrorMessage);
                return payload.ErrorMessage ?? "Unable to analyze events";
            }

            // Statistics may be null, so each value is read with ?. and the placeholders can come
            // out empty rather than throwing.
            _logger.Information("Preprocessing complete: {Original} -> {Filtered} events ({Ratio:F1}x compression)",
                payload.Statistics?.OriginalEventCount,
                payload.Statistics?.FilteredEventCount,
                payload.Statistics?.CompressionRatio);

            // Step 2: If high confidence locally, format with events (no server needed)
            if (payload.LocalCorrelation?.ConfidenceScore >= 0.75)
            {
                // Check if we have a local answer
                if (!string.IsNullOrEmpty(payload.LocalCorrelation?.Analysis?.RootCause))
                {
                    // Reached only when the local confidence is at least 0.75 and a non-empty root
                    // cause exists. For example, 0.80 with a root cause skips the server, while
                    // 0.80 without one, or a null LocalCorrelation (the comparison is then false),
                    // falls through to the token check below.
                    _logger.Information("High confidence local analysis ({Confidence:P0}), using local + formatting", 
                        payload.LocalCorrelation.ConfidenceScore);
                    return FormatLocalAnalysisWithEvents(payload);
                }
            }

            // Step 3: Send to server AI for enhanced analysis
            if (!string.IsNullOrEmpty(authToken))
            {
                // The whole payload is sent, not just the question, and the returned text is
                // wrapped with the same locally derived sections as the no-token path.
                _logger.Information("Sending to cloud AI for analysis...");
                var aiAnalysis = await _cloudClient.AnalyzeAsync(payload, authToken);
                return FormatResponseWithEvents(aiAnalysis, payload);
            }
            else
            {
                _logger.Warning("No auth token, using local analysis only");
                // Without a token the local root cause stands in for the AI text, even when its
                // confidence was below 0.75; a missing one becomes a fixed message.
                var aiAnalysis = payload.LocalCorrelation?.Analysis?.RootCause 
                    ?? "Unable to determine root cause";
                return FormatResponseWithEvents(aiAnalysis, payload);
            }
        }
        catch (Exception ex)
        {
            // Logs the full exception while returning only its message to the caller.
            _logger.Error(ex, "Enhanced analysis failed");
            return $"Analysis error: {ex.Message}";
        }
    }

    /// <summary>
    /// Builds the report for the high-confidence local path, in this order: analysis, optional
    /// remediation, collapsed timeline, optional failure events, statistics. It differs from
    /// FormatResponseWithEvents in listing the local analysis's missing steps and showing fewer
    /// statistics.
    /// </summary>
    private string FormatLocalAnalysisWithEvents(ServerAnalysisPayload payload)
    {
        var response = new StringBuilder();
        
        // Main Analysis (always expanded - most important)
        response.AppendLine("<details open>");
        response.AppendLine("<summary><strong>Analysis Results</strong></summary>");
        response.AppendLine();
        
        var analysis = payload.LocalCorrelation?.Analysis;
        // The caller already checked for a root cause. This guard keeps the method from failing if
        // it is called without one, leaving the open block empty.
        if (analysis != null && !string.IsNullOrEmpty(analysis.RootCause))
        {
            response.AppendLine(analysis.RootCause);
            response.AppendLine();
            
            // Show missing steps if incomplete
            if (analysis.Missing.Any())
            {
                response.AppendLine("**Missing Expected Steps:**");
                foreach (var missing in analysis.Missing)
                {
                    response.AppendLine($"- {missing}");
                }
                response.AppendLine();
            }
        }
        
        response.AppendLine("</details>");
        response.AppendLine();
        
        // EVIDENCE-BASED REMEDIATION STEPS (add after analysis, before timeline)
        var recommendations = GenerateRemediationSteps(payload);
        if (!string.IsNullOrEmpty(recommendations))
        {
            response.AppendLine("<details open>");
            response.AppendLine("<summary><strong>Recommended Actions</strong></summary>");
            response.AppendLine();
            response.AppendLine(recommendations);
            response.AppendLine("</details>");
            response.AppendLine();
        }
        
        // Event Timeline (collapsed by default - for deep dives)
        response.AppendLine("<details>");
        response.AppendLine("<summary><strong>Event Timeline</strong> (click to expand)</summary>");
        response.AppendLine();
        response.Append(BuildEventTimeline(payload));
        response.AppendLine("</details>");
        response.AppendLine();
        
        // Error Events (auto-expanded if errors exist)
        var errorEvents = GetErrorEvents(payload);
        // Error events come from the first Failure cluster only, so this block is omitted when no
        // such cluster exists or when that cluster has no key events.
        if (errorEvents.Any())
        {
            response.AppendLine("<details open>");
            response.AppendLine("<summary><strong>Error Events</strong></summary>");
            response.AppendLine();
            foreach (var evt in errorEvents)
            {
                response.AppendLine(FormatEventForDisplay(evt));
            }
            response.AppendLine("</details>");
            response.AppendLine();
        }
        
        // Statistics (collapsed)
        response.AppendLine("<details>");
        response.AppendLine("<summary><strong>Analysis Statistics</strong></summary>");
        response.AppendLine();
        // Each value may be null through ?., and string interpolation then renders an empty
        // string, so a missing section yields a blank value rather than an error.
        response.AppendLine($"- **Events Analyzed:** {payload.Statistics?.OriginalEventCount:N0}");
        response.AppendLine($"- **Time Range:** {payload.PreprocessedData?.EventSummary.TimeSpan.TotalSeconds:F2}s");
        response.AppendLine($"- **Confidence:** {payload.LocalCorrelation?.ConfidenceScore:P0}");
        response.AppendLine($"- **Data Quality:** {payload.AIContext?.DataQuality?.Quality}");
        response.AppendLine("</details>");
        
        return response.ToString();
    }

    /// <summary>
    /// Wraps analysis text from either the cloud or the local fallback with sections derived from
    /// the payload. The details block adds the filtered count, the compression ratio and the
    /// failure count alongside the original count.
    /// </summary>
    private string FormatResponseWithEvents(string aiAnalysis, ServerAnalysisPayload payload)
    {
        var response = new StringBuilder();
        
        // AI Analysis (always expanded - most important)
        response.AppendLine("<details open>");
        response.AppendLine("<summary><strong>Analysis</strong></summary>");
        response.AppendLine();
        response.AppendLine(aiAnalysis);
        response.AppendLine();
        response.AppendLine("</details>");
        response.AppendLine();
        
        // EVIDENCE-BASED REMEDIATION STEPS (add after analysis, before timeline)
        var recommendations = GenerateRemediationSteps(payload);
        if (!string.IsNullOrEmpty(recommendations))
        {
            response.AppendLine("<details open>");
            response.AppendLine("<summary><strong>Recommended Actions</strong></summary>");
            response.AppendLine();
            response.AppendLine(recommendations);
            response.AppendLine("</details>");
            response.AppendLine();
        }
        
        // Event Timeline (collapsed by default - for deep dives)
        response.AppendLine("<details>");
        response.AppendLine("<summary><strong>Event Timeline</strong> (click to expand)</summary>");
        response.AppendLine();
        response.Append(BuildEventTimeline(payload));
        response.AppendLine("</details>");
        response.AppendLine();
        
        // Error Events (auto-expanded if errors exist)
        var errorEvents = GetErrorEvents(payload);
        if (errorEvents.Any())
        {
            response.AppendLine("<details open>");
            response.AppendLine("<summary><strong>Error Events</strong></summary>");
            response.AppendLine();
            foreach (var evt in errorEvents)
            {
                response.AppendLine(FormatEventForDisplay(evt));
            }
            response.AppendLine("</details>");
            response.AppendLine();
        }
        
        // Evidence Section (collapsed)
        response.AppendLine("<details>");
        response.AppendLine("<summary><strong>Analysis Details</strong></summary>");
        response.AppendLine();
        response.AppendLine($"- **Events Analyzed:** {payload.Statistics?.OriginalEventCount:N0} -> {payload.Statistics?.FilteredEventCount:N0}");
        response.AppendLine($"- **Compression Ratio:** {payload.Statistics?.CompressionRatio:F1}x");
        response.AppendLine($"- **Time Range:** {payload.PreprocessedData?.EventSummary.TimeSpan.TotalSeconds:F2}s");
        response.AppendLine($"- **Failures Detected:** {payload.PreprocessedData?.EventSummary.FailureCount}");
        // Local confidence is listed only when it is positive. A null LocalCorrelation makes the
        // comparison false, so the line is dropped rather than printed empty.
        if (payload.LocalCorrelation?.ConfidenceScore > 0)
        {
            response.AppendLine($"- **Local Confidence:** {payload.LocalCorrelation.ConfidenceScore:P0}");
        }
        response.AppendLine($"- **Data Quality:** {payload.AIContext?.DataQuality?.Quality}");
        response.AppendLine("</details>");
        
        return response.ToString();
    }

    /// <summary>
    /// Renders clusters in time order, each with an offset from the earliest event of the first
    /// cluster that has events. For example, a cluster starting at 10:00:00.250 after a base of
    /// 10:00:00.000 prints "[+250ms]".
    /// </summary>
    private string BuildEventTimeline(ServerAnalysisPayload payload)
    {
        var timeline = new StringBuilder();
        // A missing PreprocessedData is treated like an empty cluster list, so the placeholder
        // text is returned instead of an empty section.
        var clusters = payload.PreprocessedData?.Clusters ?? new List<CompressedCluster>();
        
        if (!clusters.Any())
        {
            return "*No timeline data available*";
        }

        DateTime? baseTime = null;
        
        // Clusters without key events sort last through DateTime.MaxValue and are then skipped by
        // the check below, so they never set the base time.
        foreach (var cluster in clusters.OrderBy(c => c.KeyEvents.Any() ? c.KeyEvents.Min(e => e.Timestamp) : DateTime.MaxValue))
        {
            if (cluster.KeyEvents.Any())
            {
                var firstEvent = cluster.KeyEvents.OrderBy(e => e.Timestamp).First();
                
                if (!baseTime.HasValue)
                {
                    baseTime = firstEvent.Timestamp;
                }
                
                // The first rendered cluster always shows +0ms because it supplies the base time,
                // and later clusters are non-negative because of the sort.
                var relativeMs = (firstEvent.Timestamp - baseTime.Value).TotalMilliseconds;
                
                var clusterIcon = cluster.Type switch
                {
                    ClusterType.Trigger => "[TRIGGER]",
                    ClusterType.Failure => "[FAILURE]",
                    ClusterType.Dependency => "[DEPENDENCY]",
                    ClusterType.Network => "[NETWORK]",
                    ClusterType.Config => "[CONFIG]",
                    ClusterType.Process => "[PROCESS]",
                    _ => "[EVENT]"
                };
                
                // The type switch maps each known ClusterType to a bracketed tag, and any other
                // value falls back to "[EVENT]".
                timeline.AppendLine($"**[+{relativeMs:F0}ms] {clusterIcon} {cluster.Name}**");
                
                // Show first 3 key events from this cluster
                foreach (var evt in cluster.KeyEvents.Take(3))
                {
                    timeline.AppendLine(FormatEventForDisplay(evt, indent: true));
                }
                
                // At most three events are printed in stored order, not sorted by time, and the
                // rest are summarised. For example, 5 key events print 3 lines plus "... and 2
                // more events".
                if (cluster.KeyEvents.Count > 3)
                {
                    timeline.AppendLine($"    *... and {cluster.KeyEvents.Count - 3} more events*");
                }
                
                timeline.AppendLine();
            }
        }
        
        return timeline.ToString();
    }

    /// <summary>
    /// Produces one Markdown line per event. Any Result other than exactly "SUCCESS" is tagged
    /// [FAIL] and has the result appended in bold, so the comparison is case-sensitive.
    /// </summary>
    private string FormatEventForDisplay(CompressedEvent evt, bool indent = false)
    {
        var prefix = indent ? "    " : "";
        var statusIcon = evt.Result == "SUCCESS" ? "[OK]" : "[FAIL]";
        // Path.GetFileName returns null for a null path, so the chain ends in an empty string and
        // the file part is then omitted below.
        var fileName = Path.GetFileName(evt.Path) ?? evt.Path ?? "";
        // Names longer than 18 characters are cut to 15 plus "...", keeping every shown name at
        // most 18 characters. For example, a 20-character name prints its first 15 characters
        // followed by "...". A null name shows as "unknown".
        var processName = evt.ProcessName?.Length > 18 
            ? evt.ProcessName.Substring(0, 15) + "..."
            : evt.ProcessName ?? "unknown";
        
        var line = $"{prefix}`{evt.Timestamp:HH:mm:ss.fff}` {statusIcon} **{processName}** - {evt.Operation}";
        
        if (!string.IsNullOrEmpty(fileName))
        {
            line += $" - `{fileName}`";
        }
        
        if (evt.Result != "SUCCESS")
        {
            line += $" -> **{evt.Result}**";
        }
        
        return line;
    }

    /// <summary>
    /// Only the first cluster of type Failure counts; any later Failure clusters are ignored by
    /// both the error section and the remediation logic.
    /// </summary>
    private List<CompressedEvent> GetErrorEvents(ServerAnalysisPayload payload)
    {
        return payload.PreprocessedData?.Clusters
            .FirstOrDefault(c => c.Type == ClusterType.Failure)?.KeyEvents
            ?? new List<CompressedEvent>();
    }

    /// <summary>
    /// Gathers up to two trigger events, every failure key event and the first process event, each
    /// from the first cluster of its type. The result is then re-sorted by timestamp into one
    /// chronological list.
    /// </summary>
    private List<CompressedEvent> GetCriticalEvents(ServerAnalysisPayload payload)
    {
        var criticalEvents = new List<CompressedEvent>();
        
        // Start/End events
        var start = payload.PreprocessedData?.Clusters
            .FirstOrDefault(c => c.Type == ClusterType.Trigger);
        if (start != null)
        {
            criticalEvents.AddRange(start.KeyEvents.Take(2));
        }
        
        // Failures
        var failure = payload.PreprocessedData?.Clusters
            .FirstOrDefault(c => c.Type == ClusterType.Failure);
        if (failure != null)
        {
            criticalEvents.AddRange(failure.KeyEvents);
        }
        
        // Process launches (important for root cause)
        var process = payload.PreprocessedData?.Clusters
            .FirstOrDefault(c => c.Type == ClusterType.Process);
        if (process != null && process.KeyEvents.Any())
        {
            criticalEvents.Add(process.KeyEvents.First());
        }
        
        return criticalEvents
            .OrderBy(e => e.Timestamp)
            .ToList();
    }

    // ====================================================================
    // EVIDENCE-BASED REMEDIATION SYSTEM
    // ====================================================================
    
    /// <summary>
    /// Generates evidence-based remediation steps by cross-referencing detected errors
    /// Returns safe, actionable recommendations with user consent requirements
    /// </summary>
    private string GenerateRemediationSteps(ServerAnalysisPayload payload)
    {
        // Uses the same failure list as the error section, so remediation steps only ever reflect
        // events that the report also displays.
        var recommendations = new StringBuilder();
        var errorEvents = GetErrorEvents(payload);
        
        // An empty return makes both formatters drop the whole Recommended Actions block.
        if (!errorEvents.Any())
        {
            return string.Empty; // No errors = no remediation needed
        }
        
        // Group errors by type for targeted remediation
        var remediationSteps = AnalyzeErrorPatterns(errorEvents, payload);
        
        // Failures may match none of the patterns, for example an unrecognised result code on a
        // non-DLL, non-registry path; this also yields an empty section.
        if (!remediationSteps.Any())
        {
            return string.Empty; // No specific remediation available
        }
        
        // Steps are numbered from 1 in the fixed order the patterns are checked, not by severity
        // or time.
        int stepNumber = 1;
        foreach (var step in remediationSteps)
        {
            recommendations.AppendLine($"**Step {stepNumber}: {step.Title}**");
            recommendations.AppendLine();
            recommendations.AppendLine(step.Description);
            recommendations.AppendLine();
            
            if (step.Commands.Any())
            {
                recommendations.AppendLine("```");
                foreach (var command in step.Commands)
                {
                    recommendations.AppendLine(command);
                }
                recommendations.AppendLine("```");
                recommendations.AppendLine();
            }
            
            if (!string.IsNullOrEmpty(step.Verification))
            {
                recommendations.AppendLine($"*Verification:* {step.Verification}");
                recommendations.AppendLine();
            }
            
            if (!string.IsNullOrEmpty(step.Rollback))
            {
                recommendations.AppendLine($"*Rollback if needed:* {step.Rollback}");
                recommendations.AppendLine();
            }
            
            stepNumber++;
        }
        
        // The safety note is added once, after all steps, and only when at least one step was
        // produced.
        recommendations.AppendLine("---");
        recommendations.AppendLine();
        recommendations.AppendLine("**Safety Note:** Test each step and verify the issue is resolved before proceeding to the next. ");
        recommendations.AppendLine("If any step makes the situation worse, use the rollback instruction for that step.");
        
        return recommendations.ToString();
    }
    
    /// <summary>
    /// Analyzes error patterns and generates specific remediation steps based on evidence
    /// </summary>
    private List<RemediationPattern> AnalyzeErrorPatterns(List<CompressedEvent> errors, ServerAnalysisPayload payload)
    {
        // Runs seven independent checks in a fixed order, each adding at most one step. One event
        // can therefore trigger several steps; for example, a .dll path with a NOT_FOUND result
        // adds both the missing-file step and the DLL step.
        var patterns = new List<RemediationPattern>();
        
        // Pattern 1: ACCESS DENIED errors
        if (errors.Any(e => e.Result.Contains("ACCESS_DENIED", StringComparison.OrdinalIgnoreCase) || 
                           e.Result.Contains("ACCESS DENIED", StringComparison.OrdinalIgnoreCase)))
        {
            // The commands are built for the first event whose result contains "ACCESS", with the
            // path quoted so that paths containing spaces stay one argument.
            var accessError = errors.First(e => e.Result.Contains("ACCESS", StringComparison.OrdinalIgnoreCase));
            var fileName = Path.GetFileName(accessError.Path) ?? accessError.Path;
            
            patterns.Add(new RemediationPattern
            {
                Title = "Resolve Access Permission Issue",
                Description = $"The application was denied access to `{fileName}`. This is typically caused by insufficient permissions or security software blocking access.",
                Commands = new List<string>
                {
                    "# Check current file permissions",
                    $"icacls \"{accessError.Path}\"",
                    "",
                    "# Grant current user full control (if you own the file)",
                    $"icacls \"{accessError.Path}\" /grant %USERNAME%:F",
                    "",
                    "# Or run application as Administrator (right-click > Run as Administrator)"
                },
                Verification = "Run the application again and verify the access denied error no longer appears.",
                Rollback = $"To revert permissions: `icacls \"{accessError.Path}\" /reset`"
            });
        }
        
        // Pattern 2: FILE NOT FOUND errors
        if (errors.Any(e => e.Result.Contains("NOT_FOUND", StringComparison.OrdinalIgnoreCase) || 
                           e.Result.Contains("NOT FOUND", StringComparison.OrdinalIgnoreCase)))
        {
            // This uses the same two substrings as the check above, so the chosen event is always
            // one that satisfied that check.
            var notFoundError = errors.First(e => e.Result.Contains("NOT_FOUND", StringComparison.OrdinalIgnoreCase) || 
                                                  e.Result.Contains("NOT FOUND", StringComparison.OrdinalIgnoreCase));
            var fileName = Path.GetFileName(notFoundError.Path) ?? notFoundError.Path;
            
            patterns.Add(new RemediationPattern
            {
                Title = "Locate or Restore Missing File",
                Description = $"The file `{fileName}` could not be found. This may indicate a broken installation, deleted file, or incorrect path.",
                Commands = new List<string>
                {
                    "# Search for the file in common locations",
                    $"dir /s /b C:\\{fileName}",
                    "",
                    "# Check if application needs repair",
                    "# Go to Settings > Apps > [Application Name] > Modify/Repair",
                    "",
                    "# Or reinstall the application to restore missing files"
                },
                Verification = "Verify the file exists at the expected location before running the application again.",
                Rollback = "If repair/reinstall causes issues, use Windows System Restore to revert to a previous state."
            });
        }
        
        // Pattern 3: SHARING VIOLATION errors
        if (errors.Any(e => e.Result.Contains("SHARING_VIOLATION", StringComparison.OrdinalIgnoreCase) || 
                           e.Result.Contains("SHARING VIOLATION", StringComparison.OrdinalIgnoreCase)))
        {
            var sharingError = errors.First(e => e.Result.Contains("SHARING", StringComparison.OrdinalIgnoreCase));
            var fileName = Path.GetFileName(sharingError.Path) ?? sharingError.Path;
            
            patterns.Add(new RemediationPattern
            {
                Title = "Release File Lock",
                Description = $"Another process has locked `{fileName}`. Close applications that might be using this file.",
                Commands = new List<string>
                {
                    "# Find which process has the file open",
                    "# Download Handle.exe from Sysinternals",
                    $"handle.exe \"{fileName}\"",
                    "",
                    "# Or use Resource Monitor",
                    "# 1. Open Resource Monitor (resmon.exe)",
                    "# 2. Go to CPU tab > Associated Handles",
                    $"# 3. Search for: {fileName}",
                    "",
                    "# Close the application holding the lock, then retry"
                },
                Verification = "Verify the file is no longer locked before attempting the operation again.",
                Rollback = "If you closed the wrong application, simply restart it."
            });
        }
        
        // Pattern 4: DLL LOAD failures
        var dllErrors = errors.Where(e => e.Path?.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) == true &&
                                         e.Result != "SUCCESS").ToList();
        // DLL failures are recognised by the path extension rather than the result text, and any
        // non-"SUCCESS" result counts.
        if (dllErrors.Any())
        {
            var dllName = Path.GetFileName(dllErrors.First().Path);
            
            patterns.Add(new RemediationPattern
            {
                Title = "Fix Missing or Corrupted DLL",
                Description = $"Failed to load `{dllName}`. This may be caused by missing dependencies, corrupted files, or antivirus interference.",
                Commands = new List<string>
                {
                    "# Option 1: Repair the application",
                    "# Settings > Apps > [Application] > Modify > Repair",
                    "",
                    "# Option 2: Check Windows System Files",
                    "sfc /scannow",
                    "",
                    "# Option 3: Reinstall Visual C++ Redistributables",
                    "# Download from: https://learn.microsoft.com/cpp/windows/latest-supported-vc-redist",
                    "",
                    "# Option 4: Temporarily disable antivirus and test",
                    "# (Remember to re-enable it after testing)"
                },
                Verification = "Run the application again. The DLL should load without errors.",
                Rollback = "If repair/reinstall causes issues, reinstall the application from original installation media."
            });
        }
        
        // Pattern 5: TIMEOUT errors
        if (errors.Any(e => e.Result.Contains("TIMEOUT", StringComparison.OrdinalIgnoreCase) || 
                           e.Result.Contains("TIME_OUT", StringComparison.OrdinalIgnoreCase)))
        {
            // The timeout step holds only generic diagnostics and needs no path, so no particular
            // event is picked.
            patterns.Add(new RemediationPattern
            {
                Title = "Resolve Timeout Issue",
                Description = "Operation timed out. This is often caused by network issues, slow disk I/O, or system resource constraints.",
                Commands = new List<string>
                {
                    "# Check network connectivity (if network operation)",
                    "ping google.com",
                    "",
                    "# Check disk performance",
                    "# Open Task Manager > Performance > Disk",
                    "# Look for 100% disk usage",
                    "",
                    "# Check system resources",
                    "# Task Manager > Performance",
                    "# Verify CPU and Memory are not maxed out",
                    "",
                    "# Increase timeout value in application settings (if available)"
                },
                Verification = "Monitor system resources and retry the operation during lower system load.",
                Rollback = "If you modified timeout settings, restore original values in application configuration."
            });
        }
        
        // Pattern 6: REGISTRY errors
        var registryErrors = errors.Where(e => e.Path?.StartsWith("HKEY_", StringComparison.OrdinalIgnoreCase) == true ||
                                               e.Path?.Contains("\\Registry\\", StringComparison.OrdinalIgnoreCase) == true).ToList();
        // Registry failures are recognised from the path shape alone, either an HKEY_ prefix or a
        // \Registry\ segment, and the first match's full path is shown.
        if (registryErrors.Any())
        {
            var regPath = registryErrors.First().Path;
            
            patterns.Add(new RemediationPattern
            {
                Title = "Fix Registry Issue",
                Description = $"Registry operation failed on `{regPath}`. This may require registry repair or permission adjustment.",
                Commands = new List<string>
                {
                    "# CAUTION: Always backup registry before making changes",
                    "# Create restore point first:",
                    "# Settings > System > About > System Protection > Create",
                    "",
                    "# Check registry permissions (run regedit.exe as Administrator)",
                    "# Navigate to the key and verify current user has read access",
                    "",
                    "# Repair registry from Command Prompt (Admin):",
                    "sfc /scannow",
                    "DISM /Online /Cleanup-Image /RestoreHealth"
                },
                Verification = "Run the application and verify registry access is restored.",
                Rollback = "Use System Restore to revert: `rstrui.exe` or restore from the backup created before changes."
            });
        }
        
        // Pattern 7: NETWORK errors
        if (errors.Any(e => e.Type.Contains("Network", StringComparison.OrdinalIgnoreCase) ||
                           e.Path?.StartsWith("http://", StringComparison.OrdinalIgnoreCase) == true ||
                           e.Path?.StartsWith("https://", StringComparison.OrdinalIgnoreCase) == true))
        {
            // This matches on the event Type containing "Network", or on an http/https path,
            // regardless of the result text.
            patterns.Add(new RemediationPattern
            {
                Title = "Resolve Network Connectivity Issue",
                Description = "Network operation failed. Check firewall, proxy settings, and internet connectivity.",
                Commands = new List<string>
                {
                    "# Test basic connectivity",
                    "ping 8.8.8.8",
                    "ping google.com",
                    "",
                    "# Check DNS resolution",
                    "nslookup google.com",
                    "",
                    "# Flush DNS cache",
                    "ipconfig /flushdns",
                    "",
                    "# Reset network stack",
                    "netsh winsock reset",
                    "netsh int ip reset",
                    "",
                    "# Check Windows Firewall",
                    "# Settings > Update & Security > Windows Security > Firewall & network protection"
                },
                Verification = "Verify network connectivity is restored, then retry the application.",
                Rollback = "If network reset causes issues: restart computer to restore previous network state."
            });
        }
        
        // An empty list is valid here; GenerateRemediationSteps turns it into no section at all.
        return patterns;
    }
    
    /// <summary>
    /// Represents a specific remediation pattern with safe, evidence-based commands
    /// </summary>
    private class RemediationPattern
    {
        /// <summary>
        /// Empty-string and empty-list defaults let GenerateRemediationSteps skip the command,
        /// verification and rollback parts by checking for emptiness instead of null.
        /// </summary>
        public string Title { get; set; } = "";
        public string Description { get; set; } = "";
        public List<string> Commands { get; set; } = new();
        public string Verification { get; set; } = "";
        public string Rollback { get; set; } = "";
    }
}
