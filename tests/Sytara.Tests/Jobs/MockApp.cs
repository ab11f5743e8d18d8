using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using Sytara.UI.Components;
using Sytara.UI.Services;

namespace Sytara.Tests.Jobs;

/// <summary>The app on the demo backend, its services registered as the host registers them.</summary>
[Collection("jobs")]
public abstract class MockApp : BunitContext, IAsyncLifetime
{
    protected static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

    protected MockApp()
    {
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddSingleton<UiState>();
        Services.AddSingleton<UserPrefs>();
        Services.AddSingleton<IChatService>(sp => new MockChatService(sp.GetRequiredService<UiState>()));
        Services.AddSingleton(sp => new AccountManager(sp.GetRequiredService<IJSRuntime>(), "http://localhost:5181"));
        Services.AddSingleton<IPushService, PushService>();
        Services.AddSingleton<ICallService, CallService>();
        Services.AddSingleton<IAppUpdater, NoAppUpdater>();
    }

    protected IChatService Chat => Services.GetRequiredService<IChatService>();
    protected UiState Ui => Services.GetRequiredService<UiState>();

    /// <summary>Signs in as the demo user and renders the shell.</summary>
    protected async Task<IRenderedComponent<SytaraApp>> SignedInAsync()
    {
        await Chat.VerifyCodeAsync("+48600100200", MockChatService.DemoCode);
        var app = Render<SytaraApp>();
        app.WaitForElement("nav.nav-rail", Wait);
        return app;
    }

    /// <summary>Signs in and opens a chat from the list.</summary>
    protected async Task<IRenderedComponent<SytaraApp>> OpenChatAsync(string chatId)
    {
        var app = await SignedInAsync();
        Ui.OpenChat(chatId);
        app.WaitForElement(".col-main .mb-row", Wait);
        return app;
    }

    /// <summary>Clicks the first element under the selector whose text holds the given text.</summary>
    protected static void Click<T>(IRenderedComponent<T> cut, string selector, string text) where T : IComponent
    {
        cut.WaitForAssertion(() => Assert.Contains(cut.FindAll(selector), e => e.TextContent.Contains(text)), Wait);
        cut.FindAll(selector).First(e => e.TextContent.Contains(text)).Click();
    }

    protected static IEnumerable<string> Titles(IRenderedComponent<SytaraApp> app, string scope = ".col-left") =>
        app.FindAll(scope + " .cli").Select(e => e.GetAttribute("title")!);

    public Task InitializeAsync() => Task.CompletedTask;
    Task IAsyncLifetime.DisposeAsync() => DisposeAsync().AsTask();
}
