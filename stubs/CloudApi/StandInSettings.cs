// Stand-in for the cloud API's accounts: the one user the stand-in signs in, its workspaces and organisations.
namespace CloudApi;

/// <summary>
/// The stand-in's settings (section "StandIn" of its configuration: command line, environment
/// variables StandIn__..., or appsettings): the one user it signs in, its workspaces and
/// organisations.
/// </summary>
public class StandInSettings
{
    public string UserId { get; set; } = "user_standin";
    public string UserEmail { get; set; } = "user@standin.local";

    /// <summary>Workspace slugs listed by /api/subdomains/me; each one's base URL is the stand-in's own address.</summary>
    public List<string> Workspaces { get; set; } = new() { "standin" };

    /// <summary>The organisation the session's tokens name as active (their "o" claim), or none.</summary>
    public string? ActiveOrganization { get; set; }

    public List<StandInOrganization> Organizations { get; set; } = new() { new() { Id = "org_standin", Name = "Stand-in Org", Slug = "standin" } };
}

public class StandInOrganization
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Slug { get; set; }
    public string Role { get; set; } = "org:admin";
}
