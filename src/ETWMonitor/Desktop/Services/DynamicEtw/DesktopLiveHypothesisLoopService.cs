/*
 * Runs a bounded AI-planned capture investigation on the local Windows machine and returns its
 * evidence. It collects the provider inventory once and starts a capture engine with no providers
 * enabled. In each round it asks the planner for a plan, applies the plan's disables and then its
 * enables, waits for the capture window, and records a snapshot as one round outcome. The loop
 * stops when the planner concludes or the round limit is reached, and the engine is then stopped
 * and disposed. If the inventory fails or the engine fails to start, the packet holds a single
 * error round instead.
 */
using ETDucky.Core.Capture;
using ETDucky.Core.Capture.Dynamic;
using ETDucky.Core.Capture.Profiles;
using ETDucky.Core.Dynamic;
using ETDucky.Core.Models;
using Microsoft.Extensions.Logging;
using Serilog;

namespace EtwMonitor.Desktop.Services.DynamicEtw;

/// <summary>
/// Live-Windows hypothesis loop driven by an <see cref="IAiInvestigationPlanner"/>.
///
/// The service:
///   1. Constructs a real <see cref="WindowsDynamicCaptureEngine"/>.
///   2. Starts an empty session.
///   3. Enables and disables providers between rounds based on the AI plan.
///   4. Captures events for the requested duration and reads back a real
///      <see cref="DynamicSessionSnapshot"/>.
///   5. Stops the session at the end (best-effort).
/// </summary>
public sealed class DesktopLiveHypothesisLoopService
{
    private const int DefaultMaxRounds     = 5;
    private const int HardCeilingRounds    = 10;

    private readonly IAiInvestigationPlanner                       _planner;
    private readonly ILogger<DesktopLiveHypothesisLoopService>     _logger;
    private readonly Serilog.ILogger                               _serilog;

    public DesktopLiveHypothesisLoopService(
        IAiInvestigationPlanner planner,
        ILogger<DesktopLiveHypothesisLoopService> logger)
    {
        _planner = planner ?? throw new ArgumentNullException(nameof(planner));
        _logger  = logger  ?? throw new ArgumentNullException(nameof(logger));
        // This contextual Serilog logger is passed to the capture engine. The Microsoft logger
        // above is used only by this service.
        _serilog = Log.ForContext<DesktopLiveHypothesisLoopService>();
    }

    public async Task<DesktopInvestigationEvidencePacket> RunAsync(
        DesktopHypothesisLoopRequest request,
        IProgress<DesktopHypothesisLoopProgress>? progress = null,
        CancellationToken ct = default)
    {
        var startedAtUtc = DateTime.UtcNow;
        var rounds       = new List<DesktopHypothesisRoundOutcome>();
        // The round count is clamped. A null MaxRounds becomes 5, a value of 25 becomes 10, and 0
        // or a negative value makes the loop run no rounds, so Done(0) is reported.
        var maxRounds    = Math.Min(request.MaxRounds ?? DefaultMaxRounds, HardCeilingRounds);

        _logger.LogInformation(
            "DesktopLiveHypothesisLoop start: issue={Issue} maxRounds={Max}",
            Truncate(request.ReportedIssue, 80), maxRounds);

        // ---------- One-time bootstrap ---------------------------------------------------

        progress?.Report(DesktopHypothesisLoopProgress.Selecting(0));

        // 1. Inventory. What can this box enable?
        ProviderInventory inventory;
        try
        {
            // This runs before the engine exists, so on failure there is nothing to stop. The
            // error round is numbered 1 to match the loop's first index. No Done progress is
            // reported on this early return.
            inventory = ProviderInventoryCollector.Collect("local-desktop", null);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Provider inventory collection failed; aborting investigation");
            rounds.Add(DesktopHypothesisRoundOutcome.SidecarError(
                roundIndex: 1,
                selection: new ProfileSelection
                {
                    ProfileName = "(none)",
                    SelectorName = "ProviderInventoryCollector",
                    Confidence = 0.0,
                    Rationale = "Provider enumeration failed.",
                },
                message: ex.Message));
            return BuildPacket(request, startedAtUtc, rounds);
        }

        // The planner is offered only providers with a resolved tier, and the same filtered list
        // is reused in every round.
        var availableProviders = inventory.Providers
            .Where(p => p.Tier != ProviderTier.Unknown) // skip unresolved CLSID noise
            .ToList();

        // 2. Construct the real engine.
        var engine = new WindowsDynamicCaptureEngine(_serilog, null, null);

        // 3. Start the session with an empty profile. Per-round enabling happens via
        //    EnableProviderAsync / DisableProviderAsync.
        var bootProfile = new SessionProfile
        {
            Name        = "empty",
            Version     = 1,
            Description = "Empty starter for live planner-driven session.",
            KernelProviders   = new KernelProviderConfig(),
            UserModeProviders = new UserModeProviderConfig(),
        };

        try
        {
            // An OperationCanceledException raised here is caught by the general handler, so
            // cancelling during start yields an error-round packet rather than an exception.
            await engine.StartAsync(bootProfile, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Live engine StartAsync failed");
            // The engine must be disposed here because the cleanup finally block below is not
            // entered on this path.
            try { await engine.DisposeAsync().ConfigureAwait(false); }
            catch (Exception disposeEx) { _logger.LogDebug(disposeEx, "Live engine DisposeAsync failed after StartAsync failure"); }
            rounds.Add(DesktopHypothesisRoundOutcome.SidecarError(
                roundIndex: 1,
                selection: new ProfileSelection
                {
                    ProfileName = "(none)",
                    SelectorName = "WindowsDynamicCaptureEngine",
                    Confidence = 0.0,
                    Rationale = "Engine start failed.",
                },
                message: ex.Message));
            return BuildPacket(request, startedAtUtc, rounds);
        }

        // ---------- Main loop -------------------------------------------------------------

        try
        {
            // Each round's snapshot is passed to the next round's planner call, so round 1 plans
            // with a null snapshot.
            DynamicSessionSnapshot? previousSnapshot = null;

            for (int idx = 1; idx <= maxRounds; idx++)
            {
                // Cancellation throws out of the loop. The finally block still cleans up the
                // engine, but the exception propagates, so no packet is returned and no Done
                // progress is reported.
                ct.ThrowIfCancellationRequested();

                progress?.Report(DesktopHypothesisLoopProgress.Selecting(idx));

                // The enabled providers and the budget are read live from the engine each round,
                // so the plan reflects the enables and disables that succeeded in earlier rounds.
                var plan = await _planner.PlanNextRoundAsync(new InvestigationPlanRequest
                {
                    ReportedIssue     = request.ReportedIssue,
                    RoundIndex        = idx,
                    MaxRounds         = maxRounds,
                    CurrentlyEnabled  = engine.GetEnabledProviders(),
                    PreviousSnapshot  = previousSnapshot,
                    Budget            = engine.GetBudget(),
                    AvailableProviders = availableProviders,
                    OrganizationId    = null,
                    AgentOsFamily     = "Windows",
                    KnowledgeSeed     = request.KnowledgeSeed,
                }, ct).ConfigureAwait(false);

                // Apply disables first (it's safer to free budget then guard re-enable).
                foreach (var guid in plan.Disables)
                {
                    try
                    {
                        // A failed disable is only logged and does not appear in the round's
                        // summary. The provider may stay enabled and count against the budget for
                        // the enables that follow.
                        await engine.DisableProviderAsync(guid, ct).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Disable {Guid} failed", guid);
                    }
                }

                // Apply enables. Budget overages and failures are recorded in the summary.
                var enableSummary = new List<string>();
                // Each enable adds a summary entry. If A succeeds and B exceeds the budget, the
                // summary is "+A", "~B (reason)". Any other failure is logged and recorded as
                // "~Name (error)", and the loop moves on to the next enable.
                foreach (var op in plan.Enables)
                {
                    try
                    {
                        // KeywordsAll is fixed at 0, so only the plan's any-keywords mask and
                        // level shape the provider's filtering.
                        var spec = new ProviderSpec(op.Guid, op.Name, op.KeywordsAny,
                                                    KeywordsAll: 0, Level: op.Level);
                        await engine.EnableProviderAsync(spec, ct).ConfigureAwait(false);
                        enableSummary.Add($"+{op.Name}");
                    }
                    catch (BudgetExceededException bx)
                    {
                        enableSummary.Add($"~{op.Name} ({bx.Reason})");
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Enable {Name} failed", op.Name);
                        enableSummary.Add($"~{op.Name} (error)");
                    }
                }

                // Capture for the requested window.
                progress?.Report(DesktopHypothesisLoopProgress.Capturing(
                    idx, "live-planner-driven", plan.CaptureSeconds, plan.Rationale));

                try
                {
                    // The exception filter lets a cancellation from ct propagate to cleanup. Only
                    // a cancellation not caused by ct is swallowed, so a snapshot is still taken.
                    await Task.Delay(TimeSpan.FromSeconds(plan.CaptureSeconds), ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    // duration wait interrupted; fall through to snapshot
                }

                // The snapshot is taken after the wait whether or not any enables succeeded, and
                // it becomes previousSnapshot for the next round's plan.
                var snap = engine.GetEvidenceSnapshot();
                previousSnapshot = snap;

                rounds.Add(BuildRoundOutcome(idx, plan, enableSummary, snap));

                progress?.Report(DesktopHypothesisLoopProgress.RoundComplete(
                    idx,
                    $"{plan.Enables.Count} enable(s), {plan.Disables.Count} disable(s), " +
                    $"{snap.TotalEvents:N0} events total. " +
                    (plan.Conclude ? "AI concluded." : "Continuing.")));

                // A concluding plan still has its enables applied and its capture window run
                // before the loop exits.
                if (plan.Conclude) break;
            }
        }
        finally
        {
            // Stop and dispose the live session. Best-effort cleanup.
            try { await engine.StopAsync(CancellationToken.None).ConfigureAwait(false); }
            catch (Exception ex) { _logger.LogDebug(ex, "Live engine StopAsync failed during finally cleanup"); }

            // StopAsync runs with CancellationToken.None, so cleanup still runs after ct is
            // cancelled. Each cleanup step catches and logs its own failure, so dispose is
            // attempted even when stopping fails.
            try { await engine.DisposeAsync().ConfigureAwait(false); }
            catch (Exception ex) { _logger.LogDebug(ex, "Live engine DisposeAsync failed during finally cleanup"); }
        }

        // CompletedAtUtc is stamped after engine cleanup, so it includes the time spent stopping
        // the session.
        var packet = BuildPacket(request, startedAtUtc, rounds);
        // rounds.Count equals the number of loop passes completed, because each completed pass
        // adds exactly one outcome.
        progress?.Report(DesktopHypothesisLoopProgress.Done(rounds.Count));
        return packet;
    }

    // ---------- Helpers ----------------------------------------------------------------

    private static DesktopHypothesisRoundOutcome BuildRoundOutcome(
        int                       idx,
        InvestigationPlan         plan,
        List<string>              enableSummary,
        DynamicSessionSnapshot    snap)
    {
        // StartedAtUtc is derived backwards from now. With CaptureSeconds 30, it is set to now
        // minus 30 s, which is approximate because this runs after the delay and the snapshot.
        var result = new SidecarProfileResult
        {
            ProfileId     = "live@v1",
            ProfileName   = "live (planner-driven)",
            StartedAtUtc  = DateTime.UtcNow.AddSeconds(-plan.CaptureSeconds),
            Duration      = TimeSpan.FromSeconds(plan.CaptureSeconds),
            TotalEvents   = snap.TotalEvents,
            Breakdown     = snap.Breakdown.Select(b => new SidecarEventBucket(
                b.ProviderName, b.EventId, b.TaskName, b.Opcode, b.Count)).ToList(),
        };

        // The notes hold the rationale, then an Ops line if any enables were attempted, then a
        // conclusion line only when concluding with non-blank text. The trailing newline is
        // trimmed.
        var notes = new System.Text.StringBuilder();
        notes.AppendLine(plan.Rationale);
        if (enableSummary.Count > 0)   notes.AppendLine($"Ops: {string.Join(", ", enableSummary)}");
        if (plan.Conclude && !string.IsNullOrWhiteSpace(plan.ConclusionRationale))
            notes.AppendLine($"Conclusion: {plan.ConclusionRationale}");

        return new DesktopHypothesisRoundOutcome
        {
            RoundIndex = idx,
            Status     = plan.Conclude ? "concluded"
                                       : "captured",
            Selection  = new ProfileSelection
            {
                ProfileName = "live",
                SelectorName = "AiInvestigationPlanner",
                Confidence = plan.Confidence,
                Rationale = plan.Rationale,
            },
            Result     = result,
            Notes      = notes.ToString().Trim(),
        };
    }

    private static DesktopInvestigationEvidencePacket BuildPacket(
        DesktopHypothesisLoopRequest req,
        DateTime startedAtUtc,
        List<DesktopHypothesisRoundOutcome> rounds) =>
        new()
        {
            ReportedIssue = req.ReportedIssue,
            StartedAtUtc  = startedAtUtc,
            CompletedAtUtc = DateTime.UtcNow,
            Rounds = rounds,
        };

    /// <summary>
    /// A 100-character issue is logged as its first 80 characters followed by an ellipsis, and a
    /// string of 80 characters or fewer is returned unchanged.
    /// </summary>
    private static string Truncate(string s, int n) => s.Length <= n ? s : s[..n] + "…";
}
