/*
 * Tests the AI insight services as the program itself composes them, running in the test process.
 * The large-file scan of DiagnosticsService feeds AIAnalysisService, which records an insight from
 * its result. HybridAnalysisService is checked to stay on local correlation both signed out and
 * signed in. The last test builds its own monitor and analysis service, so captured events do not
 * leak into the shared ones. Tests that sign in through the shared AuthenticationService then sign
 * out and pop navigation to the root.
 */
using ETWMonitor.Services;
using ETWMonitor.Tests.Support;
using EtwMonitor.Desktop.Services;
using Microsoft.Extensions.DependencyInjection;

namespace ETWMonitor.Tests;

/// <summary>
/// The AI insights in the program's own composition: the diagnostics, the insights they give, and
/// the hybrid event analysis that answers from this machine when the cloud is not licensed. The
/// program runs in the test process (shared with the sign-in tests, hence their collection).
/// </summary>
[Collection("SignIn")]
public class InsightsTests
{
    private readonly InProcessProgram _program;

    public InsightsTests(InProcessProgram program) => _program = program;

    /// <summary>A file of the given size (sparse), its folders created.</summary>
    internal static void Fill(string path, long bytes)
    {
        // Creates the nested folders so deep paths such as deep/er can be filled.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var file = File.Create(path);
        // Setting the length gives the file its size without writing data.
        file.SetLength(bytes);
    }

    [Fact]
    public async Task LargeFileScan_ListsTheLargeFilesOfTheTree_LargestFirst_AndAMissingFolderEndsInNotFound()
    {
        var diagnostics = _program.Services.GetRequiredService<DiagnosticsService>();
        var ai = _program.Services.GetRequiredService<AIAnalysisService>();
        var folder = Directory.CreateTempSubdirectory("large-files-").FullName;
        const long MB = 1024 * 1024;
        // Three files reach the 100 MB threshold: 300, 150 and exactly 100 MB, which total 550 MB.
        // almost.log falls one byte short and notes.txt is tiny. Five files in all are scanned,
        // including the one in the hidden .cache folder.
        Fill(Path.Combine(folder, "backup.vhd"), 150 * MB);
        Fill(Path.Combine(folder, "deep", "er", "video.mp4"), 300 * MB);
        Fill(Path.Combine(folder, ".cache", "blob.bin"), 100 * MB);
        Fill(Path.Combine(folder, "almost.log"), 100 * MB - 1);
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "small");

        var result = await diagnostics.RunActionAsync(DiagnosticActionType.ScanFolderForLargeFiles, folder);
        await ai.AnalyzeDiagnosticResultAsync("Scan for large files", result);
        var gone = Path.Combine(folder, "gone");
        var missing = await diagnostics.RunActionAsync(DiagnosticActionType.ScanFolderForLargeFiles, gone);

        Assert.True(result.Success);
        Assert.Equal($"3 large files in {folder} (550 MB)", result.Summary);
        var lines = result.Details.Split('\n');
        // The first line counts every file scanned; the next three list the large ones, largest
        // first.
        Assert.Equal("Scanned 5 files; 3 of at least 100 MB.", lines[0]);
        Assert.EndsWith(Path.Combine(folder, "deep", "er", "video.mp4"), lines[1]);
        Assert.EndsWith(Path.Combine(folder, "backup.vhd"), lines[2]);
        Assert.EndsWith(Path.Combine(folder, ".cache", "blob.bin"), lines[3]);
        // Four lines mean files under the threshold are not listed.
        Assert.Equal(4, lines.Length);
        Assert.Equal(InsightSeverity.Medium, result.Severity);

        // The insight from the analysis above is the last one recorded.
        var insight = ai.RecentInsights.Last();
        Assert.Equal(result.Summary, insight.Title);
        Assert.Contains("video.mp4", insight.Analysis);
        Assert.Equal(InsightSeverity.Medium, insight.Severity);

        // A missing folder is a failure of low severity, not an exception.
        Assert.False(missing.Success);
        Assert.Equal($"Folder not found: {gone}", missing.Summary);
        Assert.Equal(InsightSeverity.Low, missing.Severity);
    }

    [Fact]
    public async Task HybridAnalysis_WithoutAValidatedLicence_AnswersFromTheLocalCorrelation_SignedOutAndSignedIn()
    {
        var hybrid = _program.Services.GetRequiredService<HybridAnalysisService>();
        var auth = _program.Services.GetRequiredService<AuthenticationService>();
        var request = new EventAnalysisRequest
        {
            ProviderName = "Microsoft-Windows-Kernel-File", EventId = 12, EventName = "Create", Level = 2, Context = @"C:\Data\report.xlsx",
        };

        // Signed out, initialisation reports no cloud use.
        var usesCloud = await hybrid.InitializeAsync();
        var error = await hybrid.AnalyzeEventAsync(request);
        var info = await hybrid.AnalyzeEventAsync(new EventAnalysisRequest
        {
            ProviderName = "Microsoft-Windows-Kernel-Process", EventId = 1, EventName = "ProcessStart", Level = 4,
        });

        Assert.False(usesCloud);
        Assert.False(hybrid.IsUsingCloud);
        Assert.Equal("Error", error.Severity);
        // Level 2 is treated as an error, and the analysis comes from local correlation.
        Assert.StartsWith("`unknown` failed 1 time on `Create (event 12)` (Create (event 12): ERROR x1).", error.Analysis);
        Assert.False(error.FromCache);
        Assert.Equal("Information", info.Severity);
        Assert.StartsWith("Microsoft-Windows-Kernel-Process logged ProcessStart (event 1) at level Information; no event", info.Analysis);
        // With no captured error, the recommendations say what to capture again.
        Assert.Contains("Capture again to see: A failed operation: no captured event reported an error", info.Recommendations);

        // Signed in, the licence is asked for and refused: still the local analysis.
        Assert.True(await auth.LoginAsync());
        try
        {
            Assert.False(await hybrid.InitializeAsync());
            Assert.Equal(error.Analysis, (await hybrid.AnalyzeEventAsync(request)).Analysis);
        }
        finally
        {
            await auth.LogoutAsync();
            await Microsoft.Maui.Controls.Application.Current!.Windows[0].Page!.Navigation.PopToRootAsync();
        }
    }

    [Fact]
    public async Task EventAnalysis_OfTheCapturedEvents_AddsTheCloudAIsAnswerOnlyWhenSignedIn()
    {
        // A capture of its own, so that the program's shared one stays empty for the other tests.
        var monitor = ActivatorUtilities.CreateInstance<MonitorStateService>(_program.Services);
        var ai = ActivatorUtilities.CreateInstance<AIAnalysisService>(_program.Services, monitor);
        var auth = _program.Services.GetRequiredService<AuthenticationService>();
        // Points the watched folder at a new, empty temporary folder before monitoring starts.
        Environment.SetEnvironmentVariable("ETW_WATCHED_FOLDER", Directory.CreateTempSubdirectory("etw-watched-").FullName);

        // Nothing is captured yet, so there is no insight.
        Assert.Null(await ai.AnalyzeCurrentEventsAsync());
        await monitor.StartMonitoringAsync();
        try
        {
            // A shell that exits with code 4 gives the monitor a failed process to capture.
            using (var failing = System.Diagnostics.Process.Start("sh", "-c \"exit 4\"")) await failing.WaitForExitAsync();
            // Polls up to 50 times until the failure appears among the captured events.
            await Wait.Until(() => monitor.GetCapturedEvents().Any(e => e.Result == "FAILED (exit code 4)"), tries: 50);

            // The local analysis is taken before sign-in, and the cloud one right after it.
            var local = await ai.AnalyzeCurrentEventsAsync();
            Assert.True(await auth.LoginAsync());
            AIInsight? signedIn;
            try { signedIn = await ai.AnalyzeCurrentEventsAsync(); }
            finally
            {
                await auth.LogoutAsync();
                await Microsoft.Maui.Controls.Application.Current!.Windows[0].Page!.Navigation.PopToRootAsync();
            }

            Assert.Contains("failed operation", local!.Title);
            Assert.NotEqual(InsightSeverity.Low, local.Severity);
            Assert.Contains(local.RelatedEvents, e => e.Result == "FAILED (exit code 4)");
            // Only failed events are related to this insight.
            Assert.All(local.RelatedEvents, e => Assert.StartsWith("FAILED", e.Result));
            Assert.DoesNotContain("Cloud AI:", local.Analysis);
            // The cloud answer is added only when signed in.
            Assert.Contains("Cloud AI:", signedIn!.Analysis);
            Assert.Contains("stands in for the language model", signedIn.Analysis);
            Assert.Contains("**Question:** What happened on this system while it was monitored?", signedIn.Analysis);
        }
        finally
        {
            // Monitoring stops even when an assertion fails.
            await monitor.StopMonitoringAsync();
        }
    }
}
