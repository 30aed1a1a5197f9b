/*
 * Checks local capture end to end. Each test starts the program with ETW_WATCHED_FOLDER set to a
 * fresh temp folder and turns monitoring on from the page. It then makes real activity: shell file
 * work in that folder, a short sleep process and a loopback TCP connection. The Events page's
 * table must then list it. Rows arrive over time, so each step types a search or filter and then
 * waits on the table, and RunAsync returns each process's PID so rows can be matched to it. The
 * second test checks that stopping freezes the count and that an unticked provider is written to
 * settings.json and stays off on the next start.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using ETWMonitor.Tests.Support;
using Microsoft.Playwright;
using static Microsoft.Playwright.Assertions;

namespace ETWMonitor.Tests;

/// <summary>
/// Local monitoring in the running program: the layout's monitoring control starts and stops the
/// capture (on this machine the ETW stand-in, watching a folder of the test's own) and the Events
/// page shows what this machine did meanwhile.
/// </summary>
public class MonitoringTests
{
    /// <summary>
    /// Gives captured rows up to 15 seconds to reach the table.
    /// </summary>
    private static readonly LocatorAssertionsToContainTextOptions Soon = new() { Timeout = 15000 };

    [Fact]
    public async Task EventsPage_ShowsFileProcessAndTcpActivity_WithSearchFiltersSortPagingDetailsAndLegend()
    {
        // Each test watches a folder of its own, so the paths in its rows are unique to it.
        var watched = Directory.CreateTempSubdirectory("etw-watched-").FullName;
        await using var app = await AppProcess.StartAsync(new Dictionary<string, string> { ["ETW_WATCHED_FOLDER"] = watched });
        var page = await app.OpenAsync("/events");
        await StartMonitoringAsync(page);

        // One shell makes every file event: create, append, rename and delete, then 120 bulk files
        // so FileSystem rows fill more than one page.
        var shellPid = await RunAsync("sh", "-c",
            "echo one > report-x.txt; echo two >> report-x.txt; mv report-x.txt report-y.txt; rm report-y.txt; " +
            "for i in $(seq 1 120); do echo $i > bulk-$i.dat; done", watched);
        // A short-lived process yields both ProcessStart and ProcessStop rows.
        var sleepPid = await RunAsync("sleep", "0.3");
        var port = await HoldTcpConnectionAsync();

        var rows = page.Locator("tbody");
        // Waits for the RenameFile row, then checks the other kinds, the shell's name and PID,
        // both paths and the result from one read of the table.
        await SearchAsync(page, "report-");
        await Expect(rows).ToContainTextAsync("RenameFile", Soon);
        var text = await rows.InnerTextAsync();
        foreach (var expected in new[] { "CreateFile", "WriteFile", "DeleteFile", "FileSystem", "sh", shellPid.ToString(),
                     Path.Combine(watched, "report-x.txt"), Path.Combine(watched, "report-y.txt"), "SUCCESS" })
            Assert.Contains(expected, text);

        await SearchAsync(page, $":{port}");
        // Every row's sixth column must carry the port before its rows are checked for accept,
        // connect and the loopback address.
        await UntilEveryRowAsync(page, 6, path => path.Contains($":{port}"));
        await Expect(rows).ToContainTextAsync("TcpAccept", Soon);
        Assert.Contains("TcpConnect", await rows.InnerTextAsync());
        Assert.Contains($"127.0.0.1:{port}", await rows.InnerTextAsync());

        // A search matching nothing shows the empty-state text; the empty search then brings back
        // all rows.
        await SearchAsync(page, "no-such-event-anywhere");
        await Expect(page.Locator(".mud-main-content")).ToContainTextAsync("No events captured yet");
        await SearchAsync(page, "");

        // Only FS ticked: the bulk files give more than a page, sortable by PID and pageable.
        var typeFilter = page.Locator(".mud-main-content .mud-card").First;
        // Unticks Reg, Proc and Net, leaving FS only, so column 2 must read FileSystem in every
        // row.
        foreach (var type in new[] { "Reg", "Proc", "Net" })
            await typeFilter.GetByText(type, new() { Exact = true }).ClickAsync();
        await UntilEveryRowAsync(page, 2, type => type == "FileSystem");
        await page.ClickAsync("th >> text=PID");
        // Newest first, the page held the shell's bulk writes; by PID, the later mv and rm lead.
        await Wait.Until(async () =>
        {
            // Column 4 is the PID. The wait needs a first PID above the shell's and the whole page
            // in descending order; newest first, the page held only the shell's own rows.
            var pids = (await page.Locator("tbody tr td:nth-child(4)").AllInnerTextsAsync()).Select(int.Parse).ToList();
            return pids.Count > 0 && pids[0] > shellPid && pids.SequenceEqual(pids.OrderByDescending(p => p));
        }, tries: 100);
        await page.GetByLabel("Go to page").FillAsync("2");
        await page.ClickAsync("button:has-text('Go')");
        await Expect(page.Locator(".mud-main-content")).ToContainTextAsync("Page 2 of", Soon);
        // Ticks the three types again so the filters below see every kind.
        foreach (var type in new[] { "Reg", "Proc", "Net" })
            await typeFilter.GetByText(type, new() { Exact = true }).ClickAsync();

        // The advanced filter: a process name, then a PID.
        await page.ClickAsync("button:has-text('Advanced')");
        await page.GetByLabel("Process Name").FillAsync("sleep");
        await page.GetByLabel("Process Name").PressAsync("Enter");
        // Column 3 is the process name.
        await UntilEveryRowAsync(page, 3, name => name == "sleep");
        text = await rows.InnerTextAsync();
        Assert.Contains("ProcessStop", text);
        Assert.Contains("ProcessStart", text);
        Assert.Contains(sleepPid.ToString(), text);
        // Clears the name before entering the PID, so only the PID filter then limits column 4 to
        // the shell's rows.
        await page.GetByLabel("Process Name").FillAsync("");
        await page.GetByLabel("Process ID (PID)").FillAsync(shellPid.ToString());
        await page.GetByLabel("Process ID (PID)").PressAsync("Enter");
        await UntilEveryRowAsync(page, 4, pid => pid == shellPid.ToString());
        await Expect(rows).ToContainTextAsync("CreateFile", Soon);

        // Every row now belongs to the shell, so the details dialog of the first one names its
        // PID.
        await page.Locator("tbody tr").First.ClickAsync();
        var dialog = page.Locator(".mud-dialog");
        await Expect(dialog).ToContainTextAsync("Event Details");
        Assert.Contains($"(PID: {shellPid})", await dialog.InnerTextAsync());
        await dialog.GetByText("Close").ClickAsync();

        await page.ClickAsync("button:has-text('Field Legend')");
        await Expect(page.Locator(".mud-overlay")).ToContainTextAsync("Event Field Documentation");
    }

    [Fact]
    public async Task MonitoringControl_StopsTheCount_AndAnUntickedProviderIsSavedAndLeftOutOfTheNextStart()
    {
        var watched = Directory.CreateTempSubdirectory("etw-watched-").FullName;
        await using var app = await AppProcess.StartAsync(new Dictionary<string, string> { ["ETW_WATCHED_FOLDER"] = watched });
        var page = await app.OpenAsync("/events");
        var netToggle = page.Locator("#monitoring-control").GetByText("Net", new() { Exact = true });

        await StartMonitoringAsync(page);
        var port = await HoldTcpConnectionAsync();
        await SearchAsync(page, $":{port}");
        await Expect(page.Locator("tbody")).ToContainTextAsync("TcpConnect", Soon);
        await SearchAsync(page, "");

        await page.ClickAsync("text=Stop Monitoring");
        await page.WaitForSelectorAsync("text=Start Monitoring");
        await Task.Delay(1000); // the page's next refresh shows the final count
        var stopped = await TotalCapturedAsync(page);
        // A file written after stopping must leave the total captured unchanged two seconds later.
        await RunAsync("sh", "-c", "echo after > stopped.txt", watched);
        await Task.Delay(2000);
        Assert.Equal(stopped, await TotalCapturedAsync(page));

        // Unticking Net in the monitoring control writes settings.json in the data folder, checked
        // for the exact text with a space after the colon, while FileSystem stays true.
        await netToggle.ClickAsync();
        var settings = Path.Combine(app.DataHome, "ETWMonitor", "settings.json");
        await Wait.Until(() => File.Exists(settings) && File.ReadAllText(settings).Contains("\"EnableNetwork\": false"), tries: 100);
        Assert.Contains("\"EnableFileSystem\": true", File.ReadAllText(settings));

        // After the restart, the new file's CreateFile row appears but the new connection's port
        // finds no rows, because Net stayed off.
        await StartMonitoringAsync(page);
        port = await HoldTcpConnectionAsync();
        await RunAsync("sh", "-c", "echo again > restarted.txt", watched);
        await SearchAsync(page, "restarted.txt");
        await Expect(page.Locator("tbody")).ToContainTextAsync("CreateFile", Soon);
        await SearchAsync(page, $":{port}");
        await Expect(page.Locator(".mud-main-content")).ToContainTextAsync("No events captured yet");
    }

    private static async Task StartMonitoringAsync(IPage page)
    {
        // The button's label turns to Stop Monitoring once capture has started.
        await page.ClickAsync("text=Start Monitoring");
        await page.WaitForSelectorAsync("text=Stop Monitoring");
    }

    private static async Task SearchAsync(IPage page, string text)
    {
        // ^= matches the search field by the start of its placeholder.
        await page.FillAsync("input[placeholder^='Search path']", text);
        await Task.Delay(600); // the search applies after its 300 ms debounce
    }

    private static async Task<int> TotalCapturedAsync(IPage page)
    {
        var alert = await page.InnerTextAsync(".mud-main-content .mud-alert");
        // The total may carry thousands separators, e.g. '1,234 total captured' gives 1234.
        return int.Parse(Regex.Match(alert, @"([\d,]+) total captured").Groups[1].Value.Replace(",", ""));
    }

    /// <summary>Runs a program to its end; returns its PID.</summary>
    private static async Task<int> RunAsync(string program, string arg1, string? arg2 = null, string? directory = null)
    {
        // Without a directory the program runs in the temp folder; ArgumentList passes each
        // argument whole, so the shell script stays one argument.
        var psi = new ProcessStartInfo(program) { WorkingDirectory = directory ?? Path.GetTempPath() };
        psi.ArgumentList.Add(arg1);
        if (arg2 != null) psi.ArgumentList.Add(arg2);
        using var process = Process.Start(psi)!;
        await process.WaitForExitAsync();
        // The PID is what the captured rows show for this process.
        return process.Id;
    }

    /// <summary>Opens a loopback TCP connection in this process and holds it a second; returns the listening port.</summary>
    private static async Task<int> HoldTcpConnectionAsync()
    {
        // Port 0 lets the system pick a free port, read back from LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, port);
        using var accepted = await listener.AcceptTcpClientAsync();
        // Both ends stay open for a second before the listener stops and the using statements
        // close the clients.
        await Task.Delay(1000);
        listener.Stop();
        return port;
    }

    /// <summary>Waits until the table has rows and every row's <paramref name="column"/> (1-based) passes.</summary>
    private static async Task UntilEveryRowAsync(IPage page, int column, Func<string, bool> test)
    {
        IReadOnlyList<string> cells = Array.Empty<string>();
        // Up to 150 reads 100 ms apart, about 15 s; cells are trimmed before the test, and on
        // timeout the failure lists up to ten distinct cells still shown.
        for (var i = 0; i < 150; i++)
        {
            cells = await page.Locator($"tbody tr td:nth-child({column})").AllInnerTextsAsync();
            if (cells.Count > 0 && cells.All(c => test(c.Trim()))) return;
            await Task.Delay(100);
        }
        Assert.Fail($"Rows still show: {string.Join(", ", cells.Distinct().Take(10))}");
    }
}
