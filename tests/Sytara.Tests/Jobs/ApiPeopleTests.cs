/*
 * People and profile tests. They check the activity feed and its badge, a channel created from the
 * channels panel, the contact panel's note, report and block, a call cancelled before it is
 * answered, and the away message and work schedule. UI actions run in the admin's shell, and the
 * results are checked through the second user's client, a fresh admin session or the server store
 * under its Gate lock.
 */
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Sytara.Tests.Server;
using Sytara.UI.Services;

namespace Sytara.Tests.Jobs;

public class ApiPeopleTests : ApiBackend
{
    [Fact]
    public async Task Job18_ReactionAndMentionByAnotherUserShowInActivity()
    {
        var (app, chatId) = await FromBobAsync("Cześć", "Zespół");
        await app.InvokeAsync(() => Chat.SendTextAsync(chatId, "Raport gotowy"));
        await StandIn.Until(() => Bob.GetMessages(chatId).Any(m => m.Text == "Raport gotowy"));
        // The reaction and the mention become two activity entries for the admin, which is why the
        // badge shows "2".
        Bob.ToggleReaction(chatId, Bob.GetMessages(chatId).Single(m => m.Text == "Raport gotowy").Id, "👍");
        await Bob.SendTextWithMentionsAsync(chatId, "@Anna Admin dzięki!", null, [AnnaId]);

        const string Item = "nav.nav-rail button[aria-label=Aktywność]";
        app.WaitForAssertion(() => Assert.Equal("2", app.Find(Item + " .v-badge").TextContent), Wait);
        await Tap(app, Item);
        app.WaitForAssertion(() => Assert.Equal(2, app.FindAll(".act .row.unread").Count), Wait);
        // The mention was sent after the reaction, and it is listed first.
        Assert.Contains("Bartek Nowak wspomina o Tobie", app.FindAll(".act .row")[0].TextContent);
        Assert.Contains("Bartek Nowak reaguje 👍 na Twoją wiadomość", app.FindAll(".act .row")[1].TextContent);

        await ClickOn(app, ".act .mark-all", "Oznacz wszystkie");
        app.WaitForAssertion(() => Assert.Empty(app.FindAll(Item + " .v-badge")), Wait);
        // Marking all as read clears the badge and sets IsRead on every stored activity entry.
        lock (Server.Store.Gate) Assert.All(Server.Store.Accounts[AnnaId].Activity, a => Assert.True(a.IsRead));
    }

    [Fact]
    public async Task Job19_ChannelCreatedInTheChannelsPanelReachesEveryoneWithItsPost()
    {
        var app = await SignedInAsync();
        await Tap(app, "nav.nav-rail button[aria-label=Kanały]");
        await Tap(app, ".chp button[aria-label='Utwórz kanał']");
        await Type(app, ".chp-create input[placeholder='np. Ogłoszenia']", "Ogłoszenia");
        await ClickOn(app, ".chp-create-actions button", "Utwórz kanał");
        // The new channel becomes the active item, so the composer then posts into it.
        app.WaitForAssertion(() => Assert.Contains("Ogłoszenia", app.Find(".chp-list .chp-item.active").TextContent), Wait);
        await Type(app, ".cp-input", "Jutro przerwa techniczna");
        await Tap(app, ".cp-send");

        await StandIn.Until(() => Bob.Chats.Any(c => c.Title == "Ogłoszenia"));
        var channel = Bob.Chats.Single(c => c.Title == "Ogłoszenia");
        // The other user receives it as a channel, not a group.
        Assert.Equal(Sytara.Shared.ChatKind.Channel, channel.Kind);
        await StandIn.Until(() => Bob.GetMessages(channel.Id).Any(m => m.Text == "Jutro przerwa techniczna"));
    }

    [Fact]
    public async Task Job21_NoteBlockAndReportFromTheContactPanel()
    {
        var (app, chatId) = await FromBobAsync("Cześć");
        await Open(app, chatId);
        await ClickOn(app, ".cv-who", "");
        await Tap(app, "button[aria-label='Edytuj notatkę']");
        await Type(app, "textarea[aria-label='Notatka o kontakcie']", "Dostawca z Gdańska");
        await ClickOn(app, ".ci-edit-actions button", "Zapisz");
        // The note is trimmed because the rendered element carries whitespace around its text.
        app.WaitForAssertion(() => Assert.Equal("Dostawca z Gdańska", app.Find(".ci-note").TextContent.Trim()), Wait);

        await ClickOn(app, ".ci-row.ci-danger", "Zgłoś użytkownika");
        await Type(app, ".ci-confirm .ci-note-input", "Spam");
        await ClickOn(app, ".ci-modal-actions button", "Zgłoś");
        await ClickOn(app, ".ci-row.ci-danger", "Zablokuj: Bartek Nowak");
        await ClickOn(app, ".ci-modal-actions button", "Zablokuj");
        // Once the block is confirmed, the same danger row offers to unblock the user.
        app.WaitForAssertion(() => Assert.Contains(app.FindAll(".ci-row.ci-danger"), r => r.TextContent.Contains("Odblokuj: Bartek Nowak")), Wait);

        await Bob.SendTextAsync(chatId, "Halo?");
        // After the block, the blocked user's send does not land in their own message list.
        Assert.DoesNotContain(Bob.GetMessages(chatId), m => m.Text == "Halo?");
        var again = await Server.SignInAsync(StandIn.AdminPhone);
        Assert.Equal("Dostawca z Gdańska", await again.GetContactNoteAsync(BobId));
        // A new session reads the note back from the server, and the store holds exactly one
        // report with its reason.
        lock (Server.Store.Gate) Assert.Equal("Spam", Assert.Single(Server.Store.Accounts[AnnaId].Reports).Reason);
    }

    [Fact]
    public async Task Job21_ReportWithoutAReasonIsSent() => Assert.True(await Bob.ReportUserAsync(AnnaId, ""));   // "Powód (opcjonalnie)"

    [Fact]
    public async Task Job22_CallTheCallerCancelsIsMissedForTheOneCalled()
    {
        var (app, chatId) = await FromBobAsync("Zadzwonię");
        var js = new CallJobsTests.CallJs();
        // The second user's call service shares one CallJs between the service and its UserPrefs.
        var bobCalls = new CallService(Bob, js, new UserPrefs(js));
        await bobCalls.StartAsync(chatId, false);
        await StandIn.Until(() => Services.GetRequiredService<ICallService>().IsIncoming);
        // Hanging up after the call rings but before it is answered makes it a missed call on the
        // receiving side.
        await bobCalls.HangupAsync();

        await Tap(app, "nav.nav-rail button[aria-label=Połączenia]");
        await ClickOn(app, ".calls .filters button", "Nieodebrane");
        app.WaitForAssertion(() => Assert.Contains("Bartek", app.Find(".calls .row .name.missed").TextContent), Wait);
    }

    [Fact]
    public async Task Job23_AwayMessageAndWorkScheduleSetInSettingsAreWhatOthersGet()
    {
        var (app, chatId) = await FromBobAsync("Cześć");
        await AdvancedSettingsAsync(app);
        await ClickOn(app, ".as-link", "Treść, harmonogram i odbiorcy");
        // Set fires a change event, which is how the checkbox's value reaches the form.
        await Set(app, "input[aria-label='Włącz autoodpowiedź']", true);
        await Type(app, "textarea[aria-label='Treść odpowiedzi automatycznej']", "Jestem na urlopie do piątku.");
        await ClickOn(app, ".ar-save button", "Zapisz");
        app.WaitForElement(".ar-ok", Wait);
        await Tap(app, "button[aria-label=Wstecz]");
        await ClickOn(app, ".as-link", "Godziny pracy");
        await Set(app, "input[aria-label='Korzystaj z grafiku pracy']", true);
        await ClickOn(app, ".ws-actions button", "Zapisz grafik");
        app.WaitForElement(".ws-saved", Wait);
        // An edit cancelled after saving brings the saved schedule back.
        await Set(app, "input[aria-label='Korzystaj z grafiku pracy']", false);
        await ClickOn(app, ".ws-actions button", "Anuluj");
        // After cancel the saved schedule's day list is shown again.
        app.WaitForElement(".ws-days", Wait);

        await Bob.SendTextAsync(chatId, "Jest ktoś?");
        // The reply arrives flagged IsAutoReply with exactly the saved text.
        await StandIn.Until(() => Bob.GetMessages(chatId).Any(m => m.IsAutoReply && m.Text == "Jestem na urlopie do piątku."));
        var status = await Bob.GetUserStatusAsync(AnnaId);
        // The property pattern requires both a schedule and an active auto reply in the reported
        // status.
        Assert.True(status is { HasSchedule: true, AutoReplyActive: true });
    }

    [Fact]
    public async Task Job23_AwayMessageFillsInTheWritersNameAndTheReturnDate()
    {
        var until = DateTimeOffset.Now.AddDays(3);
        // SaveAutoReplyAsync returns null on success; a Period schedule uses Until as its end.
        Assert.Null(await Bob.SaveAutoReplyAsync(new()
        {
            Enabled = true, Schedule = Sytara.Shared.AutoReplySchedule.Period, Until = until, Text = "Cześć {imie}, wracam {data_powrotu}.",
        }));
        var anna = await Server.SignInAsync(StandIn.AdminPhone);
        anna.OpenDirect(BobId);
        await StandIn.Until(() => anna.Chats.Any(c => !c.Id.StartsWith("tmp-")));
        var chatId = anna.Chats.Single().Id;
        await anna.SendTextAsync(chatId, "Jest ktoś?");
        // The placeholders are filled with the writer's first name and Until, formatted as day,
        // two-digit month, four-digit year, then 24-hour time.
        await StandIn.Until(() => anna.GetMessages(chatId).Any(m => m.IsAutoReply && m.Text == $"Cześć Anna, wracam {until:d.MM.yyyy, HH:mm}."));
    }

    [Fact]
    public async Task Job23_ContactPanelShowsTheOtherUsersAwayMessage()
    {
        // The away message is saved before the admin opens the chat, and the contact panel shows
        // it under the user's status.
        Assert.Null(await Bob.SaveAutoReplyAsync(new() { Enabled = true, Text = "Wracam w poniedziałek." }));
        var (app, chatId) = await FromBobAsync("Cześć");
        await Open(app, chatId);
        await ClickOn(app, ".cv-who", "");
        app.WaitForAssertion(() => Assert.Contains("Wracam w poniedziałek.", app.Find(".ci-status .usb-ar").TextContent), Wait);
    }
}
