/*
 * Drives a three-step wizard for importing a chat history file into an existing group or channel.
 * Step 1 loads the chat list, then parses the chosen file with ApiChatService and collects sender
 * names that lack an account id. It pre-fills the mapping dictionary with guesses from
 * AdminChatImportParser.MatchUser. Step 2 lets the admin correct the mapping, and Import copies
 * the messages with resolved SenderIds and sends them through Panel.Api. Step 3 shows the count
 * returned by the server. The cascading AdminPanel supplies the API client, the user directory,
 * toasts and the Run wrapper for calls that report success.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Sytara.Shared;
using Sytara.Shared.Contracts;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

public class AdminImport : ComponentBase
{
    /// <summary>
    /// Supplied by an enclosing AdminPanel; every API call, toast and user lookup here goes through
    /// it, so the component cannot work outside that panel.
    /// </summary>
    [CascadingParameter] public AdminPanel Panel { get; set; } = default!;

    /// <summary>
    /// Only Next, Back, a successful Import and Reset change this value; the render method shows
    /// exactly one step's body.
    /// </summary>
    private int step = 1;   // 1 plik+czat, 2 mapowanie, 3 wynik
    private List<Chat> chats = [];
    private string chatId = "";
    private int imported;

    private string? fileName;
    private bool parsing, importing;
    /// <summary>
    /// Null until a parse succeeds; the step 1 summary and the Next button both depend on it being
    /// non-null.
    /// </summary>
    private List<ImportedMessage>? messages;
    /// <summary>
    /// Distinct sender names from messages that have no SenderId, in the order the parser returns
    /// them; these are the rows of step 2.
    /// </summary>
    private List<string> names = [];
    /// <summary>
    /// Maps each name in names to a user id, or to "" when the message should keep its sender as a
    /// name. Import leaves a message unchanged when its entry is "".
    /// </summary>
    private readonly Dictionary<string, string> mapping = new();

    /// <summary>
    /// Chat choices for the target select are loaded once through Panel.Run, which handles any
    /// failure of the call.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await Panel.Run(async () =>
        {
            chats = (await Panel.Api.AdminListChatsAsync()).ToList();
        });
    }

    /// <summary>
    /// Runs when InputFile reports a new file. Parse errors only produce a toast and leave messages
    /// null, so the Next button stays disabled.
    /// </summary>
    private async Task OnFile(InputFileChangeEventArgs e)
    {
        parsing = true;
        // Clearing the previous result first hides the old summary and preview while the new file
        // is parsed.
        messages = null;
        fileName = e.File.Name;
        try
        {
            messages = await ApiChatService.ParseImportFileAsync(e.File);
            // Messages that already carry a SenderId, for example from JSON, need no mapping and
            // are left out of names.
            names = AdminChatImportParser.SenderNames(messages.Where(m => m.SenderId == null));
            mapping.Clear();
            foreach (var n in names)
                mapping[n] = AdminChatImportParser.MatchUser(n, Panel.Service.Users) ?? "";
            // An empty parse is not an exception, so the admin is warned here; messages stays an
            // empty list and Next remains disabled.
            if (messages.Count == 0)
                Panel.Toast("Nie znaleziono wiadomości w pliku – sprawdź format", true);
        }
        catch (AdminOperationException ex)
        {
            // This exception's message is shown as it stands, while any other failure gets the
            // prefix below.
            Panel.Toast(ex.Message, true);
        }
        catch (Exception ex)
        {
            Panel.Toast("Nie udało się odczytać pliku: " + ex.Message, true);
        }
        finally
        {
            parsing = false;
        }
    }

    /// <summary>
    /// Reachable only from step 2. The Next button enables step 2 only when messages holds at least
    /// one entry and a chat is chosen, which is what the null-forgiving operator relies on.
    /// </summary>
    private async Task Import()
    {
        importing = true;
        // Builds a new list of copies, so messages keeps the unmapped senders. After Back the
        // admin can change the mapping and import again from the same data.
        var resolved = messages!.Select(m =>
        {
            // With mapping {"Anna": "u1", "Bob": ""}, Anna's messages are copied with SenderId u1.
            // Bob's messages go out unchanged, carrying only SenderName.
            if (m.SenderId == null && m.SenderName != null
                && mapping.TryGetValue(m.SenderName, out var uid) && uid != "")
                return m with { SenderId = uid };
            return m;
        }).ToList();

        // The count returned by the server is stored for step 3. The wizard advances only when
        // Panel.Run returns true; otherwise it stays on step 2.
        if (await Panel.Run(async () => { imported = await Panel.Api.ImportParsedAsync(chatId, resolved); }))
            step = 3;
        // Reset after success or failure, so the Import button becomes usable again.
        importing = false;
    }

    /// <summary>
    /// Returns to step 1 for another file. The chosen chatId, the loaded chat list and the last
    /// imported count are kept.
    /// </summary>
    private void Reset()
    {
        step = 1;
        messages = null;
        fileName = null;
        names.Clear();
        mapping.Clear();
    }

    /// <summary>
    /// Sequence numbers are fixed per source position so Blazor can diff renders. Each step's
    /// branch closes its own elements and returns early, and step 3 is the fall-through.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.AddMarkupContent(0, "<header class=\"adm-head\"><div><h1>Import historii</h1><p>Przenieś rozmowy z WhatsApp („Eksportuj czat” → plik .txt) lub z pliku JSON.</p></div></header>\n\n");
        __builder.OpenElement(1, "ol");
        __builder.AddAttribute(2, "class", "imp-steps");
        __builder.OpenElement(3, "li");
        // Steps up to and including the current one get the "on" class, so earlier steps stay
        // marked as done.
        __builder.AddAttribute(4, "class", step >= 1 ? "on" : "");
        __builder.AddMarkupContent(5, "<span>1</span> Plik i czat");
        __builder.CloseElement();
        __builder.AddMarkupContent(6, "\n    ");
        __builder.OpenElement(7, "li");
        __builder.AddAttribute(8, "class", step >= 2 ? "on" : "");
        __builder.AddMarkupContent(9, "<span>2</span> Mapowanie osób");
        __builder.CloseElement();
        __builder.AddMarkupContent(10, "\n    ");
        __builder.OpenElement(11, "li");
        __builder.AddAttribute(12, "class", step >= 3 ? "on" : "");
        __builder.AddMarkupContent(13, "<span>3</span> Gotowe");
        __builder.CloseElement();
        __builder.CloseElement();
        if (step == 1)
        {
            __builder.OpenElement(14, "div");
            __builder.AddAttribute(15, "class", "v-card adm-form");
            __builder.OpenElement(16, "label");
            __builder.AddAttribute(17, "class", "ued-field");
            __builder.AddMarkupContent(18, "<span>Docelowy czat</span>\n            ");
            __builder.OpenElement(19, "select");
            __builder.AddAttribute(20, "class", "v-input");
            // Two-way binding by hand: value shows chatId, the onchange binder writes the choice
            // back, and SetUpdatesAttributeName lets the renderer keep the DOM value in step with
            // chatId.
            __builder.AddAttribute(21, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(chatId));
            __builder.AddAttribute(22, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<string>(this, __value => chatId = __value, chatId));
            __builder.SetUpdatesAttributeName("value");
            __builder.OpenElement(23, "option");
            // The placeholder option stands for no choice; while chatId is "" the Next button
            // below stays disabled.
            __builder.AddAttribute(24, "value");
            __builder.AddMarkupContent(25, "— wybierz grupę lub kanał —");
            __builder.CloseElement();
            foreach (var c in chats)
            {
                __builder.OpenElement(26, "option");
                __builder.AddAttribute(27, "value", c.Id);
                __builder.AddContent(28, c.Title);
                __builder.AddContent(29, " (");
                __builder.AddContent(30, c.Kind == ChatKind.Channel ? "kanał" : "grupa");
                __builder.AddContent(31, ", ");
                __builder.AddContent(32, c.MemberIds.Count);
                __builder.AddContent(33, " os.)");
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(34, "\n        ");
            __builder.OpenElement(35, "label");
            __builder.AddAttribute(36, "class", "imp-drop");
            __builder.OpenComponent<InputFile>(37);
            __builder.AddComponentParameter(38, "accept", ".txt,.json,text/plain,application/json");
            __builder.AddComponentParameter(39, "OnChange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OnFile));
            __builder.CloseComponent();
            __builder.AddMarkupContent(40, "\n            ");
            __builder.OpenComponent<Icon>(41);
            __builder.AddComponentParameter(42, "Name", "attach");
            __builder.AddComponentParameter(43, "Size", 26);
            __builder.CloseComponent();
            __builder.AddMarkupContent(44, "\n            ");
            __builder.OpenElement(45, "strong");
            // Shows the picked file name from the moment parsing starts, even when the parse later
            // fails.
            __builder.AddContent(46, fileName ?? "Wybierz plik .txt lub .json");
            __builder.CloseElement();
            __builder.AddMarkupContent(47, "\n            ");
            __builder.AddMarkupContent(48, "<small>Format WhatsApp: „21.11.2026, 14:05 - Jan Kowalski: tekst” (wiadomości wielowierszowe są łączone). Maks. 20 MB.</small>");
            __builder.CloseElement();
            if (parsing)
                __builder.AddMarkupContent(49, "<p class=\"muted\">Analizowanie pliku…</p>");
            // The summary appears after any successful parse, including an empty one, which shows
            // zero messages.
            if (messages != null)
            {
                __builder.OpenElement(50, "div");
                __builder.AddAttribute(51, "class", "imp-summary");
                __builder.OpenElement(52, "div");
                __builder.OpenElement(53, "strong");
                __builder.AddContent(54, messages.Count);
                __builder.CloseElement();
                __builder.AddMarkupContent(55, "<span>wiadomości</span>");
                __builder.CloseElement();
                __builder.AddMarkupContent(56, "\n                ");
                __builder.OpenElement(57, "div");
                __builder.OpenElement(58, "strong");
                __builder.AddContent(59, names.Count);
                __builder.CloseElement();
                __builder.AddMarkupContent(60, "<span>nadawców</span>");
                __builder.CloseElement();
                if (messages.Count > 0)
                {
                    __builder.OpenElement(61, "div");
                    __builder.OpenElement(62, "strong");
                    // Uses the first and last entries in list order for the date span, each
                    // converted to local time.
                    __builder.AddContent(63, messages[0].SentAt.ToLocalTime().ToString("dd.MM.yyyy"));
                    __builder.CloseElement();
                    __builder.OpenElement(64, "span");
                    __builder.AddContent(65, "do ");
                    __builder.AddContent(66, messages[^1].SentAt.ToLocalTime().ToString("dd.MM.yyyy"));
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.AddMarkupContent(67, "\n            ");
                __builder.OpenElement(68, "div");
                __builder.AddAttribute(69, "class", "imp-preview");
                // The preview is capped at five messages.
                foreach (var m in messages.Take(5))
                {
                    __builder.OpenElement(70, "div");
                    __builder.OpenElement(71, "time");
                    __builder.AddContent(72, m.SentAt.ToLocalTime().ToString("dd.MM HH:mm"));
                    __builder.CloseElement();
                    __builder.OpenElement(73, "strong");
                    // Falls back to the display name of the user with that SenderId when the
                    // message has no sender name.
                    __builder.AddContent(74, m.SenderName ?? Panel.Service.GetUser(m.SenderId ?? "")?.DisplayName);
                    __builder.CloseElement();
                    __builder.OpenElement(75, "span");
                    // Long texts are cut: a 200-character message shows its first 120 characters
                    // followed by an ellipsis.
                    __builder.AddContent(76, m.Text.Length > 120 ? m.Text[..120] + "…" : m.Text);
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            __builder.OpenElement(77, "div");
            __builder.AddAttribute(78, "class", "adm-dialog-foot");
            __builder.OpenElement(79, "button");
            __builder.AddAttribute(80, "class", "v-btn v-btn-primary");
            // All three conditions must hold to continue: parsed messages, at least one of them,
            // and a selected target chat.
            __builder.AddAttribute(81, "disabled", messages == null || messages.Count == 0 || chatId == "");
            __builder.AddAttribute(82, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => step = 2));
            __builder.AddContent(83, "Dalej ");
            __builder.OpenComponent<Icon>(84);
            __builder.AddComponentParameter(85, "Name", "chevron-right");
            __builder.AddComponentParameter(86, "Size", 16);
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            return;
        }
        if (step == 2)
        {
            __builder.OpenElement(87, "div");
            __builder.AddAttribute(88, "class", "v-card adm-form");
            __builder.AddMarkupContent(89, "<h3>Przypisz nadawców do kont</h3>\n        ");
            __builder.AddMarkupContent(90, "<p class=\"muted\">Dopasowano automatycznie po nazwie wyświetlanej. Nieprzypisane wiadomości zostaną zaimportowane z nazwą nadawcy w treści.</p>\n        ");
            __builder.OpenElement(91, "div");
            __builder.AddAttribute(92, "class", "imp-map");
            // One row per unmapped sender name, showing how many messages carry that name.
            foreach (var n in names)
            {
                __builder.OpenElement(93, "div");
                __builder.AddAttribute(94, "class", "imp-map-row");
                __builder.OpenElement(95, "div");
                __builder.OpenElement(96, "strong");
                __builder.AddContent(97, n);
                __builder.CloseElement();
                __builder.OpenElement(98, "small");
                __builder.AddContent(99, messages.Count(m => m.SenderName == n));
                __builder.AddContent(100, " wiad.");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(101, "\n                    ");
                __builder.OpenComponent<Icon>(102);
                __builder.AddComponentParameter(103, "Name", "chevron-right");
                __builder.AddComponentParameter(104, "Size", 16);
                __builder.CloseComponent();
                __builder.AddMarkupContent(105, "\n                    ");
                __builder.OpenElement(106, "select");
                // The "warn" class flags names that are still unassigned ("" in mapping).
                __builder.AddAttribute(107, "class", "v-input " + (mapping[n] == "" ? "warn" : ""));
                __builder.AddAttribute(108, "value", mapping[n]);
                // A plain change handler with no binder. Choosing the placeholder yields an empty
                // or null value, which is stored as "", and Import treats that as keep-as-name.
                __builder.AddAttribute(109, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, e => mapping[n] = e.Value?.ToString() ?? string.Empty));
                __builder.OpenElement(110, "option");
                __builder.AddAttribute(111, "value");
                __builder.AddMarkupContent(112, "— pozostaw jako nazwę —");
                __builder.CloseElement();
                // Offers every user, sorted by display name, with inactive users marked rather
                // than hidden.
                foreach (var u in Panel.Service.Users.OrderBy(u => u.DisplayName))
                {
                    __builder.OpenElement(113, "option");
                    __builder.AddAttribute(114, "value", u.Id);
                    __builder.AddContent(115, u.DisplayName);
                    __builder.AddContent(116, u.IsActive ? "" : " (nieaktywny)");
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
            }
            // No names means every parsed message already had a SenderId, so there is nothing to
            // map.
            if (names.Count == 0)
                __builder.AddMarkupContent(117, "<p class=\"muted\">Wszyscy nadawcy są już przypisani (JSON z SenderId).</p>");
            __builder.CloseElement();
            __builder.AddMarkupContent(118, "\n        ");
            __builder.OpenElement(119, "div");
            __builder.AddAttribute(120, "class", "adm-dialog-foot");
            __builder.OpenElement(121, "button");
            __builder.AddAttribute(122, "class", "v-btn v-btn-ghost");
            __builder.AddAttribute(123, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => step = 1));
            __builder.AddContent(124, "Wstecz");
            __builder.CloseElement();
            __builder.AddMarkupContent(125, "\n            ");
            __builder.OpenElement(126, "button");
            __builder.AddAttribute(127, "class", "v-btn v-btn-primary");
            // Disabled while Import is awaiting the server, which blocks a second submit during
            // the call.
            __builder.AddAttribute(128, "disabled", importing);
            __builder.AddAttribute(129, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Import));
            __builder.AddContent(130, importing ? "Importowanie…" : $"Importuj {messages.Count} wiadomości");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            return;
        }
        // Step 3: shows the count the server returned, not the number of messages that were sent.
        __builder.OpenElement(131, "div");
        __builder.AddAttribute(132, "class", "v-card adm-empty");
        __builder.OpenComponent<Icon>(133);
        __builder.AddComponentParameter(134, "Name", "check-double");
        __builder.AddComponentParameter(135, "Size", 32);
        __builder.CloseComponent();
        __builder.AddMarkupContent(136, "\n        ");
        __builder.OpenElement(137, "h3");
        __builder.AddContent(138, "Zaimportowano ");
        __builder.AddContent(139, imported);
        __builder.AddMarkupContent(140, " wiadomości");
        __builder.CloseElement();
        __builder.AddMarkupContent(141, "\n        ");
        __builder.AddMarkupContent(142, "<p>Wiadomości zachowały oryginalne daty i są oznaczone jako importowane. Członkowie czatu zobaczą je w historii.</p>\n        ");
        __builder.OpenElement(143, "button");
        __builder.AddAttribute(144, "class", "v-btn v-btn-primary");
        // Reset goes back to step 1 and keeps the same target chat selected.
        __builder.AddAttribute(145, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Reset));
        __builder.AddContent(146, "Importuj kolejny plik");
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
