namespace ETDucky.Core.Models;

/// <summary>
/// One captured system event, as the capture maps it from a raw ETW event.
/// </summary>
public class SystemEvent
{
    public DateTime Timestamp { get; set; }
    public EventType Type { get; set; }
    public string? ProviderName { get; set; }
    public string? ProcessName { get; set; }
    public int ProcessId { get; set; }
    public string? Operation { get; set; }
    public string? Path { get; set; }
    public string? Result { get; set; }
    public string? Details { get; set; }

    /// <summary>Duration in milliseconds; 0 when the event has none.</summary>
    public double Duration { get; set; }

    public string? DestinationIP { get; set; }
    public int? DestinationPort { get; set; }
}

public enum EventType
{
    FileSystem,
    Registry,
    Process,
    Network,
}
