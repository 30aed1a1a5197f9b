/*
 * Drives the signed-in program through its License and Settings pages against a CloudStandIn. One
 * page test runs with no billing, and the other sets paid user and organisation plans through the
 * cloud's BillingState before the program starts. The third test calls the licence-gated
 * CloudAnalysisClient methods directly, using the in-process program's services. Each page test
 * starts and disposes its own cloud and AppProcess. The gate test uses the shared
 * InProcessProgram, and its finally block returns it signed out with an empty licence cache.
 */
using CloudApi;
using ETWMonitor.Services;
using ETWMonitor.Tests.Support;
using Microsoft.Extensions.DependencyInjection;

namespace ETWMonitor.Tests;

/// <summary>The License and Settings pages signed in to the stand-in, its billing, and the licence gate.</summary>
[Collection("SignIn")]
public class LicenceTests
{
    /// <summary>
    /// The in-process program from the SignIn collection fixture; only the gate test uses it, and
    /// it puts the program's sign-in and licence state back afterwards.
    /// </summary>
    private readonly InProcessProgram _program;

    public LicenceTests(InProcessProgram program) => _program = program;

    [Fact]
    public async Task Unpaid_LicenseShowsFree_SubscribeOpensTheStandInsCheckout_TheAccountStaysFree_SignedOutShowsNoAccount()
    {
        await using var cloud = await CloudStandIn.StartAsync();
        await using var app = await SignIn.StartAsync(cloud);
        var page = await SignIn.SignInAsync(app);
        await page.WaitForSelectorAsync(".mud-chip >> text=FREE");

        // nth=1 picks the second Subscribe button; the asserted checkout URL shows it is the
        // Business plan's.
        await page.ClickAsync("button:has-text('Subscribe') >> nth=1");
        await page.WaitForSelectorAsync("text=Opening payment page...");
        // The checkout URL is handed to xdg-open, whose log in the data folder records it; the
        // e-mail is URL-encoded, so '@' reads %40.
        await LogShows(app, "xdg-open", "/billing/checkout?plan=Business&email=user%40standin.local");

        // After a reload the chip still reads FREE and there is no Manage Subscription, so opening
        // checkout alone leaves the account unpaid.
        await page.ReloadAsync();
        await page.WaitForSelectorAsync(".mud-chip >> text=FREE");
        Assert.DoesNotContain("Manage Subscription", await page.InnerTextAsync("body"));

        await page.GotoAsync(new Uri(app.Address, "/settings").AbsoluteUri);
        await page.WaitForSelectorAsync("text=0 / 50 queries");
        Assert.Contains("Subscription: Free", await page.InnerTextAsync("body"));

        // Signing out must drop the account's e-mail from both Settings and License.
        await page.ClickAsync("text=Sign Out");
        await page.WaitForSelectorAsync("text=Sign in to see your subscription");
        Assert.DoesNotContain("user@standin.local", await page.InnerTextAsync("body"));
        await page.GotoAsync(new Uri(app.Address, "/license").AbsoluteUri);
        await page.WaitForSelectorAsync("text=Sign In / Create Account");
        Assert.DoesNotContain("user@standin.local", await page.InnerTextAsync("body"));
    }

    [Fact]
    public async Task Paid_LicenseShowsActiveWithTheTier_ManageOpensThePortal_SettingsShowsTheOrganisationsSeatTier()
    {
        await using var cloud = await CloudStandIn.StartAsync();
        var billing = cloud.App.Services.GetRequiredService<BillingState>();
        // Both plans are set before the program starts and signs in; per the asserts below, the
        // user's level reads as Business and the organisation's as Enterprise.
        billing.SetPaid("user_standin", 2);
        billing.SetPaid("org_standin", 3);
        await using var app = await SignIn.StartAsync(cloud);
        var page = await SignIn.SignInAsync(app);

        await page.WaitForSelectorAsync(".mud-chip >> text=ACTIVE");
        var text = await page.InnerTextAsync("body");
        Assert.Contains("Tier: Business", text);
        // The Business allowance is shown with a thousands separator.
        Assert.Contains("Remaining: 5,000 queries", text);
        Assert.DoesNotContain("Choose Your Plan", text);

        await page.ClickAsync("text=Manage Subscription");
        await page.WaitForSelectorAsync("text=Opening subscription portal...");
        // Only the URL up to its returnUrl parameter is checked; its value is not asserted.
        await LogShows(app, "xdg-open", "/billing/portal?returnUrl=");

        // The user's own plan is Business; the active organisation's seats grant Enterprise, which wins.
        await page.GotoAsync(new Uri(app.Address, "/settings").AbsoluteUri);
        await page.WaitForSelectorAsync("text=Subscription: Enterprise");
    }

    [Fact]
    public async Task LicenceGatedCalls_AreRefused_WithoutAKey_ForAnAccountWithoutLicence_AndForAKeyTheServerRefuses()
    {
        var client = _program.Services.GetRequiredService<CloudAnalysisClient>();
        var auth = _program.Services.GetRequiredService<AuthenticationService>();
        // Starts from an empty licence cache so no key left by an earlier test is used.
        client.ClearLicenseCache();

        // Signed out with no key, start and analyse throw InvalidOperationException, while ending
        // returns false instead of throwing.
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.StartSessionAsync());
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.AnalyzeEventAsync(new EventAnalysisRequest()));
        Assert.False(await client.EndSessionAsync());

        Assert.True(await auth.LoginAsync());
        try
        {
            // Signed in, but the account has no licence, so validation reports the missing key and
            // a session still cannot start.
            Assert.Equal("No license key available", (await client.ValidateLicenseAsync())!.Message);
            await Assert.ThrowsAsync<InvalidOperationException>(() => client.StartSessionAsync());

            // With a key the server refuses, validation says invalid, and the calls now fail with
            // HttpRequestException rather than the InvalidOperationException seen without a key.
            client.SetLicenseKey("KEY-TYPED-BY-A-USER");
            Assert.False((await client.ValidateLicenseAsync())!.IsValid);
            await Assert.ThrowsAsync<HttpRequestException>(() => client.StartSessionAsync());
            await Assert.ThrowsAsync<HttpRequestException>(() => client.AnalyzeEventAsync(new EventAnalysisRequest()));
            Assert.False(await client.EndSessionAsync());
        }
        finally
        {
            // Runs even after a failed assert: clears the key, signs out and pops the window back
            // to its root page, so later tests in the collection start from the same state.
            client.ClearLicenseCache();
            await auth.LogoutAsync();
            await Microsoft.Maui.Controls.Application.Current!.Windows[0].Page!.Navigation.PopToRootAsync();
        }
    }

    /// <summary>Waits until the log a Windows-program stand-in keeps in the app's data folder shows the text.</summary>
    internal static Task LogShows(AppProcess app, string name, string text)
    {
        // The log is named after the program, e.g. xdg-open.log in DataHome; it may not exist yet,
        // so existence is checked before reading, for up to 100 tries.
        var path = Path.Combine(app.DataHome, name + ".log");
        return Wait.Until(() => File.Exists(path) && File.ReadAllText(path).Contains(text), tries: 100);
    }
}
