/*
 * Renders a modal dialog in which a chat list is created or edited, with its name, an optional
 * emoji, a color from a fixed palette and the set of chats it holds. When the component starts,
 * its fields are filled from the stored list with the given id; while the dialog is open, every
 * edit goes only into private fields. Save then writes them through the injected chat service:
 * create or update first, and then a separate color call only if the stored color differs. Every
 * exit path calls OnClose, passing the saved list id or null.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Sytara.UI.Services;
using Sytara.Shared;

namespace Sytara.UI.Components;

public class ListsEditor : ComponentBase
{
    /// <summary>
    /// Fixed color choices as (hex, display name) pairs. The order matters, because ColorOf picks a
    /// default color by index into this array.
    /// </summary>
    public static readonly (string Hex, string Name)[] Palette =
    [
        ("#00C2A8", "Miętowy"),
        ("#2F80ED", "Niebieski"),
        ("#B39DDB", "Fioletowy"),
        ("#E8458B", "Różowy"),
        ("#F2453D", "Czerwony"),
        ("#F28C28", "Pomarańczowy"),
        ("#E5B800", "Żółty"),
        ("#3BB273", "Zielony"),
        ("#6FB7C9", "Morski"),
        ("#8A94A6", "Szary"),
    ];
    /// <summary>Kolor listy: własny wybór, a gdy go brak — stały kolor z palety wyliczony z identyfikatora listy.</summary>
    public static string ColorOf(ChatFolder l)
    {
        // A color the user chose always wins over the computed default.
        if (!string.IsNullOrEmpty(l.Color)) return l.Color;
        var h = 0;
        // Builds a polynomial string hash over the UTF-16 chars of the id. For example, "ab" gives
        // 97, then 97*31+98 = 3105.
        foreach (var ch in l.Id) h = h * 31 + ch;
        // Masking with int.MaxValue clears the sign bit, so the index stays non-negative even
        // after the hash overflows. 3105 % 10 = 5 selects "#F28C28". An empty id hashes to 0,
        // which selects the first entry.
        return Palette[(h & int.MaxValue) % Palette.Length].Hex;
    }
    /// <summary>
    /// Compares hex strings case-insensitively, so "#00c2a8" matches "#00C2A8". Two nulls also
    /// count as equal, which Save relies on when no color is set.
    /// </summary>
    static bool Same(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Null means the dialog creates a new list; otherwise it holds the id of the list being
    /// edited.
    /// </summary>
    [Parameter] public string? ListId { get; set; }
    [Parameter] public EventCallback<string?> OnClose { get; set; }
    [Inject] private IChatService Svc { get; set; } = default!;
    private static readonly string[] Emojis =
        ["📁", "⭐", "💼", "🚀", "🏢", "📊", "🛠\uFE0F", "🎯", "📣", "🤝", "💡", "🔥", "🏖\uFE0F", "👪", "🧾", "🔒"];
    /// <summary>
    /// Derived from ListId on each read, so it controls the title, the delete button and which
    /// service call Save makes.
    /// </summary>
    private bool IsNew => ListId is null;
    private string _name = "";
    private string? _emoji;
    private string? _color;
    /// <summary>
    /// Search text that filters the chat picker, updated on every keystroke.
    /// </summary>
    private string _q = "";
    /// <summary>
    /// Chat ids checked in the picker. It is a copy, so the stored list does not change until Save
    /// runs.
    /// </summary>
    private HashSet<string> _picked = new();
    /// <summary>
    /// Shows or hides the emoji grid. Choosing an emoji or "no emoji" resets it to false.
    /// </summary>
    private bool _pickEmoji;
    /// <summary>
    /// Two-step delete. The first click only sets this flag, and the red confirm button then calls
    /// Delete.
    /// </summary>
    private bool _confirmDelete;
    /// <summary>
    /// Disables the primary button while Save is waiting on the service.
    /// </summary>
    private bool _busy;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var title = IsNew ? "Nowa lista" : "Edytuj listę";

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "v-modal-backdrop");
        // Any click on the backdrop closes the dialog without saving.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "v-modal le");
        builder.AddAttribute(5, "role", "dialog");
        builder.AddAttribute(6, "aria-label", title);
        // Stops clicks inside the dialog from bubbling to the backdrop, which would otherwise
        // close it.
        builder.AddEventStopPropagationAttribute(7, "onclick", true);

        // nagłówek
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "le-head");
        builder.OpenElement(10, "h3");
        builder.AddContent(11, title);
        builder.CloseElement();
        builder.OpenElement(12, "button");
        builder.AddAttribute(13, "class", "v-icon-btn");
        builder.AddAttribute(14, "title", "Zamknij");
        builder.AddAttribute(15, "aria-label", "Zamknij");
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.OpenComponent<Icon>(17);
        builder.AddComponentParameter(18, "Name", "close");
        builder.AddComponentParameter(19, "Size", 18);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "le-body v-scroll");

        // nazwa + emoji
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "le-name");
        builder.OpenElement(24, "button");
        builder.AddAttribute(25, "class", "le-emoji-btn");
        builder.AddAttribute(26, "title", "Wybierz emoji");
        builder.AddAttribute(27, "aria-label", "Wybierz emoji");
        builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _pickEmoji = !_pickEmoji; }));
        // With no emoji chosen, the button shows the same glyph as the first Emojis entry.
        builder.AddContent(29, _emoji ?? "📁");
        builder.CloseElement();
        builder.OpenElement(30, "input");
        builder.AddAttribute(31, "class", "v-input");
        builder.AddAttribute(32, "placeholder", "Nazwa listy, np. Projekt Alfa");
        builder.AddAttribute(33, "maxlength", "40");
        builder.AddAttribute(34, "aria-label", "Nazwa listy");
        builder.AddAttribute(35, "value", BindConverter.FormatValue(_name));
        // Updates _name on each input event rather than on change, so the Save button's disabled
        // state follows the typing live.
        builder.AddAttribute(36, "oninput", EventCallback.Factory.CreateBinder(this, v => _name = v, _name));
        // Tells the renderer that this event updates the value attribute, so the diff keeps the
        // input in step with _name.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        // kolory
        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", "le-colors");
        builder.AddAttribute(39, "role", "radiogroup");
        builder.AddAttribute(40, "aria-label", "Kolor listy");
        // The sequence numbers inside the loop repeat for each color. With no key set, Blazor
        // matches these buttons by their position.
        foreach (var (hex, name) in Palette)
        {
            builder.OpenElement(41, "button");
            // Marks the selected swatch. Only an explicit _color is highlighted, not the
            // hash-derived default from ColorOf.
            builder.AddAttribute(42, "class", "le-color " + (Same(hex, _color) ? "on" : ""));
            builder.AddAttribute(43, "style", "--c:" + hex);
            builder.AddAttribute(44, "role", "radio");
            builder.AddAttribute(45, "aria-checked", Same(hex, _color));
            builder.AddAttribute(46, "title", name);
            builder.AddAttribute(47, "aria-label", name);
            // Each lambda captures its own hex, because foreach declares a fresh variable per
            // iteration.
            builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _color = hex; }));
            builder.CloseElement();
        }
        builder.CloseElement();

        // wybór emoji
        if (_pickEmoji)
        {
            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "class", "le-emojis");
            foreach (var e in Emojis)
            {
                builder.OpenElement(51, "button");
                builder.AddAttribute(52, "class", e == _emoji ? "on" : "");
                builder.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _emoji = e; _pickEmoji = false; }));
                builder.AddContent(54, e);
                builder.CloseElement();
            }
            builder.OpenElement(55, "button");
            builder.AddAttribute(56, "class", "le-noemoji");
            builder.AddAttribute(57, "title", "Bez emoji");
            builder.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _emoji = null; _pickEmoji = false; }));
            builder.OpenComponent<Icon>(59);
            builder.AddComponentParameter(60, "Name", "close");
            builder.AddComponentParameter(61, "Size", 14);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(62, "div");
        builder.AddAttribute(63, "class", "v-section-label le-label");
        builder.AddMarkupContent(64, "Czaty na liście · ");
        // Shows the count of all picked chats, including ones the current search hides.
        builder.AddContent(65, _picked.Count);
        builder.CloseElement();

        // wyszukiwarka
        builder.OpenElement(66, "label");
        builder.AddAttribute(67, "class", "v-search le-search");
        builder.OpenComponent<Icon>(68);
        builder.AddComponentParameter(69, "Name", "search");
        builder.AddComponentParameter(70, "Size", 16);
        builder.CloseComponent();
        builder.OpenElement(71, "input");
        builder.AddAttribute(72, "placeholder", "Szukaj czatów");
        builder.AddAttribute(73, "aria-label", "Szukaj czatów");
        builder.AddAttribute(74, "value", BindConverter.FormatValue(_q));
        builder.AddAttribute(75, "oninput", EventCallback.Factory.CreateBinder(this, v => _q = v, _q));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        // czaty
        builder.OpenElement(76, "div");
        builder.AddAttribute(77, "class", "le-chats");
        // Candidates is a query that is evaluated again here and again in the Any check below.
        foreach (var c in Candidates)
        {
            builder.OpenElement(78, "label");
            builder.AddAttribute(79, "class", "le-chat");
            builder.OpenElement(80, "input");
            builder.AddAttribute(81, "type", "checkbox");
            builder.AddAttribute(82, "checked", _picked.Contains(c.Id));
            // A checkbox change carries a bool. Any other value is treated as unchecked.
            builder.AddAttribute(83, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => Toggle(c.Id, e.Value is true)));
            builder.CloseElement();
            builder.OpenComponent<Avatar>(84);
            builder.AddComponentParameter(85, "Chat", c);
            builder.AddComponentParameter(86, "Size", 36);
            builder.CloseComponent();
            builder.OpenElement(87, "span");
            builder.AddAttribute(88, "class", "le-title");
            builder.AddContent(89, c.Title);
            builder.CloseElement();
            builder.OpenElement(90, "span");
            builder.AddAttribute(91, "class", "le-kind");
            builder.AddContent(92, c.Kind switch
            {
                ChatKind.Group => "Grupa",
                ChatKind.Channel => "Kanał",
                _ => "",
            });
            builder.CloseElement();
            builder.CloseElement();
        }
        // Covers both an empty chat list and a search that matches nothing.
        if (!Candidates.Any())
        {
            builder.OpenElement(93, "div");
            builder.AddAttribute(94, "class", "v-empty");
            builder.AddContent(95, "Brak czatów");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // stopka
        builder.OpenElement(96, "div");
        builder.AddAttribute(97, "class", "le-foot");
        if (!IsNew)
        {
            if (_confirmDelete)
            {
                builder.OpenElement(98, "button");
                builder.AddAttribute(99, "class", "v-btn v-btn-danger");
                builder.AddAttribute(100, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Delete));
                builder.AddContent(101, "Na pewno usunąć?");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(102, "button");
                builder.AddAttribute(103, "class", "v-btn v-btn-ghost le-del");
                builder.AddAttribute(104, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _confirmDelete = true; }));
                builder.OpenComponent<Icon>(105);
                builder.AddComponentParameter(106, "Name", "trash");
                builder.AddComponentParameter(107, "Size", 16);
                builder.CloseComponent();
                builder.AddContent(108, " Usuń listę");
                builder.CloseElement();
            }
        }
        builder.OpenElement(109, "span");
        builder.AddAttribute(110, "class", "le-spacer");
        builder.CloseElement();
        builder.OpenElement(111, "button");
        builder.AddAttribute(112, "class", "v-btn v-btn-ghost");
        builder.AddAttribute(113, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddContent(114, "Anuluj");
        builder.CloseElement();
        builder.OpenElement(115, "button");
        builder.AddAttribute(116, "class", "v-btn v-btn-primary");
        // Save stays disabled until the name has a non-whitespace character, and it is also
        // disabled while a save is running.
        builder.AddAttribute(117, "disabled", string.IsNullOrWhiteSpace(_name) || _busy);
        builder.AddAttribute(118, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
        builder.AddContent(119, IsNew ? "Utwórz" : "Zapisz");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // For a new list, the fields keep their empty defaults.
        if (ListId is null) return;
        var l = Svc.Lists.FirstOrDefault(l => l.Id == ListId);
        // If the id is not found, the form stays empty but remains in edit mode, because IsNew
        // depends only on ListId.
        if (l is null) return;
        _name = l.Name;
        _emoji = l.Emoji;
        _color = l.Color;
        // Copies the chat ids into a new set so that toggles do not modify the service's list.
        _picked = l.ChatIds.ToHashSet();
    }

    /// <summary>Czaty do wyboru — wybrane na górze.</summary>
    private IEnumerable<Chat> Candidates =>
        Svc.Chats
            .Where(c => string.IsNullOrWhiteSpace(_q) || c.Title.Contains(_q.Trim(), StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(c => _picked.Contains(c.Id))
            .ThenBy(c => c.Title);

    /// <summary>
    /// The set itself absorbs duplicate adds and removals of ids that are absent.
    /// </summary>
    private void Toggle(string id, bool on) { if (on) _picked.Add(id); else _picked.Remove(id); }

    /// <summary>
    /// Null tells the parent that nothing was saved.
    /// </summary>
    private Task Close() => OnClose.InvokeAsync(null);

    private async Task Save()
    {
        _busy = true;
        string? id = ListId;
        if (IsNew)
        {
            // The name is trimmed before it is stored. If the service returns null, id stays null
            // and the color step is skipped.
            var l = await Svc.CreateListAsync(_name.Trim(), _emoji, _picked);
            id = l?.Id;
        }
        else
        {
            await Svc.UpdateListAsync(ListId!, _name.Trim(), _emoji, _picked);
        }
        // Reads the color as the service now stores it, so a color call is made only when it
        // actually changes, including from a color back to null.
        var savedColor = Svc.Lists.FirstOrDefault(l => l.Id == id)?.Color;
        if (id is not null && !Same(savedColor, _color)) await Svc.SetListColorAsync(id, _color);
        _busy = false;
        // Hands the saved list id to the parent.
        await OnClose.InvokeAsync(id);
    }

    private async Task Delete()
    {
        // Only reachable in edit mode, where the delete button is rendered, so ListId is not null
        // here.
        await Svc.DeleteListAsync(ListId!);
        await OnClose.InvokeAsync(null);
    }
}
