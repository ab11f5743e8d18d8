using AngleSharp.Dom;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Sytara.Tests.Server;
using Sytara.UI.Components;
using Sytara.UI.Services;

namespace Sytara.Tests.Jobs;

/// <summary>The api app signed in as the stand-in's admin; Bartek writes from a client of his own.</summary>
public abstract class ApiBackend : ApiApp
{
    protected ApiChatService Bob { get; private set; } = null!;
    protected string BobId { get; private set; } = "";
    /// <summary>
    /// Looked up through Bob's user list. Single throws unless exactly one user is named "Anna
    /// Admin".
    /// </summary>
    protected string AnnaId => Bob.Users.Single(u => u.DisplayName == "Anna Admin").Id;
    protected UiState Ui => Services.GetRequiredService<UiState>();

    public override async Task InitializeAsync()
    {
        await base.InitializeAsync();
        // Bartek is added to the server and signed in on his own client, apart from the app under
        // test.
        BobId = Server.AddUser("600100300", "Bartek Nowak").Id;
        Bob = await Server.SignInAsync("600100300");
    }

    /// <summary>The admin signed in, the shell shown.</summary>
    protected async Task<IRenderedComponent<SytaraRoot>> SignedInAsync()
    {
        var app = await SignedInAsync(StandIn.AdminPhone);
        app.WaitForElement("nav.nav-rail", Wait);
        return app;
    }

    /// <summary>Bartek writes to the admin (directly, or in a group he makes), who then signs in; the chat's id.</summary>
    protected async Task<(IRenderedComponent<SytaraRoot> App, string ChatId)> FromBobAsync(string text, string? group = null)
    {
        // The new chat has a "tmp-" id until the server confirms it, so the next line waits for a
        // real id.
        if (group is null) Bob.OpenDirect(AnnaId); else Bob.CreateGroup(group, [AnnaId]);
        await StandIn.Until(() => Bob.Chats.Any(c => !c.Id.StartsWith("tmp-")));
        // Single holds because Bob has no other chats on a fresh server.
        var chatId = Bob.Chats.Single().Id;
        await Bob.SendTextAsync(chatId, text);
        // The admin signs in after the message is sent, so the chat comes with the first sync.
        return (await SignedInAsync(), chatId);
    }

    protected async Task Open(IRenderedComponent<SytaraRoot> app, string chatId)
    {
        await app.InvokeAsync(() => Ui.OpenChat(chatId));
        // The chat counts as open once a message row has rendered.
        app.WaitForElement(".col-main .mb-row", Wait);
    }

    /// <summary>Settings → advanced, once it has loaded (a row opened before then is closed again by its first parameters).</summary>
    protected static async Task AdvancedSettingsAsync(IRenderedComponent<SytaraRoot> app)
    {
        await Tap(app, "nav.nav-rail button[aria-label=Ustawienia]");
        await ClickOn(app, ".st-adv", "Ustawienia zaawansowane");
        // The version line shows only once advanced settings have loaded.
        app.WaitForAssertion(() => Assert.Contains("Wersja " + SytaraServer.SetupEndpoints.Version, app.Markup), Wait);
    }

    // Found and fired in one renderer turn: the shell re-renders as the hub's events come in.
    protected static Task Tap<T>(IRenderedComponent<T> cut, string selector) where T : IComponent => On(cut, selector, Tap);
    protected static Task Type<T>(IRenderedComponent<T> cut, string selector, string text) where T : IComponent =>
        On(cut, selector, e => Type(e, text));
    protected static Task Set<T>(IRenderedComponent<T> cut, string selector, object value) where T : IComponent =>
        On(cut, selector, e => Set(e, value));

    /// <summary>
    /// Waits outside the renderer, then finds the element again inside the firing turn, so a
    /// re-render in between cannot leave it stale.
    /// </summary>
    static Task On<T>(IRenderedComponent<T> cut, string selector, Func<IElement, Task> fire) where T : IComponent
    {
        cut.WaitForElement(selector, Wait);
        return cut.InvokeAsync(() => fire(cut.Find(selector)));
    }
}
