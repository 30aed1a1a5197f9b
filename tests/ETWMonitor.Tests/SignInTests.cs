using ETWMonitor.Services;
using ETWMonitor.Tests.Support;
using static ETWMonitor.Tests.Support.Wait;
using ETWMonitor_Desktop.Pages;
using ETWMonitor_Desktop.Services;
using EtwMonitor.Desktop.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;

namespace ETWMonitor.Tests;

[CollectionDefinition("SignIn")]
public class SignInCollection : ICollectionFixture<InProcessProgram> { }

[Collection("SignIn")]
public class SignInTests
{
    private readonly InProcessProgram _program;

    public SignInTests(InProcessProgram program) => _program = program;

    [Fact]
    public async Task SignInFromLicense_ShowsTheUserWithTheWorkspaceActive_ARestartStaysSignedIn_AnExpiredTokenIsRefreshed_SignOutLasts()
    {
        await using var cloud = await CloudStandIn.StartAsync();
        string dataHome;
        await using (var app = await SignIn.StartAsync(cloud))
        {
            dataHome = app.DataHome;
            await SignIn.SignInAsync(app);
            Assert.Contains("\"jalnolia_last_subdomain_slug\":\"standin\"", File.ReadAllText(Stored(dataHome, "preferences")));
        }
        await using (var app = await SignIn.StartAsync(cloud, dataHome))
        {
            var page = await app.OpenAsync("/license");
            await page.WaitForSelectorAsync("text=Email: user@standin.local");
        }
        // The stored access token has expired since; the stored refresh token renews it at the next start.
        AppProcess.SeedPreference(dataHome, "Auth_TokenExpiry", DateTime.UtcNow.AddMinutes(-1).ToString("O"), "securestorage");
        await using (var app = await SignIn.StartAsync(cloud, dataHome))
        {
            var page = await app.OpenAsync("/license");
            await page.WaitForSelectorAsync("text=Email: user@standin.local");
            await page.ClickAsync("text=Sign Out");
            await page.WaitForSelectorAsync("text=Sign in to manage your subscription");
        }
        await using (var app = await SignIn.StartAsync(cloud, dataHome))
        {
            var page = await app.OpenAsync("/license");
            await page.WaitForSelectorAsync("text=Sign in to manage your subscription");
            Assert.DoesNotContain("Auth_", File.ReadAllText(Stored(dataHome, "securestorage")));
        }
    }

    [Fact]
    public async Task SignIn_WithTheStandInStopped_ShowsThePagesError_AndStoresNothing()
    {
        var cloud = await CloudStandIn.StartAsync();
        await cloud.DisposeAsync();
        await using var app = await SignIn.StartAsync(cloud);

        var page = await app.OpenAsync("/license");
        await page.ClickAsync("text=Sign In / Create Account");

        await page.WaitForSelectorAsync("text=Sign in failed");
        Assert.Contains("Sign in to manage your subscription", await page.InnerTextAsync("body"));
        var stored = Stored(app.DataHome, "securestorage");
        Assert.False(File.Exists(stored) && File.ReadAllText(stored).Contains("Auth_"));
    }

    [Fact]
    public async Task TwoOrganisations_TheFleetOrgPickerListsThem_ChoosingOneSendsItsId_AndARestartKeepsIt()
    {
        await using var cloud = await CloudStandIn.StartAsync("--StandIn:Organizations:1:Id=org_second",
            "--StandIn:Organizations:1:Name=Second Org", "--StandIn:Organizations:1:Slug=second");
        string dataHome;
        await using (var app = await SignIn.StartSignedInAsync(cloud))
        {
            dataHome = app.DataHome;
            var page = await app.OpenAsync("/fleet/agents");
            await page.WaitForSelectorAsync("text=Select an organization to manage:");
            Assert.Contains("Stand-in Org", await page.TextContentAsync(".mud-alert"));
            await page.ClickAsync(".mud-alert >> text=Second Org");
            await page.WaitForSelectorAsync("td >> text=/^second-/");
            Assert.DoesNotContain("standin-", await page.InnerTextAsync("table"));
        }
        await using (var app = await SignIn.StartAsync(cloud, dataHome))
        {
            var page = await app.OpenAsync("/fleet/agents");
            await page.WaitForSelectorAsync("td >> text=/^second-/");
        }
    }

    [Fact]
    public async Task TwoWorkspaces_SignInShowsThePicker_ChoosingOneMakesItActive_AndTheNextSignInPicksItAgain()
    {
        var auth = _program.Services.GetRequiredService<AuthenticationService>();
        var context = _program.Services.GetRequiredService<ISubdomainContext>();
        var shell = (Shell)Microsoft.Maui.Controls.Application.Current!.Windows[0].Page!;

        Assert.True(await auth.LoginAsync());

        var picker = Assert.IsType<SubdomainPickerPage>(shell.CurrentPage);
        var vm = (SubdomainPickerViewModel)picker.BindingContext;
        await Until(() => vm.FilteredSubdomains.Count > 0, tries: 100);
        Assert.Equal(new[] { "standin", "second" }, vm.FilteredSubdomains.Select(s => s.Slug));
        vm.SearchCommand.Execute("SEC");
        var second = Assert.Single(vm.FilteredSubdomains);
        vm.SelectSubdomainCommand.Execute(second);
        await Until(() => shell.CurrentPage is not SubdomainPickerPage, tries: 100);
        Assert.Null(vm.ErrorMessage);
        Assert.Equal("second", context.CurrentSlug);

        await auth.LogoutAsync();
        Assert.True(await auth.LoginAsync());
        Assert.IsNotType<SubdomainPickerPage>(shell.CurrentPage);
        Assert.Equal("second", _program.Services.GetRequiredService<SubdomainSelectionService>().ActiveSubdomain?.Slug);
        var nextPage = _program.Services.GetRequiredService<SubdomainPickerPage>();
        var next = (SubdomainPickerViewModel)nextPage.BindingContext;
        await next.LoadSubdomainsAsync();
        Assert.Equal("second", Assert.Single(next.RecentSubdomains).Slug);
        // The page's bound "Recent" list shows it too.
        var recent = nextPage.FindByName<CollectionView>("RecentList");
        await Until(() => recent.IsVisible, tries: 50);
        Assert.Equal("second", Assert.Single(recent.ItemsSource.Cast<SubdomainSelectionService.SubdomainSummary>()).Slug);
    }

    private static string Stored(string dataHome, string name) => Path.Combine(dataHome, "ET_Ducky", "Data", name + ".json");
}
