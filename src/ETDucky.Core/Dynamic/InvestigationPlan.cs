using ETDucky.Core.Capture.Dynamic;
using Microsoft.Diagnostics.Tracing;

namespace ETDucky.Core.Dynamic;

/// <summary>Plans each round of a live investigation: which providers to enable and disable, how long to capture, or to conclude.</summary>
public interface IAiInvestigationPlanner
{
    Task<InvestigationPlan> PlanNextRoundAsync(InvestigationPlanRequest request, CancellationToken ct);
}

/// <summary>What the planner sees before a round: the issue, the session's providers and budget, and the last capture.</summary>
public sealed class InvestigationPlanRequest
{
    public string ReportedIssue { get; set; } = string.Empty;
    public int RoundIndex { get; set; }
    public int MaxRounds { get; set; }
    public IReadOnlyList<ProviderSpec> CurrentlyEnabled { get; set; } = Array.Empty<ProviderSpec>();
    public DynamicSessionSnapshot? PreviousSnapshot { get; set; }
    public BudgetCaps Budget { get; set; } = new();
    public IReadOnlyList<ProviderInventoryEntry> AvailableProviders { get; set; } = Array.Empty<ProviderInventoryEntry>();
    public string? OrganizationId { get; set; }
    public string AgentOsFamily { get; set; } = "Windows";
    public string? KnowledgeSeed { get; set; }
}

public sealed record ProviderEnableOp(Guid Guid, string Name, ulong KeywordsAny, TraceEventLevel Level);

public sealed class InvestigationPlan
{
    public IReadOnlyList<Guid> Disables { get; set; } = Array.Empty<Guid>();
    public IReadOnlyList<ProviderEnableOp> Enables { get; set; } = Array.Empty<ProviderEnableOp>();
    public int CaptureSeconds { get; set; }
    public string Rationale { get; set; } = string.Empty;
    public bool Conclude { get; set; }
    public string? ConclusionRationale { get; set; }
    public double Confidence { get; set; }
}
