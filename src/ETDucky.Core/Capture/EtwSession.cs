using ETDucky.Core.Capture.Dynamic;
using ETDucky.Core.Capture.Profiles;
using Microsoft.Diagnostics.Tracing.Session;

namespace ETDucky.Core.Capture;

/// <summary>
/// The thin part of the capture that talks to the operating system: opens a real-time ETW session,
/// enables providers in it and hands every raw event to the capture. On Windows this is a
/// TraceEvent session; elsewhere the ETW stand-in (stubs/EtwSession) yields the same raw events
/// from the machine's own activity.
/// </summary>
public abstract class EtwSession : IDisposable
{
    public static EtwSession Open(string sessionName) =>
        OperatingSystem.IsWindows() ? new TraceEventEtwSession(sessionName) : new LocalActivitySession();

    /// <summary>The providers registered on this machine (what a session can enable).</summary>
    public static IEnumerable<Guid> GetPublishedProviders() =>
        OperatingSystem.IsWindows() ? TraceEventProviders.GetPublishedProviders() : LocalActivitySession.PublishedProviders;

    /// <summary>Must come before any other provider is enabled.</summary>
    public abstract void EnableKernelProvider(KernelProviderConfig kernel);
    public abstract void EnableProvider(ProviderSpec provider);
    public abstract void DisableProvider(Guid providerGuid);

    /// <summary>Starts delivering raw events to <paramref name="onEvent"/> on a background thread, until disposed.</summary>
    public abstract void Start(Action<RawEtwEvent> onEvent);

    public abstract void Dispose();
}
