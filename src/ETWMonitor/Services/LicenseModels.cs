namespace ETWMonitor.Services;

/// <summary>
/// Response from GET /api/license/validate
/// </summary>
public class LicenseValidationResult
{
    public bool IsValid { get; set; }
    public string? Message { get; set; }
    public int Tier { get; set; }
    public string? TierName { get; set; }
    public QuotaInfo? QuotaInfo { get; set; }
}

/// <summary>
/// Usage limits of a licence; -1 as a limit means unlimited
/// </summary>
public class QuotaInfo
{
    public int MinutesLimit { get; set; }
    public int MinutesUsed { get; set; }
    public int SessionLimit { get; set; }
    public int SessionsUsed { get; set; }
    public bool IsUnlimitedSessions { get; set; }
    public int QueryLimit { get; set; }
    public int QueriesUsed { get; set; }
    public bool IsUnlimitedQueries { get; set; }
}

/// <summary>
/// Subscription summary kept for the obsolete CloudAnalysisClient.GetSubscriptionInfoAsync
/// </summary>
public class SubscriptionInfo
{
    public bool IsActive { get; set; }
    public string TierName { get; set; } = "Free";
    public int MonthlyQueryQuota { get; set; }
    public int CurrentQueries { get; set; }
    public DateTime? RenewalDate { get; set; }
}

/// <summary>
/// Analysis done on this machine, used when the cloud is not available
/// </summary>
public interface ILocalAnalysisService
{
    Task<AnalysisResult> AnalyzeEventAsync(EventAnalysisRequest request);
}
