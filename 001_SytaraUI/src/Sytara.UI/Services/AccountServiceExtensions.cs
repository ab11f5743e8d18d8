namespace Sytara.UI.Services;

/// <summary>
/// Finds the per-organization service behind a chat service — the aggregate's
/// account service, or the live service itself when there is only one.
/// </summary>
public static class AccountServiceExtensions
{
    public static ApiChatService? ServiceForAccount(this IChatService chat, string? key)
    {
        // An aggregate resolves the key itself. A single live service is returned for any key, and
        // other implementations give null.
        if (chat is MultiOrgChatService multi) return multi.ServiceForAccount(key);
        return chat as ApiChatService;
    }

    /// <summary>Every known account paired with its service; accounts without one are skipped.</summary>
    public static IEnumerable<(OrgAccount Account, ApiChatService Service)> AccountServices(this IChatService chat, AccountManager accounts)
    {
        foreach (var account in accounts.Accounts)
        {
            // The primary account is looked up with a null key.
            var service = chat.ServiceForAccount(account.IsPrimary ? null : account.Key);
            if (service != null) yield return (account, service);
        }
    }
}
