// Stand-in for the fleet endpoints of the product's cloud API: reports, agents, alerts, tickets,
// registration tokens (with a stand-in installer), seats and retention, and the start of sessions
// on agents, over the in-memory fleets of FleetState. Every call needs the stand-in's bearer token
// and, except the installer downloads, an organisation of the stand-in user in X-Clerk-Org-Id.
// The desktop page fetches the installer from its own origin on this machine, so that download
// answers cross-origin requests from loopback origins (CORS).
using System.Text;

namespace CloudApi;

/// <summary>
/// Maps the fleet routes onto the FleetState and BillingState taken from the service container.
/// Every route except the two installer downloads goes through InOrg, which checks the user and the
/// organisation and then locks that organisation's FleetOrg, so its lists are read and changed by
/// one request at a time. A session starts only after each requested agent is found and is not
/// Offline. The installer routes skip InOrg and look the token up with state.FindToken; the public
/// route serves only tokens that allow public download, and both answer 410 for revoked or expired
/// tokens.
/// </summary>
public static class FleetEndpoints
{
    public record LiveStartRequest(string? ServerAgentId, string? AgentId);
    public record MultiStartRequest(List<string>? ServerAgentIds);
    public record RemoteDesktopRequest(string? ServerAgentId);
    public record RuleUpdate(bool? IsEnabled);
    public record TokenCreateRequest(string? Name, int? MaxAgents, int? ExpiresInDays, bool AllowPublicDownload);

    private static readonly int?[] ExpiryChoices = { null, 1, 7, 30, 90, 365 };

    public static void MapFleet(this WebApplication app)
    {
        var state = app.Services.GetRequiredService<FleetState>();
        var billing = app.Services.GetRequiredService<BillingState>();

        // ── Reports and agents ────────────────────────────────────────
        app.MapGet("/api/reports/summary", (HttpContext c) => InOrg(c, state, org =>
        {
            var since = DateTime.UtcNow.AddHours(-24);
            var fired = org.Alerts.Where(a => a.FiredAt >= since).ToList();
            return Results.Ok(new
            {
                activeAgents = org.Agents.Count(a => a.Status == "Online"),
                totalAgents = org.Agents.Count,
                eventsToday = org.Agents.Sum(a => a.EventsToday),
                activeLiveSessions = org.Sessions.Count(s => s.EndedAt == null && s.Kind != "remote-desktop"),
                // Correlations are the alerts the agents' events raised; patterns, the rules behind them.
                correlations24h = fired.Count,
                patterns24h = fired.Select(a => a.RuleName).Distinct().Count(),
            });
        }));
        app.MapGet("/api/reports/fleet-overview", (HttpContext c) => InOrg(c, state, org => Results.Ok(org.Agents.Select(a => new
        {
            a.AgentId, a.ServerName, a.Status, a.AgentVersion, a.CpuPercent, a.MemoryPercent, a.LastSeen,
        }).ToList())));
        app.MapGet("/api/agents", (HttpContext c) => InOrg(c, state, org => Results.Ok(org.Agents.Select(a => new
        {
            a.AgentId, a.ServerName, isOnline = a.Status == "Online", a.AgentVersion, a.CpuPercent, a.MemoryPercent, a.Tags, a.LastSeen,
        }).ToList())));
        app.MapDelete("/api/agents/{agentId}", (HttpContext c, string agentId) => InOrg(c, state, org =>
            org.Agents.RemoveAll(a => a.AgentId == agentId) > 0 ? Results.NoContent() : Error(404, "Agent not found")));

        // ── Sessions on agents ────────────────────────────────────────
        app.MapPost("/api/sessions/live/start", (HttpContext c, LiveStartRequest body) => InOrg(c, state, org =>
            StartSession(org, "live", new List<string> { body.ServerAgentId ?? body.AgentId ?? "" })));
        app.MapPost("/api/sessions/live/multi/start", (HttpContext c, MultiStartRequest body) => InOrg(c, state, org =>
            body.ServerAgentIds?.Distinct().Count() >= 2
                ? StartSession(org, "multi", body.ServerAgentIds.Distinct().ToList())
                : Error(400, "Select at least 2 agents")));
        app.MapPost("/api/remote-desktop/sessions", (HttpContext c, RemoteDesktopRequest body) => InOrg(c, state, org =>
            StartSession(org, "remote-desktop", new List<string> { body.ServerAgentId ?? "" })));

        // ── Alerts ────────────────────────────────────────────────────
        app.MapGet("/api/alerts/recent", (HttpContext c, int? limit) => InOrg(c, state, org =>
            Results.Ok(org.Alerts.OrderByDescending(a => a.FiredAt).Take(limit ?? 100).ToList())));
        app.MapGet("/api/alerts/rules", (HttpContext c) => InOrg(c, state, org => Results.Ok(new
        {
            rules = org.Rules.Select(r => new
            {
                r.AlertRuleId, r.RuleName, r.Description, r.Severity, r.IsEnabled, r.Tags,
                alertRuleChannels = org.Channels.Where(ch => r.ChannelIds.Contains(ch.AlertChannelId))
                    .Select(ch => new { ch.ChannelName, alertChannel = new { ch.ChannelName } }).ToList(),
            }).ToList(),
        })));
        app.MapGet("/api/alerts/channels", (HttpContext c) => InOrg(c, state, org => Results.Ok(new { channels = org.Channels })));
        app.MapPost("/api/alerts/{alertId}/acknowledge", (HttpContext c, string alertId) => InOrg(c, state, org =>
        {
            var alert = org.Alerts.FirstOrDefault(a => a.AlertId == alertId);
            if (alert == null) return Error(404, "Alert not found");
            alert.ResolvedAt ??= DateTime.UtcNow;
            return Results.NoContent();
        }));
        app.MapPatch("/api/alerts/rules/{ruleId:guid}", (HttpContext c, Guid ruleId, RuleUpdate body) => InOrg(c, state, org =>
        {
            var rule = org.Rules.FirstOrDefault(r => r.AlertRuleId == ruleId);
            if (rule == null) return Error(404, "Rule not found");
            rule.IsEnabled = body.IsEnabled ?? rule.IsEnabled;
            return Results.NoContent();
        }));
        app.MapDelete("/api/alerts/rules/{ruleId:guid}", (HttpContext c, Guid ruleId) => InOrg(c, state, org =>
            org.Rules.RemoveAll(r => r.AlertRuleId == ruleId) > 0 ? Results.NoContent() : Error(404, "Rule not found")));
        app.MapDelete("/api/alerts/channels/{channelId:guid}", (HttpContext c, Guid channelId) => InOrg(c, state, org =>
        {
            if (org.Channels.RemoveAll(ch => ch.AlertChannelId == channelId) == 0) return Error(404, "Channel not found");
            foreach (var rule in org.Rules) rule.ChannelIds.Remove(channelId);
            return Results.NoContent();
        }));

        // ── Tickets ───────────────────────────────────────────────────
        app.MapGet("/api/tickets", (HttpContext c) => InOrg(c, state, org =>
            Results.Ok(org.Tickets.OrderByDescending(t => t.CreatedAt).ToList())));
        app.MapGet("/api/agents/{agentId}/ticketing/tickets", (HttpContext c, string agentId) => InOrg(c, state, org =>
            org.Agent(agentId) == null
                ? Error(404, "Agent not found")
                : Results.Ok(org.Tickets.Where(t => t.AgentId == agentId)
                    .Select(t => new { t.TicketId, t.TicketSystem, t.Title, t.DescriptionSnippet, t.Status }).ToList())));

        // ── Registration tokens ───────────────────────────────────────
        app.MapGet("/api/agent-tokens/list", (HttpContext c) => InOrg(c, state, org => Results.Ok(new
        {
            tokens = org.Tokens.OrderByDescending(t => t.CreatedAt).Select(t => new
            {
                t.Id, t.Name, t.Prefix, t.MaxAgents, t.UsedAgents, t.IsActive, t.IsExpired, hasInstaller = true,
                t.AllowPublicDownload, t.CreatedAt, t.ExpiresAt, t.LastUsedAt, t.RevokedAt,
            }).ToList(),
        })));
        app.MapPost("/api/agent-tokens/create", (HttpContext c, TokenCreateRequest body) => InOrg(c, state, org =>
        {
            if (string.IsNullOrWhiteSpace(body.Name)) return Error(400, "Token name is required");
            if (body.MaxAgents < 1) return Error(400, "Max agents must be at least 1");
            if (!ExpiryChoices.Contains(body.ExpiresInDays)) return Error(400, "Expiry must be 1, 7, 30, 90 or 365 days, or none");
            var token = new FleetToken
            {
                Id = state.NextTokenId(), OrgId = c.OrgId()!, Name = body.Name.Trim(), MaxAgents = body.MaxAgents,
                AllowPublicDownload = body.AllowPublicDownload,
                ExpiresAt = body.ExpiresInDays is { } days ? DateTime.UtcNow.AddDays(days) : null,
            };
            org.Tokens.Add(token);
            return Results.Ok(new
            {
                token.Id, token = token.Secret, token.Prefix, token.Name, token.MaxAgents, hasInstaller = true,
                token.AllowPublicDownload, token.ExpiresAt, token.CreatedAt,
            });
        }));
        app.MapPost("/api/agent-tokens/{id:int}/revoke", (HttpContext c, int id) => InOrg(c, state, org =>
        {
            var token = org.Tokens.FirstOrDefault(t => t.Id == id);
            if (token == null) return Error(404, "Token not found");
            token.RevokedAt ??= DateTime.UtcNow;
            return Results.NoContent();
        }));
        app.MapDelete("/api/agent-tokens/{id:int}", (HttpContext c, int id) => InOrg(c, state, org =>
            org.Tokens.RemoveAll(t => t.Id == id) > 0 ? Results.NoContent() : Error(404, "Token not found")));
        app.MapGet("/api/agent-tokens/{id:int}/installer", (HttpContext c, int id) =>
            c.UserId() == null ? Error(401, "Sign in required") : Installer(state.FindToken(id), publicLink: false))
            .RequireCors(cors => cors.SetIsOriginAllowed(origin => new Uri(origin).IsLoopback).WithHeaders("Authorization"));
        app.MapGet("/api/agent-tokens/{id:int}/installer/public", (int id) => Installer(state.FindToken(id), publicLink: true));

        // ── Seats and retention (billing stays unpaid: free seats and the free retention tier; the
        //    organisation's plan is Free unless a test sets it in BillingState) ──
        app.MapGet("/api/agent-seats/info", (HttpContext c) => InOrg(c, state, org =>
        {
            var tier = billing.Tier(c.OrgId());
            return Results.Ok(new
            {
                totalSeats = FleetOrg.FreeSeats, usedSeats = org.Agents.Count,
                availableSeats = Math.Max(0, FleetOrg.FreeSeats - org.Agents.Count),
                freeSeatsIncluded = FleetOrg.FreeSeats, purchasedSeats = 0, tier,
                subscriptionTier = BillingState.TierNames[tier],
            });
        }));
        app.MapGet("/api/stripe/retention-info", (HttpContext c) => InOrg(c, state, org => Results.Ok(new
        {
            retentionTier = 1, tierName = "Standard", retentionDays = 7, billedAgents = 0, estimatedMonthly = "$0.00",
        })));
    }

    /// <summary>
    /// Runs a handler on the fleet of the request's organisation, one request at a time per
    /// organisation; refuses a request without the stand-in's bearer token or without an
    /// organisation of its user.
    /// </summary>
    internal static IResult InOrg(HttpContext context, FleetState state, Func<FleetOrg, IResult> handler)
    {
        if (context.UserId() == null) return Error(401, "Sign in required");
        var orgId = context.OrgId();
        if (orgId == null) return Error(400, "No organization selected");
        var org = state.For(orgId);
        if (org == null) return Error(403, "Not a member of this organization");
        lock (org) return handler(org);
    }

    /// <summary>Runs a handler on an agent of the request's organisation that is not offline (InOrg); else 404 or 409.</summary>
    internal static IResult OnAgent(HttpContext context, FleetState state, string agentId, Func<FleetOrg, FleetAgent, IResult> handler) =>
        InOrg(context, state, org =>
        {
            var agent = org.Agent(agentId);
            if (agent == null) return Error(404, "Agent not found");
            if (agent.Status == "Offline") return Error(409, $"{agent.ServerName} is offline");
            return handler(org, agent);
        });

    private static IResult StartSession(FleetOrg org, string kind, List<string> agentIds)
    {
        foreach (var id in agentIds)
        {
            var agent = org.Agent(id);
            if (agent == null) return Error(404, $"Agent not found: {id}");
            if (agent.Status == "Offline") return Error(409, $"{agent.ServerName} is offline");
        }
        var session = new FleetSession { Kind = kind, AgentIds = agentIds };
        org.Sessions.Add(session);
        return Results.Ok(new { session.SessionId });
    }

    /// <summary>
    /// The stand-in's installer: not a program, a text file naming the token it would register
    /// the agent with, served as the installer download.
    /// </summary>
    private static IResult Installer(FleetToken? token, bool publicLink)
    {
        if (token == null || (publicLink && !token.AllowPublicDownload)) return Error(404, "Token not found");
        if (token.RevokedAt != null) return Error(410, "Token has been revoked");
        if (token.IsExpired) return Error(410, "Token has expired");
        var text = $"ET Ducky agent installer (cloud API stand-in: no program, only the registration it would make)\r\n" +
                   $"Organization: {token.OrgId}\r\nToken name: {token.Name}\r\nREG_TOKEN={token.Secret}\r\n";
        return Results.File(Encoding.UTF8.GetBytes(text), "application/octet-stream", $"ETDucky_Installer_{token.Name.Replace(" ", "_")}.exe");
    }

    internal static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);
}
