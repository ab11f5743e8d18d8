/*
 * Tests message actions in the demo chat. They cover send, reply, edit and delete for everyone,
 * the mention picker, and reacting, starring and forwarding. They also select several messages and
 * star them at once. Row finds a message's markup by its id, so each step can act on the stored
 * message and then check its rendered row.
 */
using Bunit;
using AngleSharp.Dom;

namespace Sytara.Tests.Jobs;

public class MessageTests : MockApp
{
    /// <summary>
    /// Message rows have the element id msg-{id}.
    /// </summary>
    static IElement Row(Bunit.IRenderedComponent<Sytara.UI.Components.SytaraRoot> app, string messageId) => app.Find("#msg-" + messageId);

    [Fact]
    public async Task Job10_SendReplyEditAndDelete()
    {
        var app = await OpenChatAsync("c-tomek");
        await Type(app.Find(".cp-input"), "Restart o 18:00");
        await Tap(app.Find(".cp-send"));
        // Takes the signed-in user's last message, so earlier messages from others are skipped.
        var sent = Chat.GetMessages("c-tomek").Last(m => m.SenderId == Chat.CurrentUser!.Id);
        Assert.Equal("Restart o 18:00", sent.Text);
        app.WaitForAssertion(() => Assert.Contains("Restart o 18:00", Row(app, sent.Id).TextContent), Wait);

        var asked = Chat.GetMessages("c-tomek").First(m => m.Text.StartsWith("Serwer plików"));
        await Tap(Row(app, asked.Id).QuerySelector("button[aria-label=Odpowiedz]")!);
        await Type(app.Find(".cp-input"), "Już sprawdzam");
        await Tap(app.Find(".cp-send"));
        // Single also shows the reply was stored once.
        var reply = Chat.GetMessages("c-tomek").Single(m => m.Text == "Już sprawdzam");
        Assert.Equal(asked.Id, reply.ReplyToId);

        await Tap(Row(app, sent.Id).QuerySelector("button[aria-label='Więcej akcji']")!);
        await ClickOn(app, "#msg-" + sent.Id + " .mb-menu button", "Edytuj");
        // Edit puts the message's text back into the composer input.
        app.WaitForAssertion(() => Assert.Equal("Restart o 18:00", app.Find(".cp-input").GetAttribute("value")), Wait);
        await Type(app.Find(".cp-input"), "Restart o 19:00");
        await Tap(app.Find(".cp-send"));
        // The object read before the edit now shows the new text and the edited flag, so the edit
        // changes the stored message itself.
        Assert.Equal(("Restart o 19:00", true), (sent.Text, sent.Edited));

        await Tap(Row(app, reply.Id).QuerySelector("button[aria-label='Więcej akcji']")!);
        await ClickOn(app, "#msg-" + reply.Id + " .mb-menu button", "Usuń dla wszystkich");
        // Deleting for everyone keeps the row and shows a placeholder text in it.
        app.WaitForAssertion(() => Assert.Contains("Ta wiadomość została usunięta", Row(app, reply.Id).TextContent), Wait);
    }

    [Fact]
    public async Task Job10_MentionPickerPutsTheNameIntoTheMessage()
    {
        // The caret call is planned to return 3, the length of @Pa.
        JSInterop.SetupModule("./_content/Sytara.UI/sytara-mention.js").Setup<int>("caret", _ => true).SetResult(3);
        var app = await OpenChatAsync("c-it");
        await Type(app.Find(".cp-input"), "@Pa");
        await ClickOn(app, ".mp .mp-item", "Paweł Jankowski");
        // Picking replaces @Pa with the full name and a trailing space.
        app.WaitForAssertion(() => Assert.Equal("@Paweł Jankowski ", app.Find(".cp-input").GetAttribute("value")), Wait);
        // Type sets the input's whole value rather than appending, so the full final text is
        // typed.
        await Type(app.Find(".cp-input"), "@Paweł Jankowski sprawdzisz?");
        await Tap(app.Find(".cp-send"));
        Assert.Equal("@Paweł Jankowski sprawdzisz?", Chat.GetMessages("c-it").Last().Text);
    }

    [Fact]
    public async Task Job10_ReactStarAndForward()
    {
        var app = await OpenChatAsync("c-tomek");
        var msg = Chat.GetMessages("c-tomek").First(m => m.Text.StartsWith("Ok, ustawione"));
        await Tap(Row(app, msg.Id).QuerySelector("button[aria-label='Reaguj 👍']")!);
        // The user's own reaction chip carries the .me class.
        app.WaitForAssertion(() => Assert.Contains("👍", Row(app, msg.Id).QuerySelector(".mb-reaction.me")!.TextContent), Wait);

        await Tap(Row(app, msg.Id).QuerySelector("button[aria-label='Więcej akcji']")!);
        await ClickOn(app, "#msg-" + msg.Id + " .mb-menu button", "Oznacz gwiazdką");
        // Starred is read from the same message object the test holds.
        Assert.True(msg.Starred);

        await Tap(Row(app, msg.Id).QuerySelector("button[aria-label='Więcej akcji']")!);
        await ClickOn(app, "#msg-" + msg.Id + " .mb-menu button", "Przekaż");
        await ClickOn(app, ".fd .fd-item", "Zespół IT");
        await ClickOn(app, ".fd .fd-foot button", "Przekaż");
        var fwd = Chat.GetMessages("c-it").Last();
        Assert.True(fwd.Forwarded);
        Assert.Equal(msg.Text, fwd.Text);
        // The forward dialog closes after sending.
        Assert.Empty(app.FindAll(".fd"));
    }

    [Fact]
    public async Task Job10_SelectSeveralAndStarThem()
    {
        var app = await OpenChatAsync("c-tomek");
        await Tap(app.Find(".cv-more button[aria-label='Więcej opcji']"));
        await ClickOn(app, ".ccm button", "Wybierz wiadomości");
        var picked = Chat.GetMessages("c-tomek").Where(m => m.SenderId == "u-tomek").Take(2).ToList();
        // In select mode each row carries .sel-mode, and tapping a row selects that message.
        foreach (var m in picked) await Tap(app.WaitForElement("#msg-" + m.Id + ".sel-mode", Wait));
        app.WaitForAssertion(() => Assert.Equal("Zaznaczono 2 wiadomości", app.Find(".sb-count").TextContent), Wait);
        await ClickOn(app, ".sb button", "Oznacz gwiazdką");
        Assert.All(picked, m => Assert.True(m.Starred));
        // The selection bar closes once the action runs.
        Assert.Empty(app.FindAll(".sb"));
    }
}
