namespace Sytara.UI.Services;

/// <summary>Описание блокировки доступа: код (account_blocked), причина, организация и контакты.</summary>
public sealed record AccessBlockInfo(string Code, string Message, string OrgName, string Contact)
{
    /// <summary>
    /// Exact, case-sensitive match; any other code counts as not blocked.
    /// </summary>
    public bool IsBlocked => Code == "account_blocked";
}
