using CloudApi;
using Microsoft.AspNetCore.Builder;

namespace ETWMonitor.Tests.Support;

/// <summary>The cloud API stand-in, run in the test process on a free port.</summary>
public sealed class CloudStandIn : IAsyncDisposable
{
    public WebApplication App { get; }
    public Uri Address { get; }

    private CloudStandIn(WebApplication app)
    {
        App = app;
        Address = new Uri(app.Urls.First());
    }

    /// <param name="settings">Command-line style settings, e.g. "--StandIn:Workspaces:1=second".</param>
    public static async Task<CloudStandIn> StartAsync(params string[] settings)
    {
        var app = CloudApiHost.Build(new[] { "--urls", "http://127.0.0.1:0" }.Concat(settings).ToArray());
        await app.StartAsync();
        return new CloudStandIn(app);
    }

    public HttpClient Client() => new() { BaseAddress = Address };

    public async ValueTask DisposeAsync()
    {
        await App.StopAsync();
        await App.DisposeAsync();
    }
}
