// Stand-in for the Sytara server: hub methods for integrations (API tokens, outgoing webhooks whose deliveries are
// listed but not sent, incoming webhooks), Microsoft 365 (not configured), and the calls policy and recordings.
using Microsoft.AspNetCore.SignalR;
using Sytara.Shared;
using Sytara.Shared.Contracts;

namespace SytaraServer;

public sealed partial class ChatHub
{
    string BaseUrl => Context.GetHttpContext() is { } h ? $"{h.Request.Scheme}://{h.Request.Host}" : ServerApp.DefaultUrl;

    // ── API tokens and webhooks ──
    public Task<IntegrationsOverview> GetIntegrationsOverview() => Read(() =>
    {
        Admin();
        return Task.FromResult(new IntegrationsOverview
        {
            ApiBaseUrl = BaseUrl,
            Tokens = ServerStore.Clone(store.ApiTokens),
            Webhooks = store.Webhooks.Select(w => new WebhookInfo
            {
                Id = w.Info.Id, Name = w.Info.Name, Url = w.Info.Url, IsActive = w.Info.IsActive, Events = [.. w.Info.Events], ChatIds = [.. w.Info.ChatIds],
                Pending = w.Deliveries.Count(d => d.Status == "not_sent"), LastDeliveryAt = w.Deliveries.LastOrDefault()?.CreatedAt,
                LastStatus = w.Deliveries.LastOrDefault()?.Status,
            }).ToList(),
            Incoming = ServerStore.Clone(store.Incoming.Select(i => i.Info).ToList()),
            Chats = store.Chats.Values.Where(r => r.Chat.Kind != ChatKind.Direct).OrderBy(r => r.Chat.Title)
                .Select(r => new IntegrationChatRef { Id = r.Chat.Id, Title = r.Chat.Title, Kind = r.Chat.Kind }).ToList(),
            M365 = ServerStore.Clone(store.M365Features.Values.ToList()),
        });
    });

    public Task<ApiTokenCreated> CreateApiToken(ApiTokenCreate req) => Read(() =>
    {
        Admin();
        if (string.IsNullOrWhiteSpace(req.Name)) throw Fail("Podaj nazwę tokenu");
        var token = "syt_" + ServerStore.Secret(24);
        store.ApiTokens.Add(new ApiTokenInfo
        {
            Id = ServerStore.NewId("t"), Name = req.Name.Trim(), BotName = Blank(req.BotName) ?? req.Name.Trim(), Prefix = token[..10], Scopes = [.. req.Scopes],
            ChatIds = [.. req.ChatIds], CreatedAt = DateTimeOffset.UtcNow, ExpiresAt = req.ExpiresInDays > 0 ? DateTimeOffset.UtcNow.AddDays(req.ExpiresInDays) : null,
        });
        Audit("api.token.create", req.Name);
        return Task.FromResult(new ApiTokenCreated { Token = token });
    });

    public Task RevokeApiToken(string id) => Read(() =>
    {
        Admin();
        var t = store.ApiTokens.FirstOrDefault(x => x.Id == id) ?? throw Fail("Nie znaleziono tokenu");
        t.Init(nameof(ApiTokenInfo.RevokedAt), DateTimeOffset.UtcNow);
        Audit("api.token.revoke", t.Name);
        return Task.CompletedTask;
    });

    public Task<WebhookCreated> CreateWebhook(WebhookCreate req) => Read(() =>
    {
        Admin();
        if (string.IsNullOrWhiteSpace(req.Name)) throw Fail("Podaj nazwę webhooka");
        if (!Uri.TryCreate(req.Url, UriKind.Absolute, out var u) || u.Scheme is not ("http" or "https")) throw Fail("Podaj adres http(s)");
        if (req.Events is not { Count: > 0 }) throw Fail("Wybierz co najmniej jedno zdarzenie");
        var secret = ServerStore.Secret(24);
        store.Webhooks.Add(new WebhookRecord
        {
            Info = new WebhookInfo { Id = ServerStore.NewId("w"), Name = req.Name.Trim(), Url = u.ToString(), Events = [.. req.Events], ChatIds = [.. req.ChatIds] },
            Secret = secret,
        });
        Audit("webhook.create", req.Name);
        return Task.FromResult(new WebhookCreated { Secret = secret });
    });

    public Task SetWebhookActive(string id, bool active) => Read(() => { Admin(); Webhook(id).Info.IsActive = active; return Task.CompletedTask; });

    public Task DeleteWebhook(string id) => Read(() =>
    {
        Admin();
        store.Webhooks.Remove(Webhook(id));
        return Task.CompletedTask;
    });

    /// <summary>A test delivery, listed in the history; the stand-in sends nothing outside.</summary>
    public Task TestWebhook(string id) => Read(() =>
    {
        Admin();
        Webhook(id).Deliveries.Add(new WebhookDeliveryInfo { Event = "test", Status = "not_sent", CreatedAt = DateTimeOffset.UtcNow, Error = ServerStore.WebhooksNotConfigured });
        return Task.CompletedTask;
    });

    public Task<List<WebhookDeliveryInfo>> GetWebhookDeliveries(string id) => Read(() =>
    {
        Admin();
        return Task.FromResult(Webhook(id).Deliveries.AsEnumerable().Reverse().Take(200).ToList());
    });

    WebhookRecord Webhook(string id) => store.Webhooks.FirstOrDefault(w => w.Info.Id == id) ?? throw Fail("Nie znaleziono webhooka");

    public Task<IncomingWebhookCreated> CreateIncomingWebhook(string chatId, string name) => Read(() =>
    {
        Admin();
        var r = store.ChatOf(chatId) ?? throw Fail("Nie znaleziono czatu");
        if (string.IsNullOrWhiteSpace(name)) throw Fail("Podaj nazwę");
        var secret = ServerStore.Secret(24);
        store.Incoming.Add(new IncomingRecord
        {
            Info = new IncomingWebhookInfo { Id = ServerStore.NewId("in"), Name = name.Trim(), ChatTitle = r.Chat.Title, CreatedAt = DateTimeOffset.UtcNow },
            ChatId = chatId, Secret = secret, CreatedBy = Uid,
        });
        Audit("webhook.incoming.create", name);
        return Task.FromResult(new IncomingWebhookCreated { Url = $"{BaseUrl}/{AdminEndpoints.IncomingRoute}/{secret}" });
    });

    public Task DeleteIncomingWebhook(string id) => Read(() =>
    {
        Admin();
        store.Incoming.RemoveAll(i => i.Info.Id == id);
        return Task.CompletedTask;
    });

    // ── Microsoft 365: not configured ──
    public Task<M365Overview> GetM365Overview() => Read(() =>
    {
        Admin();
        return Task.FromResult(new M365Overview
        {
            Configured = false,
            Tenants = store.Companies.Select(c => new M365TenantRow { CompanyId = c.Id, CompanyName = c.Name, TenantId = c.EntraTenantId, Domain = c.Domain }).ToList(),
        });
    });

    public Task<M365TenantStatus> CheckM365Tenant(string companyId) => Read(() =>
    {
        Admin();
        return Task.FromResult(new M365TenantStatus { CompanyId = companyId, Checked = true, Connected = false, Error = M365NotConfigured });
    });

    public Task<M365TenantInfo> ResolveM365Tenant(string domainOrId) => throw Fail(M365NotConfigured);

    public Task<Company> CreateCompanyFromTenant(string domainOrId, string? name) => throw Fail(M365NotConfigured);

    public Task<Company> LinkCompanyTenant(string companyId, string domainOrId) => throw Fail(M365NotConfigured);

    public Task<M365SyncReport> SyncCompanyFromTenant(string companyId, bool updateName, bool includeUsers) =>
        Task.FromResult(new M365SyncReport { Ok = false, Message = M365NotConfigured });

    public Task SetM365Features(M365TenantFeatures features) => Read(() =>
    {
        Admin();
        var c = store.Companies.FirstOrDefault(x => x.Id == features.CompanyId) ?? throw Fail("Nie znaleziono spółki");
        store.M365Features[c.Id] = new M365TenantFeatures
        {
            CompanyId = c.Id, CompanyName = c.Name, TenantId = c.EntraTenantId, CalendarPush = features.CalendarPush, FreeBusy = features.FreeBusy,
            PresenceSync = features.PresenceSync, LastError = M365NotConfigured,
        };
        return Task.CompletedTask;
    });

    // ── calls policy and recordings ──
    public Task<CallSettings> AdminGetCallSettings() => Read(() => { Admin(); return Task.FromResult(ServerStore.Clone(store.CallSettings)); });

    public Task<CallSettings> AdminSetCallSettings(CallSettings s) => Read(() =>
    {
        Admin();
        var c = store.CallSettings;
        c.ChannelCallsEnabled = s.ChannelCallsEnabled;
        c.RecordingEnabled = s.RecordingEnabled;
        c.ClientRecordingFallback = s.ClientRecordingFallback;
        c.RecordingAllowedBy = string.IsNullOrWhiteSpace(s.RecordingAllowedBy) ? "admins" : s.RecordingAllowedBy;
        Audit("calls.settings", null);
        return Task.FromResult(ServerStore.Clone(c));
    });

    /// <summary>Call recordings are the files the browser uploaded under the recording name.</summary>
    public Task<List<CallRecordingFile>> AdminListCallRecordings() => Read(() =>
    {
        Admin();
        return Task.FromResult(store.Files.Values.Where(f => f.FileName.StartsWith(RecordingPrefix)).OrderByDescending(f => f.At)
            .Select(f => new CallRecordingFile(f.FileName, f.Bytes.LongLength, f.At)).ToList());
    });

    public Task<string> AdminGetCallRecordingLink(string name) => Read(() =>
    {
        Admin();
        var f = store.Files.Values.Where(f => f.FileName == name).OrderByDescending(f => f.At).FirstOrDefault() ?? throw Fail("Nie znaleziono nagrania");
        return Task.FromResult(SyncEndpoints.FileUrl(f).TrimStart('/'));
    });
}
