using CloudApi;
using Microsoft.AspNetCore.Builder;

namespace ETWMonitor.Tests.Support;

/// <summary>The cloud API stand-in, run in the test process on a free port.</summary>
public sealed class CloudStandIn : IAsyncDisposable
{
    public WebApplication App { get; }
    public Uri Address { get; }
    private readonly List<string> _requests;

    private CloudStandIn(WebApplication app, List<string> requests)
    {
        App = app;
        Address = new Uri(app.Urls.First());
        _requests = requests;
    }

    /// <summary>The requests received so far, in order, as "GET /api/tickets org_id" (the organisation the request names).</summary>
    public List<string> Requests { get { lock (_requests) return _requests.ToList(); } }

    /// <param name="settings">Command-line style settings, e.g. "--StandIn:Workspaces:1=second".</param>
    public static async Task<CloudStandIn> StartAsync(params string[] settings)
    {
        var app = CloudApiHost.Build(new[] { "--urls", "http://127.0.0.1:0" }.Concat(settings).ToArray());
        var requests = new List<string>();
        app.Use((context, next) =>
        {
            lock (requests) requests.Add($"{context.Request.Method} {context.Request.Path}{context.Request.QueryString} {context.Request.Headers["X-Clerk-Org-Id"]}");
            return next(context);
        });
        await app.StartAsync();
        return new CloudStandIn(app, requests);
    }

    public HttpClient Client() => new() { BaseAddress = Address };

    public async ValueTask DisposeAsync()
    {
        await App.StopAsync();
        await App.DisposeAsync();
    }
}
