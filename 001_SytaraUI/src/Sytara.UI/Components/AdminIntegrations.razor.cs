/*
 * Loads the Microsoft 365 overview and the integrations overview from the admin panel's API, then
 * checks each linked tenant one at a time. Results are kept in fields that the markup reads: the
 * overview and its error, the integrations overview and its error, one status per company, and the
 * set of companies being checked. API failures of type AdminOperationException are stored as
 * messages and do not propagate.
 */
using Microsoft.AspNetCore.Components;
using Sytara.Shared.Contracts;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

public partial class AdminIntegrations
{
    [CascadingParameter] public AdminPanel? Panel { get; set; }

    private M365Overview? overview;
    private string? error;
    private bool busy;
    private IntegrationsOverview? integ;
    private string? integError;
    /// <summary>
    /// Holds the latest check result for each company id; a failed check is stored here as a status
    /// carrying the error, so failures and successes are shown the same way.
    /// </summary>
    private readonly Dictionary<string, M365TenantStatus> checks = new();
    /// <summary>
    /// Company ids whose check request is still running; each id is added before the call and
    /// removed after it.
    /// </summary>
    private readonly HashSet<string> checking = new();

    protected override Task OnInitializedAsync() => Load();

    /// <summary>
    /// The first two labels are always included, and Directory.Read.All satisfies both the
    /// directory test and the organization test; for example, roles {Directory.Read.All,
    /// Calendars.Read} give six labels: two base, directory, company profile, read-only calendar
    /// and missing presence.
    /// </summary>
    private static string TeamsFeatures(M365TenantStatus s)
    {
        var f = new List<string> { "logowanie", "czat/połączenie/spotkanie z karty kontaktu" };
        if (s.Roles.Contains("User.Read.All") || s.Roles.Contains("Directory.Read.All")) f.Add("katalog pracowników");
        else f.Add("brak User.Read.All (katalog)");
        if (s.Roles.Contains("Organization.Read.All") || s.Roles.Contains("Directory.Read.All")) f.Add("profil spółki");
        f.Add(s.Roles.Contains("Calendars.ReadWrite") ? "kalendarz Outlook"
            : s.Roles.Contains("Calendars.Read") ? "zajętość Outlook (bez zapisu wydarzeń)" : "brak Calendars.ReadWrite");
        f.Add(s.Roles.Contains("Presence.Read.All") ? "obecność Teams" : "brak Presence.Read.All");
        return string.Join(", ", f);
    }

    private async Task Load()
    {
        // With no API, only the error is set and the integrations and tenant checks are skipped
        // too.
        if (Panel.Api is null) { error = "Integracje są dostępne tylko po połączeniu z serwerem organizacji."; return; }
        busy = true; error = null;
        try { overview = await Panel.Api.GetM365OverviewAsync(); }
        catch (AdminOperationException ex) { error = ex.Message; }
        busy = false;
        await LoadIntegrations();

        // Tenants without a TenantId are skipped, and checks are awaited one after another rather
        // than in parallel.
        if (overview is { Configured: true })
            foreach (var t in overview.Tenants.Where(t => t.TenantId != null).ToList())
                await Check(t.CompanyId);
    }

    private async Task LoadIntegrations()
    {
        if (Panel.Api is null) return;
        try { integ = await Panel.Api.GetIntegrationsOverviewAsync(); integError = null; }
        catch (AdminOperationException ex) { integError = ex.Message; }
        StateHasChanged();
    }

    private async Task Check(string companyId)
    {
        if (Panel.Api is null) return;
        // Redraws before the await so the pending state shows while the request runs.
        checking.Add(companyId); StateHasChanged();
        try { checks[companyId] = await Panel.Api.CheckM365TenantAsync(companyId); }
        catch (AdminOperationException ex) { checks[companyId] = new M365TenantStatus { CompanyId = companyId, Checked = true, Error = ex.Message }; }
        checking.Remove(companyId); StateHasChanged();
    }
}
