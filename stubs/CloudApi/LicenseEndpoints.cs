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
            ? Results.Json(new { error = "Sign in required" }, statusCode: 401)
            : Results.Json(new { error = "No license on this account" }, statusCode: 404));

        foreach (var path in new[] { "/api/session/start", "/api/session/end", "/api/analyze" })
            app.MapPost(path, () => Results.Json(new { error = "License key not valid" }, statusCode: 403));
    }
}
