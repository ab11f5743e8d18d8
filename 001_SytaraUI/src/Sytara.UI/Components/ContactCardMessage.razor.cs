/*
 * Renders a contact card attached to a chat message as a hand-built Blazor render tree, or just
 * the message text when the message carries no card. The header, contact rows and action buttons
 * all read the same Card property, so every part reflects the message's current contact. "Napisz"
 * opens a direct chat through the chat service and then moves the UI state to that chat. "Zapisz
 * kontakt" builds vCard 3.0 text and hands it to a JavaScript download function. CanWrite shows
 * the write button only for an active user other than the current one.
 */
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Sytara.Shared;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

/// <summary>
/// Wizytówka osoby w bąblu wiadomości - z akcjami:
/// napisz na czat, zapisz kontakt (VCF do urządzenia), zadzwoń.
/// </summary>
public class ContactCardMessage : ComponentBase
{
    /// <summary>
    /// Attribute name stamped without a value on every rendered element, in the form Blazor CSS
    /// isolation uses to match scoped styles; an element built without it loses that styling.
    /// </summary>
    private const string Scope = "b-2a9lu3qmik";

    [Parameter, EditorRequired] public Message Message { get; set; } = default!;
    [Parameter] public bool Outgoing { get; set; }

    [Inject] private IJSRuntime Js { get; set; } = default!;
    [Inject] private UiState Ui { get; set; } = default!;
    [Inject] private IChatService Chat { get; set; } = default!;

    /// <summary>
    /// Null when the message has no contact; each member below re-reads it, so they all see the
    /// same card.
    /// </summary>
    private ContactCardInfo? Card => Message.Contact;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var c = Card;
        if (c is null)
        {
            // The fallback uses sequence numbers 83–86, after the main tree's 0–82, so no sequence
            // number in this method is reused for a different element.
            builder.OpenElement(83, "div");
            builder.AddAttribute(84, "class", "ccm-empty");
            builder.AddAttribute(85, Scope);
            builder.AddContent(86, Message.Text);
            builder.CloseElement();
            return;
        }

        builder.OpenElement(0, "div");
        // Outgoing messages get "ccm out"; otherwise the class is "ccm " with a trailing space,
        // which the browser ignores.
        builder.AddAttribute(1, "class", "ccm " + (Outgoing ? "out" : ""));
        builder.AddAttribute(2, "role", "group");
        builder.AddAttribute(3, "aria-label", "Wizytówka: " + c.DisplayName);
        builder.AddAttribute(4, Scope);

        // Nagłówek: awatar, imię i nazwisko, stanowisko, firma
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "ccm-head");
        builder.AddAttribute(7, Scope);
        // The avatar is fed a user object built from the card (see AvatarUser), with presence
        // hidden because the card is not a live session.
        builder.OpenComponent<Avatar>(8);
        builder.AddComponentParameter(9, "User", AvatarUser);
        builder.AddComponentParameter(10, "Size", 52);
        builder.AddComponentParameter(11, "ShowPresence", false);
        builder.CloseComponent();
        builder.AddMarkupContent(12, " ");
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "ccm-id");
        builder.AddAttribute(15, Scope);
        builder.OpenElement(16, "strong");
        builder.AddAttribute(17, "class", "ccm-name");
        builder.AddAttribute(18, Scope);
        builder.AddContent(19, c.DisplayName);
        builder.CloseElement();
        // Role is empty only when both job title and department are blank, which leaves out the
        // whole span.
        if (Role.Length > 0)
        {
            builder.OpenElement(20, "span");
            builder.AddAttribute(21, "class", "ccm-role");
            builder.AddAttribute(22, Scope);
            builder.AddContent(23, Role);
            builder.CloseElement();
        }
        if (!string.IsNullOrWhiteSpace(c.CompanyName))
        {
            builder.OpenElement(24, "span");
            builder.AddAttribute(25, "class", "ccm-company");
            builder.AddAttribute(26, Scope);
            builder.OpenComponent<Icon>(27);
            builder.AddComponentParameter(28, "Name", "building");
            builder.AddComponentParameter(29, "Size", 12);
            builder.CloseComponent();
            builder.AddContent(30, c.CompanyName);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Wiersze kontaktowe: telefon i e-mail
        if (!string.IsNullOrWhiteSpace(c.Phone) || !string.IsNullOrWhiteSpace(c.Email))
        {
            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "ccm-rows");
            builder.AddAttribute(33, Scope);
            if (!string.IsNullOrWhiteSpace(c.Phone))
            {
                builder.OpenElement(34, "a");
                builder.AddAttribute(35, "class", "ccm-row");
                // The raw phone goes into the tel: link, and only the visible text is passed
                // through Format.Phone.
                builder.AddAttribute(36, "href", "tel:" + c.Phone);
                builder.AddAttribute(37, Scope);
                builder.OpenComponent<Icon>(38);
                builder.AddComponentParameter(39, "Name", "phone");
                builder.AddComponentParameter(40, "Size", 15);
                builder.CloseComponent();
                builder.OpenElement(41, "span");
                builder.AddAttribute(42, Scope);
                builder.AddContent(43, Format.Phone(c.Phone));
                builder.CloseElement();
                builder.CloseElement();
            }
            if (!string.IsNullOrWhiteSpace(c.Email))
            {
                builder.OpenElement(44, "a");
                builder.AddAttribute(45, "class", "ccm-row");
                builder.AddAttribute(46, "href", "mailto:" + c.Email);
                builder.AddAttribute(47, Scope);
                builder.OpenComponent<Icon>(48);
                builder.AddComponentParameter(49, "Name", "link");
                builder.AddComponentParameter(50, "Size", 15);
                builder.CloseComponent();
                builder.OpenElement(51, "span");
                builder.AddAttribute(52, Scope);
                builder.AddContent(53, c.Email);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // Akcje: napisz, zadzwoń, zapisz kontakt
        builder.OpenElement(54, "div");
        builder.AddAttribute(55, "class", "ccm-actions");
        builder.AddAttribute(56, Scope);
        // Hidden for cards without a user id, for the viewer's own card and for inactive or
        // unknown users.
        if (CanWrite)
        {
            builder.OpenElement(57, "button");
            builder.AddAttribute(58, "type", "button");
            builder.AddAttribute(59, "class", "ccm-btn");
            builder.AddAttribute(60, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Write));
            builder.AddAttribute(61, Scope);
            builder.OpenComponent<Icon>(62);
            builder.AddComponentParameter(63, "Name", "chat");
            builder.AddComponentParameter(64, "Size", 15);
            builder.CloseComponent();
            builder.AddContent(65, "Napisz");
            builder.CloseElement();
        }
        if (!string.IsNullOrWhiteSpace(c.Phone))
        {
            builder.OpenElement(66, "a");
            builder.AddAttribute(67, "class", "ccm-btn");
            builder.AddAttribute(68, "href", "tel:" + c.Phone);
            builder.AddAttribute(69, Scope);
            builder.OpenComponent<Icon>(70);
            builder.AddComponentParameter(71, "Name", "phone");
            builder.AddComponentParameter(72, "Size", 15);
            builder.CloseComponent();
            builder.AddContent(73, "Zadzwoń");
            builder.CloseElement();
        }
        // Always rendered, because a vCard can be built from any card, even one with only a name.
        builder.OpenElement(74, "button");
        builder.AddAttribute(75, "type", "button");
        builder.AddAttribute(76, "class", "ccm-btn");
        builder.AddAttribute(77, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveVcf));
        builder.AddAttribute(78, Scope);
        builder.OpenComponent<Icon>(79);
        builder.AddComponentParameter(80, "Name", "download");
        builder.AddComponentParameter(81, "Size", 15);
        builder.CloseComponent();
        builder.AddContent(82, "Zapisz kontakt");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    // Podtytuł: stanowisko i dział, pomijając puste wartości.
    private string Role =>
        Card is null
            ? ""
            : string.Join(" · ", new[] { Card.JobTitle, Card.Department }.Where(x => !string.IsNullOrWhiteSpace(x)));

    /// <summary>
    /// A new object on every access. Without a linked user it falls back to id "card" and a fixed
    /// colour, so Avatar still gets non-null identity fields.
    /// </summary>
    private SytaraUser AvatarUser => new()
    {
        Id = Card?.UserId ?? "card",
        Phone = "",
        DisplayName = Card?.DisplayName ?? "",
        AvatarColor = Card?.AvatarColor ?? "#7A9CC6",
        AvatarUrl = Card?.AvatarUrl,
    };

    private bool CanWrite
    {
        get
        {
            var id = Card?.UserId;
            // If CurrentUser is null the comparison fails and the check goes on to the user
            // lookup.
            if (id is null || id == Chat.CurrentUser?.Id) return false;
            // The property pattern is false both when GetUser returns null and when the user is
            // inactive.
            return Chat.GetUser(id) is { IsActive: true };
        }
    }

    private void Write()
    {
        // Re-checked because the handler may run after the card has changed since the button was
        // rendered.
        var id = Card?.UserId; if (id is null) return;
        // OpenDirect must return the chat before the UI switches, since its Id selects what
        // OpenChat shows; the section is changed first so the chat opens inside the Chats view.
        var chat = Chat.OpenDirect(id);
        Ui.ShowSection(NavSection.Chats);
        Ui.OpenChat(chat.Id);
    }

    private async Task SaveVcf()
    {
        var c = Card; if (c is null) return;
        // The file is named after the sanitised display name, e.g. "Jan Kowalski.vcf". Any
        // exception from the interop call is swallowed, so a failed download leaves the UI
        // unchanged and shows no error.
        try { await Js.InvokeVoidAsync("sytara.downloadText", FileName(c.DisplayName) + ".vcf", BuildVCard(c), "text/vcard;charset=utf-8"); }
        catch { }
    }

    private static string FileName(string n)
    {
        // Every character the platform rejects in file names becomes '_', e.g. "A/B" gives "A_B",
        // and the result is trimmed.
        var s = new string((n ?? "").Select(ch => System.IO.Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch).ToArray()).Trim();
        // A name that is empty or only spaces falls back to "kontakt", so the file never ends up
        // as a bare ".vcf".
        return s.Length > 0 ? s : "kontakt";
    }

    /// <summary>Escapowanie wartości vCard - średnik/przecinek/backslash/nowa linia.</summary>
    private static string Esc(string? v) => (v ?? "")
        .Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,").Replace("\r", "").Replace("\n", "\\n");

    /// <summary>Czytelny plik kontaktu (iOS/Android/komputer) - vCard 3.0.</summary>
    public static string BuildVCard(ContactCardInfo c)
    {
        // Splits on spaces and drops empty entries. "Anna Maria Nowak" gives last "Nowak" and
        // first "Anna Maria"; a single word such as "Anna" gives last "" and first "Anna"; an
        // empty name gives "" for both.
        var parts = (c.DisplayName ?? "").Trim().Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
        var last = parts.Length > 1 ? parts[^1] : "";
        var first = parts.Length > 1 ? string.Join(" ", parts[..^1]) : (parts.FirstOrDefault() ?? "");
        var sb = new System.Text.StringBuilder();
        sb.Append("BEGIN:VCARD\r\nVERSION:3.0\r\n");
        // The N property orders its fields as family;given;additional;prefix;suffix, so the
        // trailing semicolons keep the three unused fields present but empty.
        sb.Append($"N:{Esc(last)};{Esc(first)};;;\r\n");
        sb.Append($"FN:{Esc(c.DisplayName)}\r\n");
        // ORG is written as company;department. With only a department it becomes "ORG:;Dept", so
        // the department stays in the second field.
        if (!string.IsNullOrWhiteSpace(c.CompanyName) || !string.IsNullOrWhiteSpace(c.Department))
            sb.Append($"ORG:{Esc(c.CompanyName)}{(string.IsNullOrWhiteSpace(c.Department) ? "" : ";" + Esc(c.Department))}\r\n");
        if (!string.IsNullOrWhiteSpace(c.JobTitle)) sb.Append($"TITLE:{Esc(c.JobTitle)}\r\n");
        if (!string.IsNullOrWhiteSpace(c.Phone)) sb.Append($"TEL;TYPE=WORK,VOICE:{Esc(c.Phone)}\r\n");
        if (!string.IsNullOrWhiteSpace(c.Email)) sb.Append($"EMAIL;TYPE=INTERNET,WORK:{Esc(c.Email)}\r\n");
        // The photo is added only for URLs starting with "http" (either case), and it is written
        // as is, without Esc.
        if (c.AvatarUrl is { } photo && photo.StartsWith("http", System.StringComparison.OrdinalIgnoreCase)) sb.Append($"PHOTO;VALUE=URI:{photo}\r\n");
        // Every line ends with CRLF, the line ending vCard uses, including the closing END line.
        sb.Append("END:VCARD\r\n");
        return sb.ToString();
    }
}
