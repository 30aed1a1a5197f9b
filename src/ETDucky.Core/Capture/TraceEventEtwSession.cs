/*
 * Runs one named real-time ETW session and feeds its events to a callback as RawEtwEvent records.
 * The enable methods configure the session before Start. Start attaches one conversion delegate to
 * both the kernel parser and the dynamic parser, then pumps the source on a background thread.
 * That thread therefore runs the callback. Dispose stops the session, which ends the pump, then
 * waits for the thread.
 */
using System.Runtime.Versioning;
using ETDucky.Core.Capture.Dynamic;
using ETDucky.Core.Capture.Profiles;
using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Session;

namespace ETDucky.Core.Capture;

/// <summary>A real-time ETW session over TraceEvent (needs administrator rights).</summary>
[SupportedOSPlatform("windows")]
internal sealed class TraceEventEtwSession : EtwSession
{
    /// <summary>Microsoft-Windows-Kernel-Power: power events come from this user-mode provider.</summary>
    private static readonly Guid KernelPowerProvider = new("331c3b3a-2005-44c2-ac5e-77220c37d6b4");

    private readonly TraceEventSession _session;
    private Thread? _thread;

    public TraceEventEtwSession(string sessionName)
    {
        // With StopOnDispose set, disposing the wrapper also stops the operating system's session
        // rather than leaving it running.
        _session = new TraceEventSession(sessionName) { StopOnDispose = true };
    }

    public override void EnableKernelProvider(KernelProviderConfig kernel)
    {
        // Each enabled flag in the config adds kernel keywords. FileSystem adds three: file I/O
        // init, file I/O, and disk file I/O.
        var keywords = KernelTraceEventParser.Keywords.None;
        if (kernel.FileSystem) keywords |= KernelTraceEventParser.Keywords.FileIOInit | KernelTraceEventParser.Keywords.FileIO | KernelTraceEventParser.Keywords.DiskFileIO;
        if (kernel.Registry) keywords |= KernelTraceEventParser.Keywords.Registry;
        if (kernel.Process) keywords |= KernelTraceEventParser.Keywords.Process;
        if (kernel.Network) keywords |= KernelTraceEventParser.Keywords.NetworkTCPIP;
        if (kernel.Memory) keywords |= KernelTraceEventParser.Keywords.MemoryHardFaults;
        if (kernel.Disk) keywords |= KernelTraceEventParser.Keywords.DiskIO;
        if (kernel.Thread) keywords |= KernelTraceEventParser.Keywords.Thread;
        if (kernel.ImageLoad) keywords |= KernelTraceEventParser.Keywords.ImageLoad;
        if (kernel.ContextSwitch) keywords |= KernelTraceEventParser.Keywords.ContextSwitch;
        if (kernel.SystemCall) keywords |= KernelTraceEventParser.Keywords.SystemCall;
        // The kernel provider is enabled only when at least one keyword was chosen.
        if (keywords != KernelTraceEventParser.Keywords.None) _session.EnableKernelProvider(keywords);
        // Power events come from a separate user-mode provider at Informational level, so Power
        // works even when no kernel keyword is set.
        if (kernel.Power) _session.EnableProvider(KernelPowerProvider, TraceEventLevel.Informational);
    }

    public override void EnableProvider(ProviderSpec provider) =>
        _session.EnableProvider(provider.Guid, provider.Level, provider.KeywordsAny);

    public override void DisableProvider(Guid providerGuid) => _session.DisableProvider(providerGuid);

    public override void Start(Action<RawEtwEvent> onEvent)
    {
        var source = _session.Source;
        // One delegate serves both parsers, and every event is converted before onEvent sees it.
        Action<TraceEvent> deliver = e => onEvent(ToRaw(e));
        source.Kernel.All += deliver;
        source.Dynamic.All += deliver; // manifest-registered and EventSource providers
        // Process() blocks until the session stops. The thread is a background thread, so it does
        // not keep the application alive.
        _thread = new Thread(() => source.Process()) { IsBackground = true, Name = "ETW " + _session.SessionName };
        _thread.Start();
    }

    private static RawEtwEvent ToRaw(TraceEvent e)
    {
        var payload = new Dictionary<string, object?>(e.PayloadNames.Length);
        // Payload values are keyed by field name; a repeated name keeps the last value.
        for (var i = 0; i < e.PayloadNames.Length; i++) payload[e.PayloadNames[i]] = e.PayloadValue(i);
        // Classic kernel events have no manifest ID and report 0xFFFF here.
        return new RawEtwEvent(e.ProviderGuid, e.ProviderName, (int)e.ID, e.TaskName, e.OpcodeName,
            e.TimeStamp, e.ProcessID, e.ProcessName, payload);
    }

    public override void Dispose()
    {
        // Disposing first makes Process() return; the join then waits at most five seconds and
        // returns quietly if the thread is still running.
        _session.Dispose();
        _thread?.Join(TimeSpan.FromSeconds(5));
    }
}
