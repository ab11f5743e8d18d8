/*
 * Admin component for companies and their Microsoft 365 tenants. It lists companies and
 * per-company active user counts read from Panel.Service, while every change goes through
 * Panel.Api and is followed by Load. It covers create/edit dialogs, bulk assignment or moving of
 * users between companies, and linking, checking, syncing or creating companies from a tenant. One
 * busy flag and one error field are shared by every dialog. Consent badges come from the status
 * dictionary keyed by company id, and the M365 overview is fetched lazily and refreshed after
 * linking.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Sytara.Shared;
using Sytara.Shared.Contracts;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

/// <summary>Firmy (spółki) i ich tenanty Microsoft 365.</summary>
public partial class AdminCompanies : ComponentBase
{
    [CascadingParameter] public AdminPanel Panel { get; set; } = default!;

    bool loading = true, busy, moveOpen;
    string? loadError, error;
    Company? editing;                       // null = brak dialogu; .Id == "" → tworzenie
    /// <summary>
    /// New companies get a colour picked from this list in Edit.
    /// </summary>
    static readonly string[] Palette = ["#0B192C", "#1E3E62", "#0F766E", "#16A34A", "#CA8A04", "#EA580C", "#DC2626", "#9333EA", "#6F8FD6", "#475569"];

    IReadOnlyList<Company> Companies => Panel.Service.Companies;
    /// <summary>
    /// Only active users are counted; users with a null CompanyId fall under NoCompany instead.
    /// </summary>
    int UsersOf(string id) => Panel.Service.Users.Count(u => u.IsActive && u.CompanyId == id);
    int NoCompany => Panel.Service.Users.Count(u => u.IsActive && u.CompanyId == null);

    static string Initials(Company c)
    {
        // Without a ShortName, the first letters of up to two words are used, so "Acme Polska
        // Holding" gives "AP". A ShortName "abcd" is upper-cased and cut to three characters,
        // "ABC". An empty result gives "?".
        var s = c.ShortName ?? string.Concat(c.Name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(w => w[0]));
        var t = s.ToUpperInvariant();
        return t.Length == 0 ? "?" : t[..Math.Min(3, t.Length)];
    }

    /// <summary>
    /// Strings of up to 13 characters pass unchanged; a 20-character id becomes its first 8
    /// characters plus an ellipsis.
    /// </summary>
    static string Short(string s) => s.Length <= 13 ? s : s[..8] + "…";

    // ── Tenant Microsoft 365 firmy ──────────────────────────────────────
    // companyId → status (odczyt do wyświetlania w przeglądzie)
    readonly Dictionary<string, M365TenantStatus> status = [];
    M365Overview? overview;
    Company? tenantFor;                     // otwarty dialog tenanta
    string tenantInput = "";                // wpisany identyfikator
    [Inject] IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// Null until the overview has loaded or when it lists no tenant for this company id.
    /// </summary>
    string? ConsentUrlFor(Company c) => overview?.Tenants.FirstOrDefault(t => t.CompanyId == c.Id)?.ConsentUrl;

    protected override async Task OnInitializedAsync()
    {
        await Load();
        // Not awaited, so the page renders after Load while the checks run; CheckAllTenants
        // triggers its own re-renders.
        _ = CheckAllTenants();
    }

    async Task Load()
    {
        loading = true; loadError = null;
        // The returned list is not read here; the view reads Companies from Panel.Service.
        try { await Panel.Api.ListCompaniesAsync(); }
        catch (Exception e) { loadError = "Nie udało się wczytać firm: " + e.Message; }
        loading = false;
    }

    /// <summary>
    /// For null, a blank company with Id "" is built, and its colour comes from the company count
    /// modulo the palette size: 12 companies gives index 2, "#0F766E". Otherwise a copy is edited,
    /// so cancelling leaves the listed company untouched.
    /// </summary>
    void Edit(Company? c) => (editing,error) = c is null
        ? (new Company { Id = "", Name = "", Color = Palette[Companies.Count % Palette.Length] }, (string?)null)
        : (new Company { Id = c.Id, Name = c.Name, ShortName = c.ShortName, Color = c.Color, Domain = c.Domain, EntraTenantId = c.EntraTenantId, IsActive = c.IsActive }, null);

    async Task Save()
    {
        if (editing is null) return;
        busy = true; error = null;
        try
        {
            // An empty Id selects create. Only AdminOperationException is shown in the dialog, and
            // the finally block clears busy in every case.
            if (editing.Id == "") await Panel.Api.CreateCompanyAsync(editing);
            else await Panel.Api.UpdateCompanyAsync(editing);
            // Runs before editing is cleared, so the create-or-save message still sees the Id.
            Panel.Toast(editing.Id == "" ? "Dodano firmę: " + editing.Name : "Zapisano firmę");
            editing = null;
            await Load();
        }
        catch (AdminOperationException e) { error = e.Message; }
        finally { busy = false; }
    }

    // ── Zbiorcze przypisanie pracowników do firmy ───────────────────────
    string mq = "", mFrom = "*", mTo = "";
    readonly HashSet<string> mPicked = [];

    /// <summary>
    /// mFrom "*" means any company and "" means no company, since a null CompanyId is compared as
    /// "".
    /// </summary>
    IEnumerable<SytaraUser> MoveCandidates =>
        Panel.Service.Users.Where(u => u.IsActive && (mFrom == "*" || (u.CompanyId ?? "") == mFrom)
                                  && (string.IsNullOrWhiteSpace(mq) || u.DisplayName.Contains(mq, StringComparison.OrdinalIgnoreCase))).OrderBy(u => u.DisplayName);

    IReadOnlyList<VSelect.Opt> FromOpts => new[] { new VSelect.Opt("*", "Z każdej firmy"), new VSelect.Opt("", "Bez firmy") }
        .Concat(Companies.Select(c => new VSelect.Opt(c.Id, c.Name, c.Color))).ToList();
    IReadOnlyList<VSelect.Opt> ToOpts => new[] { new VSelect.Opt("", "— bez firmy —") }.Concat(Companies.Select(c => new VSelect.Opt(c.Id, c.Name, c.Color))).ToList();

    /// <summary>Dodaje wybranych pracowników do kolejnej spółki – zostają w dotychczasowych (holding).</summary>
    async Task AddToCompany()
    {
        if (mTo == "") return;
        busy = true; int n = 0;
        // The assignment runs inside Panel.Run, and the toast with the returned count appears only
        // when Run reports success.
        if (await Panel.Run(async () => { n = await Panel.Api.AdminAssignCompanyAsync(mPicked.ToList(), mTo, true); }))
            Panel.Toast($"Dodano spółkę {Panel.CompanyName(mTo)}: {n} os.");
        // The selection is cleared and the dialog closed even when the call failed.
        mPicked.Clear(); moveOpen = false; busy = false;
        await Load();
    }

    async Task Move()
    {
        busy = true;
        // An empty target means removing users from their company.
        var to = mTo == "" ? null : mTo;
        int ok = 0;
        // One call per user over a snapshot of the selection; failed calls are not counted in the
        // toast.
        foreach (var id in mPicked.ToList())
            if (await Panel.Run(() => Panel.Api.SetUserCompanyAsync(id, to))) ok++;
        Panel.Toast($"Przeniesiono {ok} os. do: {Panel.CompanyName(to) ?? "bez firmy"}");
        mPicked.Clear(); moveOpen = false; busy = false;
        await Load();
    }

    /// <summary>Sprawdza status zgody dla wszystkich powiązanych tenantów (do przeglądu kart).</summary>
    async Task CheckAllTenants()
    {
        if (Panel.Api is null) return;
        try { overview = await Panel.Api.GetM365OverviewAsync(); }
        catch { return; }                       // brak przeglądu – karty bez odznaki
        // When M365 is not configured, the view re-renders once and no per-company checks are
        // made.
        if (!overview.Configured) { await InvokeAsync(StateHasChanged); return; }
        foreach (var c in Companies.Where(c => c.EntraTenantId != null).ToList())
        {
            try { status[c.Id] = await Panel.Api.CheckM365TenantAsync(c.Id); }
            catch { /* brak odznaki dla tej firmy */ }
            // Re-rendering after each company lets the badges appear one by one.
            await InvokeAsync(StateHasChanged);
        }
    }

    async Task OpenTenant(Company c)
    {
        tenantFor = c;
        tenantInput = c.EntraTenantId ?? c.Domain ?? "";
        error = null; syncMsg = null;
        // Fetched only when no overview is cached yet; a failure leaves it null.
        if (overview is null) try { overview = await Panel.Api.GetM365OverviewAsync(); } catch { }
    }

    async Task Check(string id)
    {
        busy = true; error = null;
        try { status[id] = await Panel.Api.CheckM365TenantAsync(id); }
        catch (AdminOperationException e) { error = e.Message; }
        busy = false;
    }

    Task LinkTenant() => DoLink(tenantInput);
    Task UnlinkTenant() => DoLink(null);

    async Task DoLink(string? input)
    {
        if (tenantFor is null) return;
        busy = true; error = null;
        try
        {
            var r = await Panel.Api.LinkCompanyTenantAsync(tenantFor.Id, input);
            // The old status is dropped before a new check. It is set again only when a tenant is
            // still linked and M365 is configured, so unlinking leaves no badge.
            status.Remove(r.Id);
            tenantFor = r; tenantInput = r.EntraTenantId ?? "";
            Panel.Toast(r.EntraTenantId is null ? "Odłączono tenant" : "Powiązano tenant Microsoft 365");
            // sprawdź od razu, czy aplikacja działa dla tego tenanta
            try { overview = await Panel.Api.GetM365OverviewAsync(); }
            catch { }
            // A failure of this check falls into the AdminOperationException handler below, after
            // the link itself has succeeded.
            if (r.EntraTenantId is not null && overview is { Configured: true })
                status[r.Id] = await Panel.Api.CheckM365TenantAsync(r.Id);
        }
        catch (AdminOperationException e) { error = e.Message; }
        busy = false;
    }

    async Task Sync()
    {
        if (tenantFor is null) return;
        busy = true; error = null; syncMsg = null;
        try
        {
            // syncName and syncUsers choose what the server pulls from the tenant; both start
            // false.
            var r = await Panel.Api.SyncCompanyFromTenantAsync(tenantFor.Id, syncName, syncUsers);
            syncMsg = r.Message;
            if (r.Company is not null) tenantFor = r.Company;
            // A failed sync shows the server message as an error toast, and syncMsg keeps it in
            // the dialog.
            Panel.Toast(r.Ok ? "Zsynchronizowano z Microsoft 365" : r.Message, !r.Ok);
        }
        catch (AdminOperationException e) { error = e.Message; }
        busy = false;
    }

    async Task Copy(string text)
    {
        try { await JS.InvokeVoidAsync("navigator.clipboard.writeText", text); Panel.Toast("Skopiowano link zgody"); }
        catch { Panel.Toast("Nie udało się skopiować", true); }
    }

    // ── Dodanie firmy z tenanta Microsoft 365 ───────────────────────────
    bool addTenantOpen;
    string addInput = "", addName = "";
    bool syncName, syncUsers = false;
    string? syncMsg;
    Sytara.Shared.Contracts.M365TenantInfo? resolved;

    /// <summary>
    /// Clears the previous input, name, resolved tenant and error each time the dialog opens.
    /// </summary>
    void OpenAddTenant() { addTenantOpen = true; addInput = addName = ""; resolved = null; error = null; }

    async Task Resolve()
    {
        busy = true; error = null; resolved = null;
        try { resolved = await Panel.Api.ResolveM365TenantAsync(addInput); }
        catch (AdminOperationException e) { error = e.Message; }
        busy = false;
    }

    async Task CreateFromTenant()
    {
        busy = true; error = null;
        try
        {
            // A blank name is sent as null.
            var c = await Panel.Api.CreateCompanyFromTenantAsync(addInput, string.IsNullOrWhiteSpace(addName) ? null : addName);
            Panel.Toast("Dodano firmę: " + c.Name);
            addTenantOpen = false;
            await Load();
            // Reloads, then re-runs the tenant checks so the new company gets its badge.
            _ = CheckAllTenants();
        }
        catch (AdminOperationException e) { error = e.Message; }
        busy = false;
    }
}
