using System.Net.Http.Json;
using System.Text;
using Sytara.Shared;
using Sytara.Shared.Contracts;

namespace Sytara.Tests.Server;

/// <summary>Admin jobs of ApiChatService against the server stand-in.</summary>
public sealed class AdminJobsTests
{
    [Fact]
    public async Task Invited_person_registers_pending_until_an_admin_approves()
    {
        await using var s = await StandIn.StartAsync();
        var admin = await s.SignInAsync(StandIn.AdminPhone);
        var invite = await admin.CreateInviteAsync(new CreateInviteRequest(null, 1, UserRole.Employee, "Magazyn", []));

        var newcomer = s.Client();
        Assert.True((await newcomer.GetInviteAsync(invite.Token))!.Valid);
        Assert.True(await newcomer.RequestInviteCodeAsync(invite.Token, "600100700"));
        Assert.True(await newcomer.RegisterWithInviteAsync(invite.Token,
            new InviteRegisterRequest("Ela Nowak", "600100700", s.SmsCode("600100700", "invite"))));
        Assert.False((await newcomer.GetMyOrgStatusAsync())!.CanChat);

        var pending = Assert.Single(await admin.AdminListPendingAsync());
        await admin.AdminApproveUserAsync(pending.User.Id);
        Assert.True((await newcomer.GetMyOrgStatusAsync())!.CanChat);
        Assert.False((await s.Client().GetInviteAsync(invite.Token))!.Valid);
    }

    [Fact]
    public async Task Deactivated_user_is_signed_out_with_the_blocked_screen()
    {
        await using var s = await StandIn.StartAsync();
        var bobId = s.AddUser("600100300", "Bartek").Id;
        var admin = await s.SignInAsync(StandIn.AdminPhone);
        var bob = await s.SignInAsync("600100300");

        await admin.DeactivateUserAsync(bobId);
        await StandIn.Until(() => !bob.IsSignedIn);
        Assert.Equal(AccessCodes.AccountBlocked, bob.BlockInfo?.Code);
        Assert.False(await s.Client().RequestCodeAsync("600100300"));
    }

    [Fact]
    public async Task Company_shows_in_the_list_and_the_membership_report()
    {
        await using var s = await StandIn.StartAsync();
        var admin = await s.SignInAsync(StandIn.AdminPhone);
        var beta = await admin.CreateCompanyAsync(new Company { Name = "Beta sp. z o.o." });
        var bobId = s.AddUser("600100300", "Bartek").Id;
        await admin.SetUserCompanyAsync(bobId, beta.Id);

        Assert.Contains(await admin.ListCompaniesAsync(), c => c.Id == beta.Id && c.UserCount == 1);
        var csv = Encoding.UTF8.GetString((await admin.GetMembershipReportCsvAsync(beta.Id))!);
        Assert.Contains("Bartek", csv);
        Assert.DoesNotContain("Anna Admin", csv);
    }

    [Fact]
    public async Task Incoming_webhook_post_lands_in_the_chat()
    {
        await using var s = await StandIn.StartAsync();
        var admin = await s.SignInAsync(StandIn.AdminPhone);
        var group = await admin.CreateGroupAsAdminAsync("Wdrożenia", null, [], [admin.CurrentUser.Id], false);
        var hook = await admin.CreateIncomingWebhookAsync(group.Id, "CI");

        using var http = new HttpClient();
        (await http.PostAsJsonAsync(hook.Url, new { text = "Wdrożenie zakończone" })).EnsureSuccessStatusCode();
        await StandIn.Until(() => admin.GetMessages(group.Id).Any(m => m.Text.Contains("Wdrożenie zakończone")));
    }
}
