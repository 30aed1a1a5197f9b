// Stand-in for the product's cloud API: the endpoints the desktop app calls, each area in its own
// file, over state held in memory. Settings come from the command line or environment (e.g.
// --urls http://127.0.0.1:5090).
using CloudApi;

var app = CloudApiHost.Build(args);
app.Run();

namespace CloudApi
{
    public static class CloudApiHost
    {
        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateSlimBuilder(args);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.Logging.AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Information);
            builder.Services.Configure<StandInSettings>(builder.Configuration.GetSection("StandIn"));
            builder.Services.AddSingleton<SignInProvider>();
            builder.Services.AddSingleton<FleetState>();
            builder.Services.AddSingleton<BillingState>();
            builder.Services.AddCors();
            var app = builder.Build();
            // The desktop app's page (its own origin on this machine) fetches installer downloads.
            app.UseCors();
            // Each area of the API maps its endpoints here.
            app.MapAuth();
            app.MapAi();
            app.MapFleet();
            app.MapBilling();
            app.MapLicense();
            app.MapLive();
            app.MapTroubleshooting();
            app.MapDesktop();
            app.MapRemoteDesktop();
            return app;
        }
    }
}
