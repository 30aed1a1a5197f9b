namespace ETDucky.Core.Analysis;

/// <summary>
/// What local preprocessing hands to the server AI (the body of POST /api/analyze/enhanced): the
/// user's question, statistics, the local correlation, the compressed event clusters and notes on
/// the quality of the data.
/// </summary>
public class ServerAnalysisPayload
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public string UserQuestion { get; set; } = string.Empty;
    public AnalysisStatistics? Statistics { get; set; }
    public LocalCorrelationResult? LocalCorrelation { get; set; }
    public PreprocessedData? PreprocessedData { get; set; }
    public AIContext? AIContext { get; set; }
}

public class AnalysisStatistics
{
    public int OriginalEventCount { get; set; }
    public int FilteredEventCount { get; set; }
    /// <summary>Original events per kept key event, e.g. 120 events kept as 12 gives 10.</summary>
    public double CompressionRatio { get; set; }
}

public class LocalCorrelationResult
{
    /// <summary>0..1; how strongly the evidence points at the root cause.</summary>
    public double ConfidenceScore { get; set; }
    public RootCauseAnalysis? Analysis { get; set; }
}

public class RootCauseAnalysis
{
    public string? RootCause { get; set; }
    /// <summary>Evidence the correlation looked for and did not find.</summary>
    public List<string> Missing { get; set; } = new();
}

public class PreprocessedData
{
    public EventSummary EventSummary { get; set; } = new();
    public List<CompressedCluster> Clusters { get; set; } = new();
}

public class EventSummary
{
    public TimeSpan TimeSpan { get; set; }
    public int FailureCount { get; set; }
}

public class AIContext
{
    public DataQuality? DataQuality { get; set; }
}

public class DataQuality
{
    public string Quality { get; set; } = string.Empty;
}

public class CompressedCluster
{
    public string Name { get; set; } = string.Empty;
    public ClusterType Type { get; set; }
    public List<CompressedEvent> KeyEvents { get; set; } = new();
}

public enum ClusterType
{
    Trigger,
    Failure,
    Dependency,
    Network,
    Config,
    Process,
}

public class CompressedEvent
{
    public DateTime Timestamp { get; set; }
    public string Type { get; set; } = string.Empty;
    public string? ProcessName { get; set; }
    public string? Operation { get; set; }
    public string? Path { get; set; }
    public string Result { get; set; } = string.Empty;
}
