/*
 * Blazor component logic that loads the contact directory from the chat service, narrows and sorts
 * it for display, and can start a directory sync. OnInitializedAsync subscribes to Chat.Changed
 * and then calls Load, which fills _all and _groupPeers. Visible rebuilds the shown list from
 * _query, _filter and _companyId each time it is called. Sync asks the service to synchronise one
 * company and then reloads. Dispose removes the handler added at initialisation.
 */
using Microsoft.AspNetCore.Components;
using Sytara.Shared;
using Sytara.Shared.Contracts;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

/// <summary>
/// Skrzynka kontaktowa – katalog użytkowników firmy (synchronizowany z Microsoft 365), z wyszukiwaniem,
/// filtrami i przejściem do rozmowy.
/// </summary>
public partial class ContactsPanel : IDisposable
{
    [Inject] private UiState Ui { get; set; } = null!;
    [Inject] private IChatService Chat { get; set; } = null!;
    [Inject] private AccountManager Accounts { get; set; } = null!;

    /// <summary>
    /// Keys must match the switch arms in Visible. An unknown key falls through to the default arm
    /// and shows everyone.
    /// </summary>
    private static readonly (string Key, string Label)[] Filters =
    [
        ("all", "Wszyscy"),
        ("company", "Moja firma"),
        ("groups", "Z moich grup"),
        ("ms", "Microsoft 365"),
    ];

    private string _query = "";
    // Filtry: kryterium + (opcjonalnie) firma.
    private string _filter = "all";                  // all · company · groups · ms
    /// <summary>
    /// Visible skips the company restriction while this is empty.
    /// </summary>
    private string _companyId = "";                  // "" = wszystkie firmy
    private List<ContactInfo> _all = [];
    private bool _loading = true;
    /// <summary>Identyfikatory użytkowników, z którymi jestem w grupach (poza mną).</summary>
    private HashSet<string> _groupPeers = [];

    private bool _syncing;
    private bool _syncErr;
    private string? _syncMsg;
    private ContactInfo? _open;

    private bool IsAdmin => Chat.CurrentUser?.Role == UserRole.Admin;

    /// <summary>Lista firm występujących w katalogu (do wyboru w filtrze, admin).</summary>
    private List<(string Id, string Name)> CompanyOptions =>
        _all.Where(c => c.CompanyId != null)
            .GroupBy(c => c.CompanyId!)
            .Select(g => (g.Key, g.First().CompanyName ?? g.Key))
            .OrderBy(x => x.Item2).ToList();

    protected override async Task OnInitializedAsync()
    {
        Chat.Changed += Refresh;
        await Load();
    }

    private async Task Load()
    {
        _loading = true;
        // If the fetch throws, _all keeps its previous contents and the error is shown through the
        // sync message fields.
        try { _all = (await Chat.GetContactsAsync()).ToList(); }
        catch (Exception ex) { _syncMsg = $"Nie udało się wczytać kontaktów: {ex.Message}"; _syncErr = true; }
        var me = Chat.CurrentUser?.Id;
        // Built from every non-direct chat, whether or not the contact fetch succeeded. The
        // current user is excluded, and the set collapses duplicate members.
        _groupPeers = Chat.Chats.Where(c => c.Kind != ChatKind.Direct).SelectMany(c => c.MemberIds).Where(id => id != me).ToHashSet();
        _loading = false;
    }

    private IEnumerable<ContactInfo> Visible()
    {
        var q = _query.Trim();
        var myCo = Chat.CurrentUser?.CompanyId;
        // The filters apply in this order: the criterion, then the company, then the text query.
        var list = _all.Where(c => _filter switch
        {
            "company" => myCo != null && c.CompanyId == myCo,
            "groups" => c.UserId != null && _groupPeers.Contains(c.UserId),
            "ms" => c.Source == "microsoft",
            _ => true
        });
        if (_companyId.Length > 0) list = list.Where(c => c.CompanyId == _companyId);
        if (q.Length > 0)
            list = list.Where(c =>
                c.DisplayName.Contains(q, StringComparison.CurrentCultureIgnoreCase) ||
                (c.Department?.Contains(q, StringComparison.CurrentCultureIgnoreCase) ?? false) ||
                (c.JobTitle?.Contains(q, StringComparison.CurrentCultureIgnoreCase) ?? false) ||
                (c.Mail?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (Digits(c.MobilePhone).Contains(Digits(q)) && Digits(q).Length >= 3));
        // Uses a case-insensitive Polish culture comparer, so Polish letters sort in their
        // alphabetical positions.
        return list.OrderBy(c => c.DisplayName, StringComparer.Create(new System.Globalization.CultureInfo("pl-PL"), true));
    }

    /// <summary>Same cyfry z tekstu (np. numeru telefonu).</summary>
    private static string Digits(string? s) => new(s?.Where(char.IsDigit).ToArray() ?? []);

    /// <summary>
    /// Example: "ewa" gives "E", while "3M" and "" give "#".
    /// </summary>
    private static string Letter(string n)
        => n.Length > 0 && char.IsLetter(n[0]) ? char.ToUpper(n[0]).ToString() : "#";

    /// <summary>
    /// Blank parts are skipped, so a contact with only a title and a company gives "title ·
    /// company".
    /// </summary>
    private static string Sub(ContactInfo c)
        => string.Join(" · ", new[] { c.JobTitle, c.Department, c.CompanyName }.Where(s => !string.IsNullOrWhiteSpace(s)));

    /// <summary>Awatar kontaktu nieprzypisanego do logowania – podgląd, bez presence.</summary>
    internal static SytaraUser Fake(ContactInfo c) => new()
    {
        Id = "x-" + c.Id, Phone = c.MobilePhone ?? "", DisplayName = c.DisplayName,
        AvatarColor = c.AvatarColor ?? "#5B6B7F",
        AvatarUrl = c.AvatarUrl,
        Presence = Presence.Offline,
    };

    private async Task Sync()
    {
        // Uses the selected company first, then the user's own company, then the first listed
        // company. With no companies at all, FirstOrDefault yields a default tuple whose Id is
        // null.
        var co = _companyId.Length > 0 ? _companyId : (Chat.CurrentUser?.CompanyId ?? CompanyOptions.FirstOrDefault().Id);
        if (co == null) { _syncMsg = "Brak firmy do synchronizacji."; _syncErr = true; return; }
        _syncing = true; _syncMsg = null;
        try
        {
            var r = await Chat.SyncDirectoryAsync(co);
            if (r is null) { _syncMsg = "Synchronizacja niedostępna w tym trybie."; _syncErr = true; }
            else if (r.Error != null) { _syncMsg = r.Error; _syncErr = true; }
            else { _syncMsg = $"Zsynchronizowano: dodano {r.Added}, zaktualizowano {r.Updated}, dezaktywowano {r.Deactivated}, powiązano {r.Linked}."; _syncErr = false; }
            // Runs after any result that didn't throw, including a reported error. A failed reload
            // replaces the sync message.
            await Load();
        }
        catch (Exception ex) { _syncMsg = ex.Message; _syncErr = true; }
        finally { _syncing = false; }
    }

    /// <summary>
    /// InvokeAsync marshals the re-render onto the component's dispatcher whatever thread raises
    /// Changed.
    /// </summary>
    private void Refresh() => InvokeAsync(StateHasChanged);
    public void Dispose() => Chat.Changed -= Refresh;
}
