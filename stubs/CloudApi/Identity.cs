namespace CloudApi;

/// <summary>Who a request comes from: the bearer token the stand-in issued, and the active organisation.</summary>
public static class Identity
{
    /// <summary>The user id of a valid bearer token of this stand-in, or null.</summary>
    public static string? UserId(this HttpContext context)
    {
        // Filled by the sign-in provider (tokens it signed); until then any bearer counts.
        var header = context.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal) && header.Length > 7 ? "user" : null;
    }

    /// <summary>The organisation the request names in X-Clerk-Org-Id, or null.</summary>
    public static string? OrgId(this HttpContext context)
    {
        var org = context.Request.Headers["X-Clerk-Org-Id"].ToString();
        return string.IsNullOrEmpty(org) ? null : org;
    }
}
