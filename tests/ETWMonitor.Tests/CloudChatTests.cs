using ETDucky.Core.Services;
using ETWMonitor.Services;
using ETWMonitor.Tests.Support;
using EtwMonitor.Desktop.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace ETWMonitor.Tests;

/// <summary>The chat through the program's own services, signed in to the cloud stand-in.</summary>
[Collection("SignIn")]
public class CloudChatTests
{
    private readonly InProcessProgram _program;

    public CloudChatTests(InProcessProgram program) => _program = program;

    [Fact]
    public async Task Chat_answers_from_the_cloud_and_the_history_is_saved_and_reloaded()
    {
        var auth = _program.Services.GetRequiredService<AuthenticationService>();
        var history = _program.Services.GetRequiredService<ChatHistoryService>();
        // A capture of its own, so that the program's shared one stays empty for the other tests.
        var monitor = ActivatorUtilities.CreateInstance<MonitorStateService>(_program.Services);
        var chat = ActivatorUtilities.CreateInstance<CloudChatService>(_program.Services, monitor);
        Environment.SetEnvironmentVariable("ETW_WATCHED_FOLDER", Directory.CreateTempSubdirectory("etw-chat-").FullName);
        Assert.True(await auth.LoginAsync());
        await Microsoft.Maui.Controls.Application.Current!.Windows[0].Page!.Navigation.PopToRootAsync();
        try
        {
            // Real failures are captured, then monitoring is stopped before the question.
            await monitor.StartMonitoringAsync();
            using (var failing = System.Diagnostics.Process.Start("sh", "-c \"for i in 1 2 3; do sh -c 'exit 4'; done; exit 0\"")) await failing.WaitForExitAsync();
            await Wait.Until(() => monitor.GetCapturedEvents().Count(e => e.Result == "FAILED (exit code 4)") == 3, tries: 50);
            await monitor.StopMonitoringAsync();

            history.ClearHistory();
            history.AddMessage(new ChatHistoryMessage { Role = "user", Text = "Is the monitor running?" });
            history.AddMessage(new ChatHistoryMessage { Role = "assistant", Text = "No, it is stopped.\nStart it from the menu." });

            var answer = await chat.ChatAsync("Why is my network slow?", history.GetChatHistory());
            history.AddMessage(new ChatHistoryMessage { Role = "assistant", Text = answer.Text });
            await history.SaveHistoryAsync();
            var reloaded = new ChatHistoryService(NullLogger<ChatHistoryService>.Instance);
            await reloaded.LoadHistoryAsync();

            // The stand-in read the question, the events with the monitor's meta-event and the earlier turns from the prompt.
            Assert.Contains("stands in for the language model", answer.Text);
            Assert.Contains("**Question:** Why is my network slow?", answer.Text);
            Assert.Matches(@"I read \d+ events \(\d+ Process", answer.Text);
            // The stopped monitor is no failed operation: only the captured failures are listed, and they are the candidate
            // (the stand-in may not know a short-lived process by name).
            Assert.Contains("-> **FAILED (exit code 4)** (1x)", answer.Text);
            Assert.DoesNotContain("MonitorStatus", answer.Text);
            Assert.Matches(@"The local correlation's candidate: `.+` failed [23] times on `.*` \(ProcessStop: FAILED \(exit code 4\) x[23]\)", answer.Text);
            Assert.Contains("This continues a conversation of 2 earlier messages; you last asked: \"Is the monitor running?\"", answer.Text);
            Assert.Equal(new[] { "Microsoft-Windows-Kernel-Network" }, answer.SuggestedProviders);
            Assert.Equal(history.GetChatHistory().Select(m => (m.Role, m.Text)), reloaded.GetChatHistory().Select(m => (m.Role, m.Text)));

            var unreachable = new CloudChatService(new CloudAnalysisClient(new HttpClient { BaseAddress = new Uri("http://127.0.0.1:1") }, auth),
                new MonitorStateService(new SettingsService(), new ProviderAvailabilityService(NullLogger<ProviderAvailabilityService>.Instance), Serilog.Log.Logger),
                new QueryEngine(Serilog.Log.Logger), new SettingsService(), NullLogger<CloudChatService>.Instance);
            Assert.Equal("Analysis error: Failed to connect to cloud AI service", (await unreachable.ChatAsync("Why?")).Text);
        }
        finally
        {
            await monitor.StopMonitoringAsync();
            history.ClearHistory();
            await history.SaveHistoryAsync();
            await auth.LogoutAsync();
        }
    }
}
