/*
 * Backs a Blazor dialog that creates or edits a user, manages that user's companies, contact
 * reach, work schedule and login sessions, and can approve a pending account. OnParametersSetAsync
 * fills the form state (m, schedule, companyIds, reach, org, details, sessions) only when the
 * edited user's id changes, so re-renders do not wipe edits. When Chat is an ApiChatService, Save
 * sends the user first and then the organization assignment under the id the server returns.
 * Otherwise it updates the local service directly. Save, Approve and the session actions report
 * progress through saving or sessBusy and failures through serverError.
 */
using Microsoft.AspNetCore.Components;
using Sytara.Shared;
using Sytara.Shared.Contracts;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

public partial class UserEditorDialog
{
    private static readonly List<VSelect.Opt> RoleOpts =
    [
        new("Employee", "Pracownik"), new("Manager", "Kierownik"), new("Admin", "Administrator"),
        new("Guest", "Gość")
    ];

    private static readonly List<VSelect.Opt> ReachOpts =
    [
        new("Company", "Tylko moje spółki"), new("Organization", "Cała organizacja")
    ];

    private int tab;
    private bool saving;
    private string? serverError;
    private AdminUserDetails? details;
    private ContactReach reach = ContactReach.Company;
    private OrgUserInfo? org;
    private bool orgFailed;
    [CascadingParameter] public AdminPanel? Panel { get; set; }
    /// <summary>
    /// Uses the service supplied by an enclosing AdminPanel when one cascades in, and otherwise the
    /// injected Root service.
    /// </summary>
    private IChatService Chat => Panel?.Service! ?? Root;
    [Parameter] public SytaraUser? User { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }
    [Parameter] public EventCallback<string> OnSaved { get; set; }
    [Parameter] public EventCallback<SytaraUser> OnResetPassword { get; set; }

    private AdminUserInput m = new();
    private WorkSchedule schedule = WorkSchedule.Default();
    private string template = "none";
    private readonly Dictionary<string, string> errors = [];
    [Inject] private IChatService Root { get; set; } = null!;
    private string Heading => User == null ? "Nowy pracownik" : "Edytuj pracownika";


    public static readonly string[] Departments =
    [
        "IT", "Sprzedaż", "Marketing", "Finanse", "HR", "Logistyka", "Produkcja", "Zarząd", "Obsługa klienta"
    ];

    private static readonly (string Key, string Label)[] Templates =
    [
        ("std", "Pn–Pt 8–16"), ("std9", "Pn–Pt 9–17"), ("s1", "Zmiana I 6–14"), ("s2", "Zmiana II 14–22"),
        ("none", "Bez grafiku"), ("custom", "Własny")
    ];

    private IEnumerable<string> AllDepartments =>
        Departments.Concat(Chat.Users.Select(u => u.Department).Where(d => d != null)!).Distinct().OrderBy(d => d);

    /// <summary>
    /// Starts at a value that a null User, mapped to "", does not match, so the first parameter set
    /// always loads the form.
    /// </summary>
    private string loadedFor = "\0"; // tylko ponowne wczytanie gdy zmieni się użytkownik (unikamy pętli po zapisie)
    private string companyId = "";
    private List<string> companyIds = [];
    [Parameter] public string? DefaultCompanyId { get; set; }

    protected override async Task OnParametersSetAsync()
    {
        // Without this guard every parameter update would rebuild m and schedule and discard
        // unsaved edits.
        if (loadedFor == (User?.Id ?? "")) return;
        loadedFor = User?.Id ?? "";
        // domyślnie – firma bieżącej firmy (lub DefaultCompanyId przekazane przez AdminPanel)
        companyId = User?.CompanyId ?? DefaultCompanyId ?? "";
        companyIds = companyId == "" ? new() : [companyId];
        reach = ContactReach.Company;
        org = null;
        orgFailed = false;
        // Awaited before the single-company check below; any failure is ignored and the check uses
        // Chat.Companies as it stands.
        if (Chat is ApiChatService listApi) try
        {
            await listApi.ListCompaniesAsync();
        }
        catch
        {
        }

        // A new user with no preset company is assigned the only company automatically when
        // exactly one exists.
        if (User == null && companyIds.Count == 0 && Chat.Companies.Count == 1) companyIds = [Chat.Companies[0].Id];

        if (User != null)
        {
            m = new AdminUserInput
            {
                Id = User.Id, Phone = Format.Phone(User.Phone), DisplayName = User.DisplayName,
                Email = User.Email, Username = User.Username, Role = User.Role, Department = User.Department,
                JobTitle = User.JobTitle
            };
            // Edits go to a copy, so User.WorkSchedule is not changed until Save; a missing or
            // disabled schedule shows as the "none" template.
            schedule = Clone(User.WorkSchedule) ?? WorkSchedule.Default();
            template = User.WorkSchedule == null || !User.WorkSchedule.Enabled ? "none" : "custom";
            if (Chat is ApiChatService api)
            {
                try
                {
                    details = await api.AdminGetUserAsync(User.Id);
                }
                catch
                {
                }
                await LoadSessions();

                try
                {
                    // If this load fails, orgFailed makes Save skip AdminSetOrgUserAsync, so the
                    // default companyIds and reach set above are not written over the real
                    // assignment.
                    org = await api.AdminGetOrgUserAsync(User.Id);
                    if (org != null)
                    {
                        companyIds = [.. org.CompanyIds];
                        reach = org.Reach;
                    }
                }
                catch (Exception ex)
                {
                    orgFailed = true;
                    serverError = ex.Message;
                }
            }
        }
    }

    private void ToggleCompany(string id)
    {
        // Remove returns false when the id is absent, so one call adds or removes; added ids go to
        // the end, which matters because Save treats the first id as primary.
        if (!companyIds.Remove(id)) companyIds.Add(id);
    }

    private async Task Approve()
    {
        if (User == null || Chat is not ApiChatService api) return;
        saving = true;
        serverError = null;
        try
        {
            org = await api.AdminApproveUserAsync(User.Id);
            await OnSaved.InvokeAsync("Zaakceptowano konto: " + User.DisplayName);
        }
        catch (AdminOperationException ex)
        {
            serverError = ex.Message;
        }
        finally
        {
            saving = false;
        }
    }

    /// <summary>
    /// Expands a schedule into one WorkDay per DayOfWeek in enum order, Sunday first; for example,
    /// a schedule listing only Monday yields seven days, six of them inactive; if a day appears
    /// twice, the first entry wins.
    /// </summary>
    private static WorkSchedule? Clone(WorkSchedule? s) => s == null
        ? null
        : new WorkSchedule
        {
            Enabled = s.Enabled, TimeZone = s.TimeZone,
            Days = Enum.GetValues<DayOfWeek>().Select(d =>
                {
                    var x = s.Days.FirstOrDefault(x => x.Day == d);
                    return x == null
                        ? new WorkDay { Day = d, Active = false }
                        : new WorkDay { Day = d, Active = x.Active, Start = x.Start, End = x.End };
                })
                .ToList()
        };

    private void ApplyTemplate(string key)
    {
        template = key;
        if (key == "custom")
        {
            schedule.Enabled = true;
            return;
        }

        if (key == "none")
        {
            schedule.Enabled = false;
            return;
        }

        // Any unmatched key, including "std", falls through to 8–16 without Saturday; the shift
        // templates s1 and s2 also make Saturday active.
        var (hs, he, sat) = key switch
        {
            "std9" => (9, 17, false),
            "s1" => (6, 14, true),
            "s2" => (14, 22, true),
            _ => (8, 16, false)
        };
        schedule.Enabled = true;
        foreach (var d in schedule.Days)
        {
            // Sunday is always off; with "std9", Saturday gets Active false while still receiving
            // 9:00–17:00 times.
            d.Active = d.Day != DayOfWeek.Sunday && (sat || d.Day != DayOfWeek.Saturday);
            d.Start = new TimeOnly(hs, 0);
            d.End = new TimeOnly(he, 0);
        }
    }

    private void SetTime(WorkDay d, ChangeEventArgs ev, bool start)
    {
        // Unparseable input leaves the day and template unchanged; any valid time switches the
        // template to "custom" because the schedule no longer matches a preset.
        if (TimeOnly.TryParse(ev.Value?.ToString(), out var t))
        {
            if (start)
                d.Start = t;
            else
                d.End = t;
            template = "custom";
        }
    }

    private static string DayName(DayOfWeek d) => d switch
    {
        DayOfWeek.Monday => "Poniedziałek",
        DayOfWeek.Tuesday => "Wtorek", DayOfWeek.Wednesday => "Środa", DayOfWeek.Thursday => "Czwartek",
        DayOfWeek.Friday => "Piątek", DayOfWeek.Saturday => "Sobota", _ => "Niedziela"
    };

    private static string Digits(string s) => new(s.Where(char.IsDigit).ToArray());

    private async Task Save()
    {
        errors.Clear();
        serverError = null;
        var d = Digits(m.Phone ?? "");
        // Strips a country prefix only at exactly 11 digits: "+48 600 100 200" gives
        // "48600100200", then "600100200"; a nine-digit number starting with 48 is left intact.
        if (d.StartsWith("48") && d.Length == 11) d = d[2..];
        if (d.Length != 9) errors["phone"] = "Podaj poprawny numer (9 cyfr).";
        if (string.IsNullOrWhiteSpace(m.DisplayName)) errors["name"] = "Imię i nazwisko jest wymagane.";
        if (!string.IsNullOrEmpty(m.InitialPassword) && m.InitialPassword.Length < 8)
            errors["pwd"] = "Hasło musi mieć co najmniej 8 znaków.";
        if (errors.Count > 0)
        {
            // Shows tab 1 only when the password is the sole error; any phone or name error shows
            // tab 0.
            tab = errors.ContainsKey("pwd") && errors.Count == 1 ? 1 : 0;
            return;
        }

        m.Phone = "+48" + d;
        // Assigns the schedule object itself, so the saved input carries the edited days, not a
        // copy.
        m.WorkSchedule = schedule;
        if (Chat is not ApiChatService api)
        {
            // pokaz lokalny (demo)
            if (User == null)
            {
                Chat.CreateUser(m.Phone, m.DisplayName.Trim(), m.Department, m.JobTitle, m.Role);
            }
            else
            {
                User.DisplayName = m.DisplayName.Trim();
                User.Department = m.Department;
                User.JobTitle = m.JobTitle;
                User.Email = m.Email;
                User.Role = m.Role;
                Chat.UpdateUser(User);
            }

            await OnSaved.InvokeAsync("Zapisano");
            await OnClose.InvokeAsync();
            return;
        }

        saving = true;
        try
        {
            // The returned Id is used below so a newly created user gets its company assignment
            // under the server-issued id.
            var saved = await api.AdminSaveUserAsync(m);
            if (!orgFailed)
                await api.AdminSetOrgUserAsync(new OrgUserInput(saved.Id, [.. companyIds], companyIds.FirstOrDefault(),
                    reach));
            await OnSaved.InvokeAsync(User == null ? "Utworzono konto: " + saved.DisplayName : "Zapisano zmiany");
            await OnClose.InvokeAsync();
        }
        catch (AdminOperationException ex)
        {
            serverError = ex.Message;
        }
        finally
        {
            saving = false;
        }
    }

    private IReadOnlyList<UserSessionInfo>? sessions;
    private bool sessBusy;

    private async Task LoadSessions()
    {
        if (User == null) return;
        try
        {
            // Any failure yields an empty list instead of null, so the session list renders as
            // empty rather than as not loaded.
            sessions = await Chat.AdminGetUserSessionsAsync(User.Id);
        }
        catch
        {
            sessions = Array.Empty<UserSessionInfo>();
        }
    }

    private async Task RevokeAll()
    {
        if (User == null) return;
        sessBusy = true;
        serverError = null;
        try
        {
            // The returned count is shown in the success message; the list is reloaded below
            // whether or not revocation succeeded.
            var n = await Chat.AdminRevokeAllSessionsAsync(User.Id);
            await OnSaved.InvokeAsync($"Wylogowano {User.DisplayName} ze wszystkich urządzeń ({n})");
        }
        catch (Exception ex)
        {
            serverError = ex.Message;
        }

        // LoadSessions catches its own failures, so sessBusy is reset after every call.
        await LoadSessions();
        sessBusy = false;
    }

    private async Task RevokeOne(UserSessionInfo s)
    {
        if (User == null) return;
        sessBusy = true;
        serverError = null;
        try
        {
            await Chat.AdminRevokeSessionAsync(User.Id, s.Id);
        }
        catch (Exception ex)
        {
            serverError = ex.Message;
        }

        await LoadSessions();
        sessBusy = false;
    }

    private static string Ago(DateTimeOffset t)
    {
        var d = DateTimeOffset.UtcNow - t;
        // For example, 90 seconds ago gives "przed chwilą", 45 minutes gives "45 min temu", 5
        // hours gives "5 godz. temu", and a day or more gives a local date; future times also give
        // "przed chwilą".
        return d.TotalMinutes < 2 ? "przed chwilą" :
            d.TotalHours < 1 ? $"{(int)d.TotalMinutes} min temu" :
            d.TotalDays < 1 ? $"{(int)d.TotalHours} godz. temu" : t.ToLocalTime().ToString("d.MM.yyyy HH:mm");
    }

    private async Task ResetPwd()
    {
        if (User == null) return;
        await OnResetPassword.InvokeAsync(User);
        if (Chat is ApiChatService api)
            try
            {
                // Reloads details after the reset callback, and on failure keeps the earlier
                // details.
                details = await api.AdminGetUserAsync(User.Id);
            }
            catch
            {
            }
    }

    private Task Cancel() => OnClose.InvokeAsync();
}
