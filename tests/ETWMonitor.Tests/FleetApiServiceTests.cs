/*
 * FleetApiService is driven against a hand-written HttpMessageHandler, so each test chooses the
 * exact answer, status or transport failure the service sees. Handler passes every request to a
 * delegate. Factory hands out clients over that one handler with a fixed base address, and records
 * each client name asked for. Api builds a service on a fresh, never signed-in
 * AuthenticationService. The header test instead uses the in-process program's shared services and
 * signs in, so it signs out and pops navigation to the root before it ends.
 */
using System.Net;
using System.Text;
using ETWMonitor.Services;
using EtwMonitor.Desktop.Services;
using ETWMonitor.Tests.Support;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace ETWMonitor.Tests;

/// <summary>
/// FleetApiService's own rules, on answers a test handler gives: how failures reach the pages (the
/// one exception they catch, with the server's words) and how an event stream is cut into frames;
/// and the headers it sends for the program's signed-in user (the in-process program's session).
/// </summary>
[Collection("SignIn")]
public class FleetApiServiceTests
{
    /// <summary>
    /// The shared in-process program; only the header test reads its services, to sign in for real.
    /// </summary>
    private readonly InProcessProgram _program;

    public FleetApiServiceTests(InProcessProgram program) => _program = program;

    /// <summary>
    /// Sends every request to the given delegate, which records it, answers it, throws, or waits on
    /// the token.
    /// </summary>
    private sealed class Handler(Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> respond) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) => respond(request, ct);
    }

    /// <summary>
    /// Gives every named client the same handler, so one test's answering rule covers all requests
    /// the service makes.
    /// </summary>
    private sealed class Factory(HttpMessageHandler handler) : IHttpClientFactory
    {
        /// <summary>
        /// Every name the service asked for, in order, so a test can check which named client it
        /// used.
        /// </summary>
        public List<string> Names { get; } = new();
        public HttpClient CreateClient(string name)
        {
            Names.Add(name);
            // disposeHandler false keeps the shared handler usable when a client is disposed; the
            // base address resolves relative paths such as "/api/agents".
            return new HttpClient(handler, disposeHandler: false) { BaseAddress = new Uri("http://api.test/") };
        }
    }

    /// <summary>
    /// A signed-out service whose org selection shares the same factory, so its requests also reach
    /// the test handler.
    /// </summary>
    private static FleetApiService Api(Factory factory)
    {
        var auth = new AuthenticationService();
        return new FleetApiService(factory, auth, new OrgSelectionService(auth, factory, NullLogger<OrgSelectionService>.Instance));
    }

    /// <summary>
    /// Builds a new response per request, each with the same status and body.
    /// </summary>
    private static Factory Answering(HttpStatusCode status, string body) =>
        new(new Handler((_, _) => Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body) })));

    /// <summary>
    /// Property names differ in case from the JSON the answer test sends, to show reading ignores
    /// case.
    /// </summary>
    public class Row { public string AgentId { get; set; } = ""; public double? CpuPercent { get; set; } }

    [Fact]
    public async Task SignedIn_EveryCallCarriesTheBearer_AndOrgCallsTheActiveOrganisation()
    {
        var auth = _program.Services.GetRequiredService<AuthenticationService>();
        var orgs = _program.Services.GetRequiredService<OrgSelectionService>();
        var sent = new List<HttpRequestMessage>();
        var factory = new Factory(new Handler((request, _) => { sent.Add(request); return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NoContent)); }));
        var api = new FleetApiService(factory, auth, orgs);
        Assert.True(await auth.LoginAsync());
        try
        {
            // Polls up to 100 times at 50 ms (about 5 s) until an active organisation is chosen
            // after sign-in.
            for (var i = 0; i < 100 && !orgs.HasActiveOrg; i++) await Task.Delay(50);
            Assert.True(api.IsAuthenticated && api.HasOrgContext);

            // Two organisation calls, then one plain call; the header assertions below depend on
            // this order.
            await api.OrgGetAsync<object>("/api/agents");
            await api.OrgPostAsync("/api/alerts/a1/acknowledge", new { });
            await api.GetAsync<object>("/api/subscription/info");

            Assert.All(sent, r => Assert.Equal($"Bearer {auth.AccessToken}", r.Headers.Authorization?.ToString()));
            // Only the two organisation calls carry the organisation header, so the plain GetAsync
            // gives null in third place.
            Assert.Equal(new[] { "org_second", "org_second", null }, sent.Select(r => r.Headers.TryGetValues("X-Clerk-Org-Id", out var v) ? v.Single() : null));
            Assert.Equal(auth.AccessToken, await api.GetRawBearerToken());
        }
        finally
        {
            // Returns the shared program to its signed-out start for the other tests in the
            // collection.
            await auth.LogoutAsync();
            await Microsoft.Maui.Controls.Application.Current!.Windows[0].Page!.Navigation.PopToRootAsync();
        }
        // The same api instance reflects the sign-out, with no org context left.
        Assert.False(api.IsAuthenticated || api.HasOrgContext);
    }

    [Fact]
    public async Task Answers_ReadCaseInsensitively_AndEveryFailureIsAFleetApiExceptionWithTheServersWords()
    {
        // "agentId" and "CPUPERCENT" still fill AgentId and CpuPercent.
        var ok = Answering(HttpStatusCode.OK, "[{\"agentId\":\"a1\",\"CPUPERCENT\":12.5}]");
        var row = Assert.Single((await Api(ok).OrgGetAsync<List<Row>>("/api/agents"))!);
        Assert.Equal(("a1", 12.5), (row.AgentId, row.CpuPercent));
        // Every client the service created was asked for under this one name.
        Assert.Equal(new[] { "ETDuckyAPI" }, ok.Names.Distinct());
        // A 204 with an empty body yields null rather than a parse failure.
        Assert.Null(await Api(Answering(HttpStatusCode.NoContent, "")).OrgPatchAsync<object?>("/api/alerts/rules/x", new { isEnabled = false }));

        // A JSON body's "error" value becomes the message, and the status code is kept as 404.
        var notFound = await Assert.ThrowsAsync<FleetApiException>(() => Api(Answering(HttpStatusCode.NotFound, "{\"error\":\"Token not found\"}")).OrgDeleteAsync("/api/agent-tokens/7"));
        Assert.Equal(("Token not found", 404), (notFound.Message, notFound.StatusCode));
        // A body that is not JSON is used as the message word for word.
        var plain = await Assert.ThrowsAsync<FleetApiException>(() => Api(Answering(HttpStatusCode.Conflict, "agent busy")).OrgPostAsync("/x", new { }));
        Assert.Equal(("agent busy", 409), (plain.Message, plain.StatusCode));
        // With no body, the message is built from the status code and reason phrase.
        var empty = await Assert.ThrowsAsync<FleetApiException>(() => Api(Answering(HttpStatusCode.InternalServerError, "")).GetAsync<Row>("/x"));
        Assert.Equal("Request failed: 500 Internal Server Error", empty.Message);

        // A success whose body fails to parse is still a FleetApiException, with the JsonException
        // kept as its inner exception.
        var badJson = await Assert.ThrowsAsync<FleetApiException>(() => Api(Answering(HttpStatusCode.OK, "<html>")).OrgGetAsync<List<Row>>("/api/agents"));
        Assert.IsType<System.Text.Json.JsonException>(badJson.InnerException);
        // The transport failure gets a prefix on its message and a null status, since no answer
        // arrived.
        var down = new Factory(new Handler((_, _) => throw new HttpRequestException("Connection refused")));
        var unreachable = await Assert.ThrowsAsync<FleetApiException>(() => Api(down).OrgGetAsync<Row>("/x"));
        Assert.Equal(("Could not reach the server: Connection refused", (int?)null), (unreachable.Message, unreachable.StatusCode));

        // A cancellation the caller asked for is not a failure: it stays a cancellation.
        var slow = new Factory(new Handler(async (_, ct) => { await Task.Delay(Timeout.Infinite, ct); return null!; }));
        // Cancels after 200 ms while the handler waits forever on that token.
        using var cts = new CancellationTokenSource(200);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Api(slow).OrgGetAsync<Row>("/x", cts.Token));
    }

    [Fact]
    public async Task EventStream_YieldsOneNamedFrameEachBlankLine_AndEndsOnCancel()
    {
        // The pipe's writer is never completed, so the response stream stays open after the
        // written frames and only cancellation can end the read.
        var pipe = new System.IO.Pipelines.Pipe();
        var factory = new Factory(new Handler((request, _) => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new StreamContent(pipe.Reader.AsStream()),
        })));
        // From these six blocks, four frames come out. The comment-only block and the block with
        // an event but no data give none. The two query_answer data lines are joined with a
        // newline, and "data:" without a space is also read. A block with no event name is called
        // "message", and an empty data line gives "".
        await pipe.Writer.WriteAsync(Encoding.UTF8.GetBytes(
            ": keep-alive\n\n" +
            "event: status\ndata: {\"message\":\"Collecting\"}\n\n" +
            "event: query_answer\ndata: first line\ndata:second line\n\n" +
            "data: {\"n\":1}\n\n" +
            "event: no-data\n\n" +
            "event: completed\ndata:\n\n"));

        using var cts = new CancellationTokenSource();
        var frames = new List<(string, string)>();
        // Reads on another task, so the test can check frames while the stream is still open.
        var reading = Task.Run(async () =>
        {
            await foreach (var frame in Api(factory).OrgGetStreamAsync("/api/troubleshooting/jobs/j1/stream", cts.Token))
                frames.Add(frame);
        });
        // Waits up to about 5 s for the four expected frames.
        for (var i = 0; i < 100 && frames.Count < 4; i++) await Task.Delay(50);

        Assert.Equal(new[]
        {
            ("status", "{\"message\":\"Collecting\"}"),
            ("query_answer", "first line\nsecond line"),
            ("message", "{\"n\":1}"),
            ("completed", ""),
        }, frames);
        // All data was read, yet the stream has not ended, because the writer is still open.
        Assert.False(reading.IsCompleted);
        cts.Cancel();
        // Cancelling the token ends the enumeration with a cancellation, not a normal finish.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => reading);
    }
}
