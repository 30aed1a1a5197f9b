/*
 * Runs the whole program as a child process through AppProcess and drives its pages with
 * Playwright, finding cards, chips, switches and selects by MudBlazor class names. Monitoring
 * watches a temp folder named in ETW_WATCHED_FOLDER, where shell commands write files and exit
 * with code 3. Another temp folder, named in SYSTEM_DRIVE, holds one 200 MB file for the
 * large-file scan. The card's text is read for the event insight and the disk results, and the
 * insights page is then checked through SelectAsync and Chips. Wait.Until polls wherever a re-sort
 * lands only after a popover closes.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using ETWMonitor.Tests.Support;
using Microsoft.Playwright;
using static Microsoft.Playwright.Assertions;

namespace ETWMonitor.Tests;

/// <summary>
/// The program opens on the dashboard with its AI insights card; with monitoring on (the ETW
/// stand-in watching a folder of the test's own), AI monitoring turns the captured events into an
/// insight, the diagnostics add theirs, and the insights page lists, searches, filters and sorts them.
/// </summary>
public class DashboardTests
{
    [Fact]
    public async Task Dashboard_AIMonitoringAndDiagnosticsGiveInsights_ThePageSearchesFiltersSortsAndShowsRelatedEvents()
    {
        var watched = Directory.CreateTempSubdirectory("etw-watched-").FullName;
        var systemDrive = Directory.CreateTempSubdirectory("etw-c-").FullName;
        // 200L << 20 bytes, which the scan reports as 200 MB.
        InsightsTests.Fill(Path.Combine(systemDrive, "Users", "disk.vhd"), 200L << 20);
        await using var app = await AppProcess.StartAsync(new Dictionary<string, string> { ["ETW_WATCHED_FOLDER"] = watched, ["SYSTEM_DRIVE"] = systemDrive });
        var page = await app.OpenAsync("/");
        var card = page.Locator(".mud-main-content .mud-card");
        await Expect(page.Locator(".mud-main-content")).ToContainTextAsync("Dashboard");
        await Expect(card).ToContainTextAsync("No events captured. Start monitoring to capture events.");

        // Waits for the button to change to Stop Monitoring, so the shell runs below happen while
        // capture is on.
        await page.ClickAsync("text=Start Monitoring");
        await page.WaitForSelectorAsync("text=Stop Monitoring");
        // Each run writes report-i.txt in the watched folder and exits with code 3, giving three
        // failed exits to find.
        for (var i = 0; i < 3; i++) await RunAsync("sh", "-c", $"echo {i} > report-{i}.txt; exit 3", watched);
        // The switch inside the main content turns AI monitoring on.
        await page.Locator(".mud-main-content .mud-switch input").ClickAsync();
        await Expect(card).ToContainTextAsync("First analysis will appear within 30 seconds");
        // The first analysis: the failed exits among the captured events.
        await Expect(card).ToContainTextAsync("failed operation", new() { Timeout = 30000 });
        // The confidence is a whole number, with an optional space before the percent sign.
        Assert.Matches(@"Likely cause \(\d+ ?% confidence\): ", await card.InnerTextAsync());
        Assert.Contains("FAILED (exit code 3)", await card.InnerTextAsync());
        Assert.Matches(@"Based on \d+ events", await card.InnerTextAsync());

        await page.ClickAsync("text=Check Disk");
        await Expect(card).ToContainTextAsync("GB free on /");
        // Free space on / in GiB, read from .NET, is compared within half a GB because it can
        // change between the page's read and this one.
        var free = new DriveInfo("/").AvailableFreeSpace / (double)(1L << 30);
        var shown = double.Parse(Regex.Match(await card.InnerTextAsync(), @"([\d.]+) GB free on /").Groups[1].Value);
        Assert.InRange(shown, free - 0.5, free + 0.5);
        await page.ClickAsync("text=Scan Large Files");
        await Expect(card).ToContainTextAsync(@"1 large file in C:\ (200 MB)");
        // Two spaces separate the size from the full path in the scan listing.
        Assert.Contains(@"200 MB  " + Path.Combine(app.DataHome, @"C:\", "Users", "disk.vhd"), await card.InnerTextAsync());

        await page.ClickAsync(".mud-navmenu >> text=AI Insights");
        var main = page.Locator(".mud-main-content");
        await Expect(main).ToContainTextAsync("Total Insights");
        var insights = page.Locator(".mud-main-content .mud-card:has(.mud-card-header)");
        // Waiting for a third card makes sure the event insight and both disk insights are listed
        // before searching.
        await Expect(insights.Nth(2)).ToBeVisibleAsync();

        // Search ignores case: "FREE ON" matches only the free-space insight.
        await page.FillAsync("input[placeholder^='Search by title']", "FREE ON");
        await Expect(insights).ToHaveCountAsync(1);
        await Expect(insights).ToContainTextAsync("GB free on /");
        await page.FillAsync("input[placeholder^='Search by title']", "");
        await Expect(insights).Not.ToHaveCountAsync(1);

        // The event insight needs attention: filtering by its severity leaves out the Low diagnostics.
        var eventInsight = insights.Filter(new() { HasText = "failed operation" }).First;
        // The event insight's severity chip; the filter below is set to this value.
        var severity = (await eventInsight.Locator(".mud-card-header .mud-chip").InnerTextAsync()).Trim();
        Assert.Contains(severity, new[] { "Medium", "High" });
        await SelectAsync(page, "Severity Filter", severity);
        // Filtering to that severity hides the Low disk insights, and every remaining chip must
        // match it.
        await Expect(main).Not.ToContainTextAsync("GB free on");
        Assert.All(await Chips(insights), chip => Assert.Equal(severity, chip));
        await SelectAsync(page, "Severity Filter", "All Severities");
        await Expect(main).ToContainTextAsync("GB free on");

        await SelectAsync(page, "Sort Order", "Oldest First");
        // The list is sorted again after the popover closes.
        await Wait.Until(async () => await insights.Locator(".mud-card-header .mud-typography-caption").AllInnerTextsAsync() is var times && times.SequenceEqual(times.Order()));
        // The event insight was made before the disk checks, so Oldest First puts it on top.
        Assert.Contains("failed operation", await insights.First.InnerTextAsync());
        await SelectAsync(page, "Sort Order", "By Severity");
        // Ranks each chip High 0, Medium 1, Low 2 and waits until the ranks never decrease.
        await Wait.Until(async () => (await Chips(insights)).Select(c => Array.IndexOf(new[] { "High", "Medium", "Low" }, c)).ToList() is var ranks && ranks.SequenceEqual(ranks.Order()));

        await eventInsight.GetByText("Show Related Events").ClickAsync();
        var related = eventInsight.Locator("table");
        // The related events include the process stops that carried the exit code.
        await Expect(related).ToContainTextAsync("ProcessStop");
        Assert.Contains("FAILED (exit code", await related.InnerTextAsync());
        await eventInsight.GetByText("Hide Related Events").ClickAsync();
        await Expect(related).ToHaveCountAsync(0);

        await page.ClickAsync("text=Back to Dashboard");
        // Back to the dashboard lands on the root URL, where the history heading is gone and the
        // card still shows the last disk result.
        await Expect(page).ToHaveURLAsync(new Uri(app.Address, "/").AbsoluteUri);
        await Expect(main).Not.ToContainTextAsync("AI Insights History");
        await Expect(card).ToContainTextAsync("GB free on /");
    }

    /// <summary>
    /// Trimmed text of every severity chip in the given cards.
    /// </summary>
    private static async Task<IReadOnlyList<string>> Chips(ILocator insights) =>
        (await insights.Locator(".mud-card-header .mud-chip").AllInnerTextsAsync()).Select(t => t.Trim()).ToList();

    /// <summary>
    /// Opens the select whose text holds the label, clicks the item in the open popover, and waits
    /// until no popover is open, so the next step sees the applied choice.
    /// </summary>
    private static async Task SelectAsync(IPage page, string label, string item)
    {
        await page.Locator(".mud-select", new() { HasText = label }).Locator(".mud-input-control").ClickAsync();
        await page.Locator(".mud-popover-open .mud-list-item", new() { HasText = item }).ClickAsync();
        await Expect(page.Locator(".mud-popover-open")).ToHaveCountAsync(0);
    }

    /// <summary>
    /// Starts the program with two separate arguments in the given folder and waits for it to exit;
    /// the exit code is not checked.
    /// </summary>
    private static async Task RunAsync(string program, string arg1, string arg2, string directory)
    {
        var psi = new ProcessStartInfo(program) { WorkingDirectory = directory };
        psi.ArgumentList.Add(arg1);
        psi.ArgumentList.Add(arg2);
        using var process = Process.Start(psi)!;
        await process.WaitForExitAsync();
    }
}
