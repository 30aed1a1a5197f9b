/*
 * Holds the subscription data the client reads and shows: a tier response whose tier string maps
 * to a number, usage for the billing period, and a combined status. The status works out remaining
 * counts and display text, and a quota of -1 means unlimited.
 */
using System;

namespace ETWMonitor.Services;

/// <summary>
/// Response from subscription info endpoint
/// </summary>
public class SubscriptionInfoResponse
{
    public bool IsActive { get; set; }
    public int QueriesPerMonth { get; set; }
    /// <summary>
    /// TierNumeric lowercases this before matching, so "Business" gives 2, while null or any
    /// unknown tier gives 0.
    /// </summary>
    public string Tier { get; set; } = "Free";
    public string TierName { get; set; } = "Free";
    public string? StripeStatus { get; set; }

    /// <summary>
    /// Get numeric tier value (0=Free, 1=Professional, 2=Business, 3=Enterprise)
    /// </summary>
    public int TierNumeric => Tier?.ToLower() switch
    {
        "professional" => 1,
        "business" => 2,
        "enterprise" => 3,
        _ => 0
    };
}

/// <summary>
/// Usage information for the current billing period
/// </summary>
public class UsageInfo
{
    public int QueriesUsed { get; set; }
    public int QueriesLimit { get; set; }
    public int QueriesRemaining { get; set; }
    public bool IsUnlimited { get; set; }
    public DateTime ResetDate { get; set; }
}

/// <summary>
/// Combined subscription status for UI display
/// </summary>
public class SubscriptionStatus
{
    public int Tier { get; set; }
    public string TierName { get; set; } = "Free";
    public bool IsActive { get; set; }
    public string? StripeStatus { get; set; }
    public int CurrentQueries { get; set; }
    public int MonthlyQueryQuota { get; set; }
    /// <summary>
    /// An unlimited quota of -1 stays -1. Otherwise, a quota of 500 with 120 used gives 380. The
    /// result goes negative if usage passes the quota.
    /// </summary>
    public int QueriesRemaining => MonthlyQueryQuota == -1 ? -1 : MonthlyQueryQuota - CurrentQueries;
    public bool IsUnlimitedQueries => MonthlyQueryQuota == -1;
    public int CurrentSessions { get; set; }
    public int MonthlySessionQuota { get; set; }
    public int SessionsRemaining => MonthlySessionQuota == -1 ? -1 : MonthlySessionQuota - CurrentSessions;
    public bool IsUnlimitedSessions => MonthlySessionQuota == -1;
    /// <summary>
    /// N0 adds group separators, so a finite quota reads like "1,200 / 5,000 queries".
    /// </summary>
    public string QueryQuotaDisplay => IsUnlimitedQueries
        ? "Unlimited queries (BYOK)"
        : $"{CurrentQueries:N0} / {MonthlyQueryQuota:N0} queries";
    /// <summary>
    /// Matching is exact and case-sensitive, so null or "incomplete" shows "No Subscription".
    /// </summary>
    public string StatusDisplay => StripeStatus switch
    {
        "active" => "Active",
        "trialing" => "Trial",
        "past_due" => "Payment Failed",
        "canceled" => "Canceled",
        _ => "No Subscription"
    };
}
