/*
 * Opens remote-desktop sessions from the fleet page of the shared signed-in program. It checks
 * them both in the browser canvas and in the cloud's own state: the RemoteScreen of a session, the
 * organisation's sessions in FleetState, and the remote-desktop HTTP API. Reads of that state go
 * through Locked, which locks the read object. Canvas pixels are read by page scripts, compared
 * with RemoteScreen's colours or counted black where typed text shows. Each test closes its page
 * because the program stays open for the class.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using CloudApi;
using ETWMonitor.Tests.Support;
using static ETWMonitor.Tests.Support.Wait;
using static Microsoft.Playwright.Assertions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Playwright;

namespace ETWMonitor.Tests;

/// <summary>
/// Shares the SignIn collection with the other signed-in test classes, so xUnit does not run them
/// in parallel.
/// </summary>
[Collection("SignIn")]
public class RemoteDesktopTests : IClassFixture<SignedInFleet>
{
    private readonly SignedInFleet _fleet;

    public RemoteDesktopTests(SignedInFleet fleet) => _fleet = fleet;

    [Fact]
    public async Task RemoteDesktop_FromFleet_ShowsTheAgentsScreen_SendsClicksAndKeysMappedThroughTheZoom_AndGoesFullScreen()
    {
        var page = await StartRemoteDesktopAsync("standin-web-01");
        // The canvas matches the remote screen's width and height, and its corner pixel is the
        // desktop colour.
        Assert.Equal(new[] { RemoteScreen.Width, RemoteScreen.Height },
            await page.EvaluateAsync<int[]>("() => { const c = document.getElementById('remote-desktop-canvas'); return [c.width, c.height]; }"));
        Assert.Equal(RemoteScreen.Desktop, await PixelAsync(page, 2, 2));
        var screen = Screen(page);
        var (bx, by, _, _) = RemoteScreen.TextBox;
        // Before typing, the region inside the text box has no black pixels.
        Assert.Equal(0, await BlackPixelsAsync(page, bx + 12, by + 8, 56, 14));

        // A click in the middle of the canvas lands in the middle of the remote screen; the keys typed
        // then go to the screen, and the following frames show both.
        var box = (await page.Locator(Canvas).BoundingBoxAsync())!;
        await page.Mouse.ClickAsync(box.X + box.Width / 2, box.Y + box.Height / 2);
        await page.Keyboard.TypeAsync("hello");
        // The typed keys reach the cloud's screen, read under its lock until its text is exactly
        // hello.
        await Until(() => Task.FromResult(Locked(screen, s => s.Text.ToString()) == "hello"));
        var click = Locked(screen, s => s.LastClick)!.Value;
        // A click at the canvas centre lands in the screen's middle, with one pixel allowed for
        // rounding, e.g. 399 or 400 for a width of 800.
        Assert.InRange(click.X, RemoteScreen.Width / 2 - 1, RemoteScreen.Width / 2);
        Assert.InRange(click.Y, RemoteScreen.Height / 2 - 1, RemoteScreen.Height / 2);
        // Later frames must show the click mark's colour at the click point and more than 20 black
        // pixels where the text now is.
        await Until(async () => (await PixelAsync(page, click.X, click.Y)).SequenceEqual(RemoteScreen.ClickMark));
        await Until(async () => await BlackPixelsAsync(page, bx + 12, by + 8, 56, 14) > 20);

        // Scrolling up at the centre zooms in around it: a click three quarters across the canvas box
        // is then at 0.5 + 0.25 / 1.25 of the remote screen's width.
        await page.Mouse.WheelAsync(0, -100);
        // The zoom shows as a CSS scale on the canvas; waiting for it makes the next click use the
        // new scale.
        await Until(async () => (await page.GetAttributeAsync(Canvas, "style"))!.Contains("scale(1.25)"));
        await page.Mouse.ClickAsync(box.X + box.Width * 0.75f, box.Y + box.Height / 2);
        await Until(() => Task.FromResult(Locked(screen, s => s.LastClick)!.Value.X != click.X));
        // 0.5 + 0.25 / 1.25 gives 0.7 of the width, allowing 2 pixels below and 1 above for
        // rounding.
        Assert.InRange(Locked(screen, s => s.LastClick)!.Value.X, RemoteScreen.Width * 7 / 10 - 2, RemoteScreen.Width * 7 / 10 + 1);

        // The full-screen button has no text and is found by the start of its icon's path.
        await page.ClickAsync("button:has(path[d^='M7 14H5v5h5'])");
        await Until(async () => await page.EvaluateAsync<string?>("() => document.fullscreenElement?.id") == "remote-desktop-canvas");
        await page.CloseAsync();
    }

    [Fact]
    public async Task RemoteDesktop_ChatAnswersOverTheAgentsLiveSession_ScrolledToTheAnswer_AndDisconnectEndsBothSessions()
    {
        var page = await StartRemoteDesktopAsync("standin-db-01");
        var remoteId = Regex.Match(page.Url, "remote-desktop/([^/?]+)").Groups[1].Value;
        var org = Org();
        var agentId = Locked(org, o => o.Agents.First(a => a.ServerName == "standin-db-01").AgentId);
        // The panel started a live session on the agent behind the remote session, collecting its events.
        FleetSession? live = null;
        // The condition assigns live as it waits, so the first live session on this agent that
        // holds events is kept for the check after disconnect.
        await Until(() => Task.FromResult((live = Locked(org, o => o.Sessions.FirstOrDefault(s => s.Kind == "live" && s.AgentIds.Contains(agentId) && s.Events.Count > 0))) != null));

        await page.FillAsync(".mud-main-content input", "What processes started in the last minute?");
        await page.PressAsync(".mud-main-content input", "Enter");
        await page.WaitForSelectorAsync(".ducky-chat-bubble >> text=Question: What processes started in the last minute?");
        Assert.Contains("Processes started", await page.TextContentAsync(".ducky-chat-bubble"));
        // The chat must be scrolled to its end: it overflows, and its scroll top reaches the
        // bottom within one pixel.
        await Until(() => page.EvaluateAsync<bool>(
            "() => { const e = document.getElementById('ducky-chat-scroll'); return e.scrollHeight > e.clientHeight && e.scrollTop + e.clientHeight >= e.scrollHeight - 1; }"));

        // Disconnect returns to /fleet; the API then reports the remote session Ended for the same
        // agent, and the live session has an end time.
        await page.ClickAsync("button:has-text('Disconnect')");
        await Expect(page).ToHaveURLAsync(new Regex("/fleet$"));
        var status = await Api().GetFromJsonAsync<JsonElement>($"/api/remote-desktop/sessions/{remoteId}/status");
        Assert.Equal("Ended", status.GetProperty("session").GetProperty("status").GetString());
        Assert.Equal(agentId, status.GetProperty("session").GetProperty("agentId").GetString());
        Assert.NotNull(Locked(org, _ => live!.EndedAt));
        await page.CloseAsync();
    }

    [Fact]
    public async Task RemoteDesktop_OnASessionTheStandInRefuses_ShowsConnectionFailed_AndTheWayBack()
    {
        // No session has this id, so the page shows the failure, no canvas and a button back to
        // the dashboard.
        var page = await _fleet.App.OpenAsync("/fleet/remote-desktop/no-such-session");

        await page.WaitForSelectorAsync("text=Connection failed: Remote desktop session not found");
        Assert.False(await page.IsVisibleAsync(Canvas));
        await page.ClickAsync("button:has-text('Return to Dashboard')");
        await Expect(page).ToHaveURLAsync(new Regex("/fleet$"));
        await page.CloseAsync();
    }

    private const string Canvas = "#remote-desktop-canvas";

    private async Task<IPage> StartRemoteDesktopAsync(string server)
    {
        var page = await _fleet.App.OpenAsync("/fleet");
        // Button 1 of the row opens remote desktop; Connected is given 30 s to show.
        await page.Locator("tr", new() { HasText = server }).Locator("button").Nth(1).ClickAsync();
        await Expect(page).ToHaveURLAsync(new Regex("/fleet/remote-desktop/"));
        await page.WaitForSelectorAsync("text=● Connected", new() { Timeout = 30000 });
        return page;
    }

    /// <summary>
    /// Reads the organisation's fleet state from the cloud's own services.
    /// </summary>
    private FleetOrg Org() => _fleet.Cloud.App.Services.GetRequiredService<FleetState>().For("org_standin")!;

    /// <summary>The stand-in's screen of the page's remote-desktop session.</summary>
    private RemoteScreen Screen(IPage page)
    {
        var id = Regex.Match(page.Url, "remote-desktop/([^/?]+)").Groups[1].Value;
        // Finds the session by the id in the page's URL, reading under the organisation's lock.
        return Locked(Org(), o => o.Sessions.First(s => s.SessionId == id).Screen!);
    }

    /// <summary>
    /// Reads under a lock taken on the state object itself.
    /// </summary>
    private static T Locked<TState, T>(TState state, Func<TState, T> read) where TState : class
    {
        lock (state) return read(state);
    }

    private HttpClient Api()
    {
        // A client with the signed-in user's token and the org_standin organisation header, for
        // the cloud's remote-desktop API.
        var http = _fleet.Cloud.Client();
        http.DefaultRequestHeaders.Authorization = new("Bearer", SignIn.Token(_fleet.Cloud));
        http.DefaultRequestHeaders.Add("X-Clerk-Org-Id", "org_standin");
        return http;
    }

    /// <summary>
    /// getImageData returns RGBA values; only the first three are kept as bytes, for comparison
    /// with RemoteScreen's colours.
    /// </summary>
    private static async Task<byte[]> PixelAsync(IPage page, int x, int y) =>
        (await page.EvaluateAsync<int[]>($"() => Array.from(document.getElementById('remote-desktop-canvas').getContext('2d').getImageData({x}, {y}, 1, 1).data)"))
        .Take(3).Select(v => (byte)v).ToArray();

    /// <summary>
    /// Counts pixels whose R, G and B sum to 0 within the rectangle, stepping four values per
    /// pixel.
    /// </summary>
    private static Task<int> BlackPixelsAsync(IPage page, int x, int y, int w, int h) =>
        page.EvaluateAsync<int>($@"() => {{ const d = document.getElementById('remote-desktop-canvas').getContext('2d').getImageData({x}, {y}, {w}, {h}).data;
            let n = 0; for (let i = 0; i < d.length; i += 4) if (d[i] + d[i + 1] + d[i + 2] === 0) n++; return n; }}");
}
