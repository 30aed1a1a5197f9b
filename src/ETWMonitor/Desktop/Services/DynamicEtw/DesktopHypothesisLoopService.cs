/*
 * Runs a bounded series of ETW capture rounds for a reported desktop issue. In each round the
 * profile selector picks a capture profile, the code looks it up in ProfileCatalog, runs it
 * through SidecarProfileSession, and records the result as a round outcome. The loop stops early
 * in three cases: the selector finds no match, it repeats a profile already run in this call, or a
 * capture yields at least 100 events at a confidence of at least 0.5. Unknown profiles and failed
 * captures are recorded and the loop moves on. The outcomes are gathered into an evidence packet
 * that renders itself as Markdown for a prompt.
 */
using System.Runtime.CompilerServices;
using System.Text;
using ETDucky.Core.Capture;
using ETDucky.Core.Capture.Profiles;
using ETDucky.Core.Dynamic;
using Microsoft.Extensions.Logging;
using DesktopProgress = EtwMonitor.Desktop.Services.DynamicEtw.DesktopHypothesisLoopProgress;

namespace EtwMonitor.Desktop.Services.DynamicEtw;

/// <summary>
/// The set of profiles already run lives inside each RunAsync call, so separate calls do not share
/// it.
/// </summary>
public sealed class DesktopHypothesisLoopService
{
    private const int DefaultMaxRounds = 5;
    /// <summary>
    /// Upper bound that applies even when the request asks for more; for example, a MaxRounds of 25
    /// yields at most 10 rounds.
    /// </summary>
    private const int HardCeilingMaxRounds = 10;

    private readonly IProfileSelector _profileSelector; private readonly ILogger<DesktopHypothesisLoopService> _logger;
    private readonly Serilog.ILogger _serilog;

    public DesktopHypothesisLoopService(IProfileSelector profileSelector, ILogger<DesktopHypothesisLoopService> logger)
    {
        _profileSelector = profileSelector ?? throw new ArgumentNullException(nameof(profileSelector));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // This Serilog logger is handed to the sidecar session, while the Microsoft logger carries
        // the loop's own messages.
        _serilog = Serilog.Log.ForContext<DesktopHypothesisLoopService>();
    }

    /// <summary>
    /// Progress goes out as Selecting, then Capturing and RoundComplete per round, and Done at the
    /// end. Cancellation is checked at the start of each round and passed to both the selector and
    /// the capture, so it surfaces as an exception rather than a partial packet.
    /// </summary>
    public async Task<DesktopInvestigationEvidencePacket> RunAsync(DesktopHypothesisLoopRequest request, IProgress<DesktopProgress>? progress=null, CancellationToken ct=default) {
        var startedUtc=DateTime.UtcNow; var rounds=new List<DesktopHypothesisRoundOutcome>();
        // A null MaxRounds gives 5 and 3 gives 3. A value of 0 or less means the loop body never
        // runs and the packet has no rounds.
        int maxRounds=Math.Min(request.MaxRounds??DefaultMaxRounds,HardCeilingMaxRounds);
        _logger.LogInformation("DesktopHypothesisLoop start: issue={Issue} maxRounds={Max}",Truncate(request.ReportedIssue,80),maxRounds);
        // The comparison ignores case, so "Net" and "net" count as the same profile. Names are
        // added before the catalog lookup, so an unknown name picked a second time ends the loop
        // as already-ran.
        var ranProfiles=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for(int idx=1;idx<=maxRounds;idx++){ ct.ThrowIfCancellationRequested(); progress?.Report(DesktopProgress.Selecting(idx));
            // The context holds only the issue text and fixed values, with nothing from earlier
            // rounds. A selector that gives the same answer each time therefore ends the loop in
            // round 2 through the already-ran check.
            var selection=await _profileSelector.SelectAsync(new ProfileSelectionContext{ReportedIssue=request.ReportedIssue,OrganizationId=null,AgentOsFamily="Windows"},ct);
            if(selection.IsNoMatch){ _logger.LogInformation("DesktopHypothesisLoop round {Round}: no-match — concluding",idx); rounds.Add(DesktopHypothesisRoundOutcome.NoSelection(idx,selection.Rationale)); progress?.Report(DesktopProgress.RoundComplete(idx,"No profile is a good fit; reasoning on baseline only.")); break; }
            if(ranProfiles.Contains(selection.ProfileName)){ _logger.LogInformation("DesktopHypothesisLoop round {Round}: '{Profile}' already ran — concluding",idx,selection.ProfileName); rounds.Add(DesktopHypothesisRoundOutcome.AlreadyRan(idx,selection.ProfileName)); progress?.Report(DesktopProgress.RoundComplete(idx,$"Profile '{selection.ProfileName}' already captured; not re-running.")); break; }
            ranProfiles.Add(selection.ProfileName);
            // This outcome is recorded without a RoundComplete progress report, unlike the other
            // outcomes.
            var profile=ProfileCatalog.TryGet(selection.ProfileName); if(profile is null){ _logger.LogWarning("DesktopHypothesisLoop round {Round}: selector picked unknown profile '{Pick}' — skipping",idx,selection.ProfileName); rounds.Add(DesktopHypothesisRoundOutcome.UnknownProfile(idx,selection.ProfileName)); continue; }
            // An override is clamped to 10–120 seconds, so 5 becomes 10 s and 300 becomes 120 s.
            // Without an override the profile's own default duration is used.
            var duration=selection.DurationSecondsOverride.HasValue?TimeSpan.FromSeconds(Math.Clamp(selection.DurationSecondsOverride.Value,10,120)):profile.DefaultDuration;
            progress?.Report(DesktopProgress.Capturing(idx,selection.ProfileName,(int)duration.TotalSeconds,selection.Rationale));
            _logger.LogInformation("DesktopHypothesisLoop round {Round}: running '{Profile}' for {Sec}s",idx,selection.ProfileName,duration.TotalSeconds);
            // A capture failure is recorded as a sidecar error; a cancellation during the capture
            // is not caught and ends the run.
            SidecarProfileResult sidecarResult; try { sidecarResult=await SidecarProfileSession.RunAsync(profile,duration,_serilog,ct); }
            catch(Exception ex) when(!ct.IsCancellationRequested){ _logger.LogWarning(ex,"DesktopHypothesisLoop round {Round}: sidecar threw — recording and continuing",idx); rounds.Add(DesktopHypothesisRoundOutcome.SidecarError(idx,selection,ex.Message)); progress?.Report(DesktopProgress.RoundComplete(idx,$"Capture failed: {ex.Message}")); continue; }
            rounds.Add(DesktopHypothesisRoundOutcome.Captured(idx,selection,sidecarResult));
            progress?.Report(DesktopProgress.RoundComplete(idx,$"{selection.ProfileName}: {sidecarResult.TotalEvents:N0} events / {sidecarResult.Duration.TotalSeconds:0.0}s / {sidecarResult.Breakdown.Count} distinct types"));
            // Both conditions are needed: 250 events at confidence 0.4, or 50 events at 0.9, both
            // go on to the next round.
            if(sidecarResult.TotalEvents>=100&&selection.Confidence>=0.5){ _logger.LogInformation("DesktopHypothesisLoop round {Round}: high-confidence capture — concluding",idx); break; }
        }
        // The span from start to completion covers every round, including selector time, and
        // RenderForPrompt reports it as elapsed seconds.
        var packet=new DesktopInvestigationEvidencePacket{ReportedIssue=request.ReportedIssue,StartedAtUtc=startedUtc,CompletedAtUtc=DateTime.UtcNow,Rounds=rounds};
        progress?.Report(DesktopProgress.Done(rounds.Count)); return packet;
    }
    private static string Truncate(string s,int n)=>s.Length<=n?s:s[..n]+"…";
}

public sealed record DesktopHypothesisLoopRequest
{
    public required string ReportedIssue { get; init; }
    /// <summary>Defaults to 5, capped at 10.</summary>
    public int? MaxRounds { get; init; }
    public string? KnowledgeSeed { get; init; }
}

/// <summary>
/// Only Captured sets Result. The packet's total and its renderer therefore treat any outcome whose
/// Result is null as a non-capture round.
/// </summary>
public sealed record DesktopHypothesisRoundOutcome
{
    public required int RoundIndex { get; init; }
    public required string Status { get; init; }
    public ProfileSelection? Selection { get; init; }
    public SidecarProfileResult? Result { get; init; }
    public string? Notes { get; init; }

    public static DesktopHypothesisRoundOutcome Captured(int idx, ProfileSelection sel, SidecarProfileResult res)
        => new() { RoundIndex = idx, Status = "captured", Selection = sel, Result = res };
    public static DesktopHypothesisRoundOutcome NoSelection(int idx, string rationale)
        => new() { RoundIndex = idx, Status = "no-selection", Notes = rationale };
    public static DesktopHypothesisRoundOutcome AlreadyRan(int idx, string profileName)
        => new() { RoundIndex = idx, Status = "already-ran", Notes = $"'{profileName}' already captured this run." };
    public static DesktopHypothesisRoundOutcome UnknownProfile(int idx, string profileName)
        => new() { RoundIndex = idx, Status = "unknown-profile", Notes = $"Selector picked '{profileName}' which is not registered in the local ProfileCatalog." };
    public static DesktopHypothesisRoundOutcome SidecarError(int roundIndex, ProfileSelection? selection, string message)
        => new() { RoundIndex = roundIndex, Status = "sidecar-error", Selection = selection, Notes = message };
}

public sealed class DesktopInvestigationEvidencePacket
{
    public string ReportedIssue     { get; init; } = string.Empty;
    public DateTime StartedAtUtc    { get; init; }
    public DateTime CompletedAtUtc  { get; init; }
    public IReadOnlyList<DesktopHypothesisRoundOutcome> Rounds { get; init; } = Array.Empty<DesktopHypothesisRoundOutcome>();
    /// <summary>
    /// The sum is recomputed on every access and skips rounds without a Result.
    /// </summary>
    public long TotalEventsCaptured => Rounds.Where(r => r.Result is not null).Sum(r => r.Result!.TotalEvents);

    /// <summary>
    /// The output is a Markdown heading, a summary line with the round count and elapsed seconds,
    /// and then one section per round in list order. With no rounds it returns a fixed placeholder
    /// line instead.
    /// </summary>
    public string RenderForPrompt() {
        if (Rounds.Count == 0) return "(no dynamic-ETW evidence gathered)";
        var sb=new StringBuilder(); sb.AppendLine("## DYNAMIC-ETW EVIDENCE");
        sb.AppendLine($"Captured across {Rounds.Count} round(s) over {(CompletedAtUtc-StartedAtUtc).TotalSeconds:0.0}s:");
        sb.AppendLine();
        foreach (var r in Rounds) {
            // Non-capture rounds show only their status and any non-blank notes.
            if (r.Result is null) { sb.AppendLine($"### Round {r.RoundIndex} — {r.Status}"); if (!string.IsNullOrWhiteSpace(r.Notes)) sb.AppendLine(r.Notes); sb.AppendLine(); continue; }
            sb.AppendLine($"### Round {r.RoundIndex} — profile `{r.Result.ProfileName}` ({r.Result.TotalEvents:N0} events in {r.Result.Duration.TotalSeconds:0.0}s)");
            if (r.Selection is not null && !string.IsNullOrWhiteSpace(r.Selection.Rationale)) sb.AppendLine($"*Selection rationale:* {r.Selection.Rationale}");
            // A capture result can still carry its own error text, which is shown alongside its
            // event table.
            if (!string.IsNullOrEmpty(r.Result.Error)) sb.AppendLine($"*Error:* {r.Result.Error}");
            // The first ten breakdown entries are taken in the order given; nothing here sorts
            // them by count.
            var top=r.Result.Breakdown.Take(10).ToList();
            if (top.Count>0) { sb.AppendLine(); sb.AppendLine("| Provider | Event | Task | Opcode | Count |"); sb.AppendLine("|---|---|---|---|---|"); foreach (var b in top) sb.AppendLine($"| {b.ProviderName} | {b.EventId} | {b.TaskName} | {b.Opcode} | {b.Count:N0} |"); }
            sb.AppendLine();
        }
        return sb.ToString();
    }
}
