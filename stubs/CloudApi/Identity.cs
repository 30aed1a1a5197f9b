using Microsoft.Extensions.DependencyInjection;

namespace CloudApi;

/// <summary>Who a request comes from: the bearer token the stand-in issued, and the active organisation.</summary>
public static class Identity
{
    /// <summary>The user id of a valid bearer token of this stand-in, or null.</summary>
    public static string? UserId(this HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal) && header.Length > 7
            ? context.RequestServices.GetRequiredService<SignInProvider>().Validate(header[7..], "JWT")
            : null;
    }

    /// <summary>The organisation the request names in X-Clerk-Org-Id, or null.</summary>
    public static string? OrgId(this HttpContext context)
    {
        var org = context.Request.Headers["X-Clerk-Org-Id"].ToString();
        return string.IsNullOrEmpty(org) ? null : org;
    }
}
