using ETWMonitor.Services;
using ETWMonitor.Tests.Support;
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
    public async Task TwoWorkspaces_SignInShowsThePicker_ChoosingOneMakesItActive_AndTheNextSignInPicksItAgain()
    {
        var auth = _program.Services.GetRequiredService<AuthenticationService>();
        var context = _program.Services.GetRequiredService<ISubdomainContext>();
        var shell = (Shell)Microsoft.Maui.Controls.Application.Current!.Windows[0].Page!;

        Assert.True(await auth.LoginAsync());

        var picker = Assert.IsType<SubdomainPickerPage>(shell.CurrentPage);
        var vm = (SubdomainPickerViewModel)picker.BindingContext;
        await Until(() => vm.FilteredSubdomains.Count > 0);
        Assert.Equal(new[] { "standin", "second" }, vm.FilteredSubdomains.Select(s => s.Slug));
        vm.SearchCommand.Execute("SEC");
        var second = Assert.Single(vm.FilteredSubdomains);
        vm.SelectSubdomainCommand.Execute(second);
        await Until(() => shell.CurrentPage is not SubdomainPickerPage);
        Assert.Null(vm.ErrorMessage);
        Assert.Equal("second", context.CurrentSlug);

        await auth.LogoutAsync();
        Assert.True(await auth.LoginAsync());
        Assert.IsNotType<SubdomainPickerPage>(shell.CurrentPage);
        Assert.Equal("second", _program.Services.GetRequiredService<SubdomainSelectionService>().ActiveSubdomain?.Slug);
    }

    private static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }
}
