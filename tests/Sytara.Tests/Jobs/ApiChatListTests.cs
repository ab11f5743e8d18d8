using Bunit;
using Sytara.Tests.Server;

namespace Sytara.Tests.Jobs;

public class ApiChatListTests : ApiBackend
{
    /// <summary>
    /// Bartek's row in the chat list, found by its title.
    /// </summary>
    const string Row = ".col-left .cli[title='Bartek Nowak']";

    [Fact]
    public async Task Job08_MuteFavouriteAndMarkUnreadFollowTheUserToAnotherDevice()
    {
        var (app, chatId) = await FromBobAsync("Cześć");
        await Open(app, chatId);
        await ClickOn(app, ".cv-who", "");
        await ClickOn(app, ".ci-row", "Ustawienia powiadomień");
        app.WaitForElement(".v-modal[aria-label='Wycisz powiadomienia']", Wait);
        await Set(app, ".v-modal .md-opt:nth-of-type(2) input", true);   // 1 tydzień
        await ClickOn(app, ".v-modal button", "Wycisz");
        // Closes the chat so the list row is used for the context-menu actions.
        await app.InvokeAsync(() => Ui.OpenChat(null!));

        // The context menu closes after each action, so it is opened again for each one.
        await app.InvokeAsync(() => app.Find(Row).ContextMenuAsync(new()));
        await ClickOn(app, ".ccm button", "Dodaj do Ulubionych");
        await app.InvokeAsync(() => app.Find(Row).ContextMenuAsync(new()));
        await ClickOn(app, ".ccm button", "Oznacz jako nieprzeczytane");
        // The muted dot appears on the row once the chat is muted and marked unread.
        app.WaitForAssertion(() => Assert.NotNull(app.Find(Row + " .cli-dot.muted")), Wait);

        // A fresh client for the same admin reads from the server, so these flags must be stored
        // there, not kept in this app.
        var other = await Server.SignInAsync(StandIn.AdminPhone);
        var chat = other.GetChat(chatId)!;
        Assert.True(chat is { Muted: true, Favourite: true, MarkedUnread: true });
        // One week from muting. The 6.9-day floor allows for the time the test itself takes.
        Assert.InRange(chat.MutedUntil!.Value - DateTimeOffset.UtcNow, TimeSpan.FromDays(6.9), TimeSpan.FromDays(7));
    }

    [Fact]
    public async Task Job08_NewDirectChatCountsEachMessageOnce()
    {
        await SignedInAsync();   // the admin's app is open when Bartek first writes
        Bob.OpenDirect(AnnaId);
        await StandIn.Until(() => Bob.Chats.Any(c => !c.Id.StartsWith("tmp-")));
        var chatId = Bob.Chats.Single().Id;
        await Bob.SendTextAsync(chatId, "Hej");
        // Each message is awaited before the next is sent. An unread count of 2 shows that neither
        // was counted twice when the new chat appeared.
        await StandIn.Until(() => Chat.GetMessages(chatId).Count == 1);
        await Bob.SendTextAsync(chatId, "Masz chwilę?");
        await StandIn.Until(() => Chat.GetMessages(chatId).Count == 2);
        Assert.Equal(2, Chat.GetChat(chatId)!.Unread);
    }

    [Fact]
    public async Task Job08_ListMadeFromTheChatRenamedAndUsedAsAFilter()
    {
        var (app, chatId) = await FromBobAsync("Cześć");
        await Open(app, chatId);
        await Tap(app, "button[aria-label='Listy tej rozmowy']");
        await ClickOn(app, ".clm-act", "Nowa lista");
        await Type(app, ".clm-new input", "Projekt Alfa");
        await ClickOn(app, ".clm-new button", "Dodaj");
        app.WaitForAssertion(() => Assert.Contains("Projekt Alfa", app.Find(".cl-chips").TextContent), Wait);
        await ClickOn(app, ".clm-act", "Zarządzaj listami");            // the menu stays open
        await ClickOn(app, ".lmd-txt", "Projekt Alfa");
        await Type(app, "input[aria-label='Nazwa listy']", "Projekt Beta");
        await ClickOn(app, ".le-foot button", "Zapisz");
        await app.InvokeAsync(() => Ui.OpenChat(null!));
        await ClickOn(app, ".cl-chips button", "Projekt Beta");
        // Only the chat on the renamed list is shown under its chip.
        app.WaitForAssertion(() => Assert.Equal(["Bartek Nowak"], app.FindAll(".col-left .cli").Select(e => e.GetAttribute("title"))), Wait);

        // A fresh sign-in reads the lists from the server: one list, renamed, holding this chat.
        var list = Assert.Single((await Server.SignInAsync(StandIn.AdminPhone)).Lists);
        Assert.Equal("Projekt Beta", list.Name);
        Assert.Equal([chatId], list.ChatIds);

        await app.InvokeAsync(() => app.Find(Row).ContextMenuAsync(new()));
        await ClickOn(app, ".ccm button", "Zarchiwizuj czat");
        app.WaitForAssertion(() => Assert.Empty(app.FindAll(".col-left .cli")), Wait);   // the list chip leaves archived chats out
    }
}
