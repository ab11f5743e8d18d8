using AngleSharp.Dom;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Sytara.UI.Components;
using Sytara.UI.Services;

namespace Sytara.Tests.Jobs;

/// <summary>The app on the demo backend, its services registered as the host registers them.</summary>
[Collection("jobs")]
public abstract class MockApp : BunitContext, IAsyncLifetime
{
    /// <summary>
    /// One bound for every wait in these tests: a condition still unmet after 15 seconds fails the
    /// test instead of leaving it hanging.
    /// </summary>
    protected static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

    protected MockApp()
    {
        // Loose mode answers every JS call that has no setup with a default value, so components
        // render without setups, and the calls are still recorded for the settings checks.
        JSInterop.Mode = JSRuntimeMode.Loose;
        // Services must be registered before Chat, Ui or Render first resolves one, which is why
        // this happens in the constructor.
        Services.AddSytaraClient("http://localhost:5181", "mock");
    }

    protected IChatService Chat => Services.GetRequiredService<IChatService>();
    protected UiState Ui => Services.GetRequiredService<UiState>();

    /// <summary>Starts the client as the host does (accounts, then SytaraRoot).</summary>
    protected async Task<IRenderedComponent<SytaraRoot>> StartAsync()
    {
        // Same order as the host: the accounts are set up before the root renders for the first
        // time.
        await ServiceCollectionExtensions.InitSytaraAccountsAsync(Services);
        return Render<SytaraRoot>();
    }

    /// <summary>Signs in as the demo user and renders the shell.</summary>
    protected async Task<IRenderedComponent<SytaraRoot>> SignedInAsync()
    {
        // The session exists before the first render, so the root opens on the shell rather than
        // the login form, and the nav rail wait confirms it.
        await Chat.VerifyCodeAsync("+48600100200", MockChatService.DemoCode);
        var app = await StartAsync();
        app.WaitForElement("nav.nav-rail", Wait);
        return app;
    }

    /// <summary>Signs in and opens a chat from the list.</summary>
    protected async Task<IRenderedComponent<SytaraRoot>> OpenChatAsync(string chatId)
    {
        var app = await SignedInAsync();
        // Goes straight through UiState instead of the list, then waits for a message row so
        // callers can look up messages.
        Ui.OpenChat(chatId);
        app.WaitForElement(".col-main .mb-row", Wait);
        return app;
    }

    /// <summary>Clicks the first element under the selector whose text holds the given text.</summary>
    protected static Task ClickOn<T>(IRenderedComponent<T> cut, string selector, string text) where T : IComponent
    {
        // If nothing matches within Wait, the test fails here. Otherwise the first match in
        // document order is the one clicked.
        cut.WaitForAssertion(() => Assert.Contains(cut.FindAll(selector), e => e.TextContent.Contains(text)), Wait);
        return Tap(cut.FindAll(selector).First(e => e.TextContent.Contains(text)));
    }

    // Events are awaited: the demo backend's timers keep the renderer busy, so a handler may run later.
    protected static Task Tap(IElement e) => e.ClickAsync(new MouseEventArgs());
    protected static Task Type(IElement e, string text) => e.InputAsync(new ChangeEventArgs { Value = text });

    /// <summary>
    /// Every .cli item under the scope is expected to carry a title attribute.
    /// </summary>
    protected static IEnumerable<string> Titles(IRenderedComponent<SytaraRoot> app, string scope = ".col-left") =>
        app.FindAll(scope + " .cli").Select(e => e.GetAttribute("title")!);

    public Task InitializeAsync() => Task.CompletedTask;
    Task IAsyncLifetime.DisposeAsync() => DisposeAsync().AsTask();
}
