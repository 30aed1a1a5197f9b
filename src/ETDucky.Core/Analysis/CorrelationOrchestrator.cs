/*
 * Turns a list of captured events into the payload for server analysis. The events are sorted by
 * time once, and that ordered list feeds three independent steps: failure filtering, clustering,
 * and correlation. Clustering builds a start-and-end cluster plus one cluster per classification,
 * with repeated operations collapsed. Correlation turns the failures into a root-cause sentence, a
 * list of missing evidence and a clamped confidence. Compression statistics and a data-quality
 * rating come from the same list. Apart from the logger the class keeps no state, and every helper
 * works only on its arguments.
 */
using System.Text.RegularExpressions;
using ETDucky.Core.Models;
using Serilog;

namespace ETDucky.Core.Analysis;

/// <summary>
/// Local preprocessing before the server AI sees anything: sorts the captured events into clusters
/// (failures, process activity, network, configuration, file dependencies, and the window's start
/// and end), compresses each cluster to its distinct operations, counts the failures and correlates
/// them into a root-cause candidate with a confidence taken from the evidence.
/// </summary>
public class CorrelationOrchestrator
{
    /// <summary>Distinct operations kept per cluster; the rest are counted in the cluster name.</summary>
    private const int MaxKeyEventsPerCluster = 25;

    /// <summary>
    /// A file event whose path ends in one of these extensions (any case) is sorted into the Config
    /// cluster instead of the Dependency cluster.
    /// </summary>
    private static readonly string[] ConfigExtensions = { ".config", ".ini", ".json", ".xml", ".yaml", ".yml", ".reg", ".cfg" };

    private readonly ILogger _logger;

    public CorrelationOrchestrator(ILogger logger)
    {
        _logger = logger.ForContext<CorrelationOrchestrator>();
    }

    /// <summary>
    /// The grouping and sorting run on the thread pool, and the passed list is read there, so the
    /// caller should not change it until the task completes.
    /// </summary>
    public Task<ServerAnalysisPayload> PrepareForServerAsync(string userQuestion, List<SystemEvent> events)
    {
        return Task.Run(() => Prepare(userQuestion, events));
    }

    private ServerAnalysisPayload Prepare(string userQuestion, List<SystemEvent> events)
    {
        // An empty capture returns Success false with no statistics, clusters or correlation;
        // later steps index the first and last event and need at least one.
        if (events.Count == 0)
        {
            return new ServerAnalysisPayload
            {
                Success = false,
                UserQuestion = userQuestion,
                ErrorMessage = "No events to analyze. Start monitoring, reproduce the problem, then ask again."
            };
        }

        // The time order set here is relied on later: for the first and last events, for each
        // group's first member being its earliest, and for tie-breaking by timestamp.
        var ordered = events.OrderBy(e => e.Timestamp).ToList();
        var failures = ordered.Where(IsFailure).ToList();
        var clusters = BuildClusters(ordered);
        // The trigger cluster repeats events held by the others.
        var kept = clusters.Where(c => c.Type != ClusterType.Trigger).Sum(c => c.KeyEvents.Count);
        var correlation = Correlate(userQuestion, ordered, failures);

        _logger.Debug("Correlated {Count} events: {Failures} failures, {Clusters} clusters, confidence {Confidence:P0}",
            ordered.Count, failures.Count, clusters.Count, correlation.ConfidenceScore);

        return new ServerAnalysisPayload
        {
            Success = true,
            UserQuestion = userQuestion,
            Statistics = new AnalysisStatistics
            {
                OriginalEventCount = ordered.Count,
                FilteredEventCount = kept,
                CompressionRatio = ordered.Count / (double)Math.Max(1, kept)
            },
            LocalCorrelation = correlation,
            PreprocessedData = new PreprocessedData
            {
                EventSummary = new EventSummary
                {
                    TimeSpan = ordered[^1].Timestamp - ordered[0].Timestamp,
                    FailureCount = failures.Count
                },
                Clusters = clusters
            },
            AIContext = new AIContext { DataQuality = new DataQuality { Quality = RateQuality(ordered) } }
        };
    }

    /// <summary>An event fails when it reports a result other than SUCCESS.</summary>
    public static bool IsFailure(SystemEvent e) =>
        !string.IsNullOrWhiteSpace(e.Result) && !e.Result.Equals("SUCCESS", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Failure takes precedence over event type, so a failed registry write lands in Failure, not
    /// Config. Registry events always go to Config. Any type other than Process, Network or
    /// Registry goes to Config when its path has a listed extension and to Dependency otherwise,
    /// including events with no path.
    /// </summary>
    private static ClusterType Classify(SystemEvent e)
    {
        if (IsFailure(e)) return ClusterType.Failure;
        return e.Type switch
        {
            EventType.Process => ClusterType.Process,
            EventType.Network => ClusterType.Network,
            EventType.Registry => ClusterType.Config,
            _ when ConfigExtensions.Contains(System.IO.Path.GetExtension(e.Path ?? ""), StringComparer.OrdinalIgnoreCase) => ClusterType.Config,
            _ => ClusterType.Dependency
        };
    }

    private static List<CompressedCluster> BuildClusters(List<SystemEvent> ordered)
    {
        var clusters = new List<CompressedCluster>
        {
            // The window's first and last events frame the timeline.
            new()
            {
                Name = "Capture start and end",
                Type = ClusterType.Trigger,
                KeyEvents = ordered.Take(1).Concat(ordered.Skip(1).TakeLast(1)).Select(Compress).ToList()
            }
        };

        // The groups follow the enum order, so after the start-and-end cluster the order is
        // Failure, Dependency, Network, Config, Process, and empty kinds are left out.
        foreach (var group in ordered.GroupBy(Classify).OrderBy(g => g.Key))
        {
            // Events count as the same operation when process, operation, target and result match
            // after trimming and lowercasing. The first member is kept as the representative and
            // is the earliest occurrence.
            var distinct = group
                .GroupBy(e => (Key(e.ProcessName), Key(e.Operation), Key(Target(e)), Key(e.Result)))
                .Select(g => (First: g.First(), Count: g.Count()))
                .ToList();
            // Failures lead with the most repeated operation; the other clusters keep time order.
            if (group.Key == ClusterType.Failure)
            {
                distinct = distinct.OrderByDescending(d => d.Count).ThenBy(d => d.First.Timestamp).ToList();
            }

            var count = group.Count();
            var name = $"{Label(group.Key)} ({count} event{(count == 1 ? "" : "s")}, {distinct.Count} distinct)";
            if (group.Key == ClusterType.Failure)
            {
                // Result is never blank here, since only events with a non-blank result are
                // failures. Example suffix: ": ACCESS DENIED x5, NAME NOT FOUND x2", using the
                // first spelling seen for each result.
                name += ": " + string.Join(", ", group.GroupBy(e => e.Result!, StringComparer.OrdinalIgnoreCase)
                    .OrderByDescending(g => g.Count()).Select(g => $"{g.Key} x{g.Count()}"));
            }
            clusters.Add(new CompressedCluster
            {
                Name = name,
                Type = group.Key,
                KeyEvents = distinct.Take(MaxKeyEventsPerCluster).Select(d => Compress(d.First)).ToList()
            });
        }
        return clusters;
    }

    private static LocalCorrelationResult Correlate(string question, List<SystemEvent> ordered, List<SystemEvent> failures)
    {
        var missing = new List<string>();
        // The lowercased question is used both for the missing-evidence keywords and for matching
        // process names and the target's file name.
        var q = question.ToLowerInvariant();
        if (MentionsAny(q, "network", "internet", "connect", "dns", "http", "download", "port", "server") && !ordered.Any(e => e.Type == EventType.Network))
            missing.Add("Network events (none captured)");
        if (MentionsAny(q, "registry", "setting", "policy") && !ordered.Any(e => e.Type == EventType.Registry))
            missing.Add("Registry events (none captured)");
        if (MentionsAny(q, "file", "folder", "open", "save", "disk", "path") && !ordered.Any(e => e.Type == EventType.FileSystem))
            missing.Add("File system events (none captured)");

        // With no failures, no root cause is named, and the note about the missing failure goes
        // first in the list, with a fixed confidence of 0.1.
        if (failures.Count == 0)
        {
            missing.Insert(0, "A failed operation: no captured event reported an error");
            return new LocalCorrelationResult { ConfidenceScore = 0.1, Analysis = new RootCauseAnalysis { Missing = missing } };
        }

        // The target with the most failures is the candidate; ties go to the earliest.
        var dominant = failures
            .GroupBy(e => Key(Target(e) ?? e.Operation ?? e.ProcessName))
            .OrderByDescending(g => g.Count())
            .ThenBy(g => g.First().Timestamp)
            .First()
            .ToList();
        var first = dominant[0];
        var target = Target(first) ?? first.Operation ?? "an unnamed target";
        var processes = dominant.Select(e => e.ProcessName ?? "unknown").Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var results = dominant.GroupBy(e => e.Result!, StringComparer.OrdinalIgnoreCase).Select(g => $"{g.Key} x{g.Count()}");
        var operations = dominant.Select(e => e.Operation).Where(o => !string.IsNullOrEmpty(o)).Distinct(StringComparer.OrdinalIgnoreCase);
        var successesOnTarget = ordered.Count(e => !IsFailure(e) && Key(Target(e) ?? e.Operation ?? e.ProcessName) == Key(target));
        // Any Process-type event from one of the failing processes counts, not only a start event.
        var processStarted = ordered.Any(e => e.Type == EventType.Process && processes.Contains(e.ProcessName ?? "", StringComparer.OrdinalIgnoreCase));

        var rootCause = $"`{string.Join("`, `", processes)}` failed {dominant.Count} time{(dominant.Count == 1 ? "" : "s")} " +
                        $"on `{target}` ({string.Join(", ", operations)}: {string.Join(", ", results)}).";
        if (successesOnTarget > 0)
            rootCause += $" The same target succeeded {successesOnTarget} time{(successesOnTarget == 1 ? "" : "s")}, so the failure is intermittent.";
        var others = failures.Count - dominant.Count;
        if (others > 0)
            rootCause += $" {others} other failure{(others == 1 ? "" : "s")} on other targets.";
        if (!processStarted)
            missing.Add($"Process start of `{processes[0]}` (it was already running when capture began)");

        // Evidence for the candidate: how much of the failure it explains, whether it repeats, and
        // whether the process's start and the user's own words connect to it.
        var confidence = 0.35
                         + 0.3 * dominant.Count / failures.Count
                         + 0.2 * Math.Min(1.0, (dominant.Count - 1) / 2.0)
                         + (processStarted ? 0.1 : 0)
                         + (processes.Any(p => q.Contains(p.ToLowerInvariant())) || q.Contains(System.IO.Path.GetFileName(target).ToLowerInvariant()) ? 0.05 : 0)
                         - (successesOnTarget > 0 ? 0.15 : 0);

        return new LocalCorrelationResult
        {
            ConfidenceScore = Math.Clamp(confidence, 0.05, 0.95),
            Analysis = new RootCauseAnalysis { RootCause = rootCause, Missing = missing }
        };
    }

    private static string RateQuality(List<SystemEvent> ordered)
    {
        var types = ordered.Select(e => e.Type).Distinct().Count();
        var seconds = (ordered[^1].Timestamp - ordered[0].Timestamp).TotalSeconds;
        // Good needs at least 100 events of at least two types. For example, 150 events of one
        // type rate only Fair, and 19 events rate Limited.
        var rating = ordered.Count >= 100 && types >= 2 ? "Good" : ordered.Count >= 20 ? "Fair" : "Limited";
        return $"{rating} ({ordered.Count} events, {types} event type{(types == 1 ? "" : "s")}, {seconds:F1}s)";
    }

    /// <summary>
    /// A blank result becomes SUCCESS, which agrees with IsFailure treating blank results as not
    /// failed.
    /// </summary>
    private static CompressedEvent Compress(SystemEvent e) => new()
    {
        Timestamp = e.Timestamp,
        Type = e.Type.ToString(),
        ProcessName = e.ProcessName,
        Operation = e.Operation,
        Path = Target(e),
        // An event that reports no result reported no failure.
        Result = string.IsNullOrWhiteSpace(e.Result) ? "SUCCESS" : e.Result
    };

    /// <summary>The path an event touched, or for a connection its destination.</summary>
    private static string? Target(SystemEvent e) =>
        !string.IsNullOrEmpty(e.Path) ? e.Path
        : !string.IsNullOrEmpty(e.DestinationIP) ? (e.DestinationPort is int port ? $"{e.DestinationIP}:{port}" : e.DestinationIP)
        : null;

    /// <summary>
    /// Null, empty and whitespace-only values all collapse to the empty key, so such events group
    /// together.
    /// </summary>
    private static string Key(string? value) => value?.Trim().ToLowerInvariant() ?? "";

    /// <summary>
    /// The pattern has a word boundary only at the front, so any word starting with a keyword
    /// matches. For example, "connect" matches "connection" and "port" matches "portal".
    /// </summary>
    private static bool MentionsAny(string question, params string[] words) =>
        Regex.IsMatch(question, $@"\b({string.Join("|", words)})");

    private static string Label(ClusterType type) => type switch
    {
        ClusterType.Failure => "Failed operations",
        ClusterType.Process => "Process activity",
        ClusterType.Network => "Network connections",
        ClusterType.Config => "Registry and configuration",
        ClusterType.Dependency => "File activity",
        _ => type.ToString()
    };
}
