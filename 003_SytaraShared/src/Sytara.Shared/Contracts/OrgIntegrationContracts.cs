/*
 * Holds string constants shared by client and server: audit-action codes for organization changes,
 * and the method names for the admin integration hub and the Microsoft 365 hub. Hub methods are
 * invoked by name, so both sides must agree on these strings. Because these are const fields,
 * their values are compiled into each referencing assembly, so a changed value takes effect only
 * after both client and server are rebuilt.
 */
namespace Sytara.Shared.Contracts;

// Audit-action codes for the organization changes.
public static class OrgActions
{
    /// <summary>
    /// Codes follow a dotted area.action form. UserCompany and ChatCompany name the field being set
    /// rather than a verb.
    /// </summary>
    public const string CompanyCreated = "company.create";
    public const string CompanyUpdated = "company.update";
    public const string UserCompany = "user.company";
    public const string ChatCompany = "chat.company";
    public const string MembersMoved = "chat.move";
    public const string DirectorySynced = "directory.sync";
}

// ---- admin integration hub ----
public static class IntegrationHubMethods
{
    public const string Overview = "GetIntegrationsOverview";
    public const string CreateToken = "CreateApiToken";
    public const string RevokeToken = "RevokeApiToken";
    public const string CreateWebhook = "CreateWebhook";
    public const string SetWebhookActive = "SetWebhookActive";
    public const string DeleteWebhook = "DeleteWebhook";
    public const string TestWebhook = "TestWebhook";
    public const string WebhookDeliveries = "GetWebhookDeliveries";
    public const string CreateIncoming = "CreateIncomingWebhook";
    public const string DeleteIncoming = "DeleteIncomingWebhook";
    public const string SetM365Features = "SetM365Features";
}

// ---- Microsoft 365 ----
public static class M365HubMethods
{
    /// <summary>
    /// Each value is the exact name passed when invoking the Microsoft 365 hub, so it must match
    /// the server method name character for character.
    /// </summary>
    public const string Overview = "GetM365Overview";
    public const string Check = "CheckM365Tenant";
    public const string Resolve = "ResolveM365Tenant";
    public const string CreateFromTenant = "CreateCompanyFromTenant";
    public const string Link = "LinkCompanyTenant";
    public const string Sync = "SyncCompanyFromTenant";
}
