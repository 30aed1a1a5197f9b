/*
 * Each test starts a CloudStandIn server that publishes a desktop release described by
 * configuration arguments. It then starts the program against that server with a fresh data home
 * and waits for the update check's log line. The downloaded installer lands in tmp under the data
 * home, and tests check whether it was written or deleted and whether a launch was logged. With
 * enforce set, a settings.json requiring hash and signature is written before the program starts,
 * so the check finds it on start.
 */
using ETWMonitor.Tests.Support;

namespace ETWMonitor.Tests;

/// <summary>The silent update check App.OnStart runs, against the stand-in's published release.</summary>
public class DesktopUpdateTests
{
    /// <summary>
    /// release holds configuration arguments for the server's desktop release; with none, the
    /// release is the one the SameVersion test finds up to date.
    /// </summary>
    private static async Task<(AppProcess App, CloudStandIn Cloud)> StartAsync(bool enforce, params string[] release)
    {
        var cloud = await CloudStandIn.StartAsync(release);
        var dataHome = Directory.CreateTempSubdirectory("etw-app-").FullName;
        if (enforce)
        {
            Directory.CreateDirectory(Path.Combine(dataHome, "ETWMonitor"));
            File.WriteAllText(Path.Combine(dataHome, "ETWMonitor", "settings.json"), """{ "RequireUpdateHashAndSignature": true }""");
        }
        return (await AppProcess.StartAsync(dataHome: dataHome, cloud: cloud.Address), cloud);
    }

    /// <summary>
    /// Polls the program's output, up to 300 tries, until it contains the text.
    /// </summary>
    private static Task WaitForLogAsync(AppProcess app, string text) => Wait.Until(() => app.Output.Contains(text), tries: 300);

    private static string Installer(AppProcess app) => Path.Combine(app.DataHome, "tmp", "JalnoLia_Setup.exe");

    /// <summary>A refused installer is deleted just after the refusal is logged.</summary>
    private static Task AssertDeletedAsync(AppProcess app) => Wait.Until(() => !File.Exists(Installer(app)), tries: 50);

    [Fact]
    public async Task NewerAutoUpdateRelease_IsDownloadedHashChecked_AndARefusedStartLeavesTheProgramRunning()
    {
        // Version 9.1.0 marked for auto-update is newer, so it is downloaded, hash-checked and
        // launched.
        var (app, cloud) = await StartAsync(false, "--StandIn:Desktop:Version=9.1.0", "--StandIn:Desktop:AutoUpdate=true");
        await using var _ = cloud;
        await using var __ = app;

        // A Windows installer run elevated: this platform refuses the start, which the code survives.
        await WaitForLogAsync(app, "Desktop installer launch was cancelled or failed");

        // The saved installer holds the release's own text, so it came from the server, and no
        // hash mismatch was logged.
        Assert.Contains("ET Ducky Desktop 9.1.0 setup", File.ReadAllText(Installer(app)));
        Assert.DoesNotContain("hash mismatch", app.Output);
        // The page still opens, so the program kept running after the launch failed.
        await app.OpenAsync("/");
    }

    [Fact]
    public async Task SameVersion_IsUpToDate_AndNothingIsDownloaded()
    {
        var (app, cloud) = await StartAsync(false);
        await using var _ = cloud;
        await using var __ = app;

        await WaitForLogAsync(app, "Desktop is up to date");
        // Up to date: no installer file is written.
        Assert.False(File.Exists(Installer(app)));
    }

    [Fact]
    public async Task NewerReleaseNotMarkedForAutoUpdate_IsSkipped()
    {
        var (app, cloud) = await StartAsync(false, "--StandIn:Desktop:Version=9.1.0");
        await using var _ = cloud;
        await using var __ = app;

        // Newer but not marked for auto-update: skipped, and nothing is downloaded.
        await WaitForLogAsync(app, "not marked for auto-update");
        Assert.False(File.Exists(Installer(app)));
    }

    [Theory]
    [InlineData("0000000000000000000000000000000000000000000000000000000000000000", "hash mismatch")]
    [InlineData("", "Server omitted sha256Hash - aborting")]
    public async Task WrongOrMissingHash_DeletesTheInstallerWithoutRunningIt(string hash, string refusal)
    {
        // Each case hands the server a hash and waits for the refusal log line paired with it.
        var (app, cloud) = await StartAsync(false, "--StandIn:Desktop:Version=9.1.0", "--StandIn:Desktop:AutoUpdate=true",
            "--StandIn:Desktop:Sha256Hash=" + hash);
        await using var _ = cloud;
        await using var __ = app;

        await WaitForLogAsync(app, refusal);
        await AssertDeletedAsync(app);
        // No launch was attempted, since no launch message was logged.
        Assert.DoesNotContain("installer launch", app.Output);
    }

    [Fact]
    public async Task EnforcedIntegrity_RefusesAnInstallerWhoseSignatureCannotBeVerified()
    {
        // Integrity is enforced, and this installer's signature cannot be verified here, so it is
        // refused and deleted.
        var (app, cloud) = await StartAsync(true, "--StandIn:Desktop:Version=9.1.0", "--StandIn:Desktop:AutoUpdate=true");
        await using var _ = cloud;
        await using var __ = app;

        await WaitForLogAsync(app, "signature invalid or missing");
        await AssertDeletedAsync(app);
        Assert.DoesNotContain("installer launch", app.Output);
    }
}
