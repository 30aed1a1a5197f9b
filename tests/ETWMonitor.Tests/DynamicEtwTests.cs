/*
 * Runs the program in-process through the shared InProcessProgram in the SignIn collection and
 * resolves the loop and remediation services from its container. Recorder collects progress
 * reports and Serilog messages, and its OnReport hook lets a test act on a stage: start a shell
 * that writes files once capture begins, or cancel the run. Each test signs in through SignInAsync
 * only for the part that needs the AI and signs out in finally, so a test that fails midway leaves
 * no session behind. ETW_WATCHED_FOLDER is set to a new temp folder before each capture.
 */
using System.Diagnostics;
using ETWMonitor.Services;
using ETWMonitor.Tests.Support;
using EtwMonitor.Desktop.Services.DynamicEtw;
using Microsoft.Extensions.DependencyInjection;
using Serilog.Core;
using Serilog.Events;

namespace ETWMonitor.Tests;

/// <summary>
/// Dynamic-ETW investigations and remediation scripts through the program's own services, signed
/// in to the cloud stand-in (whose chat stands in for the AI), on the ETW stand-in.
/// </summary>
[Collection("SignIn")]
public class DynamicEtwTests
{
    private readonly InProcessProgram _program;

    public DynamicEtwTests(InProcessProgram program) => _program = program;

    /// <summary>
    /// Serves as both progress sink and log sink; reports and messages can arrive from other
    /// threads, so each list is written under its own lock.
    /// </summary>
    private sealed class Recorder<T> : IProgress<T>, ILogEventSink
    {
        public readonly List<T> Reports = new();
        public readonly List<string> Messages = new();
        public Action<T>? OnReport;
        /// <summary>
        /// The hook runs after the report is stored, outside the lock.
        /// </summary>
        public void Report(T value) { lock (Reports) Reports.Add(value); OnReport?.Invoke(value); }
        public void Emit(LogEvent e) { lock (Messages) Messages.Add(e.RenderMessage()); }
    }

    /// <summary>Once the capture runs, another program writes <paramref name="count"/> files in the watched folder; the result awaits that program.</summary>
    private static Func<Task> WriteFilesWhenCapturing(Recorder<DesktopHypothesisLoopProgress> progress, string watched, int count)
    {
        // Only the first capturing report starts the writer; later reports find it already set and
        // return.
        Task? writer = null;
        progress.OnReport = p =>
        {
            if (p.Stage != "capturing" || writer != null) return;
            writer = Task.Run(async () =>
            {
                // The one-second delay lets the capture get going before the files appear.
                await Task.Delay(1000);
                // Writes count files, file1 to fileN, each once, in the watched folder.
                using var sh = Process.Start("sh", new[] { "-c", $"for i in $(seq {count}); do echo saved > \"{watched}/file$i.txt\"; done" })!;
                await sh.WaitForExitAsync();
            });
        };
        // Call only after the run, once a capturing report has set the writer.
        return () => writer!;
    }

    private async Task<AuthenticationService> SignInAsync()
    {
        var auth = _program.Services.GetRequiredService<AuthenticationService>();
        // Login must succeed; the main window is then returned to its root page so later steps
        // start from there.
        Assert.True(await auth.LoginAsync());
        await Microsoft.Maui.Controls.Application.Current!.Windows[0].Page!.Navigation.PopToRootAsync();
        return auth;
    }

    [Fact]
    public async Task ProfileLoop_OnFailingFileWrites_CountsTheWritesInTheWatchedFolder_AndStopsAtTheRepeatedPick()
    {
        var loop = _program.Services.GetRequiredService<DesktopHypothesisLoopService>();
        var request = new DesktopHypothesisLoopRequest { ReportedIssue = "Writing files to my reports folder fails; watch for 10 seconds", MaxRounds = 4 };

        // Signed out, the selector cannot reach the AI: one no-match round that says why.
        var signedOut = await loop.RunAsync(request);
        Assert.Equal("no-selection", Assert.Single(signedOut.Rounds).Status);
        Assert.Contains("The AI could not pick a profile: Not authenticated", signedOut.RenderForPrompt());

        var watched = Directory.CreateTempSubdirectory("etw-dynamic-").FullName;
        // Set before the capture so that the folder being watched is the one the writer fills.
        Environment.SetEnvironmentVariable("ETW_WATCHED_FOLDER", watched);
        var auth = await SignInAsync();
        try
        {
            var progress = new Recorder<DesktopHypothesisLoopProgress>();
            var written = WriteFilesWhenCapturing(progress, watched, 5);
            var packet = await loop.RunAsync(request, progress);
            await written();

            // Round 2 picks file-access again and is not run, so the loop stops there although
            // MaxRounds is 4.
            Assert.Equal(new[] { "captured", "already-ran" }, packet.Rounds.Select(r => r.Status));
            var captured = packet.Rounds[0];
            Assert.Equal(("file-access", "CloudProfileSelector"), (captured.Selection!.ProfileName, captured.Selection.SelectorName));
            Assert.InRange(captured.Result!.Duration.TotalSeconds, 10, 15); // the 10 s the issue asks for, not the profile's 30 s
            var creates = captured.Result.Breakdown.Single(b => b.TaskName == "FileIO" && b.Opcode == "Create");
            // Exactly five Create events, one per written file; the breakdown becomes the failure
            // message.
            Assert.True(creates.Count == 5, string.Join("; ", captured.Result.Breakdown));
            Assert.Contains(captured.Result.Breakdown, b => b.TaskName == "FileIO" && b.Opcode == "Write");
            Assert.Equal(captured.Result.TotalEvents, packet.TotalEventsCaptured);
            // The second round has no capturing stage, because the repeated pick is not captured
            // again.
            Assert.Equal(new[] { "selecting", "capturing", "round-complete", "selecting", "round-complete", "done" }, progress.Reports.Select(p => p.Stage));

            var prompt = packet.RenderForPrompt();
            Assert.Contains("Captured across 2 round(s)", prompt);
            Assert.Contains($"### Round 1 — profile `file-access` ({captured.Result.TotalEvents:N0} events", prompt);
            Assert.Contains("*Selection rationale:* Computed by the cloud stand-in", prompt);
            Assert.Contains("| Windows Kernel | 65535 | FileIO | Create | 5 |", prompt);
            // Carriage returns are stripped before this multi-line match.
            Assert.Contains("### Round 2 — already-ran\n'file-access' already captured this run.", prompt.Replace("\r", ""));

            // The evidence of file writes gets a script that collects follow-up data.
            var proposal = await _program.Services.GetRequiredService<DesktopRemediationService>().ProposeAsync(packet);
            Assert.Equal(("low", "Writing files to my reports folder fails; watch for 10 seconds"), (proposal!.Risk, proposal.ReportedIssue));
            Assert.Contains("Get-PSDrive", proposal.Content);
        }
        finally
        {
            await auth.LogoutAsync();
        }
    }

    [Fact]
    public async Task LiveLoop_EnablesWhatThePlannerNames_CapturesAndConcludes_AndAlwaysStopsTheSession()
    {
        var sink = new Recorder<object>();
        var previous = Serilog.Log.Logger;
        // Sends the global Serilog logger to the recorder so session start and stop messages can
        // be counted; the earlier logger is restored in finally.
        Serilog.Log.Logger = new Serilog.LoggerConfiguration().WriteTo.Sink(sink).CreateLogger();
        var auth = await SignInAsync();
        try
        {
            // Built as MauiProgram builds it, with the log it is given at its construction.
            var loop = ActivatorUtilities.CreateInstance<DesktopLiveHypothesisLoopService>(_program.Services);
            var request = new DesktopHypothesisLoopRequest { ReportedIssue = "Saving a file fails; watch for 3 seconds", MaxRounds = 3 };
            var progress = new Recorder<DesktopHypothesisLoopProgress>();
            // Once the kernel logger is enabled and the capture runs, 40 files are written in the watched folder.
            var watched = Directory.CreateTempSubdirectory("etw-live-").FullName;
            Environment.SetEnvironmentVariable("ETW_WATCHED_FOLDER", watched);
            var written = WriteFilesWhenCapturing(progress, watched, 40);

            var packet = await loop.RunAsync(request, progress);
            await written();

            Assert.Equal(new[] { "captured", "concluded" }, packet.Rounds.Select(r => r.Status));
            // The round 1 notes carry the planner's text and the operations it applied, here
            // adding the kernel provider.
            Assert.StartsWith("Computed by the cloud stand-in from the prompt, standing in for the language model: enabling Windows Kernel", packet.Rounds[0].Notes);
            Assert.Contains("Ops: +Windows Kernel", packet.Rounds[0].Notes);
            var captured = packet.Rounds[0].Result!;
            // The capture lasts exactly the 3 seconds the issue names.
            Assert.Equal(3, captured.Duration.TotalSeconds);
            var creates = captured.Breakdown.Single(b => b.TaskName == "FileIO" && b.Opcode == "Create");
            Assert.True(creates.Count == 40, string.Join("; ", captured.Breakdown));
            // The planner saw the kernel logger enabled in the session and concluded from the capture's counts.
            Assert.Contains($"the last capture holds {captured.TotalEvents} events; concluding.", packet.Rounds[1].Notes);
            Assert.Contains($"Conclusion: {captured.TotalEvents} events were captured while the issue was watched; the most frequent: ", packet.Rounds[1].Notes);
            Assert.Contains("Windows Kernel FileIO/Create (40)", packet.Rounds[1].Notes);
            Assert.Contains(progress.Reports, p => p.Stage == "capturing" && p.DurationSeconds == 3);
            // The last report is done, at round index 2.
            Assert.Equal(("done", 2), (progress.Reports[^1].Stage, progress.Reports[^1].RoundIndex));
            Assert.Contains($"### Round 1 — profile `live (planner-driven)` ({captured.TotalEvents:N0} events in 3.0s)", packet.RenderForPrompt());

            // A cancel during the capture ends the run, and the session is stopped all the same.
            using var cancel = new CancellationTokenSource();
            // Cancels 300 ms into the next capture.
            progress.OnReport = p => { if (p.Stage == "capturing") cancel.CancelAfter(300); };
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => loop.RunAsync(request, progress, cancel.Token));
            lock (sink.Messages)
            {
                // Two starts and two stops: one pair from the completed run and one from the
                // cancelled run.
                Assert.Equal(2, sink.Messages.Count(m => m.StartsWith("Capture session \"empty\" started")));
                Assert.Equal(2, sink.Messages.Count(m => m.StartsWith("Capture session stopped")));
            }
        }
        finally
        {
            Serilog.Log.Logger = previous;
            await auth.LogoutAsync();
        }
    }

    [Fact]
    public async Task Remediation_ProposesAScriptForATask_RunsItThroughPowerShell_AndAuditsBoth()
    {
        var remediation = _program.Services.GetRequiredService<DesktopRemediationService>();
        // A command is task-shaped, a question is an info lookup, and a why-question that mentions
        // killing is not task-shaped.
        Assert.True(DesktopRemediationService.IsTaskShapedRequest("kill notepad"));
        Assert.False(DesktopRemediationService.IsInfoLookupRequest("kill notepad"));
        Assert.True(DesktopRemediationService.IsInfoLookupRequest("what is my ip"));
        Assert.False(DesktopRemediationService.IsTaskShapedRequest("what is my ip"));
        Assert.False(DesktopRemediationService.IsTaskShapedRequest("why does notepad stop responding when I kill it"));

        // No rounds: no proposal, without asking the AI; signed out: the AI fails, no proposal.
        Assert.Null(await remediation.ProposeAsync(new DesktopInvestigationEvidencePacket { ReportedIssue = "kill notepad" }));
        Assert.Null(await remediation.ProposeForTaskAsync("kill notepad"));

        // A program named notepad, for the script to stop.
        var notepadPath = Path.Combine(Directory.CreateTempSubdirectory("notepad-").FullName, "notepad");
        // A copy of sleep named notepad, run for 120 seconds, gives the script a process by that
        // name to stop.
        File.Copy("/bin/sleep", notepadPath);
        File.SetUnixFileMode(notepadPath, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        using var notepad = Process.Start(notepadPath, "120");
        var auth = await SignInAsync();
        try
        {
            var proposal = await remediation.ProposeForTaskAsync("kill notepad");
            // A task proposal is a PowerShell script rated medium risk.
            Assert.Equal(("powershell", "medium"), (proposal!.Language, proposal.Risk));
            Assert.Contains("Stop-Process", proposal.Content);

            var outcome = await remediation.ExecuteApprovedAsync(proposal);
            // Exit code 0, success and one stopped process; the process must then exit within 5
            // seconds.
            Assert.Equal((0, true, "Stopped 1 notepad process(es)."), (outcome!.ExitCode, outcome.Succeeded, outcome.Stdout.Trim()));
            Assert.True(notepad.WaitForExit(5000));

            var lookup = await remediation.ProposeForTaskAsync("what is my ip");
            var addresses = await remediation.ExecuteApprovedAsync(lookup!);
            Assert.Contains("127.0.0.1", addresses!.Stdout);

            // A copy of the proposal with a new id and a script that writes an error and exits
            // with 3: the exit code passes through, Succeeded is false and the error text lands in
            // Stderr.
            var failing = await remediation.ExecuteApprovedAsync(proposal with { ProposalId = "failing", Content = "Write-Error 'no such thing'\nexit 3" });
            Assert.Equal((3, false), (failing!.ExitCode, failing.Succeeded));
            Assert.Contains("no such thing", failing.Stderr);

            // Audit lines for this proposal id, in file order, are the proposal record and then
            // its execution with exit code 0; the failing run has another id, so it is not
            // counted.
            var audit = File.ReadAllLines(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ET_Ducky", "dynamic-remediation-audit.jsonl"))
                .Where(l => l.Contains(proposal.ProposalId)).ToList();
            Assert.Equal(2, audit.Count);
            Assert.Contains("\"kind\":\"proposal\"", audit[0]);
            Assert.Contains("\"kind\":\"execution\"", audit[1]);
            Assert.Contains("\"ExitCode\":0", audit[1]);
        }
        finally
        {
            // Kills the notepad copy if the script left it running.
            if (!notepad.HasExited) notepad.Kill();
            await auth.LogoutAsync();
        }
    }
}
