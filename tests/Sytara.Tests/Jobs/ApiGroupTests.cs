/*
 * Group tests build on ApiBackend. OwnGroupAsync creates the admin's group, waits for its server
 * id, posts a first message and opens the info panel. Each test then works through that panel or
 * the member's own client and checks the effect on the other side: approving a join request,
 * setting a disappearing timer and exporting, a member creating an invite link, and joining from a
 * link the app was opened with.
 */
using System.Text;
using System.Text.RegularExpressions;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Sytara.UI.Services;
using Sytara.Tests.Server;

namespace Sytara.Tests.Jobs;

public class ApiGroupTests : ApiBackend
{
    /// <summary>The admin's own group "Zarząd" with a first message, opened with its info panel.</summary>
    async Task<(IRenderedComponent<Sytara.UI.Components.SytaraRoot> App, string ChatId)> OwnGroupAsync()
    {
        var app = await SignedInAsync();
        // CreateGroup runs inside the renderer because it updates state the shell renders.
        await app.InvokeAsync(() => Chat.CreateGroup("Zarząd", []));
        // Ids starting with "tmp-" are local placeholders until the server confirms the chat, so
        // the id is read only after that.
        await StandIn.Until(() => Chat.Chats.Any(c => c.Title == "Zarząd" && !c.Id.StartsWith("tmp-")));
        var id = Chat.Chats.Single(c => c.Title == "Zarząd").Id;
        await app.InvokeAsync(() => Chat.SendTextAsync(id, "Budżet na 2027"));
        await Open(app, id);
        // ClickOn with empty text matches any element, so this clicks the first chat header, which
        // opens the info panel.
        await ClickOn(app, ".cv-who", "");
        return (app, id);
    }

    [Fact]
    public async Task Job20_InviteLinkJoinRequestIsApprovedInGroupPermissions()
    {
        var (app, chatId) = await OwnGroupAsync();
        await ClickOn(app, ".info-panel .row", "Uprawnienia grupy");
        // The toggle is found by its label text and its input is changed in the same renderer
        // turn.
        await app.InvokeAsync(() => app.FindAll(".gp-toggle").Single(t => t.TextContent.Contains("Zatwierdzanie nowych członków"))
            .QuerySelector("input")!.ChangeAsync(new() { Value = true }));
        await ClickOn(app, ".gp-row-btn", "Utwórz link zaproszenia");
        var link = app.WaitForElement(".gp-link-url", Wait).TextContent;

        // With approval switched on, joining by link returns the status "pending" instead of
        // membership.
        var (joined, error) = await Bob.JoinGroupByLinkAsync(link);
        Assert.Null(error);
        Assert.Equal("pending", joined!.Status);
        app.WaitForAssertion(() => Assert.Contains("Bartek Nowak", app.Find(".gp-req").TextContent), Wait);
        await Tap(app, ".gp-req button[aria-label=Zatwierdź]");
        // After approval the chat reaches the second user's client together with the message
        // posted before the join.
        await StandIn.Until(() => Bob.Chats.Any(c => c.Id == chatId));
        await StandIn.Until(() => Bob.GetMessages(chatId).Any(m => m.Text == "Budżet na 2027"));
    }

    [Fact]
    public async Task Job20_DisappearingMessagesReachMembersAndTheAdminExportsTheChat()
    {
        var (app, chatId) = await OwnGroupAsync();
        await app.InvokeAsync(() => Chat.AddMembers(chatId, [BobId]));
        await ClickOn(app, ".info-panel .row", "Znikające wiadomości");
        // The option is a radio picked by its label; the change event needs no value.
        await app.InvokeAsync(() => app.FindAll(".dd-opt").Single(o => o.TextContent.Contains("7 dni"))
            .QuerySelector("input")!.ChangeAsync(new()));
        // 7 * 86400 = 604800 seconds, the seven-day timer as it reaches the member's client.
        await StandIn.Until(() => Bob.GetChat(chatId)?.DisappearSeconds == 7 * 86400);
        await Tap(app, ".dd button[aria-label=Zamknij]");

        await ClickOn(app, ".info-panel .row", "Eksportuj czat");
        app.WaitForAssertion(() => Assert.Contains(JSInterop.Invocations["eval"], i => ((string)i.Arguments[0]!).Contains("base64")), Wait);
        var script = (string)JSInterop.Invocations["eval"].Last(i => ((string)i.Arguments[0]!).Contains("base64")).Arguments[0]!;
        // The export is handed to eval as a base64 data URL; the regex takes everything up to the
        // next double quote, and that text is decoded as UTF-8.
        var text = Encoding.UTF8.GetString(Convert.FromBase64String(Regex.Match(script, "base64,([^\"]+)").Groups[1].Value));
        Assert.Contains("Budżet na 2027", text);
        Assert.Contains("Znikające wiadomości: 7 dni", text);
    }

    [Fact]
    public async Task Job20_MemberSharesTheInviteLinkWhenTheGroupAllowsIt()
    {
        var anna = await Server.SignInAsync(StandIn.AdminPhone);
        // MembersCanInviteLink lets a non-admin member create the link, so the app here is signed
        // in as that member.
        var (group, _) = await anna.CreateGroupExAsync(new() { Title = "Magazyn", MemberIds = [BobId], Permissions = new() { MembersCanInviteLink = true } });
        await anna.SendTextAsync(group!.Id, "Witajcie");
        var app = await SignedInAsync("600100300");
        await Open(app, group.Id);
        await ClickOn(app, ".cv-who", "");
        await ClickOn(app, ".info-panel .row", "Uprawnienia grupy");
        await ClickOn(app, ".gp-row-btn", "Utwórz link zaproszenia");
        Assert.Contains("?join=", app.WaitForElement(".gp-link-url", Wait).TextContent);
    }

    [Fact]
    public async Task Job20_InviteLinkTheAppIsOpenedWithJoinsAfterSignInAndOpensTheGroup()
    {
        var anna = await Server.SignInAsync(StandIn.AdminPhone);
        var (group, _) = await anna.CreateGroupExAsync(new() { Title = "Magazyn" });
        await anna.SendTextAsync(group!.Id, "Witajcie");
        var nav = Services.GetRequiredService<NavigationManager>();
        // PublicLinks.Join turns the invite link into an app address, and navigation happens
        // before sign-in, so the join has to wait until the user is signed in.
        nav.NavigateTo(PublicLinks.Join(nav, Server.BaseUrl, (await anna.GetGroupInviteLinkAsync(group.Id))!));

        var app = await SignedInAsync("600100300");
        app.WaitForAssertion(() => Assert.Contains("Witajcie", app.Find(".col-main").TextContent), Wait);
        // The joined group becomes the active chat without a separate open.
        Assert.Equal(group.Id, Ui.ActiveChatId);
    }
}
