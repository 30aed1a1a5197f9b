// Stand-in for the billing side of the product's cloud API (its payment provider included): the
// account's plan and usage, and the billing portal. It answers unpaid: the plan is Free, and the
// portal address is a page of this stand-in that takes no payment.
namespace CloudApi;

public static class BillingEndpoints
{
    public record PortalRequest(string? ReturnUrl);

    /// <summary>AI queries a month on the Free plan.</summary>
    public const int FreeQueriesPerMonth = 50;

    public static void MapBilling(this WebApplication app)
    {
        app.MapGet("/api/subscription/info", (HttpContext c) => c.UserId() == null
            ? Results.Json(new { error = "Sign in required" }, statusCode: 401)
            : Results.Ok(new { isActive = false, tier = "Free", tierName = "Free", queriesPerMonth = FreeQueriesPerMonth, stripeStatus = (string?)null }));

        app.MapGet("/api/usage/current", (HttpContext c) =>
        {
            if (c.UserId() == null) return Results.Json(new { error = "Sign in required" }, statusCode: 401);
            var now = DateTime.UtcNow;
            // No AI query is counted against the plan here.
            return Results.Ok(new
            {
                queriesUsed = 0, queriesLimit = FreeQueriesPerMonth, queriesRemaining = FreeQueriesPerMonth,
                isUnlimited = false, resetDate = new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc).AddMonths(1),
            });
        });

        app.MapPost("/api/stripe/create-portal-session", (HttpContext c, PortalRequest body) => c.UserId() == null
            ? Results.Json(new { error = "Sign in required" }, statusCode: 401)
            : Results.Ok(new { url = $"{c.Request.Scheme}://{c.Request.Host}/billing/portal?returnUrl={Uri.EscapeDataString(body.ReturnUrl ?? "")}" }));

        app.MapGet("/billing/portal", () => Results.Content(
            "<!DOCTYPE html><html><body><h1>Billing portal</h1><p>Cloud API stand-in: no payment is taken here. " +
            $"The plan is Free ({FreeQueriesPerMonth} AI queries a month).</p></body></html>", "text/html"));
    }
}
