using AngleSharp.Dom;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Sytara.Tests.Server;
using Sytara.UI.Components;
using Sytara.UI.Services;

namespace Sytara.Tests.Jobs;

/// <summary>The app on the api backend against the server stand-in, its services registered as the host registers them.</summary>
[Collection("jobs")]
public abstract class ApiApp : BunitContext, IAsyncLifetime
{
    /// <summary>
    /// One timeout for every wait in the job tests.
    /// </summary>
    protected static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);
    private protected StandIn Server { get; private set; } = null!;

    /// <summary>
    /// JS calls without a setup return defaults instead of throwing.
    /// </summary>
    protected ApiApp() => JSInterop.Mode = JSRuntimeMode.Loose;

    /// <summary>
    /// Passed to StandIn.StartAsync; a subclass can override it to start the server differently.
    /// </summary>
    protected virtual bool SetUp => true;
    protected IChatService Chat => Services.GetRequiredService<IChatService>();

    public virtual async Task InitializeAsync()
    {
        // xUnit makes a new instance per test, so every test gets its own server.
        Server = await StandIn.StartAsync(SetUp);
        // The client is registered only after the server starts, because BaseUrl is known only
        // then.
        Services.AddSytaraClient(Server.BaseUrl, "api");
    }

    /// <summary>Starts the client as the host does (accounts, then SytaraRoot).</summary>
    protected async Task<IRenderedComponent<SytaraRoot>> StartAsync()
    {
        await ServiceCollectionExtensions.InitSytaraAccountsAsync(Services);
        return Render<SytaraRoot>();
    }

    /// <summary>Signs in by SMS code through the app's chat service, then starts the app.</summary>
    protected async Task<IRenderedComponent<SytaraRoot>> SignedInAsync(string phone)
    {
        // Signing in before StartAsync makes the app start with a session already stored.
        Assert.True(await Chat.RequestCodeAsync(phone));
        Assert.True(await Chat.VerifyCodeAsync(phone, Server.SmsCode(phone)));
        return await StartAsync();
    }

    protected static Task Tap(IElement e) => e.ClickAsync(new MouseEventArgs());
    protected static Task Type(IElement e, string text) => e.InputAsync(new ChangeEventArgs { Value = text });
    protected static Task Set(IElement e, object value) => e.ChangeAsync(new ChangeEventArgs { Value = value });

    /// <summary>Clicks the first element under the selector whose text holds the given text.</summary>
    protected static Task ClickOn<T>(IRenderedComponent<T> cut, string selector, string text) where T : IComponent
    {
        // Waits outside the renderer until a match exists, then finds it again inside the turn
        // that clicks.
        cut.WaitForAssertion(() => Assert.Contains(cut.FindAll(selector), e => e.TextContent.Contains(text)), Wait);
        // Found and clicked in one renderer turn: the shell re-renders as the hub's events come in.
        return cut.InvokeAsync(() => Tap(cut.FindAll(selector).First(e => e.TextContent.Contains(text))));
    }

    /// <summary>
    /// The component context is disposed before the server, so the client disconnects from a server
    /// that is still up.
    /// </summary>
    async Task IAsyncLifetime.DisposeAsync()
    {
        await DisposeAsync();
        await Server.DisposeAsync();
    }
}
