using ETDucky.Core.Capture.Dynamic;
using Serilog;

namespace ETDucky.Core.Capture.Profiles;

/// <summary>
/// One capture beside the running program: a session with a catalog profile's providers for a set
/// time, whose events are counted by provider and event.
/// </summary>
public static class SidecarProfileSession
{
    /// <summary>Captures for <paramref name="duration"/>; a failed start or a cancel throws, and the session is always stopped.</summary>
    public static async Task<SidecarProfileResult> RunAsync(CaptureProfile profile, TimeSpan duration, ILogger logger, CancellationToken ct)
    {
        var startedAtUtc = DateTime.UtcNow;
        var engine = new WindowsDynamicCaptureEngine(logger);
        await engine.StartAsync(profile, ct);
        try
        {
            await Task.Delay(duration, ct);
        }
        finally
        {
            await engine.StopAsync(CancellationToken.None);
        }
        var snapshot = engine.GetEvidenceSnapshot();
        return new SidecarProfileResult
        {
            ProfileId = profile.Id,
            ProfileName = profile.Name,
            StartedAtUtc = startedAtUtc,
            Duration = DateTime.UtcNow - startedAtUtc,
            TotalEvents = snapshot.TotalEvents,
            Breakdown = snapshot.Breakdown.Select(b => new SidecarEventBucket(b.ProviderName, b.EventId, b.TaskName, b.Opcode, b.Count)).ToList(),
        };
    }
}

public sealed class SidecarProfileResult
{
    public string ProfileId { get; set; } = string.Empty;
    public string ProfileName { get; set; } = string.Empty;
    public DateTime StartedAtUtc { get; set; }
    public TimeSpan Duration { get; set; }
    public long TotalEvents { get; set; }
    /// <summary>Event counts by kind, the most frequent first.</summary>
    public IReadOnlyList<SidecarEventBucket> Breakdown { get; set; } = Array.Empty<SidecarEventBucket>();
    public string? Error { get; set; }
}

public sealed record SidecarEventBucket(string ProviderName, int EventId, string? TaskName, string? Opcode, long Count);
