/*
 * Two end-to-end tests that run the built program as a separate process. The first points the
 * program at a local cloud server, opens an unknown address in a browser page, and checks the app
 * bar, the menu, the not-found alert and the link back to the root. It then waits for the update
 * check's log line. The second runs the program with --uninstall from a copied install folder
 * against a temporary data home. It checks the exit code, that no browser line was printed, and
 * which folders are removed at once, which are removed later, and which remain.
 */
using ETWMonitor.Tests.Support;
using static Microsoft.Playwright.Assertions;

namespace ETWMonitor.Tests;

public class AppStartTests
{
    [Fact]
    public async Task Start_ServesTheLayoutWithItsMenu_AndUnknownAddressesShowTheNotFoundPage()
    {
        await using var cloud = await CloudStandIn.StartAsync();
        await using var app = await AppProcess.StartAsync(cloud: cloud.Address);

        // An unknown path shows the not-found page, while the layout's app bar and menu still
        // render around it.
        var page = await app.OpenAsync("/no-such-page");

        Assert.Contains("ET Ducky Desktop", await page.InnerTextAsync(".mud-appbar"));
        var menu = await page.InnerTextAsync(".mud-navmenu");
        foreach (var item in new[] { "Dashboard", "Events", "AI Insights", "Agents", "License", "Settings" })
            Assert.Contains(item, menu);
        Assert.Contains("404 - Page Not Found", await page.InnerTextAsync(".mud-alert"));
        await page.ClickAsync("text=Go to Dashboard");
        await Expect(page).ToHaveURLAsync(new Uri(app.Address, "/").AbsoluteUri);
        // App.OnStart ran: its silent update check asked the stand-in and logged its outcome.
        await Wait.Until(() => app.Output.Contains("Desktop is up to date"));
    }

    [Fact]
    public async Task UninstallSwitch_ExitsWithZero_BeforeAnyWindowOrServerStarts_ThenItsInstallAndDataFoldersGo()
    {
        var dataHome = Directory.CreateTempSubdirectory("etw-app-").FullName;
        // Of these folders, ETWMonitor and JalnoLia are asserted below to disappear; Unrelated is
        // the control that must survive the uninstall.
        foreach (var name in new[] { "ETWMonitor", "JalnoLia", "Unrelated" })
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(dataHome, name)).FullName, "data.txt"), name);
        // The install folder is the one the program runs from: a copy of the build output, which stays.
        var install = Directory.CreateTempSubdirectory("etw-install-").FullName;
        // The whole build output tree is copied, so the uninstall deletes the copy and not
        // AppProcess.OutputDir; the last assertion checks that the original ET_Ducky.dll is still
        // there.
        foreach (var file in Directory.GetFiles(AppProcess.OutputDir, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(install, Path.GetRelativePath(AppProcess.OutputDir, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }

        var (exitCode, output) = await AppProcess.RunToExitAsync(install, dataHome, "--uninstall");

        Assert.Equal(0, exitCode);
        // If that text is absent, the process exited before it announced serving a page.
        Assert.DoesNotContain("in a browser", output);
        Assert.False(Directory.Exists(Path.Combine(dataHome, "ET_Ducky")));
        // The detached removal (cmd.exe, stubs/bin) waits about three seconds first.
        await Wait.Until(() => !Directory.Exists(install) && !Directory.Exists(Path.Combine(dataHome, "ETWMonitor"))
                               && !Directory.Exists(Path.Combine(dataHome, "JalnoLia")), tries: 100);
        Assert.True(File.Exists(Path.Combine(dataHome, "Unrelated", "data.txt")));
        Assert.True(File.Exists(Path.Combine(AppProcess.OutputDir, "ET_Ducky.dll")));
    }
}
