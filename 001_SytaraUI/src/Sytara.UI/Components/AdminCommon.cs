/*
 * Provides Polish-culture display helpers for times, presence, file sizes, plural forms and phone
 * numbers. It also holds plain data holders for picked and uploaded media, the typing-indicator
 * text, and the admin audit-log view. AdminAudit loads up to 1000 audit entries through the
 * cascading AdminPanel's API and filters them in memory by action and search text. It then renders
 * one page of the result, plus a CSV download built from every filtered row. Format and TypingText
 * keep no state. AdminAudit keeps its entries, filter strings and page index, and each filter
 * change resets the page to the first.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Sytara.Shared;
using Sytara.Shared.Contracts;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

// ------------------------------------------------------------------ helpers

public static class Format
{
    /// <summary>
    /// All formatting goes through pl-PL, so day and month names come out in Polish and decimals
    /// use a comma.
    /// </summary>
    private static readonly CultureInfo Pl = new("pl-PL");
    public const string NeverSeen = "Jeszcze nie korzysta z SYTARA";

    public static string Time(DateTimeOffset t) => t.ToLocalTime().ToString("HH:mm", Pl);

    /// <summary>
    /// Picks a label by how far back the local date is. Today gives the clock time, yesterday a
    /// word, the five days before that the weekday name, and anything older a full date. With today
    /// a Friday, last Saturday (six days back) shows its name, while the previous Friday shows
    /// dd.MM.yyyy.
    /// </summary>
    public static string ChatTime(DateTimeOffset t)
    {
        var local = t.ToLocalTime();
        var day = local.Date;
        var today = DateTime.Today;
        if (day == today) return Time(t);                                   // 14:32
        if (day == today.AddDays(-1)) return "wczoraj";
        if (day > today.AddDays(-7)) return Pl.DateTimeFormat.GetDayName(day.DayOfWeek);
        return day.ToString("dd.MM.yyyy", Pl);
    }

    /// <summary>
    /// Gives a word for today and yesterday, otherwise the weekday with the day and month name. The
    /// year is appended only when it differs from the current one.
    /// </summary>
    public static string DayLabel(DateTimeOffset t)
    {
        var day = t.ToLocalTime().Date;
        var today = DateTime.Today;
        if (day == today) return "Dzisiaj";
        if (day == today.AddDays(-1)) return "Wczoraj";
        var s = day.ToString("dddd, d MMMM", Pl);
        return day.Year != today.Year ? s + " " + day.Year : s;
    }

    public static string LastSeen(SytaraUser u)
    {
        // Available, Busy and Away are described before login history is checked. Any other
        // presence falls through to NeverSeen or the last-seen time.
        if (u.Presence == Presence.Available) return "online";
        if (u.Presence == Presence.Busy) return "zajęty(a)";
        if (u.Presence == Presence.Away) return "zaraz wracam";
        if (!u.HasLoggedIn) return NeverSeen;
        return "ostatnio widziany(a) " + SeenWhen(u.LastSeen);
    }

    public static string SeenWhen(DateTimeOffset at)
    {
        var t = at.ToLocalTime();
        var day = t.Date;
        var today = DateTime.Today;
        if (day == today) return $"dziś o {t:H:mm}";
        if (day == today.AddDays(-1)) return $"wczoraj o {t:H:mm}";
        // Older times use the day and abbreviated month, with the year only in other years. Every
        // period in the result is then removed, such as one the culture may put after an
        // abbreviated month.
        return t.ToString(day.Year == today.Year ? "d MMM 'o' H:mm" : "d MMM yyyy 'o' H:mm", Pl).Replace(".", "");
    }

    /// <summary>„Ostatnia aktywność”: for an offline user, when they were last seen;
    /// anyone else is active now.</summary>
    public static string LastActivity(SytaraUser u)
    {
        if (u.Presence == Presence.Offline)
            return u.HasLoggedIn ? SeenWhen(u.LastSeen) : "Nigdy";
        return "Teraz";
    }

    /// <summary>
    /// Uses binary thresholds and one optional decimal with a Polish comma: 512 gives "512 B", 1536
    /// gives "1,5 KB", 5000000 gives "4,8 MB".
    /// </summary>
    public static string FileSize(long b) =>
        b < 1024 ? $"{b} B"
        : b < 1024 * 1024 ? (b / 1024.0).ToString("0.#", Pl) + " KB"
        : (b / (1024.0 * 1024.0)).ToString("0.#", Pl) + " MB";

    public static string Plural(int n, string one, string few, string many)
    {
        if (n == 1) return one;
        var d = n % 10; var dd = n % 100;
        // Polish plural rule: a last digit of 2–4 takes the few form unless the last two digits
        // are 12–14. So 3 and 22 give few, while 0, 5, 12 and 13 give many.
        return d is >= 2 and <= 4 && dd is < 12 or > 14 ? few : many;
    }

    /// <summary>Czas trwania notatki: 0:14, 1:05.</summary>
    public static string Duration(int s) => $"{s / 60}:{s % 60:00}";

    // ------------------------------------------------------------ phone

    private static string Digits(string? p) => new(p?.Where(char.IsDigit).ToArray() ?? []);

    /// <summary>+48 601 234 567 — native PL formats. Unrecognised numbers come back as typed.</summary>
    public static string Phone(string? p)
    {
        // Only digits are kept, so spaces, dashes and a leading plus don't matter. "601 234 567"
        // becomes "48601234567" and renders as "+48 601 234 567".
        var d = Digits(p);
        if (d.Length == 9) d = "48" + d;
        // Anything that is not eleven digits starting with 48 comes back unchanged, and null
        // becomes an empty string.
        return d.Length == 11 && d.StartsWith("48") ? $"+48 {d[2..5]} {d[5..8]} {d[8..]}" : p ?? "";
    }

    /// <summary>Store only digits with a „+” (+48601234567) — one canonical form.
    /// Nine digits get the 48 prefix.</summary>
    public static string NormalizePhone(string? p)
    {
        // No length check here: a number IsValidPlPhone rejects still comes back as "+" and its
        // digits, and input with no digits gives just "+".
        var d = Digits(p);
        if (d.Length == 9) d = "48" + d;
        return "+" + d;
    }

    public static bool IsValidPlPhone(string? p)
    {
        // Accepts exactly the two shapes Phone can format once non-digits are dropped.
        var d = Digits(p);
        return d.Length == 9 || (d.Length == 11 && d.StartsWith("48"));
    }
}

/// <summary>Attachment picked for sending, with its local upload progress.</summary>
public sealed class MediaPick
{
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
    public string Url { get; set; } = "";
    public long Size { get; set; }
    public int? Width { get; set; }
    public int? Height { get; set; }
    public int? Duration { get; set; }
    public string? PosterUrl { get; set; }
    public int Progress { get; set; }          // 0‑100
    public string? Error { get; set; }
    /// <summary>
    /// Case-sensitive prefix test on the MIME type.
    /// </summary>
    public bool IsVideo => Type.StartsWith("video/");
}

/// <summary>Result of a media upload.</summary>
public sealed class MediaUploadResult
{
    public string Url { get; set; } = "";
    public string FileName { get; set; } = "";
    public string ContentType { get; set; } = "";
    public long SizeBytes { get; set; }
    public int? Width { get; set; }
    public int? Height { get; set; }
    public string? ThumbnailUrl { get; set; }
}

/// <summary>Text telling who is typing or recording in a chat; the short form
/// names only the first person.</summary>
public static class TypingText
{
    public static string? Describe(IChatService svc, Chat chat, bool shortForm = false)
    {
        var users = svc.TypingUsers(chat.Id);
        // With no per-user entries, the chat-level IsTyping flag still gives a generic typing
        // text. Otherwise null means there is nothing to show.
        if (users.Count == 0)
            return svc.IsTyping(chat.Id) ? "pisze…" : null;

        // The recording verb is used only when every listed user is recording; a mix shows the
        // typing verb.
        var recording = users.All(t => t.Kind == "recording");
        // Direct chats show only the verb, without names.
        if (chat.Kind == ChatKind.Direct) return recording ? "nagrywa…" : "pisze…";

        // Each user is shown by the first word of their display name, or "Ktoś" when the user or
        // name is missing.
        var names = users.Select(t => First(svc.GetUser(t.UserId)?.DisplayName)).ToList();
        var verb = recording ? "nagrywa…" : "pisze…";
        var verbPl = recording ? "nagrywają…" : "piszą…";
        if (names.Count == 1) return $"{names[0]} {verb}";
        // Short form keeps one name: with three users it reads "A i 2 inne osoby piszą…".
        if (shortForm) return $"{names[0]} i {Others(names.Count - 1)} {verbPl}";
        if (names.Count == 2) return $"{names[0]} i {names[1]} {verbPl}";
        // With four users the long form reads "A, B i 2 inne osoby piszą…".
        return $"{names[0]}, {names[1]} i {Others(names.Count - 2)} {verbPl}";
    }

    private static string First(string? name) => name?.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "Ktoś";
    /// <summary>
    /// Same plural rule as Format.Plural, so 5 gives "5 innych osób" and 22 gives "22 inne osoby".
    /// </summary>
    private static string Others(int n) => n == 1 ? "1 inna osoba"
        : n % 10 is >= 2 and <= 4 && n % 100 is < 12 or > 14 ? $"{n} inne osoby"
        : $"{n} innych osób";
}

// --------------------------------------------------------------- audit

public class AdminAudit : ComponentBase
{
    [CascadingParameter] public AdminPanel Panel { get; set; } = null!;

    /// <summary>
    /// Null until the first load finishes; the table shows a loading text while it is null.
    /// </summary>
    private List<AuditEntry>? entries;
    private string q = "", fAction = "";
    private int page;
    private const int PageSize = 30;

    /// <summary>
    /// Recomputed on every access, and a single render reads it several times, for the count, the
    /// page slice, the pager total and the CSV. The search text matches either the details or the
    /// actor's display name.
    /// </summary>
    private List<AuditEntry> Filtered => (entries ?? [])
        .Where(e => (fAction == "" || e.Action == fAction)
            && (q == "" || (e.Details?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false)
                || (Panel.Service.GetUser(e.ActorId)?.DisplayName.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false)))
        .ToList();

    protected override Task OnInitializedAsync() => Load();

    private async Task Load()
    {
        await Panel.Run(async () =>
        {
            entries = (await Panel.Api.AdminListAuditAsync(1000)).ToList();
        });
        // If the call inside Run leaves entries unset, an empty list replaces null so the view
        // shows "no entries" instead of loading forever.
        entries ??= [];
    }

    /// <summary>CSV export without JavaScript: a data: link holding the file in base64.</summary>
    private string CsvHref {
        get {
            // Fields are separated by semicolons. Rows come from all filtered entries, not just
            // the visible page.
            var sb = new StringBuilder("\uFEFFData;Kto;Działanie;Szczegóły\n"); // BOM — Excel rozpozna polskie znaki
            foreach (var e in Filtered)
                sb.Append(Csv(e.At.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss")) + ";"
                    + Csv(Panel.Service.GetUser(e.ActorId)?.DisplayName ?? e.ActorId) + ";"
                    + Csv(AdminActions.Label(e.Action)) + ";" + Csv(e.Details) + "\n");
            // The whole file is rebuilt and base64-encoded into the href on every render while
            // entries exist.
            return "data:text/csv;charset=utf-8;base64,"
                + Convert.ToBase64String(Encoding.UTF8.GetBytes(sb.ToString()));
        }
    }

    /// <summary>
    /// Every field is quoted and inner quotes are doubled: a"b becomes "a""b", and null becomes "".
    /// </summary>
    internal static string Csv(string? s) => "\"" + (s ?? "").Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// Sequence numbers are constant literals so the renderer can diff consistently. Elements
    /// inside loops reuse the same numbers on each pass.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        // header with refresh and export
        b.OpenElement(0, "header");
        b.AddAttribute(1, "class", "adm-head");
        b.AddMarkupContent(2, "<div><h1>Dziennik</h1><p>Historia operacji administracyjnych zapisana na serwerze.</p></div>");
        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "adm-head-acts");

        b.OpenElement(5, "button");
        b.AddAttribute(6, "class", "v-btn v-btn-ghost");
        b.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Load));
        b.OpenComponent<Icon>(8);
        b.AddComponentParameter(9, "Name", "check");
        b.AddComponentParameter(10, "Size", 18);
        b.CloseComponent();
        b.AddMarkupContent(11, " Odśwież");
        b.CloseElement();

        // Shown whenever any entries were loaded, even if the filters match none; the file then
        // holds only the header row.
        if (entries is { Count: > 0 })
        {
            b.OpenElement(12, "a");
            b.AddAttribute(13, "class", "v-btn v-btn-ghost");
            b.AddAttribute(14, "href", CsvHref);
            b.AddAttribute(15, "download", "sytara-dziennik.csv");
            b.OpenComponent<Icon>(16);
            b.AddComponentParameter(17, "Name", "download");
            b.AddComponentParameter(18, "Size", 18);
            b.CloseComponent();
            b.AddContent(19, " Eksport CSV");
            b.CloseElement();
        }

        b.CloseElement();
        b.CloseElement();

        // search and action filter
        b.OpenElement(20, "div");
        b.AddAttribute(21, "class", "adm-toolbar");

        b.OpenElement(22, "div");
        b.AddAttribute(23, "class", "adm-search");
        b.OpenComponent<Icon>(24);
        b.AddComponentParameter(25, "Name", "search");
        b.AddComponentParameter(26, "Size", 16);
        b.CloseComponent();
        b.OpenElement(27, "input");
        b.AddAttribute(28, "placeholder", "Szukaj w opisie");
        b.AddAttribute(29, "aria-label", "Szukaj w dzienniku");
        b.AddAttribute(30, "value", q);
        // Changing the search resets to the first page so the pager never points past the shorter
        // result.
        b.AddAttribute(31, "oninput", EventCallback.Factory.CreateBinder(this, v => { q = v ?? ""; page = 0; }, q));
        // Marks "value" as updated by this binder, so the renderer keeps the input's value in step
        // with q.
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(32, "select");
        b.AddAttribute(33, "class", "v-input");
        b.AddAttribute(34, "aria-label", "Rodzaj");
        b.AddAttribute(35, "value", fAction);
        b.AddAttribute(36, "onchange", EventCallback.Factory.CreateBinder(this, v => { fAction = v ?? ""; page = 0; }, fAction));
        b.SetUpdatesAttributeName("value");
        b.OpenElement(37, "option");
        // The empty value maps to fAction "", which means no action filter.
        b.AddAttribute(38, "value");
        b.AddContent(39, "Wszystkie działania");
        b.CloseElement();
        // Options come only from actions present in the loaded entries.
        foreach (var action in (entries ?? []).Select(e => e.Action).Distinct().OrderBy(a => a))
        {
            b.OpenElement(40, "option");
            b.AddAttribute(41, "value", action);
            b.AddContent(42, AdminActions.Label(action));
            b.CloseElement();
        }
        b.CloseElement();

        b.CloseElement();

        // table
        b.OpenElement(43, "div");
        b.AddAttribute(44, "class", "v-card adm-table-wrap");

        // Three states: not loaded yet, nothing matching the filters, or a page of rows with the
        // pager.
        if (entries is null)
        {
            b.AddMarkupContent(45, "<div class=\"adm-empty\"><p>Wczytywanie…</p></div>");
        }
        else if (Filtered.Count == 0)
        {
            b.OpenElement(46, "div");
            b.AddAttribute(47, "class", "adm-empty");
            b.OpenComponent<Icon>(48);
            b.AddComponentParameter(49, "Name", "file");
            b.AddComponentParameter(50, "Size", 28);
            b.CloseComponent();
            b.AddMarkupContent(51, "<h3>Brak wpisów</h3>");
            b.AddMarkupContent(52, "<p>Tutaj pojawią się zmiany kont, grup, zaproszeń i importów.</p>");
            b.CloseElement();
        }
        else
        {
            b.OpenElement(53, "table");
            b.AddAttribute(54, "class", "adm-table");
            b.AddMarkupContent(55, "<thead><tr><th>Kiedy</th><th>Kto</th><th>Działanie</th><th>Szczegóły</th></tr></thead>");
            b.OpenElement(56, "tbody");
            // Shows one page of the filtered list: page 2 covers filtered entries 60 to 89.
            foreach (var e in Filtered.Skip(page * PageSize).Take(PageSize))
            {
                var actor = Panel.Service.GetUser(e.ActorId);
                b.OpenElement(57, "tr");

                b.OpenElement(58, "td");
                b.AddAttribute(59, "data-l", "Kiedy");
                b.AddContent(60, e.At.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss"));
                b.CloseElement();

                b.OpenElement(61, "td");
                b.AddAttribute(62, "data-l", "Kto");
                b.OpenElement(63, "div");
                b.AddAttribute(64, "class", "u-cell");
                if (actor is not null)
                {
                    b.OpenComponent<Avatar>(65);
                    b.AddComponentParameter(66, "User", actor);
                    b.AddComponentParameter(67, "Size", 28);
                    b.CloseComponent();
                }
                b.OpenElement(68, "span");
                b.AddContent(69, actor?.DisplayName ?? e.ActorId);
                b.CloseElement();
                b.CloseElement();
                b.CloseElement();

                b.OpenElement(70, "td");
                b.AddAttribute(71, "data-l", "Działanie");
                b.OpenElement(72, "span");
                // The CSS class uses the action's text before its first dot, so an action "x.y"
                // gets class "act-x".
                b.AddAttribute(73, "class", "pill act-" + e.Action.Split('.')[0]);
                b.AddContent(74, AdminActions.Label(e.Action));
                b.CloseElement();
                b.CloseElement();

                b.OpenElement(75, "td");
                b.AddAttribute(76, "data-l", "Szczegóły");
                b.AddAttribute(77, "class", "wrap");
                b.AddContent(78, e.Details);
                b.CloseElement();

                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();

            b.OpenComponent<AdminPager>(79);
            b.AddComponentParameter(80, "Page", page);
            b.AddComponentParameter(81, "PageSize", PageSize);
            b.AddComponentParameter(82, "Total", Filtered.Count);
            // The pager reports the new page index, and storing it re-renders the matching slice.
            b.AddComponentParameter(83, "PageChanged", EventCallback.Factory.Create<int>(this, p => page = p));
            b.CloseComponent();
        }

        b.CloseElement();
    }
}
