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
        var chat = _program.Services.GetRequiredService<CloudChatService>();
        var history = _program.Services.GetRequiredService<ChatHistoryService>();
        Assert.True(await auth.LoginAsync());
        await Microsoft.Maui.Controls.Application.Current!.Windows[0].Page!.Navigation.PopToRootAsync();
        try
        {
            history.ClearHistory();
            history.AddMessage(new ChatHistoryMessage { Role = "user", Text = "Is the monitor running?" });
            history.AddMessage(new ChatHistoryMessage { Role = "assistant", Text = "No, it is stopped." });

            var answer = await chat.ChatAsync("Why is my network slow?", history.GetChatHistory());
            history.AddMessage(new ChatHistoryMessage { Role = "assistant", Text = answer.Text });
            await history.SaveHistoryAsync();
            var reloaded = new ChatHistoryService(NullLogger<ChatHistoryService>.Instance);
            await reloaded.LoadHistoryAsync();

            // The stand-in read the question, the monitor's meta-event and the earlier turns from the prompt.
            Assert.Contains("stands in for the language model", answer.Text);
            Assert.Contains("**Question:** Why is my network slow?", answer.Text);
            Assert.Contains("I read 1 events (1 Process)", answer.Text);
            Assert.Contains("you last asked: \"Is the monitor running?\"", answer.Text);
            Assert.Equal(new[] { "Microsoft-Windows-Kernel-Network" }, answer.SuggestedProviders);
            Assert.Equal(history.GetChatHistory().Select(m => (m.Role, m.Text)), reloaded.GetChatHistory().Select(m => (m.Role, m.Text)));

            var unreachable = new CloudChatService(new CloudAnalysisClient(new HttpClient { BaseAddress = new Uri("http://127.0.0.1:1") }, auth),
                new MonitorStateService(new SettingsService(), new ProviderAvailabilityService(NullLogger<ProviderAvailabilityService>.Instance), Serilog.Log.Logger),
                new QueryEngine(Serilog.Log.Logger), new SettingsService(), NullLogger<CloudChatService>.Instance);
            Assert.Equal("Analysis error: Failed to connect to cloud AI service", (await unreachable.ChatAsync("Why?")).Text);
        }
        finally
        {
            history.ClearHistory();
            await history.SaveHistoryAsync();
            await auth.LogoutAsync();
        }
    }
}
