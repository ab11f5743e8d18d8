/*
 * Edits the display name and the about text from the profile panel. It checks both on the
 * service's current user and in the first two values the panel shows.
 */
using Bunit;

namespace Sytara.Tests.Jobs;

public class ProfileTests : MockApp
{
    [Fact]
    public async Task Job23_EditNameAndAbout()
    {
        var app = await SignedInAsync();
        await Tap(app.Find("nav.nav-rail button[aria-label=Profil]"));
        await Tap(app.WaitForElement(".pp button[aria-label='Edytuj nazwę']", Wait));
        await Type(app.WaitForElement(".pp input[aria-label='Imię i nazwisko']", Wait), "Grzegorz Nowy");
        // Each field has its own save, so Zapisz is tapped after each edit.
        await Tap(app.Find(".pp button[aria-label=Zapisz]"));
        await Tap(app.WaitForElement(".pp button[aria-label='Edytuj informacje']", Wait));
        await Type(app.WaitForElement(".pp input[aria-label=Informacje]", Wait), "Na urlopie do piątku");
        await Tap(app.Find(".pp button[aria-label=Zapisz]"));

        Assert.Equal(("Grzegorz Nowy", "Na urlopie do piątku"), (Chat.CurrentUser!.DisplayName, Chat.CurrentUser.About));
        // The first two .pp-val entries hold the name and then the about text.
        app.WaitForAssertion(() => Assert.Equal(["Grzegorz Nowy", "Na urlopie do piątku"], app.FindAll(".pp .pp-val").Take(2).Select(e => e.TextContent.Trim())), Wait);
    }
}
