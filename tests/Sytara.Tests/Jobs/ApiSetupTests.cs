/*
 * Drives the first-run setup wizard with the setup token held by the server's store. It then
 * checks that finishing the wizard clears the token and that the new admin can sign in with the
 * chosen password.
 */
using Bunit;

namespace Sytara.Tests.Jobs;

public class ApiSetupTests : ApiApp
{
    /// <summary>
    /// Off because this test reads the setup token and walks through the setup wizard itself.
    /// </summary>
    protected override bool SetUp => false;

    [Fact]
    public async Task Job02_SetupScreenCreatesTheOrganisationWithThePrintedToken()
    {
        var app = await StartAsync();
        await Set(app.WaitForElement("#st-token", Wait), Server.Store.SetupToken!);
        await ClickOn(app, "button", "Dalej");
        await Set(app.WaitForElement("#st-org", Wait), "Acme");
        await ClickOn(app, "button", "Dalej");
        await Set(app.WaitForElement("#st-name", Wait), "Anna Admin");
        await Set(app.Find("#st-phone"), "+48 600 100 200");
        await Set(app.Find("#st-pass"), "Haslo-Admina-2026");
        await Set(app.Find("#st-pass2"), "Haslo-Admina-2026");
        await ClickOn(app, "button", "Dalej");
        await ClickOn(app, "button", "Utwórz organizację");
        await ClickOn(app, "button", "Przejdź do logowania");

        app.WaitForElement("#phone", Wait);
        // Once the organisation exists, the store must no longer hold a setup token.
        Assert.Null(Server.Store.SetupToken);
        Assert.True(await Chat.PasswordLoginAsync("admin", "Haslo-Admina-2026"));
    }
}
