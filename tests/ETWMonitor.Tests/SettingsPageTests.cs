using ETWMonitor.Tests.Support;
using static ETWMonitor.Tests.Support.Wait;
using Microsoft.Playwright;

namespace ETWMonitor.Tests;

/// <summary>The Settings page, signed out, against the cloud stand-in (whose licence server refuses every key).</summary>
public class SettingsPageTests
{
    [Fact]
    public async Task Connect_AnEmptyKeyIsRefusedByThePage_AKeyByTheLicenceServer_NothingIsStored()
    {
        await using var cloud = await CloudStandIn.StartAsync();
        await using var app = await AppProcess.StartAsync(cloud: cloud.Address);
        var page = await app.OpenAsync("/settings");

        await page.ClickAsync("button:has-text('Connect')");
        await page.WaitForSelectorAsync("text=Please enter a license key");

        await page.FillAsync(".mud-input-control:has-text('License Key') input", "ETD-1234-5678");
        await page.ClickAsync("button:has-text('Connect')");
        await page.WaitForSelectorAsync("text=Invalid license key");
        Assert.DoesNotContain("Connected", await page.InnerTextAsync("body"));
        Assert.DoesNotContain("CloudAPI_LicenseKey", File.ReadAllText(Preferences(app.DataHome)));
    }

    [Fact]
    public async Task Byok_ShowsTheProviderConnected_AndARestartKeepsIt()
    {
        await using var cloud = await CloudStandIn.StartAsync();
        string dataHome;
        await using (var app = await AppProcess.StartAsync(cloud: cloud.Address))
        {
            dataHome = app.DataHome;
            var page = await app.OpenAsync("/settings");
            await page.ClickAsync("text=Use my own API key");
            await page.ClickAsync("text=Save API Key");
            await page.WaitForSelectorAsync("text=Please enter your API key");

            await page.FillAsync("input[type=password]", " sk-ant-test\n");
            await page.ClickAsync("text=Save API Key");
            await page.WaitForSelectorAsync("text=Free (BYOK - Claude)");
            Assert.Contains("Active AI provider: Claude", await page.InnerTextAsync("body"));
            Assert.Contains("\"ApiKey\": \"sk-ant-test\"", File.ReadAllText(SettingsFile(dataHome)));
        }
        await using (var app = await AppProcess.StartAsync(cloud: cloud.Address, dataHome: dataHome))
        {
            var page = await app.OpenAsync("/settings");
            await page.WaitForSelectorAsync("text=Active AI provider: Claude");
        }
    }

    [Fact]
    public async Task ProviderToggles_SaveToTheSettingsFile_ForTheNextStart_DarkModeSwitchesTheTheme_OpenFolderShowsIt()
    {
        string dataHome;
        await using (var app = await AppProcess.StartAsync())
        {
            dataHome = app.DataHome;
            var page = await app.OpenAsync("/settings");
            await page.WaitForSelectorAsync("text=~6,460 events/sec");

            await page.ClickAsync("button:has-text('Disable All')");
            await page.WaitForSelectorAsync("text=Kernel: 0 / 11 · User-mode: 0 / 19");
            await page.ClickAsync("button:has-text('Enable All')");
            // The high-volume kernel sources stay off.
            await page.WaitForSelectorAsync("text=Kernel: 7 / 11 · User-mode: 19 / 19");
            await page.ClickAsync("label:has-text('Memory')");
            await page.ClickAsync("label:has-text('DNS Client')");
            await page.WaitForSelectorAsync("text=Kernel: 8 / 11 · User-mode: 18 / 19");
            await page.ClickAsync("text=Save Settings");
            await page.WaitForSelectorAsync("text=Settings saved successfully!");

            var light = await Background(page);
            await page.ClickAsync("label:has-text('Dark Mode')");
            await Until(async () => await Background(page) != light, tries: 100);

            await page.ClickAsync("text=Open Settings Folder");
            await LicenceTests.LogShows(app, "explorer", Path.GetDirectoryName(SettingsFile(dataHome)) + "\n");
            await LicenceTests.LogShows(app, "explorer", "settings.json");
        }
        await using (var app = await AppProcess.StartAsync(dataHome: dataHome))
        {
            var page = await app.OpenAsync("/settings");
            await page.WaitForSelectorAsync("text=Kernel: 8 / 11 · User-mode: 18 / 19");
            Assert.True(await page.IsCheckedAsync("label:has-text('Memory') input"));
            Assert.False(await page.IsCheckedAsync("label:has-text('DNS Client') input"));
            Assert.True(await page.IsCheckedAsync("label:has-text('Dark Mode') input"));
            await page.ClickAsync("button:has-text('Default Profile')");
            await page.WaitForSelectorAsync("text=~6,460 events/sec");
        }
    }

    private static Task<string> Background(IPage page) =>
        page.EvaluateAsync<string>("getComputedStyle(document.body).backgroundColor");

    private static string SettingsFile(string dataHome) => Path.Combine(dataHome, "ETWMonitor", "settings.json");

    private static string Preferences(string dataHome) => Path.Combine(dataHome, "ET_Ducky", "Data", "preferences.json");
}
