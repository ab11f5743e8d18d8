/*
 * Admin panel tests drive SytaraRoot signed in as the StandIn admin through the "Administracja"
 * rail button. They create a group with one admin, check that the rotation dialog refuses a group
 * as both source and target, and read the missing fields on the pending list. Results are checked
 * in the rendered markup and in the server store under its Gate lock.
 */
using Bunit;
using Sytara.Tests.Server;

namespace Sytara.Tests.Jobs;

public class ApiAdminTests : ApiApp
{
    [Fact]
    public async Task Job28_AdminCreatesAGroupWithAnAdminInThePanel()
    {
        var app = await SignedInAsync(StandIn.AdminPhone);
        await ClickOn(app, "nav.nav-rail button[aria-label=Administracja]", "");
        await ClickOn(app, ".adm-nav-item", "Grupy i kanały");
        await ClickOn(app, ".adm-main button", "Nowa grupa");
        await Type(app.WaitForElement(".v-modal input[placeholder='np. Zespół sprzedaży']", Wait), "Logistyka");
        await ClickOn(app, ".v-modal button", "Członkowie");
        app.WaitForElement(".v-modal label input[type=checkbox]", Wait);
        // The checkbox is changed inside one renderer turn, as ClickOn does, because the shell
        // re-renders as hub events arrive.
        await app.InvokeAsync(() => Set(app.Find(".v-modal label input[type=checkbox]"), true));
        await ClickOn(app, ".v-modal button", "Nadaj admina");
        await ClickOn(app, ".v-modal button", "Utwórz");

        app.WaitForAssertion(() => Assert.Contains("Utworzono grupę: Logistyka", app.Find(".adm-toasts").TextContent), Wait);
        // AdminIds.Count is 1 because the one ticked member was granted admin before the group was
        // created.
        lock (Server.Store.Gate) Assert.Contains(Server.Store.Chats.Values, c => c.Chat.Title == "Logistyka" && c.Chat.AdminIds.Count == 1);
    }

    [Fact]
    public async Task Job20_RotationCannotMoveMembersFromAGroupIntoItself()
    {
        var bob = Server.AddUser("600100300", "Bartek Nowak").Id;
        var app = await SignedInAsync(StandIn.AdminPhone);
        // The group is made through the chat service rather than the panel, with the new user as
        // its only member.
        var (beta, _) = await Chat.CreateGroupExAsync(new() { Title = "Beta", MemberIds = [bob] });
        await ClickOn(app, "nav.nav-rail button[aria-label=Administracja]", "");
        await ClickOn(app, ".adm-nav-item", "Grupy i kanały");
        await ClickOn(app, ".adm-head-acts button", "Rotacja");
        const string dialog = "[aria-label='Rotacja pracowników'] ";
        await Set(app.WaitForElements(dialog + "select", Wait)[1], beta!.Id);   // the target first,
        await Set(app.FindAll(dialog + "select")[0], beta.Id);                  // then the same group as the source
        await Set(app.WaitForElement(dialog + ".pick-row input", Wait), true);
        // The confirm button stays disabled even with a member picked, because source and target
        // are the same group.
        Assert.True(app.Find(dialog + ".v-btn-primary").HasAttribute("disabled"));
    }

    [Fact]
    public async Task Job27_PendingListNamesTheMissingFieldsAnEmailAside()
    {
        var id = Server.AddUser("600100700", "Ela Nowak").Id;
        // The user gets only a phone and a name, so the pending row lists two missing fields and
        // leaves out the email.
        lock (Server.Store.Gate) Server.Store.Accounts[id].Org.Status = Sytara.Shared.Contracts.AccountStatus.Pending;
        var app = await SignedInAsync(StandIn.AdminPhone);
        await ClickOn(app, "nav.nav-rail button[aria-label=Administracja]", "");
        await ClickOn(app, ".adm-nav-item", "Do akceptacji");
        app.WaitForAssertion(() => Assert.Equal("Brakuje: stanowisko, dział", app.Find(".adm-table small.err").TextContent), Wait);
    }
}
