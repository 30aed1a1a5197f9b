using Microsoft.Diagnostics.Tracing;

namespace ETDucky.Core.Capture.Dynamic;

/// <summary>A user-mode provider to enable: match-any and match-all keywords and the level.</summary>
public sealed record ProviderSpec(Guid Guid, string Name, ulong KeywordsAny, ulong KeywordsAll, TraceEventLevel Level);

/// <summary>
/// Limits on what a dynamic session may enable at once: the number of user-mode providers and, when
/// a cost catalog is given, their estimated event rate.
/// </summary>
public sealed record BudgetCaps(int MaxProviders = 16, double MaxEventsPerSecond = 20_000);

/// <summary>Estimated cost of enabling a provider.</summary>
public interface IProviderCostCatalog
{
    double EstimateEventsPerSecond(ProviderSpec provider);
}

public sealed class BudgetExceededException : Exception
{
    public BudgetExceededException(string reason) : base("Capture budget exceeded: " + reason)
    {
        Reason = reason;
    }

    public string Reason { get; }
}

/// <summary>What a session captured so far: the event count and a breakdown by event kind.</summary>
public sealed record DynamicSessionSnapshot(long TotalEvents, IReadOnlyList<DynamicEventBucket> Breakdown);

public sealed record DynamicEventBucket(string ProviderName, int EventId, string? TaskName, string? Opcode, long Count);
