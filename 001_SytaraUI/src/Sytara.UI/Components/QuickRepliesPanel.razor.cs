/*
 * Renders a drawer for managing quick-reply templates: a form that either adds a new template or
 * edits a chosen one, and below it the list of saved templates with edit and delete buttons per
 * row. All reads and writes go through one chat service, which is the cascaded account service
 * when present and otherwise the injected root service. On init the component subscribes to the
 * service's Changed event and loads the templates, showing a loading message until the load
 * finishes; Dispose removes the subscription. Form state lives in private fields: a null edit id
 * means add mode, a set id means edit mode, and Reset returns the form to add mode.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Sytara.Shared;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

/// <summary>Szuflada „Szybkie odpowiedzi" — lista szablonów + formularz dodaj/edytuj.
/// Czyta Chat z kaskadowanego serwisu konta; przy bezpośrednim użyciu — ChatService roota.</summary>
public class QuickRepliesPanel : ComponentBase, IDisposable
{
    /// <summary>
    /// Attribute name stamped on every element built here and also written literally inside the
    /// static markup strings; the two must stay identical or the markup and the built elements will
    /// be styled differently.
    /// </summary>
    private const string Scope = "b-yz3kftsrrt";

    [CascadingParameter(Name = "AccountService")] public IChatService? AccountService { get; set; }
    [Inject] private IChatService RootChat { get; set; } = default!;
    /// <summary>
    /// Prefers the cascaded account service and falls back to the injected one; the choice is
    /// re-evaluated on every access.
    /// </summary>
    private IChatService Chat => AccountService ?? RootChat;
    [Parameter] public EventCallback OnBack { get; set; }

    /// <summary>
    /// Id of the template being edited; null means the form adds a new one. It drives the form
    /// title, the Cancel button, the save button label and which list row is highlighted.
    /// </summary>
    private string? _editId;
    private string _shortcut = "";
    private string _text = "";
    private string? _error;
    /// <summary>
    /// _loading starts true so the first render shows the loading text instead of the empty-list
    /// message; it turns false once LoadQuickRepliesAsync completes. _busy disables the save button
    /// while a save is in flight.
    /// </summary>
    private bool _busy, _loading = true;
    /// <summary>
    /// Filled by the element reference capture on the shortcut input so that Edit can move focus
    /// there.
    /// </summary>
    private ElementReference _scBox;

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "section");
        b.AddAttribute(1, "class", "qr v-slide-in");
        b.AddAttribute(2, Scope);

        b.OpenElement(3, "header");
        b.AddAttribute(4, "class", "v-panel-header");
        b.AddAttribute(5, Scope);
        b.OpenElement(6, "button");
        b.AddAttribute(7, "class", "v-icon-btn");
        b.AddAttribute(8, "title", "Wstecz");
        b.AddAttribute(9, "aria-label", "Wstecz");
        // The back button does nothing itself; it forwards the click to the parent's OnBack
        // callback.
        b.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnBack));
        b.AddAttribute(11, Scope);
        b.OpenComponent<Icon>(12);
        b.AddComponentParameter(13, "Name", "back");
        b.AddComponentParameter(14, "Size", 22);
        b.CloseComponent();
        b.CloseElement();
        b.AddMarkupContent(15, "\r\n        ");
        b.AddMarkupContent(16, "<h2 b-yz3kftsrrt>Szybkie odpowiedzi</h2>");
        b.CloseElement();
        b.AddMarkupContent(17, "\r\n    ");

        b.OpenElement(18, "div");
        b.AddAttribute(19, "class", "qr-body v-scroll");
        b.AddAttribute(20, Scope);
        b.AddMarkupContent(21, "<p class=\"qr-hint\" b-yz3kftsrrt>Zapisz często wysyłane wiadomości. W polu wiadomości wpisz <kbd b-yz3kftsrrt>/</kbd> na początku linii, aby wybrać szablon, albo użyj spinacza → „Szybkie odpowiedzi”.</p>\r\n\r\n        ");

        b.OpenElement(22, "div");
        b.AddAttribute(23, "class", "v-card qr-form");
        b.AddAttribute(24, Scope);
        b.OpenElement(25, "div");
        b.AddAttribute(26, "class", "qr-form-title");
        b.AddAttribute(27, Scope);
        b.AddContent(28, _editId == null ? "Nowa szybka odpowiedź" : "Edycja szybkiej odpowiedzi");
        b.CloseElement();
        b.AddMarkupContent(29, "\r\n            ");
        b.AddMarkupContent(30, "<label class=\"qr-label\" for=\"qr-sc\" b-yz3kftsrrt>Skrót</label>\r\n            ");

        b.OpenElement(31, "div");
        b.AddAttribute(32, "class", "qr-sc-wrap");
        b.AddAttribute(33, Scope);
        b.AddMarkupContent(34, "<span aria-hidden=\"true\" b-yz3kftsrrt>/</span>\r\n                ");
        b.OpenElement(35, "input");
        b.AddAttribute(36, "id", "qr-sc");
        b.AddAttribute(37, "class", "v-input");
        b.AddAttribute(38, "maxlength", "30");
        b.AddAttribute(39, "placeholder", "np. dzieki");
        b.AddAttribute(40, "value", BindConverter.FormatValue(_shortcut));
        // Two-way binding: the value attribute writes _shortcut into the input, and oninput writes
        // the typed text back on every keystroke. SetUpdatesAttributeName tells the renderer that
        // the value attribute also changes on the client side.
        b.AddAttribute(41, "oninput", EventCallback.Factory.CreateBinder(this, v => _shortcut = v!, _shortcut));
        b.SetUpdatesAttributeName("value");
        b.AddAttribute(42, Scope);
        // Stores the rendered input's reference in _scBox after each render; Edit depends on this
        // to focus the field.
        b.AddElementReferenceCapture(43, r => _scBox = r);
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(44, "\r\n            ");
        b.AddMarkupContent(45, "<label class=\"qr-label\" for=\"qr-tx\" b-yz3kftsrrt>Treść</label>\r\n            ");

        b.OpenElement(46, "textarea");
        b.AddAttribute(47, "id", "qr-tx");
        b.AddAttribute(48, "class", "v-input qr-ta");
        b.AddAttribute(49, "rows", "3");
        b.AddAttribute(50, "maxlength", "2000");
        b.AddAttribute(51, "placeholder", "Dziękuję, wracam z odpowiedzią do końca dnia.");
        b.AddAttribute(52, "value", BindConverter.FormatValue(_text));
        b.AddAttribute(53, "oninput", EventCallback.Factory.CreateBinder(this, v => _text = v!, _text));
        b.SetUpdatesAttributeName("value");
        b.AddAttribute(54, Scope);
        b.CloseElement();

        // Shown only after a failed save. Edit, Reset and the start of Save all clear it.
        if (_error != null)
        {
            b.OpenElement(55, "div");
            b.AddAttribute(56, "class", "qr-err");
            b.AddAttribute(57, "role", "alert");
            b.AddAttribute(58, Scope);
            b.AddContent(59, _error);
            b.CloseElement();
        }

        b.OpenElement(60, "div");
        b.AddAttribute(61, "class", "qr-actions");
        b.AddAttribute(62, Scope);
        // Cancel exists only in edit mode and calls Reset, which returns the form to adding a new
        // template.
        if (_editId != null)
        {
            b.OpenElement(63, "button");
            b.AddAttribute(64, "class", "v-btn v-btn-ghost");
            b.AddAttribute(65, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Reset));
            b.AddAttribute(66, Scope);
            b.AddContent(67, "Anuluj");
            b.CloseElement();
        }
        b.OpenElement(68, "button");
        b.AddAttribute(69, "class", "v-btn v-btn-mint");
        // Disabled while saving or when either field is empty or whitespace; for example a
        // shortcut of two spaces keeps the button disabled.
        b.AddAttribute(70, "disabled", _busy || string.IsNullOrWhiteSpace(_shortcut) || string.IsNullOrWhiteSpace(_text));
        b.AddAttribute(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
        b.AddAttribute(72, Scope);
        b.OpenComponent<Icon>(73);
        b.AddComponentParameter(74, "Name", "check");
        b.AddComponentParameter(75, "Size", 16);
        b.CloseComponent();
        b.AddContent(76, " ");
        b.AddContent(77, _editId == null ? "Dodaj" : "Zapisz");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(78, "\r\n\r\n        ");

        b.OpenElement(79, "div");
        b.AddAttribute(80, "class", "v-section-label");
        b.AddAttribute(81, Scope);
        b.AddContent(82, "Twoje szablony (");
        b.AddContent(83, Chat.QuickReplies.Count);
        b.AddContent(84, ")");
        b.CloseElement();

        // Loading is checked before the count, so a list that has not loaded yet is not reported
        // as empty.
        if (_loading)
        {
            b.AddMarkupContent(85, "<div class=\"qr-empty\" b-yz3kftsrrt>Wczytywanie…</div>");
        }
        else if (Chat.QuickReplies.Count == 0)
        {
            b.AddMarkupContent(86, "<div class=\"qr-empty\" b-yz3kftsrrt>Nie masz jeszcze szybkich odpowiedzi.</div>");
        }
        else
        {
            b.OpenElement(87, "div");
            b.AddAttribute(88, "class", "v-card qr-list");
            b.AddAttribute(89, Scope);
            foreach (var q in Chat.QuickReplies)
            {
                b.OpenElement(90, "div");
                // The row whose id matches _editId gets the editing class; every other row gets
                // the base class with a trailing space.
                b.AddAttribute(91, "class", "qr-item " + (q.Id == _editId ? "editing" : ""));
                b.AddAttribute(92, Scope);
                // Keying rows by template id lets the renderer match rows across re-renders by
                // identity rather than by position when templates are added, removed or reordered.
                b.SetKey(q.Id);

                b.OpenElement(93, "div");
                b.AddAttribute(94, "class", "qr-item-txt");
                b.AddAttribute(95, Scope);
                b.OpenElement(96, "b");
                b.AddAttribute(97, Scope);
                b.AddContent(98, "/");
                b.AddContent(99, q.Shortcut);
                b.CloseElement();
                b.AddMarkupContent(100, "\r\n                            ");
                b.OpenElement(101, "span");
                b.AddAttribute(102, Scope);
                b.AddContent(103, q.Text);
                b.CloseElement();
                b.CloseElement();
                b.AddMarkupContent(104, "\r\n                        ");

                b.OpenElement(105, "button");
                b.AddAttribute(106, "class", "v-icon-btn");
                b.AddAttribute(107, "title", "Edytuj");
                b.AddAttribute(108, "aria-label", "Edytuj /" + q.Shortcut);
                // The lambda captures this iteration's q, so each row's button edits its own
                // template.
                b.AddAttribute(109, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Edit(q)));
                b.AddAttribute(110, Scope);
                b.OpenComponent<Icon>(111);
                b.AddComponentParameter(112, "Name", "edit");
                b.AddComponentParameter(113, "Size", 18);
                b.CloseComponent();
                b.CloseElement();
                b.AddMarkupContent(114, "\r\n                        ");

                b.OpenElement(115, "button");
                b.AddAttribute(116, "class", "v-icon-btn");
                b.AddAttribute(117, "title", "Usuń");
                b.AddAttribute(118, "aria-label", "Usuń /" + q.Shortcut);
                b.AddAttribute(119, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Delete(q)));
                b.AddAttribute(120, Scope);
                b.OpenComponent<Icon>(121);
                b.AddComponentParameter(122, "Name", "trash");
                b.AddComponentParameter(123, "Size", 18);
                b.CloseComponent();
                b.CloseElement();
                b.CloseElement();
            }
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // Subscribing before the load means a Changed event raised during loading also triggers a
        // re-render.
        Chat.Changed += Refresh;
        await Chat.LoadQuickRepliesAsync();
        _loading = false;
    }

    /// <summary>
    /// Changed may fire outside the renderer's synchronization context, so StateHasChanged is
    /// marshalled through InvokeAsync; the returned task is not awaited.
    /// </summary>
    private void Refresh() => InvokeAsync(StateHasChanged);

    private async Task Edit(QuickReply q)
    {
        // Copies the template's values into the form fields. Because the list renders from the
        // service's data, it keeps showing the stored values until a save succeeds.
        _editId = q.Id; _shortcut = q.Shortcut; _text = q.Text; _error = null;
        // Yields so the handler returns and the renderer can re-render with the new values before
        // focus is requested.
        await Task.Yield();
        // Focusing can throw when the element reference is not ready yet; that failure is
        // swallowed so editing still works without focus.
        try { await _scBox.FocusAsync(); } catch { /* render pending */ }
    }

    private void Reset()
    {
        _editId = null; _shortcut = ""; _text = ""; _error = null;
    }

    private async Task Save()
    {
        _busy = true; _error = null;
        // An empty Id is sent when adding, and the current edit id is sent when editing.
        var r = new QuickReply { Id = _editId ?? "", Shortcut = _shortcut, Text = _text };
        // A null result is treated as success; any other value is an error message shown as is.
        var err = await Chat.SaveQuickReplyAsync(r);
        _error = err;
        _busy = false;
        // Only a successful save clears the form. After an error the typed values stay so the user
        // can correct them.
        if (err == null) Reset();
    }

    private async Task Delete(QuickReply q)
    {
        // If the deleted template is the one in the form, the form is reset first so it does not
        // stay in edit mode for a deleted id.
        if (_editId == q.Id) Reset();
        await Chat.DeleteQuickReplyAsync(q.Id);
    }

    public void Dispose() => Chat.Changed -= Refresh;
}
