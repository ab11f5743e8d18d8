/*
 * Builds the display data for an admin summary of a group or channel: a lead sentence about its
 * creator, a sorted list of admin names and a fixed list of permission flags. Every property
 * recomputes from S on each read, and NameOf turns admin ids into names.
 */
using Microsoft.AspNetCore.Components;
using Sytara.Shared.Contracts;

namespace Sytara.UI.Components;

public partial class AdminGroupInfo
{
    [Parameter, EditorRequired] public AdminChatSummary S { get; set; } = default!;
    [Parameter, EditorRequired] public Func<string, string> NameOf { get; set; } = default!;

    private string Kind => S.Chat.Kind == Shared.ChatKind.Channel ? "kanał" : "grupę";
    private string Lead
    {
        get
        {
            // Without a creator name, the lead falls back to unknown-author text and ignores the
            // other creator fields.
            if (S.CreatedByName is null) return $"Autor nieznany – {Kind} „{S.Chat.Title}”.";
            var co = S.CreatorCompanyName is { } c ? " z firmy " + c : "";
            var adm = S.CreatedByAdmin ? " (administrator)" : "";
            // When the creator isn't known, the named person is shown as the oldest admin and
            // likely author, and the admin marker is dropped.
            return S.CreatorKnown
                ? $"{S.CreatedByName}{adm}{co} założył(a) {Kind} „{S.Chat.Title}”."
                : $"{S.CreatedByName}{co} – najstarszy administrator {(S.Chat.Kind == Shared.ChatKind.Channel ? "kanału" : "grupy")} (prawdopodobny autor).";
        }
    }
    /// <summary>
    /// A null name from NameOf falls back to the raw id, so every admin still appears in the list.
    /// </summary>
    private List<string> AdminNames => S.Chat.AdminIds
        .Select(id => NameOf(id) ?? id).OrderBy(x => x).ToList();

    private IEnumerable<(string Name, bool On)> Perms
    {
        get
        {
            var c = S.Chat;
            yield return ("Członkowie wysyłają wiadomości", c.MembersCanSend);
            yield return ("Członkowie dodają innych", c.MembersCanAddOthers);
            // The flag is inverted so that each entry reads as something members may do.
            yield return ("Członkowie edytują informacje", !c.OnlyAdminsCanEditInfo);
            yield return ("Członkowie zapraszają linkiem", c.MembersCanInviteLink);
            yield return ("Zatwierdzanie nowych członków", c.ApproveNewMembers);
            yield return ("Połączenia głosowe", c.CallsEnabled);
            // Video shows as on only when calls are enabled as well, whatever VideoEnabled holds.
            yield return ("Wideorozmowy", c.CallsEnabled && c.VideoEnabled);
        }
    }
}
