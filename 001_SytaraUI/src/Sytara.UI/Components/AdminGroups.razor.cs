/*
 * Loads every chat with its admin summary from Panel.Api and filters the list in memory by the
 * panel's selected company and by local filter fields. The result is shown in pages of 20, with
 * single and bulk actions. Each action goes through Panel.Run, and on success Load runs again,
 * which also trims the selection to chats that still exist. The component subscribes to
 * Panel.CompanyChanged on init and unsubscribes in Dispose. A company switch resets the page and
 * the selection.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Sytara.Shared;
using Sytara.Shared.Contracts;

namespace Sytara.UI.Components;

/// <summary>Zakładka administratora: listing / edycja / usuwanie grup i kanałów (wszystkich firm).</summary>
public partial class AdminGroups : IDisposable
{
    [CascadingParameter] public AdminPanel Panel { get; set; } = null!;
    List<AdminChatSummary>? items;
    /// <summary>
    /// An empty string disables a filter. For fCalls, "off" keeps chats with calls disabled, and
    /// any other non-empty value keeps chats with video disabled.
    /// </summary>
    string q = ""; string fKind = "", fCalls = "", fShared = ""; string? fOrigin = "";
    // Wielokrotny wybór działa na wszystkich stronach – zbiór przeżywa przełączanie stron.
    readonly HashSet<string> selected = new();

    /// <summary>Etykiety filtra „autora” – stałe, nie zależą od załadowanych danych.</summary>
    static readonly IReadOnlyList<VSelect.Opt> OriginOptions = new VSelect.Opt[]
    {
        new("", "Każdy autor"),
        new("user", "Założone przez użytkowników"),
        new("admin", "Założone przez adminów"),
    };
    const int PageSize = 20;
    int page;
    string? loadError;

    bool editorOpen, editingChannel, confirmBulkDelete;
    Chat? editing, confirmDelete, addTo;
    string? drawerId, menuFor, memMenu, rotateFrom, manageId;
    (Chat c, string userId)? confirmRemove;

    /// <summary>
    /// Looked up by id on each render, so after a reload that removed the chat the drawer resolves
    /// to null.
    /// </summary>
    AdminChatSummary? Drawer => drawerId is null ? null : items?.FirstOrDefault(s => s.Chat.Id == drawerId);

    /// <summary>
    /// With no company chosen, all chats pass. Otherwise a chat passes if it belongs to that
    /// company, or if it is shared (no CompanyId) and was created there. Any non-empty fShared
    /// keeps only shared chats.
    /// </summary>
    List<AdminChatSummary> Filtered => (items ?? new()).Where(s =>
        (Panel.CompanyId is null || s.CompanyId == Panel.CompanyId
            || (s.CompanyId is null && s.CreatorCompanyId == Panel.CompanyId))   // wspólne czaty założone w wybranej firmie
        && (fOrigin == "" || (fOrigin == "admin" ? s.CreatedByAdmin : !s.CreatedByAdmin))
        && (fShared == "" || s.CompanyId is null)
        && (string.IsNullOrWhiteSpace(q) || s.Chat.Title.Contains(q, StringComparison.OrdinalIgnoreCase))
        && (fKind == "" || s.Chat.Kind.ToString() == fKind)
        && (fCalls == "" || (
            fCalls == "off" ? !s.Chat.CallsEnabled : !s.Chat.VideoEnabled))).ToList();

    /// <summary>
    /// Clamps page to the last valid index without changing the field. With 45 items the last index
    /// is 44/20 = 2, so page 5 becomes 2 and the page shows items 41–45. With none, -1/20 truncates
    /// to 0.
    /// </summary>
    List<AdminChatSummary> PageItems =>
        Filtered.Skip(Math.Min(page, Math.Max(0, (Filtered.Count - 1) / PageSize)) * PageSize).Take(PageSize).ToList();

    protected override Task OnInitializedAsync()
    {
        Panel.CompanyChanged += OnCompany;
        return Load();
    }

    /// <summary>
    /// InvokeAsync routes the re-render through the component's dispatcher, since the event is
    /// raised by the panel.
    /// </summary>
    void OnCompany() { page = 0; selected.Clear(); InvokeAsync(StateHasChanged); }
    public void Dispose() => Panel.CompanyChanged -= OnCompany;

    async Task Load()
    {
        loadError = null;
        // On failure the previous list is kept if there was one, otherwise an empty list, so the
        // view still renders.
        try { items = (await Panel.Api.AdminListChatsDetailedAsync()).ToList(); }
        catch (Exception ex) { loadError = "Nie udało się wczytać grup: " + ex.Message; items ??= new(); }
        // Odetnij zaznaczenie czatów, których już nie ma (usunięte) – inaczej pasek akcji i „usuń zaznaczone”
        // operowałyby na nieistniejących czatach.
        selected.IntersectWith((items ?? new()).Select(c => c.Chat.Id));
        StateHasChanged();
    }

    /// <summary>
    /// Remove returns false when the id was absent, in which case it is added.
    /// </summary>
    void Toggle(string id) { if (!selected.Remove(id)) selected.Add(id); }
    /// <summary>
    /// A fully selected page is deselected; a partly or unselected page is selected entirely.
    /// </summary>
    void TogglePage() { var ids = PageItems.Select(c => c.Chat.Id).ToList(); if (ids.All(selected.Contains)) selected.ExceptWith(ids); else selected.UnionWith(ids); }

    void Open(Chat? c, bool channel) { editing = c; editingChannel = channel; editorOpen = true; }

    async Task Saved(string msg) { Panel.Toast(msg); await Load(); }

    async Task Remove(Chat c, string userId)
    {
        confirmRemove = null;
        var who = Panel.Service.GetUser(userId)?.DisplayName;
        if (await Panel.Run(() => Panel.Api.AdminRemoveMemberAsync(c.Id, userId), $"Usunięto {who} z „{c.Title}” – dostęp odebrany"))
            await Load();
    }
    async Task SetAdmin(Chat c, string userId, bool admin)
    { if (await Panel.Run(() => Panel.Api.AdminSetMemberAdminAsync(c.Id, userId, admin), admin ? "Nadano uprawnienia administratora" : "Odebrano uprawnienia administratora")) await Load(); }

    async Task SetCompany(Chat c, string companyId)
    {
        // An empty company id means the chat becomes shared (null company).
        var cid = string.IsNullOrEmpty(companyId) ? null : companyId;
        if (await Panel.Run(() => Panel.Api.SetChatCompanyAsync(c.Id, cid), $"„{c.Title}” → {Panel.CompanyName(cid) ?? "wspólna"}")) await Load();
    }

    async Task BulkCompany(ChangeEventArgs e)
    {
        var v = e.Value?.ToString();
        // The "__" value returns without changing anything.
        if (v == "__") return;
        var cid = string.IsNullOrEmpty(v) ? null : v;
        int n = 0;
        // Runs one call at a time over a snapshot. Only successes are counted, yet the whole
        // selection is cleared afterwards.
        foreach (var id in selected.ToList()) if (await Panel.Run(() => Panel.Api.SetChatCompanyAsync(id, cid))) n++;
        Panel.Toast($"Przypisano {n} czatów do: {Panel.CompanyName(cid) ?? "wspólne"}");
        selected.Clear(); await Load();
    }

    async Task Delete(Chat c)
    {
        confirmDelete = null;
        if (await Panel.Run(() => Panel.Service.DeleteChatAsync(c.Id), "Usunięto: " + c.Title)) await Load();
    }
    async Task BulkDelete()
    {
        confirmBulkDelete = false;
        int n = 0;
        foreach (var id in selected.ToList()) if (await Panel.Run(() => Panel.Service.DeleteChatAsync(id))) n++;
        selected.Clear();
        Panel.Toast($"Usunięto czatów: {n}"); await Load();
    }
    async Task BulkPolicy(bool enabled)
    {
        // Works from the loaded chats, so selected ids missing from items are skipped. Both calls
        // and video are set to the same value, and the other settings are resent from the loaded
        // copy.
        var cs = (items ?? new()).Select(s => s.Chat).Where(c => selected.Contains(c.Id)).ToList();
        int n = 0;
        foreach (var c in cs)
            if (await Panel.Run(() => Panel.Api.AdminUpdateChatAsync(c.Id, c.Title, c.Description, enabled, enabled, c.MembersCanAddOthers, c.OnlyAdminsCanEditInfo))) n++;
        Panel.Toast($"{(enabled ? "Włączono" : "Wyłączono")} połączenia w czatach: {n}"); await Load();
    }

}
