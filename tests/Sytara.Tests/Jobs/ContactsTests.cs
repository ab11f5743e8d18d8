/*
 * Finds a contact with the search text magazyn and opens the contact info to see the groups they
 * share with the user. It then goes back and starts a chat with them from the contact card.
 */
using Bunit;
using Sytara.UI.Services;

namespace Sytara.Tests.Jobs;

public class ContactsTests : MockApp
{
    [Fact]
    public async Task Job21_FindAContactSeeCommonGroupsAndWrite()
    {
        var app = await SignedInAsync();
        await Tap(app.Find("nav.nav-rail button[aria-label=Kontakty]"));
        await Type(app.WaitForElement(".ct input[aria-label='Szukaj kontaktu']", Wait), "magazyn");
        // Exactly one row must match, and its name must start with the expected contact.
        app.WaitForAssertion(() => Assert.StartsWith("Monika Kozłowska", Assert.Single(app.FindAll(".ct-row .nc-name")).TextContent), Wait);

        await Tap(app.Find(".ct-row"));
        await ClickOn(app, ".cc-more", "Informacje o kontakcie");
        app.WaitForAssertion(() => Assert.Contains("Logistyka & magazyn", app.Find(".col-info .ci-groups").TextContent), Wait);
        // Closes the open contact view before the row is tapped again for the Napisz action.
        ContactNav.Close();

        await Tap(app.Find(".ct-row"));
        await ClickOn(app, ".cc-act", "Napisz");
        // The active chat's peer must be this contact, so Napisz opened a chat with them.
        Assert.Equal("u-monika", Chat.GetChat(Ui.ActiveChatId!)!.PeerId);
        app.WaitForAssertion(() => Assert.Contains("Monika Kozłowska", app.Find(".cv-title").TextContent), Wait);
    }
}
