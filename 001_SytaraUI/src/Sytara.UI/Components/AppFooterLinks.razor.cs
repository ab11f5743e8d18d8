/*
 * Renders the app footer: download badges for each platform, legal and contact links, a version
 * line, and a modal dialog for legal text or contact details. Everything it shows comes from an
 * AppInfo that the chat service loads once at initialization. Until that load finishes, the
 * defaults of a new AppInfo are rendered. Buttons call Open, OpenContact or Close, which only
 * change the three modal fields, and the next render reads those fields to decide whether the
 * dialog appears and what it holds. Legal text is split into headings and paragraphs by Blocks,
 * and the version line combines the client assembly version with the server version.
 */
using System.Reflection;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Sytara.Shared.Contracts;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

public class AppFooterLinks : ComponentBase
{
    /// <summary>
    /// Scope attribute added to every element and repeated inside the markup literals and SVG
    /// strings; it must stay identical to those literals or the scoped styles stop matching.
    /// </summary>
    private const string Scope = "b-zdpxh59r4n";

    /// <summary>
    /// Used only by OnInitializedAsync to fetch the AppInfo.
    /// </summary>
    [Inject] private IChatService Chat { get; set; } = default!;
    [Parameter] public bool ShowDownloads { get; set; } = true;
    [Parameter] public bool ShowLinks { get; set; } = true;
    [Parameter] public bool ShowVersion { get; set; } = true;
    [Parameter] public bool Dark { get; set; }
    [Parameter] public string? Class { get; set; }

    /// <summary>
    /// Starts as an empty AppInfo so the first render, which can run before the fetch completes,
    /// reads defaults instead of dereferencing null.
    /// </summary>
    private AppInfo _info = new AppInfo();
    /// <summary>
    /// A non-null title is the only flag that the modal is open.
    /// </summary>
    private string? _modalTitle;
    private string? _modalText;
    /// <summary>
    /// When true, the modal body shows contact details and ignores _modalText.
    /// </summary>
    private bool _contact;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // With Dark false and Class null this yields "afl  " with trailing spaces; with Dark true
        // and Class "x" it yields "afl dark x".
        builder.AddAttribute(1, "class", "afl " + (Dark ? "dark" : "") + " " + Class);
        builder.AddAttribute(2, Scope);
        if (ShowDownloads)
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "dl");
            builder.AddAttribute(5, "aria-label", "Pobierz aplikację");
            builder.AddAttribute(6, Scope);
            // Sequence numbers inside the loop are fixed per source position and repeat on each
            // iteration, which is how the render tree diffs repeated content; they must not be
            // computed from the loop index.
            foreach (Dl dl in Downloads)
            {
                // A blank URL renders a non-clickable "coming soon" badge rather than a link.
                if (string.IsNullOrWhiteSpace(dl.Url))
                {
                    builder.OpenElement(7, "span");
                    builder.AddAttribute(8, "class", "badge off");
                    builder.AddAttribute(9, "aria-disabled", "true");
                    builder.AddAttribute(10, "title", dl.Label + " – wkrótce");
                    builder.AddAttribute(11, Scope);
                    builder.OpenElement(12, "span");
                    builder.AddAttribute(13, "class", "glyph");
                    builder.AddAttribute(14, Scope);
                    builder.AddContent(15, Glyph(dl.Kind));
                    builder.CloseElement();
                    builder.AddMarkupContent(16, "\n                        ");
                    builder.OpenElement(17, "span");
                    builder.AddAttribute(18, "class", "txt");
                    builder.AddAttribute(19, Scope);
                    builder.AddMarkupContent(20, "<small b-zdpxh59r4n>Wkrótce</small>");
                    builder.OpenElement(21, "b");
                    builder.AddAttribute(22, Scope);
                    builder.AddContent(23, dl.Os);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(24, "a");
                    builder.AddAttribute(25, "class", "badge");
                    builder.AddAttribute(26, "href", dl.Url);
                    // Downloads open in a new tab, and rel noopener noreferrer keeps the opened
                    // page from reaching back into this window.
                    builder.AddAttribute(27, "target", "_blank");
                    builder.AddAttribute(28, "rel", "noopener noreferrer");
                    builder.AddAttribute(29, "title", dl.Label);
                    builder.AddAttribute(30, Scope);
                    builder.OpenElement(31, "span");
                    builder.AddAttribute(32, "class", "glyph");
                    builder.AddAttribute(33, Scope);
                    builder.AddContent(34, Glyph(dl.Kind));
                    builder.CloseElement();
                    builder.AddMarkupContent(35, "\n                        ");
                    builder.OpenElement(36, "span");
                    builder.AddAttribute(37, "class", "txt");
                    builder.AddAttribute(38, Scope);
                    builder.AddMarkupContent(39, "<small b-zdpxh59r4n>Pobierz na</small>");
                    builder.OpenElement(40, "b");
                    builder.AddAttribute(41, Scope);
                    builder.AddContent(42, dl.Os);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
        }
        if (ShowLinks)
        {
            builder.OpenElement(43, "nav");
            builder.AddAttribute(44, "class", "links");
            builder.AddAttribute(45, "aria-label", "Informacje prawne");
            builder.AddAttribute(46, Scope);
            // An external privacy URL takes priority; only when it is blank does the footer fall
            // back to showing PrivacyText in the modal.
            if (!string.IsNullOrWhiteSpace(_info.PrivacyUrl))
            {
                builder.OpenElement(47, "a");
                builder.AddAttribute(48, "href", _info.PrivacyUrl);
                builder.AddAttribute(49, "target", "_blank");
                builder.AddAttribute(50, "rel", "noopener noreferrer");
                builder.AddAttribute(51, Scope);
                builder.AddMarkupContent(52, "Polityka prywatności (RODO)");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(53, "button");
                builder.AddAttribute(54, "type", "button");
                // The fallback button is disabled when there is no text either, so the modal is
                // never opened with an empty policy.
                builder.AddAttribute(55, "disabled", string.IsNullOrWhiteSpace(_info.PrivacyText));
                builder.AddAttribute(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open("Polityka prywatności (RODO)", _info.PrivacyText)));
                builder.AddAttribute(57, Scope);
                builder.AddMarkupContent(58, "Polityka prywatności (RODO)");
                builder.CloseElement();
            }
            builder.AddMarkupContent(59, "<i aria-hidden=\"true\" b-zdpxh59r4n>·</i>");
            // Same choice as for the privacy link: an external URL first, otherwise the in-app
            // modal with TermsText.
            if (!string.IsNullOrWhiteSpace(_info.TermsUrl))
            {
                builder.OpenElement(60, "a");
                builder.AddAttribute(61, "href", _info.TermsUrl);
                builder.AddAttribute(62, "target", "_blank");
                builder.AddAttribute(63, "rel", "noopener noreferrer");
                builder.AddAttribute(64, Scope);
                builder.AddContent(65, "Regulamin");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(66, "button");
                builder.AddAttribute(67, "type", "button");
                builder.AddAttribute(68, "disabled", string.IsNullOrWhiteSpace(_info.TermsText));
                builder.AddAttribute(69, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open("Regulamin", _info.TermsText)));
                builder.AddAttribute(70, Scope);
                builder.AddContent(71, "Regulamin");
                builder.CloseElement();
            }
            builder.AddMarkupContent(72, "<i aria-hidden=\"true\" b-zdpxh59r4n>·</i>\n            ");
            builder.OpenElement(73, "button");
            builder.AddAttribute(74, "type", "button");
            // The contact button is always enabled; an empty email and phone are handled inside
            // the modal with a generic message.
            builder.AddAttribute(75, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenContact));
            builder.AddAttribute(76, Scope);
            builder.AddContent(77, "Kontakt z administratorem");
            builder.CloseElement();
            builder.CloseElement();
        }
        if (ShowVersion)
        {
            builder.OpenElement(78, "p");
            builder.AddAttribute(79, "class", "ver");
            builder.AddAttribute(80, Scope);
            // VersionLine is recomputed on every render, including its reflection over assembly
            // attributes.
            builder.AddContent(81, VersionLine);
            builder.CloseElement();
        }
        builder.CloseElement();

        // The modal is emitted after the footer's root element closes, so it renders as a sibling
        // and not inside the footer layout.
        if (_modalTitle != null)
        {
            builder.OpenElement(82, "div");
            builder.AddAttribute(83, "class", "v-modal-backdrop");
            // A click on the backdrop closes the dialog.
            builder.AddAttribute(84, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            builder.AddAttribute(85, Scope);
            builder.OpenElement(86, "div");
            builder.AddAttribute(87, "class", "v-modal afl-modal");
            builder.AddAttribute(88, "role", "dialog");
            builder.AddAttribute(89, "aria-modal", "true");
            builder.AddAttribute(90, "aria-label", _modalTitle);
            // Stopping propagation here keeps clicks inside the dialog from reaching the
            // backdrop's Close handler.
            builder.AddEventStopPropagationAttribute(91, "onclick", true);
            builder.AddAttribute(92, Scope);
            builder.OpenElement(93, "header");
            builder.AddAttribute(94, "class", "v-panel-header afl-mh");
            builder.AddAttribute(95, Scope);
            builder.OpenElement(96, "h2");
            builder.AddAttribute(97, Scope);
            builder.AddContent(98, _modalTitle);
            builder.CloseElement();
            builder.OpenElement(99, "button");
            builder.AddAttribute(100, "class", "v-icon-btn");
            builder.AddAttribute(101, "title", "Zamknij");
            builder.AddAttribute(102, "aria-label", "Zamknij");
            builder.AddAttribute(103, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            builder.AddAttribute(104, Scope);
            builder.OpenComponent<Icon>(105);
            builder.AddComponentParameter(106, "Name", "close");
            builder.AddComponentParameter(107, "Size", 18);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(108, "\n            ");
            builder.OpenElement(109, "div");
            builder.AddAttribute(110, "class", "afl-mb v-scroll");
            builder.AddAttribute(111, Scope);
            if (_contact)
            {
                // Both fields blank gives only this fallback line; either field present suppresses
                // it and renders its own paragraph.
                if (string.IsNullOrWhiteSpace(_info.ContactEmail) && string.IsNullOrWhiteSpace(_info.ContactPhone))
                    builder.AddMarkupContent(112, "<p b-zdpxh59r4n>Skontaktuj się z działem IT swojej firmy.</p>");
                if (!string.IsNullOrWhiteSpace(_info.ContactEmail))
                {
                    builder.OpenElement(113, "p");
                    builder.AddAttribute(114, Scope);
                    builder.OpenComponent<Icon>(115);
                    builder.AddComponentParameter(116, "Name", "chat");
                    builder.AddComponentParameter(117, "Size", 16);
                    builder.CloseComponent();
                    builder.AddContent(118, " ");
                    builder.OpenElement(119, "a");
                    builder.AddAttribute(120, "href", "mailto:" + _info.ContactEmail);
                    builder.AddAttribute(121, Scope);
                    builder.AddContent(122, _info.ContactEmail);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                if (!string.IsNullOrWhiteSpace(_info.ContactPhone))
                {
                    // Keeps only digits and '+' for the tel: link, so "+48 (22) 123-45-67" dials
                    // "+48221234567", while the visible text keeps the original formatting.
                    string dial = new string(_info.ContactPhone.Where(c => char.IsDigit(c) || c == '+').ToArray());
                    builder.OpenElement(123, "p");
                    builder.AddAttribute(124, Scope);
                    builder.OpenComponent<Icon>(125);
                    builder.AddComponentParameter(126, "Name", "phone");
                    builder.AddComponentParameter(127, "Size", 16);
                    builder.CloseComponent();
                    builder.AddContent(128, " ");
                    builder.OpenElement(129, "a");
                    builder.AddAttribute(130, "href", "tel:" + dial);
                    builder.AddAttribute(131, Scope);
                    builder.AddContent(132, _info.ContactPhone);
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            else
            {
                // Open always sets _modalText before this branch can run; a null or blank text
                // makes Blocks yield nothing and leaves the body empty.
                foreach (var (head, text) in Blocks(_modalText!))
                {
                    if (head)
                    {
                        builder.OpenElement(133, "h3");
                        builder.AddAttribute(134, Scope);
                        builder.AddContent(135, text);
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(136, "p");
                        builder.AddAttribute(137, Scope);
                        builder.AddContent(138, text);
                        builder.CloseElement();
                    }
                }
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>Linki pobrania dla każdego systemu (puste URL = przycisk <b>Wkrótce</b>).</summary>
    private IEnumerable<Dl> Downloads
    {
        get
        {
            // macOS, Android and Windows are always listed, showing a "coming soon" badge when
            // their URL is blank.
            yield return new Dl("apple", "macOS", "Pobierz na macOS", _info.DownloadMacUrl);
            yield return new Dl("android", "Androida", "Pobierz na Androida", _info.DownloadAndroidUrl);
            yield return new Dl("windows", "Windows", "Pobierz na Windows", _info.DownloadWindowsUrl);
            // iOS appears only when it has a URL, so it never shows as a "coming soon" badge.
            if (!string.IsNullOrWhiteSpace(_info.DownloadIosUrl))
                yield return new Dl("apple", "iOS", "Pobierz na iOS", _info.DownloadIosUrl);
        }
    }

    /// <summary>Wersja aplikacji klienta bez sufiksu <c>+&lt;sha&gt;</c>, z datą budowania, jeśli jest dostępna.</summary>
    public static string ClientVersion
    {
        get
        {
            // Falls back to this component's assembly when there is no entry assembly, so the
            // version can still be read.
            Assembly entry = Assembly.GetEntryAssembly() ?? typeof(AppFooterLinks).Assembly;
            string informationalVersion = entry.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                ?? "1.0.0";
            // Drops everything from the first '+': "1.4.2+abc123" becomes "1.4.2"; a value without
            // '+' is kept whole.
            string version = informationalVersion.Split('+')[0];
            // The BuildDate assembly metadata, when present, is appended as "1.4.2 · build
            // <date>".
            string? date = entry.GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(a => a.Key == "BuildDate")?.Value;
            return date == null ? version : $"{version} · build {date}";
        }
    }

    /// <summary>
    /// AppName defaults to "SYTARA" and is uppercased. The server version is added only when it is
    /// non-empty and the client version does not already start with it: client "2.3.1 · build X"
    /// with server "2.3.1" shows nothing extra, while server "2.4.0" appends " · serwer 2.4.0".
    /// </summary>
    private string VersionLine => $"{(_info.AppName ?? "SYTARA").ToUpperInvariant()} {ClientVersion}"
        + (!string.IsNullOrEmpty(_info.ServerVersion) && !ClientVersion.StartsWith(_info.ServerVersion) ? $" · serwer {_info.ServerVersion}" : "");

    /// <summary>
    /// Prosty parser tekstu: nagłówki <c>#</c>, akapity i punktory <c>- </c>/<c>* </c>;
    /// pozostałe formatowanie zostaje zwykłym tekstem.
    /// </summary>
    public static IEnumerable<(bool Head, string Text)> Blocks(string text)
    {
        // Null, empty or whitespace-only text yields no blocks at all.
        if (string.IsNullOrWhiteSpace(text)) yield break;
        var para = new List<string>();
        // Carriage returns are removed first so CRLF and LF input split the same way.
        foreach (string raw in text.Replace("\r", "").Split('\n'))
        {
            string line = raw.Trim();
            // A line starting with '#' flushes the pending paragraph and yields a heading with
            // every leading '#' removed. For example, "# Zasady\nA\n- b\n\nC" yields ("Zasady" as
            // a heading), "A • b", then "C". A bare "#" yields an empty heading.
            if (line.StartsWith('#'))
            {
                if (para.Count > 0) { yield return (false, string.Join(" ", para)); para.Clear(); }
                yield return (true, line.TrimStart('#').Trim());
            }
            else if (line.Length == 0)
            {
                // A blank line only ends the current paragraph; several blank lines in a row yield
                // nothing extra.
                if (para.Count > 0) { yield return (false, string.Join(" ", para)); para.Clear(); }
            }
            else
            {
                // Lines are already trimmed, so an indented "- " or "* " item also turns into "•
                // ". Consecutive items without a blank line between them join one paragraph with
                // spaces.
                para.Add(line.StartsWith("- ") || line.StartsWith("* ") ? "• " + line[2..] : line);
            }
        }
        // Flushes the last paragraph when the text does not end with a blank line.
        if (para.Count > 0) yield return (false, string.Join(" ", para));
    }

    /// <summary>
    /// Blazor renders once while this await is pending and again after _info is replaced.
    /// </summary>
    protected override async Task OnInitializedAsync() => _info = await Chat.GetAppInfoAsync();

    /// <summary>
    /// Event handlers created with this component as receiver trigger a re-render, so setting the
    /// fields is enough to show the modal.
    /// </summary>
    private void Open(string title, string text) { _contact = false; _modalTitle = title; _modalText = text; }
    private void OpenContact() { _contact = true; _modalTitle = "Kontakt z administratorem"; _modalText = null; }
    /// <summary>
    /// _modalText is left as is; it is unused while the title is null and is overwritten by the
    /// next Open.
    /// </summary>
    private void Close() { _modalTitle = null; _contact = false; }

    // Logo platformy na przycisku pobierania (domyślnie Windows)
    private static RenderFragment Glyph(string kind) => kind switch
    {
        // Apple — logo platformy
        "apple" => builder1 => builder1.AddMarkupContent(
            0,
            "<svg viewBox=\"0 0 24 24\" width=\"22\" height=\"22\" aria-hidden=\"true\" fill=\"currentColor\" b-zdpxh59r4n><path d=\"M16.4 12.6c0-2.3 1.9-3.4 2-3.5-1.1-1.6-2.8-1.8-3.4-1.8-1.4-.1-2.8.9-3.5.9-.7 0-1.8-.8-3-.8-1.6 0-3 .9-3.8 2.3-1.6 2.8-.4 7 1.2 9.2.8 1.1 1.7 2.4 2.9 2.3 1.2 0 1.6-.7 3-.7s1.8.7 3 .7c1.3 0 2.1-1.1 2.8-2.3.9-1.3 1.3-2.5 1.3-2.6 0 0-2.5-1-2.5-3.7zM14.2 5.8c.6-.8 1.1-1.8 1-2.8-.9 0-2 .6-2.6 1.4-.6.7-1.1 1.7-1 2.7 1 .1 2-.5 2.6-1.3z\" b-zdpxh59r4n></path></svg>"),
        "android" => builder2 => builder2.AddMarkupContent(
            1,
            "<svg viewBox=\"0 0 24 24\" width=\"22\" height=\"22\" aria-hidden=\"true\" fill=\"currentColor\" b-zdpxh59r4n><path d=\"M6 9h12v8a1.5 1.5 0 0 1-1.5 1.5H15V21a1 1 0 0 1-2 0v-2.5h-2V21a1 1 0 0 1-2 0v-2.5H7.5A1.5 1.5 0 0 1 6 17zM3.5 9.5a1 1 0 0 1 2 0v5a1 1 0 0 1-2 0zm15 0a1 1 0 0 1 2 0v5a1 1 0 0 1-2 0zM6.1 8a6 6 0 0 1 3-4.3L8.2 2.4a.4.4 0 0 1 .7-.4l.9 1.4a6.2 6.2 0 0 1 4.4 0l.9-1.4a.4.4 0 0 1 .7.4l-.9 1.3A6 6 0 0 1 17.9 8zM9.5 6.2a.7.7 0 1 0 0-1.4.7.7 0 0 0 0 1.4zm5 0a.7.7 0 1 0 0-1.4.7.7 0 0 0 0 1.4z\" b-zdpxh59r4n></path></svg>"),
        _ => builder3 =>
            builder3.AddMarkupContent(
                2,
                "<svg viewBox=\"0 0 24 24\" width=\"20\" height=\"20\" aria-hidden=\"true\" fill=\"currentColor\" b-zdpxh59r4n><path d=\"M3 5.5 10.5 4.4V11.5H3zM11.5 4.3 21 3v8.5h-9.5zM3 12.5h7.5v7.1L3 18.5zM11.5 12.5H21V21l-9.5-1.3z\" b-zdpxh59r4n></path></svg>")
    };

    /// <summary>
    /// Kind picks the glyph, Os is the bold label on the badge, Label becomes the title tooltip,
    /// and a null or blank Url renders the disabled "coming soon" badge.
    /// </summary>
    private sealed record Dl(string Kind, string Os, string Label, string? Url);
}
