// Stand-in for the billing side of the product's cloud API (its payment provider included): the
// account's plan and usage, checkout and the billing portal. It answers unpaid: the plan is Free,
// and checkout and the portal are pages of this stand-in that take no payment. Only a test's own
// call (BillingState.SetPaid, in the test process) gives an account a paid plan.
using System.Collections.Concurrent;
using System.Net;

namespace CloudApi;

/// <summary>The paid plans, by user or organisation id: none unless a test sets one.</summary>
public class BillingState
{
    public static readonly string[] TierNames = { "Free", "Professional", "Business", "Enterprise" };
    public static readonly int[] QueriesPerMonth = { BillingEndpoints.FreeQueriesPerMonth, 1000, 5000, 50000 };

    private readonly ConcurrentDictionary<string, int> _tiers = new();

    public void SetPaid(string account, int tier) => _tiers[account] = tier;

    public int Tier(string? account) => account != null && _tiers.TryGetValue(account, out var tier) ? tier : 0;
}

public static class BillingEndpoints
{
    public record PortalRequest(string? ReturnUrl);
    public record CheckoutRequest(string? EmailAddress, int Tier, string? SuccessUrl, string? CancelUrl);

    /// <summary>AI queries a month on the Free plan.</summary>
    public const int FreeQueriesPerMonth = 50;

    public static void MapBilling(this WebApplication app)
    {
        var billing = app.Services.GetRequiredService<BillingState>();

        app.MapGet("/api/subscription/info", (HttpContext c) =>
        {
            if (c.UserId() is not { } user) return FleetEndpoints.Error(401, "Sign in required");
            var tier = billing.Tier(user);
            return Results.Ok(new
            {
                isActive = tier > 0, tier = BillingState.TierNames[tier], tierName = BillingState.TierNames[tier],
                queriesPerMonth = BillingState.QueriesPerMonth[tier], stripeStatus = tier > 0 ? "active" : null,
            });
        });

        app.MapGet("/api/usage/current", (HttpContext c) =>
        {
            if (c.UserId() is not { } user) return FleetEndpoints.Error(401, "Sign in required");
            var now = DateTime.UtcNow;
            var limit = BillingState.QueriesPerMonth[billing.Tier(user)];
            // No AI query is counted against the plan here.
            return Results.Ok(new
            {
                queriesUsed = 0, queriesLimit = limit, queriesRemaining = limit,
                isUnlimited = false, resetDate = new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc).AddMonths(1),
            });
        });

        app.MapPost("/api/stripe/create-checkout-session", (HttpContext c, CheckoutRequest body) =>
        {
            if (c.UserId() == null) return FleetEndpoints.Error(401, "Sign in required");
            if (body.Tier is < 1 or > 3) return FleetEndpoints.Error(400, $"Unknown plan {body.Tier}");
            return Results.Ok(new
            {
                sessionId = "cs_" + Guid.NewGuid().ToString("N"),
                url = $"{SignInProvider.Issuer(c)}/billing/checkout?plan={BillingState.TierNames[body.Tier]}&email={Uri.EscapeDataString(body.EmailAddress ?? "")}",
            });
        });

        app.MapGet("/billing/checkout", (string? plan, string? email) => Results.Content(
            $"<!DOCTYPE html><html><body><h1>Checkout: {WebUtility.HtmlEncode(plan)}</h1><p>For {WebUtility.HtmlEncode(email)}. " +
            "Cloud API stand-in: no payment is taken here and the plan stays Free.</p></body></html>", "text/html"));

        app.MapPost("/api/stripe/create-portal-session", (HttpContext c, PortalRequest body) => c.UserId() == null
            ? FleetEndpoints.Error(401, "Sign in required")
            : Results.Ok(new { url = $"{SignInProvider.Issuer(c)}/billing/portal?returnUrl={Uri.EscapeDataString(body.ReturnUrl ?? "")}" }));

        app.MapGet("/billing/portal", () => Results.Content(
            "<!DOCTYPE html><html><body><h1>Billing portal</h1><p>Cloud API stand-in: no payment is taken here. " +
            "The plans are changed by tests only.</p></body></html>", "text/html"));
    }
}
