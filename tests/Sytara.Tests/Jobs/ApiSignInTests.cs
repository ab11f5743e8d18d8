/*
 * Covers three sign-in paths on the API backend. The Microsoft start hands the browser to the
 * server, and the token that comes back in the URL fragment signs the user in. The terms gate
 * appears when the app settings require acceptance. The profile-completion dialog collects the
 * missing fields of a new user. Each test acts through the rendered shell, then checks the
 * client's state or the server's record.
 */
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Sytara.Shared;
using Sytara.Shared.Contracts;
using Sytara.Tests.Server;

namespace Sytara.Tests.Jobs;

public class ApiSignInTests : ApiApp
{
    [Fact]
    public async Task Job04_MicrosoftStartLeavesForTheServerAndTheTokenReturnSignsIn()
    {
        await Chat.MicrosoftLoginAsync("http://localhost/");
        // The redirect is a JS location.assign call. The test reads the one recorded call's first
        // argument to see where the browser would go.
        var start = (string)JSInterop.Invocations["location.assign"].Single().Arguments[0]!;
        Assert.Equal(Server.BaseUrl + "/api/auth/microsoft/start?returnUrl=http%3A%2F%2Flocalhost%2F", start);

        var token = await Server.TokenAsync(StandIn.AdminPhone);
        // The token is escaped and put after #token= before the app starts, so the first render
        // finds it in the URL the way the server's return would leave it.
        Services.GetRequiredService<NavigationManager>().NavigateTo("/#token=" + Uri.EscapeDataString(token));
        var app = await StartAsync();
        app.WaitForElement("nav.nav-rail", Wait);
        Assert.Equal("Anna Admin", Chat.CurrentUser?.DisplayName);
        // Some storage set call must carry the token as its second argument, showing the client
        // kept the token it took from the URL.
        Assert.Contains(JSInterop.Invocations["sytara.storage.set"], i => i.Arguments[1] as string == token);
    }

    [Fact]
    public async Task Job06_TermsGateWhenTheSettingsRequireItAndAcceptCloses()
    {
        var admin = await Server.SignInAsync(StandIn.AdminPhone);
        // The admin turns on required terms before the new user is added, so that user's first
        // sign-in meets the gate.
        await admin.SaveAppSettingsAsync(new AppInfo { AppName = "Acme Chat", RequireTermsAcceptance = true, TermsText = "Zasady pracy" });
        Server.AddUser("600100300", "Bartek Nowak");

        var app = await SignedInAsync("600100300");
        Assert.Contains("Zasady pracy", app.WaitForElement(".atg-modal", Wait).TextContent);
        await Set(app.Find(".atg-chk input"), true);
        await ClickOn(app, ".atg-acts button", "Akceptuję");
        app.WaitForAssertion(() => Assert.Empty(app.FindAll(".atg-modal")), Wait);
        // The server-side terms status must carry an acceptance time; a closed modal alone would
        // not prove the acceptance was saved.
        Assert.NotNull((await Chat.GetTermsStatusAsync())!.AcceptedAt);
    }

    [Fact]
    public async Task Job07_ProfileCompletionAsksForMissingFieldsAndSaves()
    {
        Server.AddUser("600100300", "Bartek Nowak");
        var app = await StartAsync();   // signed in from the running app: the dialog asks before the hub is connected
        Assert.True(await Chat.RequestCodeAsync("600100300"));
        // The SMS code is read from the test server for this phone, so the whole code flow runs.
        Assert.True(await Chat.VerifyCodeAsync("600100300", Server.SmsCode("600100300")));
        await Type(app.WaitForElement(".v-modal.pcd-card input[autocomplete=organization-title]", Wait), "Magazynier");
        await Type(app.Find(".pcd-form input[list=pcd-depts]"), "Logistyka");
        await Type(app.Find(".pcd-form input[type=email]"), "bartek@acme.example");
        await app.Find(".pcd-form").SubmitAsync();

        app.WaitForAssertion(() => Assert.Empty(app.FindAll(".v-modal.pcd-card")), Wait);
        var me = Chat.CurrentUser!;
        Assert.Equal(("Magazynier", "Logistyka"), (me.JobTitle, me.Department));
    }
}
