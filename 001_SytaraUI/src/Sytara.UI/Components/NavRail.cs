/*
 * Renders the vertical section bar from the fixed Items table, with a badge on sections that have
 * a pending count. The Admin entry is skipped unless the current user's role is Admin. Clicking an
 * entry asks UiState to show that section, and the highlight follows UiState.Section. When signed
 * in, an avatar button at the bottom opens the Profile left panel. Changes in either the chat
 * service or UiState trigger a re-render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Sytara.Shared;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

/// <summary>Pionowy pasek sekcji aplikacji z licznikami nieprzeczytanych; na dole własny awatar (profil).</summary>
public class NavRail : ComponentBase, IDisposable
{
    [Inject] private UiState Ui { get; set; } = default!;
    [Inject] private IChatService Chat { get; set; } = default!;

    /// <summary>
    /// Table order is the on-screen order. A new section needs a row here and, if it should show a
    /// count, a case in Badge.
    /// </summary>
    private static readonly (NavSection Section, string Icon, string Label)[] Items =
    [
        (NavSection.Chats, "chat", "Rozmowy"),
        (NavSection.Channels, "channel", "Kanały"),
        (NavSection.Lists, "folder", "Listy"),
        (NavSection.Contacts, "users", "Kontakty"),
        (NavSection.Activity, "bell", "Aktywność"),
        (NavSection.Calls, "calls", "Połączenia"),
        (NavSection.Admin, "shield", "Administracja"),
        (NavSection.Settings, "settings", "Ustawienia"),
    ];

    private bool IsAdmin => Chat.CurrentUser?.Role == UserRole.Admin;

    /// <summary>
    /// The Chats badge counts conversations, not messages. Three unarchived chats with 5, 0 and 12
    /// unread, the middle one marked unread, give 3. Sections other than the three listed get 0, so
    /// they never show a badge.
    /// </summary>
    private int Badge(NavSection s) => s switch
    {
        NavSection.Chats => Chat.Chats.Count(c => !c.Archived && (c.Unread > 0 || c.MarkedUnread)),
        NavSection.Activity => Chat.ActivityUnread,
        NavSection.Admin => Chat.PendingUsersCount,
        _ => 0,
    };

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "nav");
        b.AddAttribute(1, "class", "nav-rail");
        b.AddAttribute(2, "aria-label", "Sekcje");
        foreach (var (section, icon, label) in Items)
        {
            if (section == NavSection.Admin && !IsAdmin) continue;
            var n = Badge(section);
            b.OpenElement(3, "button");
            // Keying by section keeps buttons matched when the Admin entry appears or disappears.
            b.SetKey(section);
            b.AddAttribute(4, "class", "nav-item " + (Ui.Section == section ? "active" : ""));
            b.AddAttribute(5, "title", label);
            b.AddAttribute(6, "aria-label", label);
            b.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Ui.ShowSection(section)));
            b.OpenComponent<Icon>(8);
            b.AddComponentParameter(9, "Name", icon);
            b.AddComponentParameter(10, "Size", 24);
            b.CloseComponent();
            if (n > 0)
            {
                b.OpenElement(11, "span");
                b.AddAttribute(12, "class", "v-badge");
                // Counts above 99 are capped in the text, so 150 shows as "99+".
                b.AddContent(13, n > 99 ? "99+" : n.ToString());
                b.CloseElement();
            }
            b.CloseElement();
        }
        if (Chat.IsSignedIn)
        {
            b.OpenElement(14, "button");
            // The profile button is highlighted whenever the left panel is Profile, independently
            // of which section button is active.
            b.AddAttribute(15, "class", "nav-me " + (Ui.LeftPanel == LeftPanel.Profile ? "active" : ""));
            b.AddAttribute(16, "title", "Profil");
            b.AddAttribute(17, "aria-label", "Profil");
            b.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenProfile));
            b.OpenComponent<Avatar>(19);
            b.AddComponentParameter(20, "User", Chat.CurrentUser);
            b.AddComponentParameter(21, "Size", 36);
            b.CloseComponent();
            b.CloseElement();
        }
        b.CloseElement();
    }

    /// <summary>
    /// Selects the Chats section first and then the Profile left panel.
    /// </summary>
    private void OpenProfile() { Ui.ShowSection(NavSection.Chats); Ui.ShowLeft(LeftPanel.Profile); }

    protected override void OnInitialized() { Chat.Changed += OnChanged; Ui.Changed += OnChanged; }
    private void OnChanged() => InvokeAsync(StateHasChanged);
    public void Dispose() { Chat.Changed -= OnChanged; Ui.Changed -= OnChanged; }
}
