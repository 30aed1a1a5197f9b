/*
 * Carries one progress update from the hypothesis loop to the UI. The static factories are the
 * only places in this record that set Stage, so each stage string always comes with its matching
 * fields. Selecting and Capturing are reported before work starts in a round, RoundComplete after
 * the round's snapshot, and Done once at the end.
 */
namespace EtwMonitor.Desktop.Services.DynamicEtw;

// ============================================================================================
// Progress signal sent to the UI between rounds. We keep this small and synchronous-friendly
// so the UI can update without holding the loop open.
// ============================================================================================

public sealed record DesktopHypothesisLoopProgress
{
    /// <summary>
    /// Only the four factory values below are produced here, so UI code that switches on this
    /// string needs to handle just those.
    /// </summary>
    public required string Stage { get; init; }      // "selecting" | "capturing" | "round-complete" | "done"
    public required int RoundIndex { get; init; }
    public string? ProfileName { get; init; }
    public int? DurationSeconds { get; init; }
    public string? Message { get; init; }

    public static DesktopHypothesisLoopProgress Selecting(int idx)
        => new() { Stage = "selecting", RoundIndex = idx, Message = "Picking the best profile for this question…" };

    public static DesktopHypothesisLoopProgress Capturing(int idx, string profile, int seconds, string rationale)
        => new()
        {
            Stage = "capturing",
            RoundIndex = idx,
            ProfileName = profile,
            DurationSeconds = seconds,
            Message = $"Capturing {profile} for {seconds}s — {rationale}",
        };

    public static DesktopHypothesisLoopProgress RoundComplete(int idx, string summary)
        => new() { Stage = "round-complete", RoundIndex = idx, Message = summary };

    /// <summary>
    /// RoundIndex holds the total number of rounds here, not an index. For example, a run that
    /// concludes in round 3 reports 3.
    /// </summary>
    public static DesktopHypothesisLoopProgress Done(int totalRounds)
        => new() { Stage = "done", RoundIndex = totalRounds, Message = $"Investigation complete after {totalRounds} round(s)." };
}
