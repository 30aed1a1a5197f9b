using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Playwright;

namespace ETWMonitor.Tests.Support;

/// <summary>
/// Signing in as a user does, through the stand-in's sign-in provider and the browser stand-in.
/// Tests that call it sign in on the app's fixed callback port: put them in [Collection("SignIn")].
/// </summary>
public static class SignIn
{
    /// <summary>What points the program's sign-in authority and installer downloads at the stand-in (start.sh sets the same).</summary>
    public static Dictionary<string, string> Env(CloudStandIn cloud)
    {
        var address = cloud.Address.AbsoluteUri.TrimEnd('/');
        return new() { ["ETWMONITOR_AUTH_AUTHORITY"] = address, ["ETWMONITOR_API_BASE"] = address };
    }

    /// <summary>Starts the program against the stand-in (or restarts it on its data folder) and opens /license.</summary>
    public static Task<AppProcess> StartAsync(CloudStandIn cloud, string? dataHome = null) =>
        AppProcess.StartAsync(Env(cloud), dataHome, cloud.Address);

    /// <summary>Presses "Sign In" on /license and waits until the page shows the signed-in user.</summary>
    public static async Task<IPage> SignInAsync(AppProcess app, string email = "user@standin.local")
    {
        var page = await app.OpenAsync("/license");
        await page.ClickAsync("text=Sign In / Create Account");
        await page.WaitForSelectorAsync($"text=Email: {email}", new() { Timeout = 60000 });
        return page;
    }

    /// <summary>A bearer token of the stand-in's user, signed by the stand-in, for tests that call its API directly.</summary>
    public static string Token(CloudStandIn cloud) =>
        cloud.App.Services.GetRequiredService<CloudApi.SignInProvider>().Sign(cloud.Address.AbsoluteUri.TrimEnd('/'), "tests",
            new() { ["sub"] = "user_standin", ["email"] = "user@standin.local" }, TimeSpan.FromHours(1));

    /// <summary>A running program signed in to the stand-in, for tests of the pages behind sign-in.</summary>
    public static async Task<AppProcess> StartSignedInAsync(CloudStandIn cloud)
    {
        var app = await StartAsync(cloud);
        await SignInAsync(app);
        return app;
    }
}

/// <summary>
/// The program run inside the test process (its Main on a thread of its own, once per test run) so
/// that a test can reach its services and its MAUI pages, which have no renderer here. Its cloud
/// stand-in lists two workspaces and two organisations, the second named in the session's tokens.
/// </summary>
public sealed class InProcessProgram : IAsyncLifetime
{
    public CloudStandIn Cloud { get; private set; } = null!;
    public IServiceProvider Services => IPlatformApplication.Current!.Services;

    public async Task InitializeAsync()
    {
        Cloud = await CloudStandIn.StartAsync("--StandIn:Workspaces:1=second",
            "--StandIn:Organizations:1:Id=org_second", "--StandIn:Organizations:1:Name=Second Org", "--StandIn:ActiveOrganization=org_second");
        var dataHome = Directory.CreateTempSubdirectory("etw-app-").FullName;
        // The program's data folder is named after the entry assembly: the test host here.
        var prefs = Directory.CreateDirectory(Path.Combine(dataHome, System.Reflection.Assembly.GetEntryAssembly()!.GetName().Name!, "Data")).FullName;
        File.WriteAllText(Path.Combine(prefs, "preferences.json"), $"{{\"jalnolia_last_base_url\":\"{Cloud.Address.AbsoluteUri.TrimEnd('/')}\"}}");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        Environment.SetEnvironmentVariable("ETWMONITOR_WEBVIEW_URL", "http://127.0.0.1:0");
        Environment.SetEnvironmentVariable("PATH", Path.Combine(AppProcess.RepoRoot, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
        foreach (var (k, v) in SignIn.Env(Cloud)) Environment.SetEnvironmentVariable(k, v);
        new Thread(() => ETWMonitor_Desktop.WinUI.Program.Main(Array.Empty<string>())) { IsBackground = true }.Start();
        for (var i = 0; i < 1200 && Microsoft.Maui.Controls.Application.Current?.Windows.Count is not > 0; i++) await Task.Delay(100);
    }

    public async Task DisposeAsync() => await Cloud.DisposeAsync();
}
