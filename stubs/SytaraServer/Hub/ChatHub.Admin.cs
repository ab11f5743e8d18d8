// Stand-in for the Sytara server: hub methods of the admin panel — users, sessions, security policy and audit,
// the org model and pending accounts, admin chats, companies and the membership report, invitations.
using System.Security.Cryptography;
using Microsoft.AspNetCore.SignalR;
using Sytara.Shared;
using Sytara.Shared.Contracts;

namespace SytaraServer;

public sealed partial class ChatHub
{
    Account Admin() => Me.User.Role == UserRole.Admin ? Me : throw Fail("Tylko administrator może to zrobić");

    void Audit(string action, string? details) => store.AddAudit(Uid, action, details);

    IEnumerable<string> Admins() => store.Accounts.Values.Where(a => a.User.Role == UserRole.Admin).Select(a => a.User.Id);

    // ── users ──
    public Task<SytaraUser> CreateUser(string phone, string displayName, string? department, string? jobTitle, UserRole role) => Run(box =>
    {
        Admin();
        return NewAccount(box, new AdminUserInput { Phone = phone, DisplayName = displayName, Department = department, JobTitle = jobTitle, Role = role });
    });

    public Task<SytaraUser> AdminSaveUser(AdminUserInput input) => Run(box =>
    {
        Admin();
        if (string.IsNullOrEmpty(input.Id)) return NewAccount(box, input);
        var a = User(input.Id);
        if (ServerStore.Digits(input.Phone).Length >= 9 && store.ByPhone(input.Phone) is { } other && other != a) throw Fail("Użytkownik z tym numerem już istnieje");
        Unique(input.Username, a);
        if (ServerStore.Digits(input.Phone).Length >= 9) a.User.Init(nameof(SytaraUser.Phone), Api.NormalizePhone(input.Phone));
        if (!string.IsNullOrWhiteSpace(input.DisplayName)) a.User.DisplayName = input.DisplayName.Trim();
        a.User.Department = Blank(input.Department);
        a.User.JobTitle = Blank(input.JobTitle);
        a.User.Email = Blank(input.Email);
        a.User.Role = input.Role;
        a.User.WorkSchedule = input.WorkSchedule;
        if (!string.IsNullOrWhiteSpace(input.Username)) a.User.Init(nameof(SytaraUser.Username), input.Username.Trim());
        if (!string.IsNullOrEmpty(input.InitialPassword)) Password(a, input.InitialPassword);
        Audit("user.update", a.User.DisplayName);
        PushUser(box, a);
        return store.UserView(a);
    });

    SytaraUser NewAccount(Outbox box, AdminUserInput input)
    {
        if (ServerStore.Digits(input.Phone).Length < 9) throw Fail("Nieprawidłowy numer telefonu");
        if (string.IsNullOrWhiteSpace(input.DisplayName)) throw Fail("Podaj imię i nazwisko");
        if (store.ByPhone(input.Phone) is not null) throw Fail("Użytkownik z tym numerem już istnieje");
        Unique(input.Username, null);
        var user = Api.NewUser(input.Phone, input.DisplayName, input.Role, Blank(input.Department), Blank(input.JobTitle))
            .Init(nameof(SytaraUser.Username), Blank(input.Username));
        user.Email = Blank(input.Email);
        user.WorkSchedule = input.WorkSchedule;
        var a = store.AddAccount(user);
        a.Org.RegisteredVia = "admin";
        if (!string.IsNullOrEmpty(input.InitialPassword)) Password(a, input.InitialPassword);
        Audit("user.create", user.DisplayName);
        store.QueueWebhooks("user.created", null);
        PushUser(box, a);
        return store.UserView(a);
    }

    void Unique(string? username, Account? self)
    {
        if (!string.IsNullOrWhiteSpace(username) && store.Accounts.Values.Any(x => x != self && string.Equals(x.User.Username, username.Trim(), StringComparison.OrdinalIgnoreCase)))
            throw Fail("Ten login jest już zajęty");
    }

    void Password(Account a, string password)
    {
        if (store.Security.ValidatePassword(password) is { } err) throw Fail(err);
        ServerStore.SetPassword(a, password);
    }

    static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    public Task<SytaraUser> UpdateUser(SytaraUser user) => Run(box =>
    {
        Admin();
        var a = User(user.Id);
        if (!string.IsNullOrWhiteSpace(user.DisplayName)) a.User.DisplayName = user.DisplayName.Trim();
        a.User.About = user.About ?? "";
        a.User.Department = Blank(user.Department);
        a.User.JobTitle = Blank(user.JobTitle);
        a.User.Email = Blank(user.Email);
        a.User.Role = user.Role;
        a.User.WorkSchedule = user.WorkSchedule;
        if (a.User.IsActive != user.IsActive) Activate(box, a, user.IsActive);
        Audit("user.update", a.User.DisplayName);
        PushUser(box, a);
        return store.UserView(a);
    });

    public Task SetUserActive(string userId, bool active) => Run(box => { Admin(); Activate(box, User(userId), active); });

    public Task DeactivateUser(string userId) => SetUserActive(userId, false);

    public Task AdminReactivateUser(string userId) => SetUserActive(userId, true);

    void Activate(Outbox box, Account a, bool active)
    {
        if (a.User.Id == Uid && !active) throw Fail("Nie możesz zablokować własnego konta");
        a.User.IsActive = active;
        if (!active)
        {
            a.User.Presence = Presence.Offline;
            Revoke(box, a, null, "blocked");
        }
        Audit(active ? "user.reactivate" : "user.deactivate", a.User.DisplayName);
        PushUser(box, a);
    }

    /// <summary>Ends sessions of an account (one, or all when <paramref name="sessionId"/> is null); their devices are told.</summary>
    int Revoke(Outbox box, Account a, string? sessionId, string reason)
    {
        var now = DateTimeOffset.UtcNow;
        var ended = store.Sessions.Values.Where(s => s.UserId == a.User.Id && s.RevokedAt is null && (sessionId is null || s.Id == sessionId)).ToList();
        foreach (var s in ended)
        {
            s.RevokedAt = now;
            box.To(Events.SessionGroup + s.Id, "SessionRevoked", reason);
        }
        return ended.Count;
    }

    public Task<AdminUserDetails> AdminGetUser(string userId) => Read(() =>
    {
        Admin();
        var a = User(userId);
        return Task.FromResult(new AdminUserDetails
        {
            HasPassword = a.PasswordHash is not null, MustChangePassword = store.MustChangePassword.Contains(userId),
            MicrosoftUpn = a.User.MicrosoftUpn, Providers = ["phone", .. a.User.AuthProviders],
        });
    });

    public Task<string> ResetUserPassword(string userId) => Read(() =>
    {
        Admin();
        var a = User(userId);
        const string chars = "abcdefghjkmnpqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        string temp;
        do temp = new string(Enumerable.Range(0, Math.Max(12, store.Security.PasswordMinLength)).Select(_ => chars[RandomNumberGenerator.GetInt32(chars.Length)]).ToArray()) + "#7";
        while (store.Security.ValidatePassword(temp) is not null);
        ServerStore.SetPassword(a, temp);
        store.MustChangePassword.Add(userId);
        Audit("user.password_reset", a.User.DisplayName);
        return Task.FromResult(temp);
    });

    public Task<List<UserSessionInfo>> GetUserSessions(string userId) => Read(() =>
    {
        Admin();
        return Task.FromResult(store.Sessions.Values.Where(s => s.UserId == userId && s.RevokedAt is null).OrderByDescending(s => s.LastSeenAt)
            .Select(s => new UserSessionInfo
            {
                Id = s.Id, CreatedAt = s.CreatedAt, LastSeenAt = s.LastSeenAt, UserAgent = s.UserAgent, DeviceName = Device(s.UserAgent),
                IsCurrent = s.Id == Context.User!.Sid(), Online = store.SessionConnections.GetValueOrDefault(s.Id) > 0,
            }).ToList());
    });

    static string? Device(string? ua) => string.IsNullOrEmpty(ua) ? null
        : ua.Contains("Windows") ? "Windows" : ua.Contains("Android") ? "Android" : ua.Contains("iPhone") ? "iPhone"
        : ua.Contains("Mac OS") ? "macOS" : ua.Contains("Linux") ? "Linux" : null;

    public Task<int> RevokeAllUserSessions(string userId) => Run(box => { Admin(); Audit("user.sessions_revoked", Name(userId)); return Revoke(box, User(userId), null, "revoked"); });

    public Task RevokeUserSession(string userId, string sessionId) => Run(box => { Admin(); Revoke(box, User(userId), sessionId, "revoked"); });

    public Task AdminResetTwoFactor(string userId) => Read(() =>
    {
        Admin();
        var a = User(userId);
        a.TotpSecret = a.PendingTotpSecret = null;
        a.RecoveryCodes = [];
        Audit("user.2fa_reset", a.User.DisplayName);
        return Task.CompletedTask;
    });

    public Task<SecuritySettings> AdminGetSecuritySettings() => Read(() => { Admin(); return Task.FromResult(store.Security.Clone()); });

    public Task<SecuritySettings> AdminSaveSecuritySettings(SecuritySettings settings) => Read(() =>
    {
        Admin();
        store.Security = settings.Normalized();
        Audit(SecurityRoutes.AuditAction, null);
        return Task.FromResult(store.Security.Clone());
    });

    public Task<List<AuditEntry>> AdminListAudit(int take) => Read(() =>
    {
        Admin();
        return Task.FromResult(store.Audit.AsEnumerable().Reverse().Take(Math.Clamp(take, 1, 5000)).ToList());
    });

    // ── org model and pending accounts ──
    public Task<OrgUserInfo> AdminGetOrgUser(string userId) => Read(() => { Admin(); return Task.FromResult(ServerStore.Clone(User(userId).Org)); });

    public Task<List<OrgUserInfo>> AdminListOrgUsers() => Read(() => { Admin(); return Task.FromResult(store.Accounts.Values.Select(a => ServerStore.Clone(a.Org)).ToList()); });

    public Task<OrgUserInfo> AdminSetOrgUser(OrgUserInput input) => Run(box =>
    {
        Admin();
        var a = User(input.UserId);
        var ids = (input.CompanyIds ?? []).Where(id => store.Companies.Any(c => c.Id == id)).Distinct().ToList();
        var primary = input.PrimaryCompanyId is { } p && store.Companies.Any(c => c.Id == p) ? p : ids.FirstOrDefault();
        if (primary is not null && !ids.Contains(primary)) ids.Insert(0, primary);
        a.Org.CompanyIds = ids;
        a.Org.Reach = input.Reach;
        SetCompany(a, primary);
        Audit(OrgModelRoutes.AuditOrg, a.User.DisplayName);
        PushUser(box, a);
        return ServerStore.Clone(a.Org);
    });

    public Task<int> AdminAssignCompany(List<string> userIds, string companyId, bool add) => Run(box =>
    {
        Admin();
        if (store.Companies.All(c => c.Id != companyId)) throw Fail("Nie znaleziono spółki");
        var n = 0;
        foreach (var a in (userIds ?? []).Distinct().Select(store.Accounts.GetValueOrDefault).OfType<Account>())
        {
            var changed = add ? !a.Org.CompanyIds.Contains(companyId) : a.Org.CompanyIds.Contains(companyId);
            if (!changed) continue;
            n++;
            if (add) a.Org.CompanyIds.Add(companyId); else a.Org.CompanyIds.Remove(companyId);
            if (add && a.User.CompanyId is null) SetCompany(a, companyId);
            if (!add && a.User.CompanyId == companyId) SetCompany(a, a.Org.CompanyIds.FirstOrDefault());
            PushUser(box, a);
        }
        Audit(OrgActions.UserCompany, $"{n}");
        return n;
    });

    void SetCompany(Account a, string? companyId)
    {
        var c = store.Companies.FirstOrDefault(x => x.Id == companyId);
        a.User.Init(nameof(SytaraUser.CompanyId), c?.Id).Init(nameof(SytaraUser.CompanyName), c?.Name);
        a.Org.PrimaryCompanyId = c?.Id;
        if (c is not null && !a.Org.CompanyIds.Contains(c.Id)) a.Org.CompanyIds.Insert(0, c.Id);
    }

    public Task<List<PendingUser>> AdminListPending() => Read(() =>
    {
        Admin();
        return Task.FromResult(store.Accounts.Values.Where(a => a.Org.Status == AccountStatus.Pending).Select(a => new PendingUser
        {
            User = store.UserView(a), Org = ServerStore.Clone(a.Org), MissingFields = OrgStatus(a).MissingFields,
            GroupTitles = store.ChatsOf(a.User.Id).Where(r => r.Chat.Kind != ChatKind.Direct).Select(r => r.Chat.Title).ToList(),
        }).ToList());
    });

    public Task<int> AdminPendingCount() => Read(() => { Admin(); return Task.FromResult(PendingCount()); });

    int PendingCount() => store.Accounts.Values.Count(a => a.Org.Status == AccountStatus.Pending);

    public Task<OrgUserInfo> AdminApproveUser(string userId) => Run(box =>
    {
        Admin();
        var a = User(userId);
        a.Org.Status = AccountStatus.Active;
        Audit(OrgModelRoutes.AuditApproved, a.User.DisplayName);
        box.To(Admins(), "PendingUsersChanged", PendingCount());
        PushUser(box, a);
        return ServerStore.Clone(a.Org);
    });

    // ── admin chats ──
    public Task<Chat> CreateGroupAsAdmin(string title, string? description, List<string> memberIds, List<string> adminIds, bool isChannel) => Run(box =>
    {
        Admin();
        if (string.IsNullOrWhiteSpace(title)) throw Fail("Podaj nazwę grupy");
        var members = (memberIds ?? []).Concat(adminIds ?? []).Where(store.Accounts.ContainsKey).Distinct().ToList();
        var admins = (adminIds ?? []).Where(members.Contains).Distinct().ToList();
        var r = new ChatRecord
        {
            Chat = new Chat
            {
                Id = ServerStore.NewId("c"), Kind = isChannel ? ChatKind.Channel : ChatKind.Group, Title = title.Trim(), Description = Blank(description),
                MemberIds = members, AdminIds = admins, CreatedAt = DateTimeOffset.UtcNow, CompanyId = Me.User.CompanyId, AvatarColor = Me.User.AvatarColor,
            },
            CreatedBy = Uid,
        };
        store.Chats[r.Chat.Id] = r;
        foreach (var m in members) r.State(m);
        Audit("chat.create", r.Chat.Title);
        PushChat(box, r);
        return store.ChatView(r, Uid);
    });

    public Task DeleteChat(string chatId) => Run(box =>
    {
        Admin();
        var r = store.ChatOf(chatId) ?? throw Fail("Nie znaleziono czatu");
        store.Chats.Remove(chatId);
        foreach (var c in store.Calls.Values.Where(c => c.ChatId == chatId && c.Live)) Finish(c, CallState.Ended);
        box.To(r.Chat.MemberIds, "ChatRemoved", chatId);
        Audit("chat.delete", r.Chat.Title);
    });

    public Task<List<Chat>> AdminListChats() => Read(() =>
    {
        Admin();
        return Task.FromResult(store.Chats.Values.Where(r => r.Chat.Kind != ChatKind.Direct).OrderBy(r => r.Chat.Title).Select(r => store.ChatView(r, Uid)).ToList());
    });

    public Task<List<AdminChatSummary>> AdminListChatsDetailed(string? companyId) => Read(() =>
    {
        Admin();
        return Task.FromResult(store.Chats.Values.Where(r => r.Chat.Kind != ChatKind.Direct && (companyId is null || r.Chat.CompanyId == companyId))
            .OrderBy(r => r.Chat.Title).Select(r =>
            {
                var creator = r.CreatedBy is null ? null : store.Accounts.GetValueOrDefault(r.CreatedBy);
                var company = store.Companies.FirstOrDefault(c => c.Id == r.Chat.CompanyId);
                var creatorCompany = store.Companies.FirstOrDefault(c => c.Id == creator?.User.CompanyId);
                return new AdminChatSummary
                {
                    Chat = store.ChatView(r, Uid), CompanyId = r.Chat.CompanyId, CompanyName = company?.Name, CreatedAt = r.Chat.CreatedAt,
                    LastActivityAt = r.Messages.LastOrDefault()?.SentAt, MessageCount = r.Messages.Count(m => !m.Deleted && m.Kind != MessageKind.System),
                    AdminIsMember = r.Chat.MemberIds.Contains(Uid), CreatedById = r.CreatedBy, CreatedByName = creator?.User.DisplayName,
                    CreatedByAdmin = creator?.User.Role == UserRole.Admin, CreatorKnown = creator is not null,
                    CreatorCompanyId = creatorCompany?.Id, CreatorCompanyName = creatorCompany?.Name,
                };
            }).ToList());
    });

    public Task<Chat> AdminUpdateChat(string chatId, string? title, string? description, bool calls, bool video, bool membersCanAdd, bool onlyAdminsEdit) =>
        AdminChat(chatId, (box, r) =>
        {
            if (!string.IsNullOrWhiteSpace(title)) r.Chat.Title = title.Trim();
            r.Chat.Description = Blank(description);
            r.Chat.Init(nameof(Chat.CallsEnabled), calls).Init(nameof(Chat.VideoEnabled), video)
                .Init(nameof(Chat.MembersCanAddOthers), membersCanAdd).Init(nameof(Chat.OnlyAdminsCanEditInfo), onlyAdminsEdit);
            PushChat(box, r);
        });

    public Task<Chat> AdminSetChatMembers(string chatId, List<string> memberIds, List<string> adminIds) => AdminChat(chatId, (box, r) =>
    {
        var members = (memberIds ?? []).Concat(adminIds ?? []).Where(store.Accounts.ContainsKey).Distinct().ToList();
        foreach (var gone in r.Chat.MemberIds.Except(members).ToList())
        {
            Drop(box, r, gone);
            box.To(gone, "ChatRemoved", chatId);
        }
        Join(box, r, members, null);
        r.Chat.AdminIds.Clear();
        r.Chat.AdminIds.AddRange((adminIds ?? []).Where(members.Contains).Distinct());
        PushChat(box, r);
    });

    public Task<Chat> AdminAddMembers(string chatId, List<string> userIds, HistoryAccess access) =>
        AdminChat(chatId, (box, r) => Join(box, r, userIds ?? [], HistoryFrom(access)));

    public Task<Chat> AdminRemoveMember(string chatId, string userId) => AdminChat(chatId, (box, r) =>
    {
        if (!r.Chat.MemberIds.Contains(userId)) return;
        Drop(box, r, userId);
        box.To(userId, "ChatRemoved", chatId);
    });

    public Task<Chat> AdminSetMemberAdmin(string chatId, string userId, bool isAdmin) => AdminChat(chatId, (box, r) =>
    {
        if (!r.Chat.MemberIds.Contains(userId)) throw Fail("Ta osoba nie należy do czatu");
        r.Chat.AdminIds.Remove(userId);
        if (isAdmin) r.Chat.AdminIds.Add(userId);
        PushChat(box, r);
    });

    public Task<int> ImportHistory(string chatId, List<ImportedMessage> messages) => Run(box =>
    {
        Admin();
        var r = store.ChatOf(chatId) ?? throw Fail("Nie znaleziono czatu");
        var n = DataEndpoints.Import(store, r, messages ?? [], Uid);
        PushChat(box, r);
        return n;
    });

    public Task MoveMembers(string fromChatId, string toChatId, List<string> userIds, HistoryAccess access, bool removeFromSource) => Run(box =>
    {
        Admin();
        var from = store.ChatOf(fromChatId) ?? throw Fail("Nie znaleziono czatu");
        var to = store.ChatOf(toChatId) ?? throw Fail("Nie znaleziono czatu");
        var ids = (userIds ?? []).Where(from.Chat.MemberIds.Contains).ToList();
        Join(box, to, ids, HistoryFrom(access));
        if (removeFromSource)
            foreach (var id in ids)
            {
                Drop(box, from, id);
                box.To(id, "ChatRemoved", fromChatId);
            }
        Audit(OrgActions.MembersMoved, $"{from.Chat.Title} → {to.Chat.Title}: {ids.Count}");
    });

    public Task AddMembersWithHistory(string chatId, List<string> userIds, HistoryAccess access) => Run(box =>
    {
        var r = Member(chatId);
        if (r.Chat.Kind == ChatKind.Direct) throw Fail("Do rozmowy 1:1 nie można dodawać osób");
        if (!r.Chat.MembersCanAddOthers && !RolePermissions.IsChatManager(Me.User, r.Chat)) throw Fail("Tylko administrator może dodawać osoby");
        Join(box, r, userIds ?? [], HistoryFrom(access));
    });

    static DateTimeOffset? HistoryFrom(HistoryAccess access)
    {
        var now = DateTimeOffset.UtcNow;
        return access switch
        {
            HistoryAccess.None => now,
            HistoryAccess.Days7 => now.AddDays(-7),
            HistoryAccess.Days30 => now.AddDays(-30),
            HistoryAccess.Sixty => now.AddDays(-60),
            HistoryAccess.Days90 => now.AddDays(-90),
            HistoryAccess.Days365 => now.AddDays(-365),
            _ => null,
        };
    }

    /// <summary>An admin change to a chat; answers the chat as the admin sees it.</summary>
    Task<Chat> AdminChat(string chatId, Action<Outbox, ChatRecord> change) => Run(box =>
    {
        Admin();
        var r = store.ChatOf(chatId) ?? throw Fail("Nie znaleziono czatu");
        change(box, r);
        return store.ChatView(r, Uid);
    });

    // ── companies and report ──
    public Task<List<Company>> ListCompanies() => Read(() => Task.FromResult(store.CompanyViews()));

    public Task<Company> CreateCompany(Company company) => Run(box =>
    {
        Admin();
        if (string.IsNullOrWhiteSpace(company.Name)) throw Fail("Podaj nazwę spółki");
        var c = new Company
        {
            Id = ServerStore.NewId("co"), Name = company.Name.Trim(), Color = company.Color, ShortName = Blank(company.ShortName),
            Domain = Blank(company.Domain), EntraTenantId = Blank(company.EntraTenantId), IsActive = company.IsActive,
        };
        store.Companies.Add(c);
        Audit(OrgActions.CompanyCreated, c.Name);
        box.To(Admins(), "CompaniesChanged", store.CompanyViews());
        return store.CompanyViews().First(x => x.Id == c.Id);
    });

    public Task<Company> UpdateCompany(Company company) => Run(box =>
    {
        Admin();
        var c = store.Companies.FirstOrDefault(x => x.Id == company.Id) ?? throw Fail("Nie znaleziono spółki");
        if (string.IsNullOrWhiteSpace(company.Name)) throw Fail("Podaj nazwę spółki");
        c.Name = company.Name.Trim();
        c.Color = company.Color;
        c.ShortName = Blank(company.ShortName);
        c.Domain = Blank(company.Domain);
        c.EntraTenantId = Blank(company.EntraTenantId);
        c.IsActive = company.IsActive;
        foreach (var a in store.Accounts.Values.Where(a => a.User.CompanyId == c.Id))
        {
            a.User.Init(nameof(SytaraUser.CompanyName), c.Name);
            PushUser(box, a);
        }
        Audit(OrgActions.CompanyUpdated, c.Name);
        box.To(Admins(), "CompaniesChanged", store.CompanyViews());
        return store.CompanyViews().First(x => x.Id == c.Id);
    });

    public Task SetUserCompany(string userId, string? companyId) => Run(box =>
    {
        Admin();
        var a = User(userId);
        if (companyId is not null && store.Companies.All(c => c.Id != companyId)) throw Fail("Nie znaleziono spółki");
        SetCompany(a, companyId);
        Audit(OrgActions.UserCompany, a.User.DisplayName);
        PushUser(box, a);
    });

    public Task SetChatCompany(string chatId, string? companyId) => Run(box =>
    {
        Admin();
        var r = store.ChatOf(chatId) ?? throw Fail("Nie znaleziono czatu");
        if (companyId is not null && store.Companies.All(c => c.Id != companyId)) throw Fail("Nie znaleziono spółki");
        r.Chat.Init(nameof(Chat.CompanyId), companyId);
        Audit(OrgActions.ChatCompany, r.Chat.Title);
        PushChat(box, r);
    });

    public Task<List<ReportRow>> GetMembershipReport(string? companyId) => Read(() => { Admin(); return Task.FromResult(DataEndpoints.Report(store, companyId)); });

    // ── invitations ──
    public Task<Invite> CreateInvite(CreateInviteRequest request) => Read(() =>
    {
        if (!RolePermissions.CanInvite(Me.User.Role)) throw Fail("Nie możesz zapraszać osób");
        if (!store.Security.AllowInvites) throw Fail("Zaproszenia są wyłączone");
        if (request.DefaultRole == UserRole.Admin && Me.User.Role != UserRole.Admin) throw Fail("Tylko administrator może zaprosić administratora");
        var invite = new Invite
        {
            Id = ServerStore.NewId("i"), Token = ServerStore.Secret(16), CreatedBy = Uid, CreatedAt = DateTimeOffset.UtcNow, ExpiresAt = request.ExpiresAt,
            MaxUses = Math.Max(0, request.MaxUses), DefaultRole = request.DefaultRole, DefaultDepartment = request.DefaultDepartment ?? "",
            GroupIds = (request.GroupIds ?? []).Where(store.Chats.ContainsKey).ToList(),
        };
        store.Invites.Add(new InviteRecord { Invite = invite, AutoApprove = request.AutoApprove, CompanyId = request.CompanyId ?? Me.User.CompanyId });
        Audit("invite.create", invite.DefaultDepartment);
        return Task.FromResult(ServerStore.Clone(invite));
    });

    public Task<List<Invite>> ListInvites() => Read(() =>
    {
        Admin();
        return Task.FromResult(store.Invites.Select(r => ServerStore.Clone(r.Invite)).OrderByDescending(i => i.CreatedAt).ToList());
    });

    public Task RevokeInvite(string inviteId) => Read(() =>
    {
        Admin();
        var r = store.Invites.FirstOrDefault(x => x.Invite.Id == inviteId) ?? throw Fail("Nie znaleziono zaproszenia");
        r.Invite.Init(nameof(Invite.Revoked), true);
        Audit("invite.revoke", inviteId);
        return Task.CompletedTask;
    });
}
