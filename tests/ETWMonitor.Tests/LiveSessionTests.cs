/*
 * Exercises the fleet's live work against one signed-in program shared by the class: single-agent
 * live sessions, a multi-agent session, and troubleshooting with an approved action. SignedInFleet
 * starts a CloudStandIn and the program once, signs in, and waits for the fleet table. Each test
 * then opens its own /fleet page and clicks an agent row's buttons by index. The first test also
 * reads the cloud's event stream for its session on a background task into a locked list. That
 * shows events flowing and the page's End Session reaching the cloud.
 */
using System.Text.RegularExpressions;
using ETWMonitor.Tests.Support;
using static Microsoft.Playwright.Assertions;
using static ETWMonitor.Tests.Support.Wait;
using Microsoft.Playwright;

namespace ETWMonitor.Tests;

/// <summary>The program signed in to a cloud stand-in, shared by the fleet live-work tests (each on its own agents).</summary>
public sealed class SignedInFleet : IAsyncLifetime
{
    /// <summary>
    /// Both are set in InitializeAsync; the null! initialisers only cover the time before xUnit
    /// calls it.
    /// </summary>
    public CloudStandIn Cloud { get; private set; } = null!;
    public AppProcess App { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        // The cloud is started first because the program is started against it.
        Cloud = await CloudStandIn.StartAsync();
        App = await SignIn.StartAsync(Cloud);
        try
        {
            // The page returned by sign-in is only used here; each test opens its own.
            await SignIn.SignInAsync(App);
            // Once the fleet shows, the organisation is chosen: no later change reloads the tests' pages under their clicks.
            await (await App.OpenAsync("/fleet")).WaitForSelectorAsync("td >> text=standin-web-01");
        }
        catch
        {
            // A failed fixture is not disposed: stop the program here.
            await DisposeAsync();
            // Rethrows after cleanup so xUnit still reports the fixture's failure.
            throw;
        }
    }

    public async Task DisposeAsync()
    {
        // Stops the program before the cloud it was started against.
        await App.DisposeAsync();
        await Cloud.DisposeAsync();
    }
}

/// <summary>
/// Shares the SignIn collection with the other signed-in test classes, so xUnit runs them one after
/// another rather than in parallel.
/// </summary>
[Collection("SignIn")]
public class LiveSessionTests : IClassFixture<SignedInFleet>
{
    private readonly SignedInFleet _fleet;

    public LiveSessionTests(SignedInFleet fleet) => _fleet = fleet;

    [Fact]
    public async Task LiveSession_FromFleet_AnswersTwoQuestionsFormatted_AndEndSessionEndsItOnTheStandIn()
    {
        var page = await OpenFleetAsync();
        // Button 0 of the row opens a live session; the URL carries the new session's id and then
        // the agent id.
        await AgentButton(page, "standin-web-01", 0).ClickAsync();
        await Expect(page).ToHaveURLAsync(new Regex("/fleet/live-session/[^?]+\\?agentId="));
        // The session id is the path segment before '?'; listening starts now so the stream's
        // lines are collected while the questions run.
        var stream = Listen(Regex.Match(page.Url, "live-session/([^?]+)").Groups[1].Value);
        // Collection started on the agent: its events reach the session.
        await Until(() => stream.Contains("event: event"));

        // Enter sends the first question and the Ask AI button the second, so both ways of asking
        // are used.
        await page.FillAsync(Ask, "What processes started in the last minute?");
        await page.PressAsync(Ask, "Enter");
        var first = await AnswerAsync(page, "What processes started in the last minute?");
        await page.FillAsync(Ask, "Were there any errors or crashes?");
        await page.ClickAsync("button:has-text('Ask AI')");
        var second = await AnswerAsync(page, "Were there any errors or crashes?");

        // The answers are compared as markup: each holds only the sections for its own question,
        // so the second has no Processes started section.
        Assert.Contains("<span class=\"etd-fmt-section-title\">Processes started</span>", first);
        Assert.Contains("class=\"etd-fmt-step\"", first);
        Assert.Contains("<span class=\"etd-fmt-section-title\">Errors and warnings</span>", second);
        Assert.DoesNotContain("Processes started", second);

        await page.ClickAsync("button:has-text('End Session')");
        await page.WaitForSelectorAsync("text=Session ended");
        // Ending on the page must reach the cloud, seen as a session.ended line in the stream.
        await Until(() => stream.Contains("event: session.ended"));
        Assert.True(await page.IsDisabledAsync("button:has-text('End Session')"));
    }

    [Fact]
    public async Task LiveSession_OnAnAgentWithoutHeartbeat_TheFailedQueryShowsTheStandInsError()
    {
        var page = await OpenFleetAsync();
        // standin-build-01 has no recent heartbeat; its query must fail with the cloud's error
        // text, for any number of minutes, and leave no formatted answer.
        await AgentButton(page, "standin-build-01", 0).ClickAsync();
        await Expect(page).ToHaveURLAsync(new Regex("/fleet/live-session/"));

        await page.FillAsync(Ask, "What happened?");
        await page.PressAsync(Ask, "Enter");

        await page.WaitForSelectorAsync(".fleet-live-response >> text=/standin-build-01 sent its last heartbeat \\d+ minutes ago/");
        Assert.Equal(0, await page.Locator(".ai-formatted-response").CountAsync());
    }

    [Fact]
    public async Task MultiAgentSession_OnTwoAgents_ShowsTwoPanelsFillingWithEvents_AndAnswersAQuestion()
    {
        var page = await OpenFleetAsync();
        // Button 3 adds each row to the multi-agent selection; the header button's count then
        // reads 2.
        await AgentButton(page, "standin-web-01", 3).ClickAsync();
        await AgentButton(page, "standin-db-01", 3).ClickAsync();
        await page.ClickAsync("text=Multi-Agent Session (2)");
        await Expect(page).ToHaveURLAsync(new Regex("/fleet/multi-session/"));

        var panels = page.Locator(".mud-grid .mud-paper");
        await Until(async () => await panels.CountAsync() == 2);
        // Counts are read once both panels exist; the wait needs every panel's count, paired by
        // panel order through Zip, to rise above its first reading, so both agents keep sending
        // events.
        var before = await EventCountsAsync(panels);
        await Until(async () => (await EventCountsAsync(panels)).Zip(before).All(c => c.First > c.Second));
        // Panel order is not fixed, so each server name is looked for in the two panels' joined
        // text.
        Assert.Contains("standin-web-01", await panels.Nth(0).InnerTextAsync() + await panels.Nth(1).InnerTextAsync());
        Assert.Contains("standin-db-01", await panels.Nth(0).InnerTextAsync() + await panels.Nth(1).InnerTextAsync());

        await page.FillAsync(Ask, "Which agents have the highest memory pressure right now?");
        await page.ClickAsync("button:has-text('Ask AI')");

        await page.WaitForSelectorAsync("text=Memory per agent");
        var answer = await page.InnerTextAsync(".mud-paper:has-text('Memory per agent')");
        // The db server's memory line must come before the web server's; the whole answer is the
        // failure message.
        Assert.True(answer.IndexOf("**standin-db-01**: memory") < answer.IndexOf("**standin-web-01**: memory"), answer);
    }

    [Fact]
    public async Task Troubleshooting_RefusesAnEmptyIssue_StreamsItsStepsToTheApprovedActionsResult_SummaryAndCompletion()
    {
        var page = await OpenFleetAsync();
        // Button 2 opens the row's troubleshooting dialog.
        await AgentButton(page, "standin-db-01", 2).ClickAsync();
        var dialog = page.Locator(".mud-dialog");
        var run = dialog.Locator("button:has-text('Run troubleshooting')");
        // The agent's ticket is picked at first; with no ticket and no description the dialog refuses to run.
        await dialog.Locator("text=Slow queries in the evening").WaitForAsync();
        // Run follows the form: enabled with the picked ticket, disabled once No ticket is chosen
        // and the description is empty, and enabled again after text is typed.
        Assert.False(await run.IsDisabledAsync());
        await dialog.Locator("text=No ticket").ClickAsync();
        await Until(() => run.IsDisabledAsync());
        await dialog.Locator("textarea").FillAsync("Reports are slow and the database server crashes");
        await Until(async () => !await run.IsDisabledAsync());

        await run.ClickAsync();
        // The run pauses for approval of its proposed action, with a 30 s wait; by then the log
        // holds the connection, all three queries and the proposal.
        await dialog.Locator("button:has-text('Approve')").WaitForAsync(new() { Timeout = 30000 });
        var log = await dialog.InnerTextAsync();
        Assert.Contains("✓ Stream connected.", log);
        Assert.Contains("▶ Query 1/3: Which errors and warnings did standin-db-01 log?", log);
        Assert.Contains("▶ Query 3/3 (follow-up):", log);
        Assert.Contains("⏳ Action 1 proposed:", log);
        Assert.Contains("Restart-Service -Name MSSQLSERVER", log);

        // Approving runs the action on the agent; the run then completes with a summary naming the
        // typed issue and the command's result.
        await dialog.Locator("button:has-text('Approve')").ClickAsync();
        await dialog.Locator("text=Action 1 ran on standin-db-01").WaitForAsync();
        await dialog.Locator("text=Troubleshooting completed.").WaitForAsync(new() { Timeout = 30000 });
        var result = await dialog.InnerTextAsync();
        Assert.Contains("Reported issue on standin-db-01: Reports are slow and the database server crashes", result);
        Assert.Contains("`Restart-Service -Name MSSQLSERVER` restarted MSSQLSERVER", result);
    }

    [Fact]
    public async Task Troubleshooting_OnAnAgentWithoutHeartbeat_ShowsTheFailure()
    {
        var page = await OpenFleetAsync();
        await AgentButton(page, "standin-build-01", 2).ClickAsync();
        var dialog = page.Locator(".mud-dialog");
        await dialog.Locator("textarea").FillAsync("Builds hang");
        await dialog.Locator("button:has-text('Run troubleshooting')").ClickAsync();

        // The run must end with a failure message naming the agent and its heartbeat age, with any
        // number of minutes.
        await dialog.Locator("text=Troubleshooting failed.").WaitForAsync(new() { Timeout = 30000 });
        Assert.Matches("standin-build-01 did not answer: its last heartbeat was \\d+ minutes ago", await dialog.InnerTextAsync());
    }

    /// <summary>The page's question field (the app bar has inputs of its own).</summary>
    private const string Ask = ".mud-main-content input";

    private async Task<IPage> OpenFleetAsync()
    {
        // Opens a new page each call and waits for the web server's row, so the agents are listed
        // before any button is clicked.
        var page = await _fleet.App.OpenAsync("/fleet");
        await page.WaitForSelectorAsync("td >> text=standin-web-01");
        return page;
    }

    /// <summary>A row's action buttons: live session, remote desktop, troubleshooting, multi-agent selection.</summary>
    private static ILocator AgentButton(IPage page, string server, int index) =>
        page.Locator("tr", new() { HasText = server }).Locator("button").Nth(index);

    /// <summary>The formatted answer's markup, once it is the answer to the question.</summary>
    private static async Task<string> AnswerAsync(IPage page, string question)
    {
        // Waiting for this question's line means an earlier answer has been replaced before the
        // markup is read; InnerHTML keeps the class names the asserts look for.
        await page.WaitForSelectorAsync($".ai-formatted-response >> text=Question: {question}");
        return await page.InnerHTMLAsync(".ai-formatted-response");
    }

    /// <summary>
    /// Reads 'N events' from each panel's text in panel order; a panel without that text gives an
    /// empty match, which int.Parse rejects with an exception.
    /// </summary>
    private static async Task<int[]> EventCountsAsync(ILocator panels) =>
        (await panels.AllInnerTextsAsync()).Select(t => int.Parse(Regex.Match(t, @"(\d+) events").Groups[1].Value)).ToArray();

    /// <summary>The stand-in's event stream of a session, read in the background line by line.</summary>
    private SyncList Listen(string sessionId)
    {
        var lines = new SyncList();
        var http = _fleet.Cloud.Client();
        // Authorises with the signed-in user's token and the org_standin organisation header, as
        // the program's own calls do.
        http.DefaultRequestHeaders.Authorization = new("Bearer", SignIn.Token(_fleet.Cloud));
        http.DefaultRequestHeaders.Add("X-Clerk-Org-Id", "org_standin");
        // The read loop runs in the background without being awaited, until the stream ends; the
        // list is returned at once and fills as lines arrive.
        _ = Task.Run(async () =>
        {
            using var reader = new StreamReader(await http.GetStreamAsync($"/api/events/stream?sessionId={sessionId}"));
            while (await reader.ReadLineAsync() is { } line) lines.Add(line);
        });
        return lines;
    }

    /// <summary>
    /// Every access locks, because the background reader adds lines while the test's waits read
    /// them. Contains matches whole lines only, e.g. 'event: event'.
    /// </summary>
    private sealed class SyncList
    {
        private readonly List<string> _lines = new();
        public void Add(string line) { lock (_lines) _lines.Add(line); }
        public bool Contains(string line) { lock (_lines) return _lines.Contains(line); }
    }
}
