using ETWMonitor.Services;
using ETWMonitor_Desktop.Pages;
using ETWMonitor_Desktop.Services;
using EtwMonitor.Desktop.Services;
using MudBlazor.Services;
using Serilog;

namespace EtwMonitor.Desktop;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        // Serilog is the one logging pipeline: services that take a Serilog ILogger, and every
        // ILogger<T> through the Microsoft.Extensions.Logging bridge.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.Console()
            .CreateLogger();

        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();

        builder.Services.AddMauiBlazorWebView();
        builder.Services.AddMudServices();
        builder.Logging.AddSerilog(dispose: true);
        builder.Services.AddSingleton(Log.Logger);
        builder.Services.AddHttpClient();

        builder.Services.AddSingleton<ISubdomainContext, SubdomainContext>();
        // AuthenticationService and SubdomainSelectionService take each other: both are made here, joined.
        builder.Services.AddSingleton(sp =>
        {
            var auth = new AuthenticationService(null, sp.GetService<Microsoft.Extensions.Logging.ILogger<AuthenticationService>>());
            auth._subdomainService = ActivatorUtilities.CreateInstance<SubdomainSelectionService>(sp, auth);
            return auth;
        });
        builder.Services.AddSingleton(sp => sp.GetRequiredService<AuthenticationService>()._subdomainService!);
        builder.Services.AddTransient<SubdomainPickerPage>();
        // The cloud API's clients, sent to the active workspace's address.
        builder.Services.AddTransient<SubdomainRoutingHandler>();
        foreach (var client in new[] { "ETDuckyAPI", "JalnoLiaAPI" })
            builder.Services.AddHttpClient(client, (sp, c) => c.BaseAddress = new Uri(sp.GetRequiredService<ISubdomainContext>().BaseUrl))
                .AddHttpMessageHandler<SubdomainRoutingHandler>();
        builder.Services.AddSingleton<OrgSelectionService>();
        builder.Services.AddSingleton<SettingsService>();
        builder.Services.AddSingleton<MonitorStateService>();
        builder.Services.AddSingleton<DesktopUpdateService>();
        builder.Services.AddSingleton<ProviderAvailabilityService>();
        builder.Services.AddSingleton<ChatHistoryService>();
        builder.Services.AddSingleton(sp => new CloudAnalysisClient(sp.GetRequiredService<IHttpClientFactory>().CreateClient("ETDuckyAPI"), sp.GetRequiredService<AuthenticationService>(), sp.GetRequiredService<OrgSelectionService>(), sp.GetService<Microsoft.Extensions.Logging.ILogger<CloudAnalysisClient>>()));
        builder.Services.AddSingleton(sp => new SubscriptionService(sp.GetRequiredService<IHttpClientFactory>().CreateClient("ETDuckyAPI"), sp.GetRequiredService<AuthenticationService>(), sp.GetRequiredService<OrgSelectionService>()));
        builder.Services.AddSingleton<EnhancedAnalysisService>();
        builder.Services.AddSingleton<ETDucky.Core.Services.QueryEngine>();
        builder.Services.AddSingleton<CloudChatService>();
        builder.Services.AddSingleton<AIAnalysisService>();
        builder.Services.AddSingleton<DiagnosticsService>();
        builder.Services.AddSingleton<ILocalAnalysisService, LocalAnalysisService>();
        builder.Services.AddSingleton<HybridAnalysisService>();
        builder.Services.AddSingleton<FleetApiService>();
        builder.Services.AddSingleton<AIProviderService>();

        return builder.Build();
    }
}
