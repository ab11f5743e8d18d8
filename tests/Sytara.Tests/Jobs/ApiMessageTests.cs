/*
 * Message tests built on ApiBackend. Most start from FromBobAsync, where the second user's client
 * writes first, in a direct chat or a named group, and the admin then signs in. Each test acts in
 * the composer, message menus or settings, then polls the other client with StandIn.Until until
 * the effect arrives. They cover typing, paging in older history, drafts, quick replies, events,
 * pins and read receipts.
 */
using Bunit;
using Sytara.Shared.Contracts;
using Sytara.Tests.Server;

namespace Sytara.Tests.Jobs;

public class ApiMessageTests : ApiBackend
{
    [Fact]
    public async Task Job09_TypingInTheComposerShowsOnTheOtherSide()
    {
        var (app, chatId) = await FromBobAsync("Cześć");
        await Open(app, chatId);
        // Type fires an input event, which is what sends the typing signal.
        await Type(app, ".cp-input", "Już odpisuję");
        await StandIn.Until(() => Bob.IsTyping(chatId));
    }

    [Fact]
    public async Task Job09_OlderMessagesLoadAfterSigningInAgain()
    {
        var (app, chatId) = await FromBobAsync("Pierwsza");
        await Open(app, chatId);   // a short chat: its whole history is loaded
        await app.InvokeAsync(() => Chat.SignOut());
        // Exactly one sync page of newer messages is sent while signed out, so the first page
        // after sign-in holds only those and the first message falls outside it.
        for (var i = 0; i < SytaraServer.SyncEndpoints.SyncPage; i++) await Bob.SendTextAsync(chatId, $"Wiadomość {i}");

        Assert.True(await Chat.RequestCodeAsync(StandIn.AdminPhone));
        Assert.True(await Chat.VerifyCodeAsync(StandIn.AdminPhone, Server.SmsCode(StandIn.AdminPhone)));
        // This confirms the older message is missing before the top of the chat is reached.
        Assert.DoesNotContain(Chat.GetMessages(chatId), m => m.Text == "Pierwsza");
        await Open(app, chatId);
        // OnTopReached is called directly, as scrolling to the top would, and it loads the next
        // older page.
        await app.InvokeAsync(() => app.FindComponent<Sytara.UI.Components.ChatView>().Instance.OnTopReached());
        app.WaitForAssertion(() => Assert.Contains(Chat.GetMessages(chatId), m => m.Text == "Pierwsza"), Wait);
    }

    [Fact]
    public async Task Job10_SentMessageIsNotTheDraftOnTheSendersOtherDevice()
    {
        var (app, chatId) = await FromBobAsync("Kiedy raport?");
        await Open(app, chatId);
        await Type(app, ".cp-input", "Jutro rano");
        await Tap(app, ".cp-send");
        await StandIn.Until(() => Bob.GetMessages(chatId).Any(m => m.Text == "Jutro rano"));
        var phone = await Server.SignInAsync(StandIn.AdminPhone);
        await StandIn.Until(() => phone.Chats.Any(c => c.Id == chatId));
        // A second session of the same admin sees no draft, so sending cleared it on the server.
        Assert.Null(phone.Chats.Single(c => c.Id == chatId).DraftText);
    }

    [Fact]
    public async Task Job10_QuickReplySavedInSettingsIsTypedWithSlashAndReachesTheOtherUser()
    {
        // The caret module returns 4 for any call; 4 is the length of "/rap", so the caret reads
        // as sitting after the typed text.
        JSInterop.SetupModule("./_content/Sytara.UI/sytara-mention.js").Setup<int>("caret", _ => true).SetResult(4);
        var (app, chatId) = await FromBobAsync("Kiedy raport?");
        await AdvancedSettingsAsync(app);
        await ClickOn(app, ".as-link", "Szybkie odpowiedzi");
        await Type(app, "#qr-sc", "raport");
        await Type(app, ".qr-ta", "Raport wyślę do końca dnia.");
        await ClickOn(app, ".qr-actions button", "Dodaj");
        app.WaitForAssertion(() => Assert.Contains("/raport", app.Find(".qr-list").TextContent), Wait);

        await Tap(app, "nav.nav-rail button[aria-label=Rozmowy]");
        await Open(app, chatId);
        await Type(app, ".cp-input", "/rap");
        await ClickOn(app, ".cp-qr-item", "/raport");
        // Picking the item replaces the typed shortcut with the saved reply text.
        app.WaitForAssertion(() => Assert.Equal("Raport wyślę do końca dnia.", app.Find(".cp-input").GetAttribute("value")), Wait);
        await Tap(app, ".cp-send");
        await StandIn.Until(() => Bob.GetMessages(chatId).Any(m => m.Text == "Raport wyślę do końca dnia."));
    }

    [Fact]
    public async Task Job14_EventCreatedInTheComposerIsAnsweredOnBothSides()
    {
        var (app, chatId) = await FromBobAsync("Spotkamy się?");
        await Open(app, chatId);
        await Tap(app, "button[aria-label='Załącz plik']");
        await ClickOn(app, ".cp-att", "Wydarzenie");
        await Type(app, ".ecd input[placeholder='Np. Przegląd sprintu']", "Przegląd sprintu");
        await Type(app, ".ecd input[placeholder^='Sala']", "Sala 2.14");
        await ClickOn(app, ".ecd-foot button", "Wyślij zaproszenie");
        // The test waits on the event's location and then expects exactly one event message.
        await StandIn.Until(() => Bob.GetMessages(chatId).Any(m => m.Event?.Location == "Sala 2.14"));
        var ev = Bob.GetMessages(chatId).Single(m => m.Event is not null);
        Assert.Equal("Przegląd sprintu", ev.Event!.Title);

        await Bob.RespondEventAsync(chatId, ev.Id, "yes");
        // The yes counter shows 1 once the other side answers; the admin then picks a different
        // answer, and it arrives as "maybe" under the admin's id.
        app.WaitForAssertion(() => Assert.Equal("1", app.Find($"#msg-{ev.Id} .evm-btn.yes .evm-cnt").TextContent), Wait);
        await ClickOn(app, $"#msg-{ev.Id} .evm-btn", "Może");
        await StandIn.Until(() => Bob.GetMessage(chatId, ev.Id)!.Event!.Responses.GetValueOrDefault(AnnaId) == "maybe");
    }

    [Fact]
    public async Task Job15_MessagePinnedForEveryoneShowsInThePinnedBarOnBothSides()
    {
        var (app, chatId) = await FromBobAsync("Plan wdrożenia w załączniku", "Zespół");
        await Open(app, chatId);
        var msg = Chat.GetMessages(chatId).Single(m => m.Text.StartsWith("Plan"));
        await Tap(app, $"#msg-{msg.Id} button[aria-label='Więcej akcji']");
        await ClickOn(app, $"#msg-{msg.Id} .mb-menu button", "Przypnij");
        // Choosing the everyone scope makes the pin show in the bar and in the other client's
        // cached pins as PinScope.Everyone.
        await ClickOn(app, ".pd .pd-opt", "Dla wszystkich");
        await ClickOn(app, ".pd-foot button", "Przypnij");

        app.WaitForAssertion(() => Assert.Contains("Plan wdrożenia", app.Find(".pb .pb-text").TextContent), Wait);
        await StandIn.Until(() => Bob.GetCachedPins(chatId).Any(p => p.MessageId == msg.Id && p.Scope == PinScope.Everyone));
    }

    [Fact]
    public async Task Job16_MessageInfoShowsTheReaderOnceTheOtherUserReads()
    {
        var (app, chatId) = await FromBobAsync("Cześć", "Zespół");
        await Open(app, chatId);
        await Type(app, ".cp-input", "Proszę o akceptację");
        await Tap(app, ".cp-send");
        await StandIn.Until(() => Bob.GetMessages(chatId).Any(m => m.Text == "Proszę o akceptację"));
        var id = Bob.GetMessages(chatId).Single(m => m.Text == "Proszę o akceptację").Id;

        await Tap(app, $"#msg-{id} button[aria-label='Więcej akcji']");
        await ClickOn(app, $"#msg-{id} .mb-menu button", "Informacje o wiadomości");
        // Before reading, the info panel does not name the reader; after MarkRead it shows both
        // the heading and the name.
        app.WaitForAssertion(() => Assert.DoesNotContain("Bartek Nowak", app.Find(".mip .mis").TextContent), Wait);
        Bob.MarkRead(chatId);
        app.WaitForAssertion(() => Assert.Contains("Odczytano przez", app.Find(".mip .mis").TextContent), Wait);
        app.WaitForAssertion(() => Assert.Contains("Bartek Nowak", app.Find(".mip .mis").TextContent), Wait);
    }
}
