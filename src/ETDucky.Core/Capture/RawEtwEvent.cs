namespace ETDucky.Core.Capture;

/// <summary>
/// One event as an ETW session delivers it, before the capture maps it: the provider, the event's
/// identity (ID, task and opcode names as TraceEvent decodes them), the process it is charged to
/// and its payload fields by name (e.g. "FileName", "KeyName", "ProcessID", "daddr").
/// </summary>
public sealed record RawEtwEvent(
    Guid ProviderGuid,
    string ProviderName,
    int EventId,
    string? TaskName,
    string? OpcodeName,
    DateTime Timestamp,
    int ProcessId,
    string? ProcessName,
    IReadOnlyDictionary<string, object?> Payload)
{
    /// <summary>The NT kernel logger's provider (FileIO, Registry, Process, TcpIp, ... events).</summary>
    public static readonly Guid KernelProviderGuid = new("9e814aad-3204-11d2-9a82-006008a86939");
    public const string KernelProviderName = "Windows Kernel";

    /// <summary>Classic kernel events have no manifest event ID; TraceEvent reports them all as 0xFFFF.</summary>
    public const int ClassicEventId = 0xFFFF;
}
