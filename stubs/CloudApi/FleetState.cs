// Stand-in for the fleet the product's cloud API manages: the agents (simulated machines; the
// real server commands remote machines, this one only keeps their state), their alerts, alert
// rules and notification channels, device tickets, agent registration tokens and the sessions
// started on agents with their event feeds, and the troubleshooting jobs run on agents. Held in memory, one fleet per organisation, created on the organisation's
// first request; the requests in FleetEndpoints.cs change it.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Microsoft.Extensions.Options;

namespace CloudApi;

public class FleetState
{
    private readonly ConcurrentDictionary<string, FleetOrg> _orgs = new();
    private readonly StandInSettings _settings;
    private int _nextTokenId;

    public FleetState(IOptions<StandInSettings> settings) => _settings = settings.Value;

    /// <summary>The organisation's fleet, or null when the stand-in's user is no member of it.</summary>
    public FleetOrg? For(string orgId)
    {
        var org = _settings.Organizations.FirstOrDefault(o => o.Id == orgId);
        return org == null ? null : _orgs.GetOrAdd(orgId, _ => FleetOrg.Seed(org.Slug ?? org.Id));
    }

    public IEnumerable<FleetOrg> Orgs => _orgs.Values;

    /// <summary>A token of any organisation the stand-in holds (installer downloads name no organisation).</summary>
    public FleetToken? FindToken(int id) =>
        _orgs.Values.SelectMany(o => { lock (o) return o.Tokens.ToList(); }).FirstOrDefault(t => t.Id == id);

    public int NextTokenId() => Interlocked.Increment(ref _nextTokenId);
}

public class FleetOrg
{
    public List<FleetAgent> Agents { get; } = new();
    public List<FleetAlert> Alerts { get; } = new();
    public List<FleetAlertRule> Rules { get; } = new();
    public List<FleetAlertChannel> Channels { get; } = new();
    public List<FleetTicket> Tickets { get; } = new();
    public List<FleetToken> Tokens { get; } = new();
    public List<FleetSession> Sessions { get; } = new();
    public List<TroubleshootingJob> Jobs { get; } = new();

    /// <summary>Seats every organisation has without paying (billing stays unpaid).</summary>
    public const int FreeSeats = 5;

    public FleetAgent? Agent(string id) => Agents.FirstOrDefault(a => a.AgentId == id);

    /// <summary>
    /// A new organisation's fleet: four agents named after the organisation (two sending
    /// heartbeats, one stale, one offline), alert rules with their channels, alerts fired by
    /// those rules on those agents, and tickets submitted from the agents' devices.
    /// </summary>
    public static FleetOrg Seed(string slug)
    {
        var now = DateTime.UtcNow;
        var org = new FleetOrg();
        FleetAgent AddAgent(string name, string[] tags, double cpu, double mem, TimeSpan? silentFor, long events)
        {
            var agent = new FleetAgent
            {
                ServerName = $"{slug}-{name}", Tags = tags, CpuPercent = cpu, MemoryPercent = mem,
                SilentSince = silentFor.HasValue ? now - silentFor.Value : null, EventsToday = events,
            };
            org.Agents.Add(agent);
            return agent;
        }
        var web = AddAgent("web-01", new[] { "prod", "web" }, 37.5, 61.2, null, 18_240);
        var db = AddAgent("db-01", new[] { "prod", "sql" }, 82.4, 74.9, null, 9_115);
        var build = AddAgent("build-01", new[] { "ci" }, 12.0, 40.3, TimeSpan.FromMinutes(10), 2_310);
        AddAgent("legacy-01", Array.Empty<string>(), 5.1, 22.7, TimeSpan.FromDays(2), 0);

        var email = new FleetAlertChannel { ChannelName = "Ops email", ChannelType = "Email" };
        var webhook = new FleetAlertChannel { ChannelName = "On-call webhook", ChannelType = "Webhook" };
        org.Channels.AddRange(new[] { email, webhook });
        FleetAlertRule AddRule(string name, string description, string severity, bool enabled, string? tags, params FleetAlertChannel[] channels)
        {
            var rule = new FleetAlertRule { RuleName = name, Description = description, Severity = severity, IsEnabled = enabled, Tags = tags };
            rule.ChannelIds.AddRange(channels.Select(c => c.AlertChannelId));
            org.Rules.Add(rule);
            return rule;
        }
        var crash = AddRule("Service crash", "Application Error event 1000 from a service process", "Critical", true, "prod", email, webhook);
        var cpu = AddRule("High CPU", "CPU above 80% for 5 minutes", "High", true, null, email);
        var disk = AddRule("Low disk space", "Free space below 10% on any volume", "Medium", false, null, webhook);
        void Fire(FleetAlertRule rule, FleetAgent agent, TimeSpan ago, TimeSpan? resolvedAfter) => org.Alerts.Add(new FleetAlert
        {
            AlertId = Guid.NewGuid().ToString("N"), RuleName = rule.RuleName, ServerName = agent.ServerName, Severity = rule.Severity,
            FiredAt = now - ago, ResolvedAt = resolvedAfter.HasValue ? now - ago + resolvedAfter.Value : null,
        });
        Fire(crash, db, TimeSpan.FromMinutes(12), null);
        Fire(cpu, db, TimeSpan.FromMinutes(40), null);
        Fire(disk, build, TimeSpan.FromDays(1), TimeSpan.FromHours(2));

        void Ticket(int n, FleetAgent agent, string title, string description, string status, TimeSpan ago) => org.Tickets.Add(new FleetTicket
        {
            TicketId = $"TCK-{1000 + n}", Title = title, DescriptionSnippet = description, Status = status,
            AgentId = agent.AgentId, ServerName = agent.ServerName, CreatedByUserId = $"user@{slug}", CreatedAt = now - ago,
        });
        Ticket(1, web, "Website returns 502 after deploy", "The site fails for all users since the last deploy.", "Open", TimeSpan.FromHours(3));
        Ticket(2, db, "Slow queries in the evening", "Reports time out between 6 and 8 pm.", "In Progress", TimeSpan.FromDays(1));
        Ticket(3, web, "Certificate warning", "Browsers warned about the certificate.", "Resolved", TimeSpan.FromDays(4));
        return org;
    }
}

public class FleetAgent
{
    public string AgentId { get; init; } = Guid.NewGuid().ToString("N");
    public string ServerName { get; init; } = "";
    public string AgentVersion { get; init; } = "2.3.0";
    public string[] Tags { get; init; } = Array.Empty<string>();
    public double CpuPercent { get; init; }
    public double MemoryPercent { get; init; }
    public long EventsToday { get; init; }

    /// <summary>When the agent's last heartbeat came; null while it keeps sending them (its last is now).</summary>
    public DateTime? SilentSince { get; init; }

    public DateTime LastSeen => SilentSince ?? DateTime.UtcNow;

    /// <summary>Until when the agent sends its events to the sessions it is in; null while it does not.</summary>
    public DateTime? CollectingUntil { get; set; }

    /// <summary>When its main service was last restarted (by an approved troubleshooting action).</summary>
    public DateTime? ServiceRestartedAt { get; set; }

    /// <summary>Online below two minutes since the last heartbeat, stale below an hour, else offline.</summary>
    public string Status => (DateTime.UtcNow - LastSeen) switch
    {
        var age when age < TimeSpan.FromMinutes(2) => "Online",
        var age when age < TimeSpan.FromHours(1) => "Stale",
        _ => "Offline",
    };
}

public class FleetAlert
{
    public string AlertId { get; init; } = "";
    public string RuleName { get; init; } = "";
    public string ServerName { get; init; } = "";
    public string Severity { get; init; } = "";
    public DateTime FiredAt { get; init; }
    public DateTime? ResolvedAt { get; set; }
    public string? AiSummary { get; init; }
}

public class FleetAlertRule
{
    public Guid AlertRuleId { get; } = Guid.NewGuid();
    public string RuleName { get; init; } = "";
    public string Description { get; init; } = "";
    public string Severity { get; init; } = "";
    public bool IsEnabled { get; set; }
    public string? Tags { get; init; }
    public List<Guid> ChannelIds { get; } = new();
}

public class FleetAlertChannel
{
    public Guid AlertChannelId { get; } = Guid.NewGuid();
    public string ChannelName { get; init; } = "";
    public string ChannelType { get; init; } = "";
}

public class FleetTicket
{
    public string TicketId { get; init; } = "";
    public string TicketSystem { get; init; } = "ETDucky";
    public string Title { get; init; } = "";
    public string? DescriptionSnippet { get; init; }
    public string? Status { get; set; }
    public string AgentId { get; init; } = "";
    public string? ServerName { get; init; }
    public string? CreatedByUserId { get; init; }
    public DateTime CreatedAt { get; init; }
    public DateTime? UpdatedAt { get; set; }
    public List<string> Notes { get; } = new();
}

public class FleetToken
{
    public int Id { get; init; }
    public string OrgId { get; init; } = "";
    public string Name { get; init; } = "";

    /// <summary>The secret agents register with; shown once, when the token is created.</summary>
    public string Secret { get; } = "etd_reg_" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
    public string Prefix => Secret[..12];
    public int? MaxAgents { get; init; }
    public int UsedAgents { get; set; }
    public bool AllowPublicDownload { get; init; }
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
    public DateTime? ExpiresAt { get; init; }
    public DateTime? LastUsedAt { get; set; }
    public DateTime? RevokedAt { get; set; }
    public bool IsExpired => ExpiresAt <= DateTime.UtcNow;
    public bool IsActive => RevokedAt == null;
}

/// <summary>A live, multi-agent or remote-desktop session started on agents.</summary>
public class FleetSession
{
    public string SessionId { get; } = Guid.NewGuid().ToString("N");
    public string Kind { get; init; } = "";
    public List<string> AgentIds { get; init; } = new();
    public DateTime StartedAt { get; } = DateTime.UtcNow;
    public DateTime? EndedAt { get; set; }

    /// <summary>The agents' events that reached the session, oldest first (the newest 5000).</summary>
    public List<AgentEvent> Events { get; } = new();

    /// <summary>The last second of each agent's activity sent to the session.</summary>
    public Dictionary<string, long> SentUntil { get; } = new();

    /// <summary>What /api/events/stream sends for the session.</summary>
    public EventFeed Feed { get; } = new();

    /// <summary>The agent's screen a remote-desktop session shows, once its channel opened (RemoteDesktopEndpoints.cs).</summary>
    public RemoteScreen? Screen { get; set; }
}

/// <summary>A troubleshooting run on one agent (TroubleshootingEndpoints.cs runs it).</summary>
public class TroubleshootingJob
{
    public string JobId { get; } = Guid.NewGuid().ToString("N");
    public string AgentId { get; init; } = "";
    public string Issue { get; init; } = "";
    public string? TicketId { get; init; }
    public string? TicketSystem { get; init; }
    /// <summary>Queued, Running, Completed or Failed.</summary>
    public string Status { get; set; } = "Queued";
    public string? ReportSummary { get; set; }
    public string? ReportJson { get; set; }
    public string? Error { get; set; }

    /// <summary>The proposed action waiting for its decision (a run proposes one, action 1).</summary>
    public TaskCompletionSource<(string Decision, string? Command)>? PendingAction { get; set; }
    public EventFeed Feed { get; } = new();
}
