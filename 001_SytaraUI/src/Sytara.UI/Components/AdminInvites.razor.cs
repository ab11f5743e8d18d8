/*
 * Backs an admin view that lists, filters, creates, revokes and copies invite links. The cascading
 * panel supplies the API client, wraps each call in Panel.Run and shows toasts. Initialization
 * loads chats for group selection before loading invites, and a successful create or revoke
 * reloads the list.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Sytara.Shared;

namespace Sytara.UI.Components;

public partial class AdminInvites
{
    [CascadingParameter] public AdminPanel Panel { get; set; } = default!;
    [Inject] private IJSRuntime Js { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;

    private List<Invite>? invites;
    private List<Chat> groups = new();
    private bool creating;
    private string inviteCompany = "";
    private string expiry = "7";
    private bool autoApprove;
    private int maxUses;
    private UserRole role = UserRole.Employee;
    private string dept = "";
    private string fStatus = "active";
    private readonly HashSet<string> groupIds = new();
    private Invite? created;

    /// <summary>
    /// An empty fStatus keeps every invite, "active" keeps only those whose Status is "Aktywne",
    /// and any other value keeps the rest.
    /// </summary>
    private List<Invite> Filtered => (invites ?? new()).Where(i => fStatus == ""
        || (fStatus == "active") == (Status(i) == "Aktywne")).ToList();

    /// <summary>
    /// Checks run in order, so revoked beats expired and expired beats used up. MaxUses 0 means no
    /// limit; with MaxUses 3 and Uses 3 the invite counts as used.
    /// </summary>
    private static string Status(Invite i)
    {
        if (i.Revoked) return "Unieważnione";
        if (i.ExpiresAt is { } d && d < DateTimeOffset.UtcNow) return "Wygasło";
        if (i.MaxUses > 0 && i.Uses >= i.MaxUses) return "Wykorzystane";
        return "Aktywne";
    }

    private string Link(Invite i) => Services.PublicLinks.Invite(Nav, Panel.Api?.BaseUrl, i.Token);

    protected override async Task OnInitializedAsync()
    {
        await Panel.Run(async () => groups = [.. await Panel.Api!.AdminListChatsAsync()]);
        await Load();
    }

    private async Task Load()
    {
        await Panel.Run(async () => invites = [.. await Panel.Api!.ListInvitesAsync()]);
        // Keeps the list non-null when the call fails.
        invites ??= new();
    }

    private async Task Create()
    {
        // An expiry of "0" sends no expiry date; "7" sends now plus seven days. A negative maxUses
        // is sent as 0, and a blank department or company is sent as null.
        var days = int.Parse(expiry);
        var req = new Shared.Contracts.CreateInviteRequest(
            days == 0 ? null : DateTimeOffset.UtcNow.AddDays(days), Math.Max(0, maxUses),
            role, string.IsNullOrWhiteSpace(dept) ? null : dept.Trim(), [.. groupIds], autoApprove,
            inviteCompany == "" ? null : inviteCompany);
        Invite? inv = null;
        // The form resets only when the call succeeds and returns an invite.
        if (await Panel.Run(async () => inv = await Panel.Api!.CreateInviteAsync(req)) && inv != null)
        {
            created = inv;
            creating = false;
            groupIds.Clear();
            await Load();
        }
    }

    private async Task Revoke(Invite i)
    {
        if (await Panel.Run(() => Panel.Api!.RevokeInviteAsync(i.Id), "Unieważniono zaproszenie"))
            await Load();
    }

    private async Task Copy(Invite i)
    {
        try
        {
            await Js.InvokeVoidAsync("navigator.clipboard.writeText", Link(i));
            Panel.Toast("Skopiowano link zaproszenia");
        }
        catch { Panel.Toast("Nie udało się skopiować – zaznacz link ręcznie", true); }
    }
}
