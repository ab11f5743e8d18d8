/*
 * Exercises the admin side of ApiChatService against a StandIn: each test starts its own StandIn,
 * signs in the admin by phone, calls an admin job and checks the outcome through another client, a
 * fresh client with no session, or the store. The jobs covered are invitation and approval,
 * deactivation, companies and their membership CSV, added users and revoked invitations, API
 * tokens and webhooks, and the security and call settings.
 */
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
        // The invite's Token is what an outside client presents to the invite endpoints; its Id,
        // used later by RevokeInviteAsync, is a separate value.
        var invite = await admin.CreateInviteAsync(new CreateInviteRequest(null, 1, UserRole.Employee, "Magazyn", []));

        // A client from Client() has no session, so the invite endpoints are reached as someone
        // not yet registered.
        var newcomer = s.Client();
        Assert.True((await newcomer.GetInviteAsync(invite.Token))!.Valid);
        Assert.True(await newcomer.RequestInviteCodeAsync(invite.Token, "600100700"));
        // Registration needs the code the store keeps under the "invite" purpose for this phone; a
        // code under the default login purpose is a different entry in Store.Codes.
        Assert.True(await newcomer.RegisterWithInviteAsync(invite.Token,
            new InviteRegisterRequest("Ela Nowak", "600100700", s.SmsCode("600100700", "invite"))));
        // Registered but not approved yet, so the org status still reports that the newcomer
        // cannot chat.
        Assert.False((await newcomer.GetMyOrgStatusAsync())!.CanChat);

        // Assert.Single requires the newcomer to be the only pending user; approving that user's
        // id is what flips CanChat on the next status read.
        var pending = Assert.Single(await admin.AdminListPendingAsync());
        await admin.AdminApproveUserAsync(pending.User.Id);
        Assert.True((await newcomer.GetMyOrgStatusAsync())!.CanChat);
        // Once used for this registration, the same token reports Valid false even to a new
        // client.
        Assert.False((await s.Client().GetInviteAsync(invite.Token))!.Valid);
    }

    [Fact]
    public async Task Deactivated_user_is_signed_out_with_the_blocked_screen()
    {
        await using var s = await StandIn.StartAsync();
        // The user is written straight into the store, so no invitation or approval step is needed
        // before this phone can sign in.
        var bobId = s.AddUser("600100300", "Bartek").Id;
        var admin = await s.SignInAsync(StandIn.AdminPhone);
        var bob = await s.SignInAsync("600100300");

        await admin.DeactivateUserAsync(bobId);
        // Deactivation reaches the other signed-in client asynchronously, so the test polls with
        // Until; the client must end up signed out with BlockInfo carrying AccountBlocked.
        await StandIn.Until(() => !bob.IsSignedIn);
        Assert.Equal(AccessCodes.AccountBlocked, bob.BlockInfo?.Code);
    }

    [Fact]
    public async Task Company_shows_in_the_list_and_the_membership_report()
    {
        await using var s = await StandIn.StartAsync();
        var admin = await s.SignInAsync(StandIn.AdminPhone);
        var beta = await admin.CreateCompanyAsync(new Company { Name = "Beta sp. z o.o." });
        var bobId = s.AddUser("600100300", "Bartek").Id;
        await admin.SetUserCompanyAsync(bobId, beta.Id);

        // A UserCount of 1 comes from the single SetUserCompanyAsync call; the admin was never
        // assigned to the new company.
        Assert.Contains(await admin.ListCompaniesAsync(), c => c.Id == beta.Id && c.UserCount == 1);
        // The report arrives as bytes and is decoded as UTF-8; it must name the assigned user and
        // leave out the admin, who is not in this company.
        var csv = Encoding.UTF8.GetString((await admin.GetMembershipReportCsvAsync(beta.Id))!);
        Assert.Contains("Bartek", csv);
        Assert.DoesNotContain("Anna Admin", csv);
    }

    [Fact]
    public async Task Added_user_is_listed_and_a_revoked_invitation_no_longer_registers()
    {
        await using var s = await StandIn.StartAsync();
        var admin = await s.SignInAsync(StandIn.AdminPhone);
        // The saved user must appear both in the admin client's Users list and in the server's org
        // list, and its phone can ask for a login code at once.
        var ela = await admin.AdminSaveUserAsync(new AdminUserInput { Phone = "600100700", DisplayName = "Ela Nowak", Department = "Magazyn" });
        Assert.Contains(admin.Users, u => u.Id == ela.Id);
        Assert.Contains(await admin.AdminListOrgUsersAsync(), u => u.UserId == ela.Id);
        Assert.True(await s.Client().RequestCodeAsync("600100700"));

        var invite = await admin.CreateInviteAsync(new CreateInviteRequest(null, 1, UserRole.Employee, "", []));
        // A revoked invitation stays in ListInvitesAsync with Revoked set instead of being
        // removed, and a code request with its token is refused.
        await admin.RevokeInviteAsync(invite.Id);
        Assert.True(Assert.Single(await admin.ListInvitesAsync()).Revoked);
        Assert.False(await s.Client().RequestInviteCodeAsync(invite.Token, "600100800"));
    }

    [Fact]
    public async Task Api_token_and_webhook_are_listed()
    {
        await using var s = await StandIn.StartAsync();
        var admin = await s.SignInAsync(StandIn.AdminPhone);
        // Only the create response is checked for a non-empty token value; the overview is checked
        // just by names and counts.
        var token = await admin.CreateApiTokenAsync(new ApiTokenCreate { Name = "ERP", Scopes = ["messages:write"] });
        await admin.CreateWebhookAsync(new WebhookCreate { Name = "CRM", Url = "https://crm.example/hook", Events = ["message.created"] });
        var overview = await admin.GetIntegrationsOverviewAsync();
        Assert.False(string.IsNullOrEmpty(token.Token));
        Assert.Equal("ERP", Assert.Single(overview.Tokens).Name);
        Assert.Single(overview.Webhooks);
    }

    [Fact]
    public async Task Security_and_call_settings_are_saved_and_reach_the_users()
    {
        await using var s = await StandIn.StartAsync();
        var admin = await s.SignInAsync(StandIn.AdminPhone);
        // Password login is switched off and idle logout set to 30 minutes; the refusal is tested
        // with the admin's own username and password, and a new session must get 30 from
        // RefreshSecurityPolicyAsync.
        var security = await admin.AdminGetSecuritySettingsAsync();
        (security.AllowPasswordLogin, security.IdleLogoutMinutes) = (false, 30);
        await admin.AdminSaveSecuritySettingsAsync(security);
        Assert.False(await s.Client().PasswordLoginAsync("anna", StandIn.AdminPassword, null));
        Assert.Equal(30, (await (await s.SignInAsync(StandIn.AdminPhone)).RefreshSecurityPolicyAsync())!.IdleLogoutMinutes);

        var calls = await admin.AdminGetCallSettingsAsync();
        (calls.ChannelCallsEnabled, calls.RecordingAllowedBy) = (false, "all");
        await admin.AdminSetCallSettingsAsync(calls);
        // The saved call settings are read through a separate new session, so they come from the
        // server and not from the admin client's copy.
        var saved = await (await s.SignInAsync(StandIn.AdminPhone)).AdminGetCallSettingsAsync();
        Assert.Equal((false, "all"), (saved.ChannelCallsEnabled, saved.RecordingAllowedBy));
    }
}
