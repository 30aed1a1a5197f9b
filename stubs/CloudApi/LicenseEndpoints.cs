// Stand-in for the product's licence server (licence keys, usage sessions and the licensed analysis
// of single events): it always refuses. No key is valid, no account holds a licence, and what needs
// a licence is refused, so the program's own paths for a missing or refused licence run.
namespace CloudApi;

public static class LicenseEndpoints
{
    public static void MapLicense(this WebApplication app)
    {
        app.MapGet("/api/license/validate", () =>
            Results.Ok(new { isValid = false, message = "License key not recognised", tier = 0, quotaInfo = (object?)null }));

        app.MapGet("/api/license/current", (HttpContext c) => c.UserId() == null
            ? FleetEndpoints.Error(401, "Sign in required")
            : FleetEndpoints.Error(404, "No license on this account"));

        foreach (var path in new[] { "/api/session/start", "/api/session/end", "/api/analyze" })
            app.MapPost(path, () => FleetEndpoints.Error(403, "License key not valid"));
    }
}
