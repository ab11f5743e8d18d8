/*
 * Starts a direct chat with a user the account had no chat with, then a new group with two picked
 * people and a subject. Each test checks that the service holds exactly one such chat, that it
 * becomes the active chat, and that its title or system line renders.
 */
using Bunit;
using Sytara.Shared;

namespace Sytara.Tests.Jobs;

public class NewChatTests : MockApp
{
    [Fact]
    public async Task Job19_NewDirectChatWithSomeoneNew()
    {
        var app = await SignedInAsync();
        await Tap(app.Find("button[aria-label='Nowy czat']"));
        await Type(app.WaitForElement(".sp input[aria-label='Szukaj osoby']", Wait), "Agata");
        await ClickOn(app, ".nc-user", "Agata Mazur");
        // Single shows that exactly one direct chat with this peer exists after the pick.
        var chat = Chat.Chats.Single(c => c.Kind == ChatKind.Direct && c.PeerId == "u-agata");
        Assert.Equal(chat.Id, Ui.ActiveChatId);
        app.WaitForAssertion(() => Assert.Contains("Agata Mazur", app.Find(".cv-title").TextContent), Wait);
    }

    [Fact]
    public async Task Job19_NewGroupWithTwoPeople()
    {
        var app = await SignedInAsync();
        await Tap(app.Find("button[aria-label='Nowy czat']"));
        await ClickOn(app, ".nc-action", "Nowa grupa");
        await ClickOn(app, ".nc-user", "Ewa Woźniak");
        await ClickOn(app, ".nc-user", "Paweł Jankowski");
        await ClickOn(app, ".ng-foot button", "Dalej");
        await Type(app.WaitForElement(".ng-subject-in", Wait), "Wdrożenie CRM");
        await Tap(app.Find("button[aria-label='Utwórz grupę']"));
        var chat = Chat.Chats.Single(c => c.Title == "Wdrożenie CRM");
        // Members are the signed-in user first, then the picked people in the order they were
        // tapped.
        Assert.Equal(["u-me", "u-ewa", "u-pawel"], chat.MemberIds);
        Assert.Equal(chat.Id, Ui.ActiveChatId);
        // A new group opens with a system message about its creation.
        app.WaitForAssertion(() => Assert.Contains("utworzył(a) grupę", app.Find(".cv .mb-system").TextContent), Wait);
    }
}
