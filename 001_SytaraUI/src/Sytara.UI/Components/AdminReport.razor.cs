/*
 * Shows the panel's current company membership report, filtered by search text, department, group
 * and activity state, with row expansion, CSV export and printing. Load fetches rows through
 * Panel.Api. OnInitializedAsync subscribes to CompanyChanged, so a company switch clears the CSV
 * link and group filter and reloads. Dispose removes that handler. Depts, AllGroups, VisibleGroups
 * and Filtered are recomputed from rows on every access.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Sytara.Shared.Contracts;

namespace Sytara.UI.Components;

public partial class AdminReport
{
    [CascadingParameter] public AdminPanel Panel { get; set; } = null!;

    /// <summary>
    /// fActive "active" keeps active rows, "" keeps all, and any other value keeps inactive rows.
    /// </summary>
    private string q = "", fDept = "", fGroup = "", fActive = "active";
    private List<ReportRow>? rows;
    private string? loadError;
    private readonly HashSet<string> expanded = [];
    private string? csvUrl, csvName;
    private bool matrix, exporting;

    private IEnumerable<string> Depts => (rows ?? []).Select(r => r.Department)
        .Where(d => d != null).Select(d => d!).Distinct().OrderBy(d => d);

    /// <summary>
    /// Groups are deduplicated by ChatId, keeping the first occurrence, so two rows sharing one
    /// chat yield one entry.
    /// </summary>
    private List<ReportGroup> AllGroups => (rows ?? [])
        .SelectMany(r => r.Groups).GroupBy(g => g.ChatId)
        .Select(g => g.First()).OrderBy(g => g.Title).ToList();

    private List<ReportGroup> VisibleGroups =>
        AllGroups.Where(g => fGroup == "" || g.ChatId == fGroup).ToList();

    private IEnumerable<ReportGroup> GroupsOf(ReportRow r) =>
        r.Groups.Where(g => fGroup == "" || g.ChatId == fGroup);

    /// <summary>
    /// All conditions combine with AND; a blank q skips the text test, otherwise it matches the
    /// display name or any group title, ignoring case.
    /// </summary>
    private List<ReportRow> Filtered => (rows ?? []).Where(r =>
        (fActive == "" || (fActive == "active") == r.IsActive) &&
        (fDept == "" || r.Department == fDept) &&
        (fGroup == "" || r.Groups.Any(g => g.ChatId == fGroup)) &&
        (string.IsNullOrWhiteSpace(q) ||
         r.DisplayName.Contains(q, System.StringComparison.OrdinalIgnoreCase) ||
         r.Groups.Any(g => g.Title.Contains(q, System.StringComparison.OrdinalIgnoreCase))))
        .ToList();

    protected override Task OnInitializedAsync()
    {
        Panel.CompanyChanged += OnCompany;
        return Load();
    }

    /// <summary>
    /// InvokeAsync runs the reset and reload on the component's dispatcher.
    /// </summary>
    private void OnCompany() => InvokeAsync(async () =>
    {
        csvUrl = null;
        fGroup = "";
        await Load();
    });

    public void Dispose() => Panel.CompanyChanged -= OnCompany;

    private async Task Load()
    {
        loadError = null;
        // rows is null while loading; on failure it becomes an empty list, so the derived lists
        // still work.
        rows = null;
        StateHasChanged();
        try { rows = (await Panel.Api.GetMembershipReportAsync(Panel.CompanyId)).ToList(); }
        catch (System.Exception ex) { loadError = "Nie udało się wczytać raportu: " + ex.Message; rows = []; }
        StateHasChanged();
    }

    private void ToggleRow(string id)
    {
        // Remove returns false when the id was absent, and only then is it added, which toggles
        // it.
        if (!expanded.Remove(id)) expanded.Add(id);
    }

    private async Task ExportCsv()
    {
        exporting = true;
        try
        {
            var bytes = await Panel.Api.GetMembershipReportCsvAsync(Panel.CompanyId);
            if (bytes == null || bytes.Length == 0)
            {
                Panel.Toast("Nie udało się pobrać raportu CSV", true);
                return;
            }
            csvName = $"sytara-raport-{System.DateTime.Now:yyyyMMdd}.csv";
            // The whole file is embedded as base64 in a data URL.
            csvUrl = "data:text/csv;charset=utf-8;base64," + System.Convert.ToBase64String(bytes);
            Panel.Toast("Raport gotowy – kliknij „Pobierz”", false);
        }
        finally { exporting = false; }
    }

    [Inject] private Microsoft.JSInterop.IJSRuntime Js { get; set; } = null!;

    private async Task Print()
    {
        // Any interop failure ends in an error toast instead of an exception.
        try { await Js.InvokeVoidAsync("print"); }
        catch { Panel.Toast("Drukowanie niedostępne", true); }
    }
}
