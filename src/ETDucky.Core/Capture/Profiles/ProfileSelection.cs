namespace ETDucky.Core.Capture.Profiles;

/// <summary>Picks the catalog profile whose capture best gathers evidence for a reported issue.</summary>
public interface IProfileSelector
{
    Task<ProfileSelection> SelectAsync(ProfileSelectionContext context, CancellationToken ct);
}

public sealed class ProfileSelectionContext
{
    public string ReportedIssue { get; set; } = string.Empty;
    public string? OrganizationId { get; set; }
    public string AgentOsFamily { get; set; } = "Windows";
}

/// <summary>A selector's pick: a profile name (or no match), an optional capture time and why.</summary>
public sealed class ProfileSelection
{
    public bool IsNoMatch { get; set; }
    public string ProfileName { get; set; } = string.Empty;
    public int? DurationSecondsOverride { get; set; }
    public double Confidence { get; set; }
    public string Rationale { get; set; } = string.Empty;
    public string SelectorName { get; set; } = string.Empty;
}
