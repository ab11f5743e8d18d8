/*
 * Request and response shapes shared with the client: public app info, group permissions and group
 * creation, join links and requests, read receipts, terms status, pages of disappeared messages
 * and call tokens. ApiRoutes builds REST paths with escaped segments, and DisappearModes maps
 * timer lengths to labels.
 */
namespace Sytara.Shared.Contracts;

/// <summary>Ustawienia aplikacji widoczne dla wszystkich: marka, kontakt, regulamin, linki do pobrania.</summary>
public sealed class AppInfo
{
    public string? AppName { get; set; }
    public string? ServerVersion { get; init; }
    public string? LoginBanner { get; set; }
    public string? ContactEmail { get; set; }
    public string? ContactPhone { get; set; }
    public string? TermsUrl { get; set; }
    public string? TermsText { get; set; }
    public string? PrivacyUrl { get; set; }
    public string? PrivacyText { get; set; }
    public string? DownloadWindowsUrl { get; set; }
    public string? DownloadMacUrl { get; set; }
    public string? DownloadAndroidUrl { get; set; }
    public string? DownloadIosUrl { get; set; }
    public bool RequireTermsAcceptance { get; set; }
    public bool ReadReceiptsEnforced { get; set; }

    /// <summary>
    /// MemberwiseClone makes a shallow copy. Every property is a string or a bool, so the copy can
    /// be edited without affecting the original, and the init-only ServerVersion is copied as well.
    /// </summary>
    public AppInfo Clone() => (AppInfo)MemberwiseClone();
}

/// <summary>Uprawnienia członków grupy.</summary>
public sealed class GroupPermissions
{
    /// <summary>
    /// Defaults for a new group: members can send and add others, but cannot edit settings or share
    /// invite links, and new members need no approval.
    /// </summary>
    public bool MembersCanSend { get; set; } = true;
    public bool MembersCanEditSettings { get; set; }
    public bool MembersCanAddOthers { get; set; } = true;
    public bool MembersCanInviteLink { get; set; }
    public bool ApproveNewMembers { get; set; }

    /// <summary>
    /// Copies the chat's flags one for one, except the edit setting, which is inverted. For
    /// example, OnlyAdminsCanEditInfo true gives MembersCanEditSettings false.
    /// </summary>
    public static GroupPermissions From(Chat c) => new()
    {
        MembersCanSend = c.MembersCanSend,
        MembersCanEditSettings = !c.OnlyAdminsCanEditInfo,
        MembersCanAddOthers = c.MembersCanAddOthers,
        MembersCanInviteLink = c.MembersCanInviteLink,
        ApproveNewMembers = c.ApproveNewMembers
    };
}

/// <summary>Nowa grupa z panelu tworzenia.</summary>
public sealed class NewGroupRequest
{
    public string Title { get; init; } = "";
    public string? Description { get; init; }
    public string? AvatarUrl { get; init; }
    public List<string> MemberIds { get; init; } = [];
    public int DisappearSeconds { get; init; }
    public GroupPermissions? Permissions { get; init; }
}

/// <summary>Wynik wejścia przez link: "joined", "member" albo "pending".</summary>
public sealed class JoinLinkResult
{
    public string? ChatId { get; set; }
    public string? Title { get; init; }
    public string Status { get; init; } = "";
}

/// <summary>Prośba o dołączenie do grupy.</summary>
public sealed class JoinRequestInfo
{
    public string Id { get; init; } = "";
    public string UserId { get; init; } = "";
    public DateTimeOffset At { get; init; }
}

/// <summary>
/// Records one user and the time of their receipt.
/// </summary>
public sealed record ReceiptEntry(string UserId, DateTimeOffset At);

/// <summary>Stan akceptacji regulaminu.</summary>
public sealed record TermsStatus(bool Required, DateTimeOffset? AcceptedAt);

/// <summary>Strona wiadomości, które zniknęły (widok administratora).</summary>
public sealed class DisappearedPage
{
    /// <summary>
    /// Items holds one page; HasMore and Total describe the full result rather than this page.
    /// </summary>
    public List<Message> Items { get; init; } = [];
    public bool HasMore { get; init; }
    public int Total { get; init; }
}

public sealed class LiveKitTokenResponse
{
    public string Url { get; init; } = "";
    public string Token { get; init; } = "";
}

/// <summary>Ścieżki REST poza trasami modelu organizacyjnego.</summary>
public static class ApiRoutes
{
    /// <summary>
    /// Each id or token is escaped as a single path segment, so it cannot add extra segments. For
    /// example, InviteReg("a/b") yields "api/invites/a%2Fb/register".
    /// </summary>
    public static string Import(string chatId) => "api/admin/chats/" + Uri.EscapeDataString(chatId) + "/import";
    public static string Invite(string token) => "api/invites/" + Uri.EscapeDataString(token);
    public static string InviteCode(string token) => Invite(token) + "/request-code";
    public static string InviteReg(string token) => Invite(token) + "/register";
}

/// <summary>Tryby znikających wiadomości.</summary>
public static class DisappearModes
{
    public static IEnumerable<(int Seconds, string Label)> Options { get; } =
    [
        (0, "Wyłączone"),
        (86400, "24 godziny"),
        (7 * 86400, "7 dni"),
        (90 * 86400, "90 dni")
    ];

    /// <summary>
    /// A miss in the table returns the default tuple, whose null Label triggers the fallback. Whole
    /// days are checked before hours: 172800 gives "2 dni", 7200 gives "2 godz." and 90 gives "90
    /// s", while 0 is found in the table as "Wyłączone".
    /// </summary>
    public static string Label(int seconds) =>
        Options.FirstOrDefault(o => o.Seconds == seconds).Label
        ?? (seconds % 86400 == 0 ? $"{seconds / 86400} dni"
            : seconds % 3600 == 0 ? $"{seconds / 3600} godz."
            : $"{seconds} s");
}
