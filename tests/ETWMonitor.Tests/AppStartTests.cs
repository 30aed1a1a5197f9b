using ETWMonitor.Tests.Support;

namespace ETWMonitor.Tests;

public class AppStartTests
{
    [Fact]
    public async Task Start_ServesTheLayoutWithItsMenu_AndUnknownAddressesShowTheNotFoundPage()
    {
        await using var cloud = await CloudStandIn.StartAsync();
        await using var app = await AppProcess.StartAsync(cloud: cloud.Address);

        var page = await app.OpenAsync("/no-such-page");

        Assert.Contains("ET Ducky Desktop", await page.InnerTextAsync(".mud-appbar"));
        var menu = await page.InnerTextAsync(".mud-navmenu");
        foreach (var item in new[] { "Dashboard", "Events", "AI Insights", "Agents", "License", "Settings" })
            Assert.Contains(item, menu);
        Assert.Contains("404 - Page Not Found", await page.InnerTextAsync(".mud-alert"));
        await page.ClickAsync("text=Go to Dashboard");
        await page.WaitForURLAsync(new Uri(app.Address, "/").AbsoluteUri);
        // App.OnStart ran: its silent update check asked the stand-in and logged its outcome.
        await Wait.Until(() => app.Output.Contains("Desktop is up to date"));
    }

    [Fact]
    public async Task UninstallSwitch_ExitsWithZero_BeforeAnyWindowOrServerStarts()
    {
        var dataHome = Directory.CreateTempSubdirectory("etw-app-").FullName;

        var (exitCode, output) = await AppProcess.RunToExitAsync(dataHome, "--uninstall");

        Assert.Equal(0, exitCode);
        Assert.DoesNotContain("in a browser", output);
        Assert.False(Directory.Exists(Path.Combine(dataHome, "ET_Ducky")));
    }
}
