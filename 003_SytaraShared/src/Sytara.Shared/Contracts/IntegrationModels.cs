/*
 * Data contracts for the integrations admin page: API tokens, outgoing and incoming webhooks, and
 * Microsoft 365 tenants linked to companies. IntegrationsOverview bundles all of these lists into
 * one object. The Create types are requests, and the Created types carry the single value returned
 * after creation. The M365 types cover the connection overview, a tenant row and status check per
 * company, feature switches, tenant lookup and a sync result.
 */
namespace Sytara.Shared.Contracts;

/// <summary>Integracje organizacji: tokeny API, webhooki i Microsoft 365.</summary>
public sealed class IntegrationsOverview
{
    public string ApiBaseUrl { get; init; } = "";
    public List<ApiTokenInfo> Tokens { get; init; } = [];
    public List<WebhookInfo> Webhooks { get; init; } = [];
    public List<IncomingWebhookInfo> Incoming { get; init; } = [];
    /// <summary>
    /// Chats pairs chat ids with titles and kinds. Tokens and webhooks refer to chats only through
    /// id strings in their ChatIds lists.
    /// </summary>
    public List<IntegrationChatRef> Chats { get; init; } = [];
    public List<M365TenantFeatures> M365 { get; init; } = [];
}

public sealed class IntegrationChatRef
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public ChatKind Kind { get; init; }
}

public sealed class ApiTokenInfo
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    /// <summary>
    /// The listing keeps only the token's prefix; the full value is delivered once through
    /// ApiTokenCreated.
    /// </summary>
    public string Prefix { get; init; } = "";
    public string? BotName { get; init; }
    /// <summary>
    /// Scopes and ChatIds are plain string lists, and nothing in these types checks their values.
    /// </summary>
    public List<string> Scopes { get; init; } = [];
    public List<string> ChatIds { get; init; } = [];
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset? ExpiresAt { get; init; }
    public DateTimeOffset? LastUsedAt { get; init; }
    /// <summary>
    /// ExpiresAt, LastUsedAt and RevokedAt are nullable timestamps, so a token can be listed
    /// without any of them.
    /// </summary>
    public DateTimeOffset? RevokedAt { get; init; }
}

public sealed class ApiTokenCreate
{
    public string Name { get; init; } = "";
    public string? BotName { get; init; }
    public List<string> Scopes { get; init; } = [];
    public List<string> ChatIds { get; init; } = [];

    /// <summary>Ważność w dniach (0 = bezterminowo).</summary>
    public int ExpiresInDays { get; init; }
}

/// <summary>Nowy token – pokazywany tylko raz.</summary>
public sealed class ApiTokenCreated
{
    public string Token { get; init; } = "";
}

public sealed class WebhookInfo
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Url { get; init; } = "";
    /// <summary>
    /// IsActive is the only settable property and starts as true, so it can be toggled in place
    /// while the other properties stay as loaded.
    /// </summary>
    public bool IsActive { get; set; } = true;
    public List<string> Events { get; init; } = [];
    public List<string> ChatIds { get; init; } = [];
    /// <summary>
    /// ConsecutiveFailures and Pending are counts, and LastStatus is free text with no fixed set of
    /// values here.
    /// </summary>
    public int ConsecutiveFailures { get; init; }
    public int Pending { get; init; }
    public DateTimeOffset? LastDeliveryAt { get; init; }
    public string? LastStatus { get; init; }
}

public sealed class WebhookCreate
{
    public string Name { get; init; } = "";
    public string Url { get; init; } = "";
    public List<string> Events { get; init; } = [];
    public List<string> ChatIds { get; init; } = [];
}

/// <summary>Sekret podpisu nowego webhooka – pokazywany tylko raz.</summary>
public sealed class WebhookCreated
{
    public string Secret { get; init; } = "";
}

public sealed class WebhookDeliveryInfo
{
    public string Event { get; init; } = "";

    /// <summary>"delivered", "failed", "pending"…</summary>
    public string Status { get; init; } = "";

    public int Attempts { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    /// <summary>
    /// HttpStatus and NextAttemptAt are nullable, so a delivery can be listed without a response
    /// code or a scheduled retry.
    /// </summary>
    public int? HttpStatus { get; init; }
    public DateTimeOffset? NextAttemptAt { get; init; }
    public string? Error { get; init; }
}

public sealed class IncomingWebhookInfo
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    /// <summary>
    /// ChatTitle is carried as text rather than as a chat id.
    /// </summary>
    public string? ChatTitle { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset? LastUsedAt { get; init; }
}

public sealed class IncomingWebhookCreated
{
    public string Url { get; init; } = "";
}

/// <summary>Stan połączenia z Microsoft 365.</summary>
public sealed class M365Overview
{
    public bool Configured { get; init; }
    public bool MultiTenant { get; init; }
    /// <summary>
    /// ConsentRedirectUri may be null. Tenants holds one row per company, with an optional tenant
    /// id, domain and consent link.
    /// </summary>
    public string? ConsentRedirectUri { get; init; }
    public List<M365TenantRow> Tenants { get; init; } = [];
}

/// <summary>Firma i jej tenant Microsoft 365.</summary>
public sealed class M365TenantRow
{
    public string CompanyId { get; init; } = "";
    public string CompanyName { get; init; } = "";
    public string? TenantId { get; init; }
    public string? Domain { get; init; }
    public string? ConsentUrl { get; init; }
}

public sealed class M365TenantStatus
{
    public string CompanyId { get; init; } = "";
    /// <summary>
    /// Checked and Connected are separate flags, so a status can tell "not yet checked" apart from
    /// "checked but not connected".
    /// </summary>
    public bool Checked { get; init; }
    public bool Connected { get; init; }
    public string? Error { get; init; }
    public string? ConsentUrl { get; init; }
    public string? OrgName { get; init; }

    /// <summary>Nadane uprawnienia Graph.</summary>
    public List<string> Roles { get; init; } = [];
}

public sealed class M365TenantFeatures
{
    public string CompanyId { get; init; } = "";
    public string? CompanyName { get; init; }
    public string? TenantId { get; init; }
    /// <summary>
    /// The three feature switches and LastError have setters, while the identifying fields,
    /// LinkedUsers and LastSyncAt are init-only.
    /// </summary>
    public bool CalendarPush { get; set; }
    public bool FreeBusy { get; set; }
    public bool PresenceSync { get; set; }
    public int LinkedUsers { get; init; }
    public DateTimeOffset? LastSyncAt { get; init; }
    public string? LastError { get; set; }
}

public sealed class M365TenantInfo
{
    public string TenantId { get; init; } = "";
    public string? OrgName { get; init; }
    /// <summary>
    /// ExistingCompanyId is optional and, when present, holds a company id next to the looked-up
    /// tenant.
    /// </summary>
    public string? ExistingCompanyId { get; init; }
}

public sealed class M365SyncReport
{
    /// <summary>
    /// Ok and Message report the outcome, and Company is optional.
    /// </summary>
    public bool Ok { get; init; }
    public string Message { get; init; } = "";
    public Company? Company { get; init; }
}
