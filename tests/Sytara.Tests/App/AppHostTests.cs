/*
 * Three host checks. The first runs the Windows entry point on its own thread until the MAUI
 * application's first window has a handler, reads the window's title, BlazorWebView host page and
 * root components, then quits the app. The second points the updater at a temp manifest file that
 * is rewritten between checks. The third runs back steps until none is left and records the UI
 * state after each one.
 */
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Extensions.DependencyInjection;
using Sytara.App;
using Sytara.App.Components;
using Sytara.App.Services;
using Sytara.UI.Services;
using Velopack;

namespace Sytara.Tests.App;

public class AppHostTests
{
    [Fact]
    public void StartBuildsTheWindowAndPageFromMauiProgram()
    {
        // Main does not return while the app runs, so it gets its own thread and this one polls.
        var start = new Thread(() => Sytara.App.WinUI.Program.Main([]));
        start.Start();
        Microsoft.Maui.Controls.Window? window = null;
        // The assignment inside the predicate keeps the last window seen, so on success window is
        // the one whose handler exists; the wait gives up after 60 seconds.
        Assert.True(SpinWait.SpinUntil(() =>
            (window = Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault())?.Handler != null, TimeSpan.FromSeconds(60)));

        Assert.Equal("SYTARA", window!.Title);
        var view = Assert.IsType<BlazorWebView>(Assert.IsType<MainPage>(window.Page).Content);
        Assert.Equal("wwwroot/index.html", view.HostPage);
        Assert.Contains(view.RootComponents, c => c.Selector == "#app" && c.ComponentType == typeof(MauiRoot));
        Assert.Contains(view.RootComponents, c => c.Selector == "head::after" && c.ComponentType == typeof(HeadOutlet));

        Microsoft.Maui.Controls.Application.Current!.Quit();
        // Quit lets Main return; the join fails the test if that takes longer than 30 seconds.
        Assert.True(start.Join(TimeSpan.FromSeconds(30)));
    }

    [Fact]
    public async Task UpdaterFindsANewerVersionInTheManifestAndNoneInAnEqualOne()
    {
        VelopackApp.Build().Run();
        var manifest = Path.GetTempFileName();
        // The manifest address is a local file path, so each check reads whatever was last written
        // to it.
        var updater = new AppUpdater(new AppConfig { UpdateManifestUrl = manifest });

        await File.WriteAllTextAsync(manifest, """{ "version": "99.1.0", "notes": "Poprawki", "windows": { "feed": "https://sytara.example/download/windows/" } }""");
        Assert.Equal(new AppUpdateInfo("99.1.0", "Poprawki"), await updater.CheckAsync());

        // With $$ only doubled braces interpolate, so the JSON's single braces stay literal; a
        // version equal to CurrentVersion makes CheckAsync return null.
        await File.WriteAllTextAsync(manifest, $$"""{ "version": "{{updater.CurrentVersion}}", "windows": { "feed": "https://sytara.example/download/windows/" } }""");
        Assert.Null(await updater.CheckAsync());
        File.Delete(manifest);
    }

    [Fact]
    public async Task BackStepClosesWhatIsOpenInOrder()
    {
        var ui = new UiState();
        // The dispatcher delegate calls each action it is handed at once, on the calling thread.
        NativeBridge.Attach(new ServiceCollection().AddSingleton(ui).BuildServiceProvider(), f => f());
        ui.ShowSection(NavSection.Settings);
        ui.ShowLeft(LeftPanel.Profile);
        ui.OpenChat("c1");
        ui.ToggleInfo();
        ContactNav.OpenContact("u1");

        var steps = new List<string>();
        // Each true result closed one thing: the contact first, then the info panel, the chat, the
        // left panel and the section, five steps in all, and the first false ends the loop.
        while (await NativeBridge.HandleBackAsync())
            steps.Add($"{ContactNav.UserId}|{ui.InfoPanelOpen}|{ui.ActiveChatId}|{ui.LeftPanel}|{ui.Section}");

        Assert.Equal([
            "|True|c1|Profile|Settings",
            "|False|c1|Profile|Settings",
            "|False||Profile|Settings",
            "|False||Chats|Settings",
            "|False||Chats|Chats"], steps);
    }
}
