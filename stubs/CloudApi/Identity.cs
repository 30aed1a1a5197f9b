// Stand-in for the cloud API's caller identity: the bearer token the stand-in issued, and the active organisation.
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
            ? context.UserId(header[7..])
            : null;
    }

    /// <summary>The user id of a valid token of this stand-in (as the bearer token or the screen channel's access_token), or null.</summary>
    public static string? UserId(this HttpContext context, string? token) =>
        token == null ? null : context.RequestServices.GetRequiredService<SignInProvider>().Validate(token, "JWT");

    /// <summary>The organisation the request names in X-Clerk-Org-Id, or null.</summary>
    public static string? OrgId(this HttpContext context)
    {
        var org = context.Request.Headers["X-Clerk-Org-Id"].ToString();
        return string.IsNullOrEmpty(org) ? null : org;
    }
}
