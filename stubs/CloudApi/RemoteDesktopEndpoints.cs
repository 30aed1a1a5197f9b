// Stand-in for the cloud API's remote desktop: the status and the end of a remote-desktop session
// (POST /api/remote-desktop/sessions starts one, in FleetEndpoints.cs), and its screen channel, a
// WebSocket at /api/remote-desktop/sessions/{id}/screen?access_token=<bearer token>. The channel
// sends the agent's screen as binary messages, each a PNG image of the whole screen (RemoteScreen:
// the stand-in's own plain screen, there is no remote machine), when it changes and at least each
// second; the client sends its input as JSON text messages, applied to the screen. A refused
// channel (bad token, unknown or ended session) is closed at once with the reason.
using System.Net.WebSockets;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;

namespace CloudApi;

public static class RemoteDesktopEndpoints
{
    public static void MapRemoteDesktop(this WebApplication app)
    {
        var state = app.Services.GetRequiredService<FleetState>();
        app.UseWebSockets();

        app.MapGet("/api/remote-desktop/sessions/{sessionId}/status", (HttpContext c, string sessionId) => InSession(c, state, sessionId, (org, session) =>
            Results.Ok(new
            {
                session = new
                {
                    session.SessionId, agentId = session.AgentIds[0], agentName = org.Agent(session.AgentIds[0])?.ServerName,
                    status = session.EndedAt == null ? "Active" : "Ended", session.StartedAt, session.EndedAt,
                },
            })));

        app.MapPost("/api/remote-desktop/sessions/{sessionId}/end", (HttpContext c, string sessionId) => InSession(c, state, sessionId, (_, session) =>
        {
            session.EndedAt ??= DateTime.UtcNow;
            return Results.NoContent();
        }));

        app.MapGet("/api/remote-desktop/sessions/{sessionId}/screen", async (HttpContext c, string sessionId, [FromQuery(Name = "access_token")] string? token) =>
        {
            if (!c.WebSockets.IsWebSocketRequest)
            {
                await FleetEndpoints.Error(400, "Open the screen channel as a WebSocket").ExecuteAsync(c);
                return;
            }
            using var socket = await c.WebSockets.AcceptWebSocketAsync();
            // The channel names no organisation: the session is looked up in every fleet.
            var (org, session) = state.Orgs.Select(o => { lock (o) return (o, o.Sessions.FirstOrDefault(s => s.SessionId == sessionId && s.Kind == "remote-desktop")); })
                .FirstOrDefault(x => x.Item2 != null);
            var refusal = c.UserId(token) == null ? "Sign in required"
                : session == null ? "Remote desktop session not found"
                : Ended(org!, session) ? "The session has ended" : null;
            if (refusal != null)
            {
                await socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, refusal, CancellationToken.None);
                return;
            }
            RemoteScreen screen;
            lock (org!) screen = session!.Screen ??= new RemoteScreen(org.Agent(session.AgentIds[0])?.ServerName ?? session.AgentIds[0]);
            await Share(socket, org, session!, screen, c.RequestAborted);
        });
    }

    /// <summary>Sends the frames and applies the input until the client closes or the session ends.</summary>
    private static async Task Share(WebSocket socket, FleetOrg org, FleetSession session, RemoteScreen screen, CancellationToken ct)
    {
        var receiving = Receive(socket, screen, ct);
        var (sentVersion, sentSecond) = (-1, -1L);
        try
        {
            while (socket.State == WebSocketState.Open && !receiving.IsCompleted)
            {
                if (Ended(org, session))
                {
                    await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "The session has ended", ct);
                    break;
                }
                var now = DateTime.UtcNow;
                byte[]? frame = null;
                lock (screen)
                {
                    if (screen.Version != sentVersion || now.Ticks / TimeSpan.TicksPerSecond != sentSecond)
                    {
                        frame = screen.Render(now);
                        (sentVersion, sentSecond) = (screen.Version, now.Ticks / TimeSpan.TicksPerSecond);
                    }
                }
                if (frame != null) await socket.SendAsync(frame, WebSocketMessageType.Binary, true, ct);
                await Task.WhenAny(receiving, Task.Delay(100, ct));
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
        // The client closed the channel: the close is answered once no frame is being sent.
        if (socket.State == WebSocketState.CloseReceived)
            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
    }

    private static async Task Receive(WebSocket socket, RemoteScreen screen, CancellationToken ct)
    {
        var buffer = new byte[4096];
        var message = new MemoryStream();
        try
        {
            while (true)
            {
                var result = await socket.ReceiveAsync(buffer, ct);
                if (result.MessageType == WebSocketMessageType.Close) return;
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;
                try
                {
                    using var input = JsonDocument.Parse(message.ToArray());
                    lock (screen) screen.Apply(input.RootElement);
                }
                catch (JsonException) { }
                message.SetLength(0);
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
    }

    private static bool Ended(FleetOrg org, FleetSession session)
    {
        lock (org) return session.EndedAt != null;
    }

    /// <summary>A handler on a remote-desktop session of the request's organisation.</summary>
    private static IResult InSession(HttpContext c, FleetState state, string sessionId, Func<FleetOrg, FleetSession, IResult> handler) =>
        FleetEndpoints.InOrg(c, state, org =>
        {
            var session = org.Sessions.FirstOrDefault(s => s.SessionId == sessionId && s.Kind == "remote-desktop");
            return session == null ? FleetEndpoints.Error(404, "Remote desktop session not found") : handler(org, session);
        });
}
