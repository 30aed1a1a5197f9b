/*
 * These are browser tests of the fleet pages in the real program, which runs as its own process.
 * Each test starts a CloudStandIn server, some with extra configuration. It signs the program in
 * against that server, then drives the pages by clicking menu items, rows and buttons. It then
 * reads the server's FleetState for an organisation to confirm each change reached the server,
 * often after a reload. Session bundles the server, the program and the browser page, and disposes
 * them in reverse order of starting. FleetSignedOutTests starts the program without signing in and
 * checks that every fleet page shows a sign-in prompt.
 */
using System.Text.RegularExpressions;
using CloudApi;
using ETWMonitor.Tests.Support;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Playwright;
using static Microsoft.Playwright.Assertions;

namespace ETWMonitor.Tests;

/// <summary>
/// The fleet pages of the running program, signed in to the cloud stand-in through its sign-in
/// provider, used from the menu as a person would; the stand-in's own state is read back to see
/// what the pages changed.
/// </summary>
[Collection("SignIn")]
public class FleetTests
{
    /// <summary>
    /// Owns one server, one program process and its signed-in page for a single test.
    /// </summary>
    private sealed class Session : IAsyncDisposable
    {
        /// <summary>
        /// Private init lets only StartAsync build a Session.
        /// </summary>
        public CloudStandIn Cloud { get; private init; } = null!;
        public AppProcess App { get; private init; } = null!;
        public IPage Page { get; private init; } = null!;

        /// <summary>
        /// Reads the server-side fleet of an organisation from the server's own services; the
        /// null-forgiving operator assumes that organisation exists.
        /// </summary>
        public FleetOrg Fleet(string org = "org_standin") => Cloud.App.Services.GetRequiredService<FleetState>().For(org)!;

        /// <summary>
        /// Starts the server, then the program, then signs in. If any step fails, it disposes
        /// whatever already started before rethrowing, so no process or server outlives the
        /// failure.
        /// </summary>
        public static async Task<Session> StartAsync(params string[] settings)
        {
            var cloud = await CloudStandIn.StartAsync(settings);
            AppProcess? app = null;
            try
            {
                app = await SignIn.StartAsync(cloud);
                var page = await SignIn.SignInAsync(app);
                // Accepts every browser dialog, so pages that ask for confirmation go ahead.
                page.Dialog += async (_, dialog) => await dialog.AcceptAsync();
                return new Session { Cloud = cloud, App = app, Page = page };
            }
            catch
            {
                if (app != null) await app.DisposeAsync();
                await cloud.DisposeAsync();
                throw;
            }
        }

        /// <summary>
        /// Maps each menu item's text to the heading its page shows; MenuAsync throws for any item
        /// not listed.
        /// </summary>
        private static readonly Dictionary<string, string> Titles = new()
        {
            ["Overview"] = "Fleet Dashboard", ["Agents"] = "Agents", ["Alerts"] = "Alerting", ["Tickets"] = "Tickets",
            ["Tokens"] = "Token Deployment", ["Subscriptions"] = "Subscriptions",
        };

        /// <summary>Opens a fleet page from the menu and waits for its title and a text of its data.</summary>
        public async Task MenuAsync(string item, string shows)
        {
            // text-is matches the whole text, so one item does not also match another that
            // contains it.
            await Page.ClickAsync($".mud-nav-link-text:text-is('{item}')");
            await Expect(Main.Locator("h4").First).ToHaveTextAsync(Titles[item]);
            // Waiting for a text of the page's data means the load has finished before the caller
            // goes on.
            await Expect(Main).ToContainTextAsync(shows);
        }

        /// <summary>Waits until the page shown is no longer the one holding this text (the address changes first).</summary>
        public Task LeftAsync(string text) => Expect(Main).Not.ToContainTextAsync(text);

        /// <summary>
        /// After a reload, the text can only come from the server again, so the checks that follow
        /// see stored state and not what the page kept.
        /// </summary>
        public async Task ReloadAsync(string shows)
        {
            await Page.ReloadAsync();
            await Expect(Main).ToContainTextAsync(shows);
        }

        public ILocator Main => Page.Locator(".mud-main-content");
        /// <summary>
        /// Any table row on the page whose text contains the given text.
        /// </summary>
        public ILocator Row(string text) => Page.Locator("tr", new() { HasText = text });
        public Task SnackbarAsync(string text) => Expect(Page.Locator(".mud-snackbar", new() { HasText = text })).ToBeVisibleAsync();

        /// <summary>
        /// The program is closed before the server it talks to.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await App.DisposeAsync();
            await Cloud.DisposeAsync();
        }
    }

    [Fact]
    public async Task Dashboard_ShowsTheFleet_StartsSessionsOnChosenAgents_AndOpensTroubleshooting()
    {
        await using var s = await Session.StartAsync();
        await s.MenuAsync("Overview", "standin-legacy-01");
        // The regex allows any whitespace between the figures and labels: 4 agents registered, 2
        // online.
        await Expect(s.Main).ToContainTextAsync(new Regex(@"Total Agents\s*4\s*registered\s*Online Now\s*2", RegexOptions.IgnoreCase));
        // The first action button of standin-legacy-01's row is disabled.
        await Expect(s.Row("standin-legacy-01").Locator("button").First).ToBeDisabledAsync();
        // Agent ids come from the server, to match against the addresses the pages open.
        var web = s.Fleet().Agents.Single(a => a.ServerName == "standin-web-01");
        var db = s.Fleet().Agents.Single(a => a.ServerName == "standin-db-01");

        // The first row button starts a live session for that agent.
        await s.Row("standin-web-01").Locator("button").Nth(0).ClickAsync();
        await Expect(s.Page).ToHaveURLAsync(new Regex($"/fleet/live-session/[^?]+\\?agentId={Regex.Escape(web.AgentId)}"));
        // Waits until the overview is gone, so the session is read after the navigation ends.
        await s.LeftAsync("Agent Overview");
        var live = Assert.Single(s.Fleet().Sessions);
        Assert.Equal(("live", web.AgentId), (live.Kind, Assert.Single(live.AgentIds)));
        Assert.EndsWith($"/fleet/live-session/{live.SessionId}?agentId={web.AgentId}", s.Page.Url);

        await s.MenuAsync("Overview", "standin-web-01");
        // The second row button opens a remote desktop session.
        await s.Row("standin-db-01").Locator("button").Nth(1).ClickAsync();
        await Expect(s.Page).ToHaveURLAsync(new Regex("/fleet/remote-desktop/"));
        await s.LeftAsync("Agent Overview");
        // Last is the session just created, after the live one.
        var remote = s.Fleet().Sessions.Last();
        Assert.Equal(("remote-desktop", db.AgentId), (remote.Kind, Assert.Single(remote.AgentIds)));
        Assert.EndsWith($"/fleet/remote-desktop/{remote.SessionId}", s.Page.Url);

        await s.MenuAsync("Overview", "standin-web-01");
        // The fourth button marks an agent for a multi-agent session; two marks make the button
        // read "(2)".
        await s.Row("standin-web-01").Locator("button").Nth(3).ClickAsync();
        await s.Row("standin-db-01").Locator("button").Nth(3).ClickAsync();
        await s.Page.ClickAsync("button:has-text('Multi-Agent Session (2)')");
        await Expect(s.Page).ToHaveURLAsync(new Regex("/fleet/multi-session/"));
        await s.LeftAsync("Agent Overview");
        var multi = s.Fleet().Sessions.Last();
        Assert.Equal("multi", multi.Kind);
        // The order of agents in the session does not matter.
        Assert.Equal(new[] { db.AgentId, web.AgentId }.Order(), multi.AgentIds.Order());

        await s.MenuAsync("Overview", "standin-web-01");
        // The third button opens the troubleshooting dialog, which names the agent and shows the
        // ticket text.
        await s.Row("standin-web-01").Locator("button").Nth(2).ClickAsync();
        var dialog = s.Page.Locator(".mud-dialog");
        await Expect(dialog).ToContainTextAsync("Run troubleshooting — standin-web-01");
        await Expect(dialog).ToContainTextAsync("Website returns 502 after deploy");
    }

    [Fact]
    public async Task Agents_ListAndSearch_AndDeletingOneRemovesItFromTheDashboardToo()
    {
        await using var s = await Session.StartAsync();
        await s.MenuAsync("Agents", "standin-legacy-01");
        // "SQL" is not in standin-db-01's name, yet its row is the only one left, so the search
        // also matches other fields.
        await s.Page.FillAsync("input[placeholder='Search agents…']", "SQL");
        await Expect(s.Page.Locator("tbody tr")).ToHaveCountAsync(1);
        await Expect(s.Row("standin-db-01")).ToBeVisibleAsync();
        // Clears the search so every row is back before the delete.
        await s.Page.FillAsync("input[placeholder='Search agents…']", "");

        await s.Row("standin-legacy-01").Locator("button[title='Delete']").ClickAsync();
        await s.Page.ClickAsync(".mud-dialog button:has-text('Delete')");
        await s.SnackbarAsync("standin-legacy-01 removed.");
        await Expect(s.Main).Not.ToContainTextAsync("standin-legacy-01");
        // The server kept 3 of its 4 agents.
        Assert.Equal(3, s.Fleet().Agents.Count);

        // The dashboard loads from the server, so the deleted agent is gone there too.
        await s.MenuAsync("Overview", "standin-web-01");
        await Expect(s.Main).Not.ToContainTextAsync("standin-legacy-01");
    }

    [Fact]
    public async Task Alerts_AcknowledgeMovesToHistory_RulesToggleAndDelete_ChannelsDelete()
    {
        await using var s = await Session.StartAsync();
        await s.MenuAsync("Alerts", "Service crash");
        var alerts = s.Page.Locator(".mud-tabs-panels");
        // Acknowledges from the card of that alert inside the tab panels.
        await alerts.Locator(".mud-paper", new() { HasText = "Service crash" }).Locator("button:has-text('Acknowledge')").ClickAsync();
        await s.SnackbarAsync("Alert acknowledged");
        await Expect(alerts).Not.ToContainTextAsync("Service crash");
        await Expect(alerts).ToContainTextAsync("High CPU");
        // A reload shows the acknowledgement was stored at the server, not only hidden by the
        // page.
        await s.ReloadAsync("High CPU");
        await Expect(alerts).Not.ToContainTextAsync("Service crash");
        await s.Page.Locator(".mud-tab", new() { HasText = "History" }).ClickAsync();
        await Expect(s.Row("Service crash")).ToBeVisibleAsync();

        await s.Page.Locator(".mud-tab", new() { HasText = "Rules" }).ClickAsync();
        // Clicking the switch's checkbox turns the rule off.
        await s.Row("High CPU").Locator("input[type=checkbox]").ClickAsync();
        // Once the server accepts, the switch shows the rule off.
        await Expect(s.Row("High CPU").Locator(".mud-switch-base")).Not.ToHaveClassAsync(new Regex("mud-checked"));
        // The row's button deletes the rule, and the row disappears.
        await s.Row("Low disk space").Locator("button").ClickAsync();
        await Expect(s.Row("Low disk space")).ToHaveCountAsync(0);
        await s.Page.Locator(".mud-tab", new() { HasText = "Channels" }).ClickAsync();
        // The channel card's button deletes that channel.
        await alerts.Locator(".mud-grid-item", new() { HasText = "On-call webhook" }).Locator("button").ClickAsync();
        await Expect(alerts).Not.ToContainTextAsync("On-call webhook");

        var fleet = s.Fleet();
        Assert.False(fleet.Rules.Single(r => r.RuleName == "High CPU").IsEnabled);
        // Low disk space is gone, and the other two rules keep their order.
        Assert.Equal(new[] { "Service crash", "High CPU" }, fleet.Rules.Select(r => r.RuleName));
        Assert.Equal("Ops email", Assert.Single(fleet.Channels).ChannelName);
        await s.ReloadAsync("High CPU");
        await s.Page.Locator(".mud-tab", new() { HasText = "Rules" }).ClickAsync();
        // After a reload, the rule lists only the channel that is left.
        await Expect(s.Row("Service crash")).ToContainTextAsync("Ops email");
        await Expect(s.Row("Service crash")).Not.ToContainTextAsync("On-call webhook");
    }

    [Fact]
    public async Task Tickets_ListTheOrganisationsTickets()
    {
        await using var s = await Session.StartAsync();
        await s.MenuAsync("Tickets", "Website returns 502 after deploy");
        await Expect(s.Row("Slow queries in the evening")).ToContainTextAsync("standin-db-01");
        await Expect(s.Row("Slow queries in the evening")).ToContainTextAsync("In Progress");
        // The organisation has exactly three tickets.
        await Expect(s.Page.Locator("tbody tr")).ToHaveCountAsync(3);
    }

    [Fact]
    public async Task Tokens_CreateShowsTheSecretOnce_DownloadSavesTheStandInsInstaller_RevokeAndDeletePersist()
    {
        await using var s = await Session.StartAsync();
        // The organisation starts with no tokens.
        await s.MenuAsync("Tokens", "No tokens yet");
        // Opens the create dialog, names the token, and clicks the last "Create Token" button, the
        // dialog's own. It returns the secret shown in a code element that matches the token
        // pattern.
        async Task<string> CreateAsync(string name)
        {
            await s.Page.ClickAsync("button:has-text('Create Token')");
            await s.Page.FillAsync("input[placeholder='e.g. Production Servers']", name);
            await s.Page.Locator("button:has-text('Create Token')").Last.ClickAsync();
            await Expect(s.Main).ToContainTextAsync($"Token Created — {name}");
            return await s.Page.Locator("code", new() { HasTextRegex = new("^etd_reg_[0-9a-f]{32}$") }).InnerTextAsync();
        }
        var buildSecret = await CreateAsync("Build agents");

        // The page fetches the installer from the stand-in (ETWMONITOR_API_BASE), across origins, with its bearer token.
        var download = await s.Page.RunAndWaitForDownloadAsync(() => s.Page.ClickAsync("button:has-text('Download')"));
        // The file name is built from the token name, with the space turned into an underscore.
        Assert.Equal("ETDucky_Installer_Build_agents.exe", download.SuggestedFilename);
        // The installer carries the new token's full secret.
        Assert.Contains($"REG_TOKEN={buildSecret}", await File.ReadAllTextAsync((await download.PathAsync())!));

        var testSecret = await CreateAsync("Test agents");
        Assert.Equal(2, s.Fleet().Tokens.Count);
        await s.ReloadAsync("Build agents");
        await Expect(s.Main).ToContainTextAsync("Test agents");
        // After a reload, only the first 12 characters of the secret show, never the whole secret.
        await Expect(s.Main).ToContainTextAsync(testSecret[..12]);
        await Expect(s.Main).Not.ToContainTextAsync(testSecret);

        // The locator is evaluated again on each use, so it still finds the row after the reloads
        // below.
        var buildRow = s.Page.Locator("div[style*='grid-template-columns']", new() { HasText = "Build agents" }).Last;
        await buildRow.Locator("button[title='Revoke token']").ClickAsync();
        await s.SnackbarAsync("Token \"Build agents\" revoked");
        await s.Page.Locator("div[style*='grid-template-columns']", new() { HasText = "Test agents" }).Last.Locator("button[title='Delete token permanently']").ClickAsync();
        await s.SnackbarAsync("Token \"Test agents\" deleted");
        await s.ReloadAsync("Build agents");
        await Expect(buildRow).ToContainTextAsync("Revoked");
        await Expect(s.Main).Not.ToContainTextAsync("Test agents");
        // The revoked token remains at the server with RevokedAt set; the deleted one is gone.
        Assert.NotNull(Assert.Single(s.Fleet().Tokens).RevokedAt);

        // Gone at the server (another user deleted it) while the page still lists it.
        lock (s.Fleet()) s.Fleet().Tokens.Clear();
        await buildRow.Locator("button[title='Delete token permanently']").ClickAsync();
        // The server's "not found" answer reaches the snackbar, and the page keeps listing the
        // token.
        await s.SnackbarAsync("Token not found");
        await Expect(s.Main).ToContainTextAsync("Build agents");
    }

    [Fact]
    public async Task Subscriptions_ShowPlanSeatsAndRetention_AndManageOpensTheUnpaidPortal()
    {
        await using var s = await Session.StartAsync();
        await s.MenuAsync("Subscriptions", "Data Retention");
        await Expect(s.Main).ToContainTextAsync(new Regex(@"Query Plan\s*Free", RegexOptions.IgnoreCase));
        // Seat figures: 4 used, 1 available, then 5.
        await Expect(s.Main).ToContainTextAsync(new Regex(@"4\s*Used\s*1\s*Available\s*5\s*Free"));
        await Expect(s.Main).ToContainTextAsync("7 days");

        await s.Page.ClickAsync("button:has-text('Manage Plan')");
        // Manage Plan hands the portal address to the system opener, whose log is read below.
        await LicenceTests.LogShows(s.App, "xdg-open", "/billing/portal");
        // The opener's last logged address is the one the page opened.
        var portal = File.ReadAllLines(Path.Combine(s.App.DataHome, "xdg-open.log")).Last();
        Assert.StartsWith(new Uri(s.Cloud.Address, "/billing/portal").AbsoluteUri, portal);
        // Fetching that address from the server returns its portal page, which says no payment is
        // taken.
        Assert.Contains("no payment is taken", await s.Cloud.Client().GetStringAsync(portal));
    }

    [Fact]
    public async Task SwitchingTheOrganisation_ReloadsThePageWithTheOtherOrganisationsData_OverASlowerLoad_AndNotThePagesLeft()
    {
        // Adds a second organisation to the server and makes it the active one at start.
        await using var s = await Session.StartAsync("--StandIn:Organizations:1:Id=org_second",
            "--StandIn:Organizations:1:Name=Second Org", "--StandIn:Organizations:1:Slug=second", "--StandIn:ActiveOrganization=org_second");
        // Both pages first show the second organisation's data.
        await s.MenuAsync("Overview", "second-web-01");
        await s.MenuAsync("Alerts", "High CPU");
        // The second organisation's fleet is busy, so its tickets come only after the switch.
        var second = s.Fleet("org_second");
        // A dedicated thread holds the second organisation's lock until busy is set. A Monitor
        // lock is owned by the thread that took it, so it cannot be held across awaits here; held
        // signals that the lock is taken.
        using var busy = new ManualResetEventSlim();
        var held = new SemaphoreSlim(0);
        var holder = new Thread(() => { lock (second) { held.Release(); busy.Wait(); } });
        holder.Start();
        await held.WaitAsync();
        try
        {
            await s.Page.ClickAsync(".mud-nav-link-text:text-is('Tickets')");
            // The progress bar shows the tickets load is stalled behind the held lock.
            await Expect(s.Main.Locator(".mud-progress-linear")).ToBeVisibleAsync();
            // Requests made before the switch are left out of the check at the end.
            var switchedAt = s.Cloud.Requests.Count;
            await s.Page.ClickAsync("button[title='Switch organization']");
            await s.Page.ClickAsync("button:has-text('Stand-in Org')");
            // The first organisation's tickets appear while the stalled load is still pending.
            await Expect(s.Row("Website returns 502 after deploy")).ToContainTextAsync("standin-web-01");
            // The slower, earlier load then ends: its tickets do not replace the list.
            busy.Set();
            await s.Page.WaitForTimeoutAsync(2000);
            await Expect(s.Main).Not.ToContainTextAsync("second-web-01");
            await Expect(s.Main.Locator(".mud-progress-linear")).ToHaveCountAsync(0);
            // After the switch, only the current page reloads; the pages visited earlier do not.
            Assert.DoesNotContain(s.Cloud.Requests.Skip(switchedAt), r => r.Contains("/api/alerts") || r.Contains("/api/reports"));
        }
        finally
        {
            // Releases and joins even when an assertion fails, so the thread never keeps the lock;
            // setting the event twice is harmless.
            busy.Set();
            holder.Join();
        }
    }
}

public class FleetSignedOutTests
{
    [Fact]
    public async Task SignedOut_EveryFleetPageShowsItsSignInStateInsteadOfData()
    {
        await using var cloud = await CloudStandIn.StartAsync();
        // The program knows the server's address but is never signed in.
        await using var app = await AppProcess.StartAsync(cloud: cloud.Address);
        var page = await app.OpenAsync("/");
        foreach (var (item, text) in new[]
        {
            ("Overview", "Sign in to view your fleet dashboard."), ("Agents", "Sign in to manage your fleet agents."),
            ("Alerts", "Sign in to manage alerts."), ("Tickets", "Sign in to view tickets."),
            ("Tokens", "Sign in to manage deployment tokens."), ("Subscriptions", "Sign in to manage subscriptions."),
        })
        {
            await page.ClickAsync($".mud-nav-link-text:text-is('{item}')");
            await Expect(page.Locator(".mud-main-content .mud-alert", new() { HasText = text })).ToBeVisibleAsync();
        }
        // No page offers token creation while signed out.
        await Expect(page.Locator(".mud-main-content")).Not.ToContainTextAsync("Create Token");
    }
}
