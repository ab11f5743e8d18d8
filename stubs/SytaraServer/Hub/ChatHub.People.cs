// Stand-in for the Sytara server: hub methods for me and my profile, status, quick replies and away messages,
// contacts, notes, blocking and reports, and the activity centre. Microsoft 365 answers "not configured".
using Microsoft.AspNetCore.SignalR;
using Sytara.Shared;
using Sytara.Shared.Contracts;

namespace SytaraServer;

public sealed partial class ChatHub
{
    public const string M365NotConfigured = "Microsoft 365 nie jest skonfigurowany na tym serwerze";

    // ── me ──
    public Task<SytaraUser> UpdateProfile(string displayName, string? about) => Profile(u =>
    {
        if (!string.IsNullOrWhiteSpace(displayName)) u.DisplayName = displayName.Trim();
        u.About = about?.Trim() ?? "";
    });

    public Task<SytaraUser> SetAvatar(string? url) => Profile(u => u.Init(nameof(SytaraUser.AvatarUrl), string.IsNullOrWhiteSpace(url) ? null : url));

    public Task<SytaraUser> SetWorkSchedule(WorkSchedule? schedule) => Profile(u =>
    {
        u.WorkSchedule = schedule;
        u.IsWorkingNow = schedule?.IsWorkingAt(DateTimeOffset.UtcNow) ?? true;
    });

    public Task<SytaraUser> SetNotifyOutsideWork(bool value) => Profile(u => u.NotifyOutsideWork = value);

    /// <summary>Changes the caller's profile; everyone gets the new user.</summary>
    Task<SytaraUser> Profile(Action<SytaraUser> change) => Run(box =>
    {
        change(Me.User);
        PushUser(box, Me);
        return store.UserView(Me);
    });

    public Task<UserStatusInfo> GetUserStatus(string userId) => Read(() =>
    {
        var a = User(userId);
        var u = a.User;
        var now = DateTimeOffset.UtcNow;
        var ws = u.WorkSchedule is { Enabled: true } s ? s : null;
        var local = ws is null ? now : TimeZoneInfo.ConvertTime(now, TimeZoneInfo.TryFindSystemTimeZoneById(ws.TimeZone, out var tz) ? tz : TimeZoneInfo.Local);
        var today = ws?.Days.FirstOrDefault(d => d.Day == local.DayOfWeek && d.Active);
        var company = store.Companies.FirstOrDefault(c => c.Id == u.CompanyId);
        return Task.FromResult(new UserStatusInfo
        {
            UserId = u.Id, HasLoggedIn = u.HasLoggedIn, Presence = u.Presence, LastSeen = u.LastSeen,
            HasSchedule = ws is not null, IsWorkingNow = ws?.IsWorkingAt(now) ?? true,
            TodayHours = today is null ? null : $"{today.Start:HH\\:mm}–{today.End:HH\\:mm}",
            WorkEnd = today is null || ws?.IsWorkingAt(now) != true ? null : now.Add(today.End - TimeOnly.FromDateTime(local.DateTime)),
            AutoReplyActive = AutoReplyActive(a, Uid), AutoReplyText = AutoReplyActive(a, Uid) ? a.AutoReply.Text : null,
            AutoReplyUntil = a.AutoReply is { Enabled: true, Schedule: AutoReplySchedule.Period } ? a.AutoReply.Until : null,
            CompanyId = u.CompanyId, CompanyName = company?.Name ?? u.CompanyName, CompanyColor = company?.Color,
            Department = u.Department, JobTitle = u.JobTitle,
        });
    });

    public Task<MyOrgStatus> GetMyOrgStatus() => Read(() => Task.FromResult(OrgStatus(Me)));

    public Task<MyOrgStatus> CompleteProfile(ProfileCompletion data) => Run(box =>
    {
        var u = Me.User;
        if (!string.IsNullOrWhiteSpace(data.DisplayName)) u.DisplayName = data.DisplayName.Trim();
        if (!string.IsNullOrWhiteSpace(data.JobTitle)) u.JobTitle = data.JobTitle.Trim();
        if (!string.IsNullOrWhiteSpace(data.Department)) u.Department = data.Department.Trim();
        if (!string.IsNullOrWhiteSpace(data.Email))
        {
            if (!data.Email.Contains('@')) throw Fail("Nieprawidłowy adres e-mail");
            u.Email = data.Email.Trim();
        }
        Me.Org.CompletedByUser = true;
        Me.Org.CompletedAt = DateTimeOffset.UtcNow;
        store.AddAudit(Uid, OrgModelRoutes.AuditCompleted, u.DisplayName);
        PushUser(box, Me);
        return OrgStatus(Me);
    });

    MyOrgStatus OrgStatus(Account a)
    {
        var u = a.User;
        var missing = new List<string>();
        if (string.IsNullOrWhiteSpace(u.JobTitle)) missing.Add("jobTitle");
        if (string.IsNullOrWhiteSpace(u.Department)) missing.Add("department");
        return new MyOrgStatus
        {
            Status = a.Org.Status, Reach = a.Org.Reach, CompanyIds = [.. a.Org.CompanyIds], EmailMissing = string.IsNullOrWhiteSpace(u.Email),
            MissingFields = a.Org.CompletedByUser ? [] : missing, DisplayName = u.DisplayName, JobTitle = u.JobTitle, Department = u.Department, Email = u.Email,
            Departments = store.Accounts.Values.Select(x => x.User.Department).Where(d => !string.IsNullOrWhiteSpace(d)).Distinct().Order().ToList()!,
        };
    }

    public Task<ClientSecurityPolicy> GetSecurityPolicy() => Read(() =>
    {
        var s = store.Security;
        return Task.FromResult(new ClientSecurityPolicy(s.BlockScreenshots, s.IdleLogoutMinutes, s.SessionMaxDays, s.PasswordRulesText(),
            s.TwoFactorRequiredFor(Me.User.Role), Me.TotpSecret is not null, Me.RecoveryCodes.Count));
    });

    // ── quick replies and away message ──
    public Task<List<QuickReply>> GetQuickReplies() => Read(() => Task.FromResult(Me.QuickReplies.OrderBy(q => q.Shortcut).ToList()));

    public Task<QuickReply> SaveQuickReply(QuickReply reply) => Read(() =>
    {
        var shortcut = reply.Shortcut?.Trim().TrimStart('/') ?? "";
        if (shortcut.Length == 0 || string.IsNullOrWhiteSpace(reply.Text)) throw Fail("Podaj skrót i treść");
        if (Me.QuickReplies.Any(q => q.Id != reply.Id && string.Equals(q.Shortcut, shortcut, StringComparison.OrdinalIgnoreCase)))
            throw Fail("Taki skrót już istnieje");
        var saved = new QuickReply { Id = string.IsNullOrEmpty(reply.Id) ? ServerStore.NewId("q") : reply.Id, Shortcut = shortcut, Text = reply.Text.Trim() };
        Me.QuickReplies.RemoveAll(q => q.Id == saved.Id);
        Me.QuickReplies.Add(saved);
        return Task.FromResult(saved);
    });

    public Task DeleteQuickReply(string id) => Read(() => Task.FromResult(Me.QuickReplies.RemoveAll(q => q.Id == id)));

    public Task<AutoReplySettings> GetAutoReply() => Read(() => Task.FromResult(ServerStore.Clone(Me.AutoReply)));

    public Task<AutoReplySettings> SaveAutoReply(AutoReplySettings settings) => Read(() =>
    {
        if (settings.Enabled && string.IsNullOrWhiteSpace(settings.Text)) throw Fail("Podaj treść odpowiedzi");
        if (settings.Schedule == AutoReplySchedule.Period && settings.From > settings.Until) throw Fail("Koniec okresu jest przed jego początkiem");
        Me.AutoReply = ServerStore.Clone(settings);
        Me.AutoReplied.Clear();
        return Task.FromResult(ServerStore.Clone(Me.AutoReply));
    });

    // ── contacts ──
    public Task<List<ContactInfo>> GetContacts(string? query, string? companyId) => Read(() =>
    {
        var q = query?.Trim();
        var shared = store.ChatsOf(Uid).SelectMany(r => r.Chat.MemberIds).ToHashSet();
        return Task.FromResult(store.Accounts.Values
            .Where(a => a.User.Id != Uid && a.User.IsActive)
            .Where(a => Me.User.Role != UserRole.Guest || shared.Contains(a.User.Id))
            .Where(a => companyId is null || a.User.CompanyId == companyId || a.Org.CompanyIds.Contains(companyId))
            .Where(a => string.IsNullOrEmpty(q) || a.User.DisplayName.Contains(q, StringComparison.OrdinalIgnoreCase)
                || ServerStore.Digits(a.User.Phone).Contains(ServerStore.Digits(q)) && ServerStore.Digits(q).Length > 2
                || a.User.Email?.Contains(q, StringComparison.OrdinalIgnoreCase) == true
                || a.User.Department?.Contains(q, StringComparison.OrdinalIgnoreCase) == true)
            .OrderBy(a => a.User.DisplayName)
            .Select(a => new ContactInfo
            {
                Id = a.User.Id, UserId = a.User.Id, DisplayName = a.User.DisplayName, Mail = a.User.Email, JobTitle = a.User.JobTitle,
                Department = a.User.Department, MobilePhone = a.User.Phone, CompanyId = a.User.CompanyId, CompanyName = a.User.CompanyName,
                IsSytaraUser = true, Source = "sytara", AvatarColor = a.User.AvatarColor, AvatarUrl = a.User.AvatarUrl,
            }).ToList());
    });

    public Task<SyncResult> SyncDirectory(string companyId) => throw Fail(M365NotConfigured);

    public Task<List<string>> GetSavedContacts() => Read(() => Task.FromResult(Me.SavedContacts.ToList()));

    public Task<List<string>> SavePersonalContacts(List<string> userIds) => Read(() =>
    {
        Me.SavedContacts.UnionWith((userIds ?? []).Where(id => id != Uid && store.Accounts.ContainsKey(id)));
        return Task.FromResult(Me.SavedContacts.ToList());
    });

    public Task<List<string>> RemovePersonalContact(string userId) => Read(() =>
    {
        Me.SavedContacts.Remove(userId);
        return Task.FromResult(Me.SavedContacts.ToList());
    });

    public Task<string?> GetContactNote(string userId) => Read(() => Task.FromResult(Me.Notes.GetValueOrDefault(userId)));

    public Task SetContactNote(string userId, string? text) => Read(() =>
    {
        if (string.IsNullOrWhiteSpace(text)) Me.Notes.Remove(userId); else Me.Notes[userId] = text.Trim();
        return Task.CompletedTask;
    });

    public Task<List<string>> GetBlockedUsers() => Read(() => Task.FromResult(Me.Blocked.ToList()));

    public Task SetUserBlocked(string userId, bool blocked) => Read(() =>
    {
        User(userId);
        if (userId == Uid) throw Fail("Nie możesz zablokować samego siebie");
        if (blocked) Me.Blocked.Add(userId); else Me.Blocked.Remove(userId);
        return Task.CompletedTask;
    });

    public Task ReportUser(string userId, string reason, string? chatId) => Read(() =>
    {
        User(userId);
        Me.Reports.Add(new Report(Uid, userId, reason.Trim(), chatId, DateTimeOffset.UtcNow));
        store.AddAudit(Uid, "user.report", $"{Name(userId)}: {reason.Trim()}");
        return Task.CompletedTask;
    });

    // ── activity ──
    public Task<List<ActivityItem>> GetActivity(string filter, string? beforeId, int take) => Read(() =>
    {
        var list = Me.Activity.AsEnumerable();
        if (beforeId is not null && Me.Activity.FindIndex(a => a.Id == beforeId) is var i and >= 0) list = Me.Activity.Skip(i + 1);
        if (Enum.TryParse<ActivityType>(filter, true, out var type)) list = list.Where(a => a.Type == type);
        return Task.FromResult(ServerStore.Clone(list.Take(Math.Clamp(take, 1, 200)).ToList()));
    });

    public Task<int> MarkActivityRead(List<string>? ids) => Run(box =>
    {
        foreach (var a in Me.Activity.Where(a => ids is null || ids.Contains(a.Id))) a.IsRead = true;
        var unread = Me.Activity.Count(a => !a.IsRead);
        box.To(Uid, "ActivityCountChanged", unread);
        return unread;
    });

    public Task<int> GetActivityUnreadCount() => Read(() => Task.FromResult(Me.Activity.Count(a => !a.IsRead)));
}
