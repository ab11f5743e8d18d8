/*
 * Renders a modal poll-creation dialog by hand with RenderTreeBuilder, and shows it only while
 * ChatNav.PollChatId is non-null. ChatNav's PollRequested event resets the form through Open, and
 * its Changed event re-renders the component so it can appear or vanish. Edits to the question,
 * the answer rows and the multiple-choice toggle change private fields. Each render runs Validate
 * once, and that result drives both the inline error and the disabled state of the create button.
 * Create trims the input, calls IChatService.CreatePollAsync, and either closes through
 * ChatNav.ClosePoll or shows a server error.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

/// <summary>Poll creator. Opens on the shell-level <see cref="ChatNav.PollRequested"/> request, validates the question and answers,
/// POSTs through <see cref="IChatService"/> and closes on success.</summary>
public class PollCreateDialog : ComponentBase, IDisposable
{
    [Inject] private IChatService Chat { get; set; } = null!;

    /// <summary>
    /// Upper bound on answer rows. The lower bound of 2 is kept separately by Validate, Remove and
    /// the disabled remove button.
    /// </summary>
    private const int Max = 12;
    /// <summary>
    /// Added as a valueless attribute to the dialog's elements, including those written as raw
    /// markup strings, so every element carries the same attribute.
    /// </summary>
    private const string Scope = "b-rialh97av4";

    /// <summary>
    /// The rendered question text. It is bound to the textarea, and Create trims it before sending.
    /// </summary>
    private string _question = "";
    /// <summary>
    /// Ordered answer rows, and the order of this list is the order sent to the service. Open
    /// refills it with exactly two empty rows.
    /// </summary>
    private readonly List<Opt> _options = new();
    private bool _multiple;
    private bool _busy;
    /// <summary>
    /// Stays false until an answer is typed or Create is attempted, so a freshly opened, empty form
    /// shows no validation message. Typing only in the question does not set it.
    /// </summary>
    private bool _touched;
    private bool _serverError;
    /// <summary>
    /// Monotonic counter that gives each Opt a key that is unique for the component's lifetime. It
    /// is never reset, even across reopenings.
    /// </summary>
    private int _key;

    protected override void OnInitialized()
    {
        // ChatNav is reached through its type, so these subscriptions outlive the component unless
        // Dispose removes them.
        ChatNav.PollRequested += Open;
        ChatNav.Changed += Refresh;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var chatId = ChatNav.PollChatId;
        // A null chat id means no poll is requested, so nothing at all is rendered, backdrop
        // included.
        if (chatId == null) return;
        // Computed once per render and reused for both the error text and the create button's
        // disabled state, so the two always agree.
        var error = Validate();

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "v-modal-backdrop");
        // A click that lands on the backdrop itself closes the dialog.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddAttribute(3, Scope);

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "v-modal pc");
        builder.AddAttribute(6, "role", "dialog");
        builder.AddAttribute(7, "aria-modal", "true");
        builder.AddAttribute(8, "aria-label", "Nowa ankieta");
        // Stops clicks inside the dialog from bubbling to the backdrop's onclick, which would
        // otherwise close it on every interaction.
        builder.AddEventStopPropagationAttribute(9, "onclick", true);
        builder.AddAttribute(10, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, Key));
        builder.AddAttribute(11, Scope);

        // Header
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "pc-head");
        builder.AddAttribute(14, Scope);
        builder.OpenElement(15, "h3");
        builder.AddAttribute(16, Scope);
        builder.OpenComponent<Icon>(17);
        builder.AddComponentParameter(18, "Name", "poll");
        builder.AddComponentParameter(19, "Size", 20);
        builder.CloseComponent();
        builder.AddContent(20, " Nowa ankieta");
        builder.CloseElement();
        builder.AddMarkupContent(21, "\n");
        builder.OpenElement(22, "button");
        builder.AddAttribute(23, "class", "v-icon-btn");
        builder.AddAttribute(24, "title", "Zamknij (Esc)");
        builder.AddAttribute(25, "aria-label", "Zamknij");
        builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddAttribute(27, Scope);
        builder.OpenComponent<Icon>(28);
        builder.AddComponentParameter(29, "Name", "close");
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(30, "\n");

        // Body
        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "pc-body v-scroll");
        builder.AddAttribute(33, Scope);
        builder.AddMarkupContent(34, $"<label class=\"pc-label\" for=\"pc-q\" {Scope}>Pytanie</label>\n");
        builder.OpenElement(35, "textarea");
        builder.AddAttribute(36, "id", "pc-q");
        builder.AddAttribute(37, "class", "pc-input pc-q");
        builder.AddAttribute(38, "rows", "2");
        builder.AddAttribute(39, "maxlength", "300");
        builder.AddAttribute(40, "placeholder", "Zadaj pytanie…");
        builder.AddAttribute(41, "value", BindConverter.FormatValue(_question));
        builder.AddAttribute(42, "oninput", EventCallback.Factory.CreateBinder(this, v => _question = v ?? "", _question));
        // Tells the renderer that the binder owns the value attribute, so the textarea keeps what
        // the user typed between renders.
        builder.SetUpdatesAttributeName("value");
        builder.AddAttribute(43, Scope);
        builder.CloseElement();
        builder.AddMarkupContent(44, "\n");
        builder.OpenElement(45, "div");
        builder.AddAttribute(46, "class", "pc-hint");
        builder.AddAttribute(47, Scope);
        builder.AddContent(48, _question.Length);
        builder.AddContent(49, "/300");
        builder.CloseElement();
        builder.AddMarkupContent(50, "\n\n");

        builder.OpenElement(51, "div");
        builder.AddAttribute(52, "class", "pc-label");
        builder.AddAttribute(53, Scope);
        builder.AddContent(54, "Odpowiedzi ");
        builder.OpenElement(55, "span");
        builder.AddAttribute(56, "class", "pc-hint");
        builder.AddAttribute(57, Scope);
        builder.AddContent(58, "(");
        // Shows only non-blank rows, so with three rows of which one is empty this reads "(2 z
        // 2–12)".
        builder.AddContent(59, Filled);
        builder.AddMarkupContent(60, " z 2–");
        builder.AddContent(61, Max);
        builder.AddContent(62, ")");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(63, "\n");

        builder.OpenElement(64, "div");
        builder.AddAttribute(65, "class", "pc-opts");
        builder.AddAttribute(66, Scope);
        for (var n = 0; n < _options.Count; n++)
        {
            // Copies the loop variable because C# shares n across iterations. Without the copy,
            // every lambda below would see n after the loop ends (equal to Count) and would index
            // past the list.
            var idx = n;
            var o = _options[idx];
            // Flags a non-blank row whose trimmed text matches another row ignoring case. For
            // example, "Tak" and " tak " are both marked bad, while empty rows are never flagged.
            var duplicate = !string.IsNullOrWhiteSpace(o.Text)
                && _options.Count(x => string.Equals(x.Text.Trim(), o.Text.Trim(), StringComparison.OrdinalIgnoreCase)) > 1;

            builder.OpenElement(67, "div");
            builder.AddAttribute(68, "class", "pc-opt " + (duplicate ? "bad" : ""));
            builder.AddAttribute(69, Scope);
            // Keys the row by its Opt.Key rather than its position. After a move or remove, the
            // diff then relocates the existing input element instead of rewriting neighbouring
            // inputs. The same sequence numbers 67 to 116 repeat for every row.
            builder.SetKey(o.Key);

            builder.OpenElement(70, "span");
            builder.AddAttribute(71, "class", "pc-num");
            builder.AddAttribute(72, Scope);
            builder.AddContent(73, idx + 1);
            builder.AddContent(74, ".");
            builder.CloseElement();
            builder.AddMarkupContent(75, "\n");

            builder.OpenElement(76, "input");
            builder.AddAttribute(77, "class", "pc-input");
            builder.AddAttribute(78, "maxlength", "100");
            builder.AddAttribute(79, "placeholder", $"Odpowiedź {idx + 1}");
            builder.AddAttribute(80, "aria-label", $"Odpowiedź {idx + 1}");
            builder.AddAttribute(81, "value", o.Text);
            // Uses a plain handler instead of a binder so OnOption can also auto-append a row.
            // Blazor re-renders after the callback because the receiver is this component.
            builder.AddAttribute(82, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => OnOption(idx, e.Value?.ToString())));
            builder.AddAttribute(83, Scope);
            builder.CloseElement();
            builder.AddMarkupContent(84, "\n");

            builder.OpenElement(85, "button");
            builder.AddAttribute(86, "class", "v-icon-btn sm");
            builder.AddAttribute(87, "title", "W górę");
            builder.AddAttribute(88, "aria-label", "Przesuń w górę");
            builder.AddAttribute(89, "disabled", idx == 0);
            builder.AddAttribute(90, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Move(idx, -1)));
            builder.AddAttribute(91, Scope);
            builder.OpenComponent<Icon>(92);
            builder.AddComponentParameter(93, "Name", "chevron-up");
            builder.AddComponentParameter(94, "Size", 16);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(95, "\n");

            builder.OpenElement(96, "button");
            builder.AddAttribute(97, "class", "v-icon-btn sm");
            builder.AddAttribute(98, "title", "W dół");
            builder.AddAttribute(99, "aria-label", "Przesuń w dół");
            builder.AddAttribute(100, "disabled", idx == _options.Count - 1);
            builder.AddAttribute(101, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Move(idx, 1)));
            builder.AddAttribute(102, Scope);
            builder.OpenComponent<Icon>(103);
            builder.AddComponentParameter(104, "Name", "chevron-down");
            builder.AddComponentParameter(105, "Size", 16);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(106, "\n");

            builder.OpenElement(107, "button");
            builder.AddAttribute(108, "class", "v-icon-btn sm");
            builder.AddAttribute(109, "title", "Usuń");
            builder.AddAttribute(110, "aria-label", "Usuń odpowiedź");
            // The remove button is disabled at two rows, matching the guard inside Remove.
            builder.AddAttribute(111, "disabled", _options.Count <= 2);
            builder.AddAttribute(112, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Remove(idx)));
            builder.AddAttribute(113, Scope);
            builder.OpenComponent<Icon>(114);
            builder.AddComponentParameter(115, "Name", "trash");
            builder.AddComponentParameter(116, "Size", 16);
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();

        // The manual add button disappears once Max rows exist. Add checks the same bound itself.
        if (_options.Count < Max)
        {
            builder.OpenElement(117, "button");
            builder.AddAttribute(118, "class", "pc-add");
            builder.AddAttribute(119, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Add));
            builder.AddAttribute(120, Scope);
            builder.OpenComponent<Icon>(121);
            builder.AddComponentParameter(122, "Name", "plus");
            builder.AddComponentParameter(123, "Size", 16);
            builder.CloseComponent();
            builder.AddMarkupContent(124, " Dodaj odpowiedź");
            builder.CloseElement();
        }

        builder.OpenElement(125, "label");
        builder.AddAttribute(126, "class", "pc-toggle");
        builder.AddAttribute(127, Scope);
        builder.OpenElement(128, "input");
        builder.AddAttribute(129, "type", "checkbox");
        builder.AddAttribute(130, "checked", BindConverter.FormatValue(_multiple));
        builder.AddAttribute(131, "onchange", EventCallback.Factory.CreateBinder(this, v => _multiple = v, _multiple));
        builder.SetUpdatesAttributeName("checked");
        builder.AddAttribute(132, Scope);
        builder.CloseElement();
        builder.AddMarkupContent(133, $"\n<span class=\"pc-switch\" aria-hidden=\"true\" {Scope}></span>\n");
        builder.AddMarkupContent(134, $"<span {Scope}>Pozwól na wiele odpowiedzi</span>");
        builder.CloseElement();

        if (_touched && error != null)
        {
            builder.OpenElement(135, "div");
            builder.AddAttribute(136, "class", "pc-err");
            builder.AddAttribute(137, "role", "alert");
            builder.AddAttribute(138, Scope);
            builder.AddContent(139, error);
            builder.CloseElement();
        }
        if (_serverError)
        {
            builder.AddMarkupContent(140, $"<div class=\"pc-err\" role=\"alert\" {Scope}>Nie udało się utworzyć ankiety. Spróbuj ponownie.</div>");
        }
        builder.CloseElement();
        builder.AddMarkupContent(141, "\n");

        // Footer
        builder.OpenElement(142, "div");
        builder.AddAttribute(143, "class", "pc-foot");
        builder.AddAttribute(144, Scope);
        builder.OpenElement(145, "button");
        builder.AddAttribute(146, "class", "v-btn v-btn-ghost");
        builder.AddAttribute(147, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddAttribute(148, Scope);
        builder.AddContent(149, "Anuluj");
        builder.CloseElement();
        builder.AddMarkupContent(150, "\n");
        builder.OpenElement(151, "button");
        builder.AddAttribute(152, "class", "v-btn v-btn-primary");
        builder.AddAttribute(153, "disabled", _busy || error != null);
        // Captures the chatId that was current at render time, so the poll goes to the chat the
        // dialog was opened for.
        builder.AddAttribute(154, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(() => Create(chatId))));
        builder.AddAttribute(155, Scope);
        builder.OpenComponent<Icon>(156);
        builder.AddComponentParameter(157, "Name", "send");
        builder.AddComponentParameter(158, "Size", 16);
        builder.CloseComponent();
        builder.AddContent(159, " ");
        builder.AddContent(160, _busy ? "Tworzenie…" : "Utwórz ankietę");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Resets every field to a blank form with two empty rows. The chatId argument is not stored,
    /// because the render reads ChatNav.PollChatId instead. InvokeAsync marshals the mutation and
    /// StateHasChanged onto the renderer's context, since the event may be raised from anywhere.
    /// </summary>
    private void Open(string chatId)
    {
        InvokeAsync(() =>
        {
            _question = "";
            _multiple = false;
            _busy = false;
            _touched = false;
            _serverError = false;
            _options.Clear();
            _options.Add(new Opt { Key = ++_key });
            _options.Add(new Opt { Key = ++_key });
            StateHasChanged();
        });
    }

    /// <summary>
    /// Re-renders whenever ChatNav reports a change, which is how the dialog shows up after a
    /// request and disappears after ClosePoll.
    /// </summary>
    private void Refresh() => InvokeAsync(StateHasChanged);

    private int Filled => _options.Count(o => !string.IsNullOrWhiteSpace(o.Text));

    /// <summary>
    /// Returns the first failing rule as a message, or null when the form is valid. Rows are
    /// trimmed and blanks are dropped first. For example, the rows "A", " ", " a" give the answers
    /// ["A","a"], which pass the count check but fail the case-insensitive distinct check (1
    /// distinct != 2).
    /// </summary>
    private string? Validate()
    {
        if (string.IsNullOrWhiteSpace(_question)) return "Wpisz pytanie.";
        var answers = _options.Select(o => o.Text.Trim()).Where(t => t.Length > 0).ToList();
        if (answers.Count < 2) return "Dodaj co najmniej 2 odpowiedzi.";
        if (answers.Distinct(StringComparer.OrdinalIgnoreCase).Count() != answers.Count)
            return "Odpowiedzi nie mogą się powtarzać.";
        return null;
    }

    private void OnOption(int i, string? v)
    {
        _touched = true;
        _options[i].Text = v ?? "";
        // Typing non-blank text into the last row appends a fresh empty row while under Max. With
        // two rows, typing in row 2 gives three rows, and at twelve rows nothing is added.
        if (i == _options.Count - 1 && !string.IsNullOrWhiteSpace(v) && _options.Count < Max) Add();
    }

    private void Add()
    {
        if (_options.Count < Max) _options.Add(new Opt { Key = ++_key });
    }

    private void Remove(int i)
    {
        // Keeps at least two rows even if invoked while the button is disabled.
        if (_options.Count > 2) _options.RemoveAt(i);
    }

    private void Move(int i, int d)
    {
        var t = i + d;
        // Moving the first row up or the last row down is a no-op. The buttons are disabled in
        // those cases too.
        if (t < 0 || t >= _options.Count) return;
        (_options[i], _options[t]) = (_options[t], _options[i]);
    }

    private void Key(KeyboardEventArgs e)
    {
        // The keydown handler sits on the dialog container, so Escape only works while focus is
        // inside the dialog.
        if (e.Key == "Escape") Close();
    }

    private async Task Create(string chatId)
    {
        _touched = true;
        // Re-checks validity and the busy flag because the button's disabled state reflects the
        // last render only. The busy check stops a second click from sending a duplicate poll
        // while the first is pending.
        if (Validate() != null || _busy) return;
        _busy = true;
        _serverError = false;
        // Uses the same trim-and-drop-blanks projection as Validate, so the answers sent are
        // exactly the ones validated.
        var answers = _options.Select(o => o.Text.Trim()).Where(t => t.Length > 0).ToList();
        var ok = await Chat.CreatePollAsync(chatId, _question.Trim(), answers, _multiple);
        _busy = false;
        if (ok) Close();
        else _serverError = true;
    }

    /// <summary>
    /// Closing is delegated to ChatNav. The dialog hides only when the following Changed event
    /// re-renders it with a null PollChatId.
    /// </summary>
    private void Close() => ChatNav.ClosePoll();

    /// <summary>
    /// Unsubscribes both handlers so ChatNav stops holding this instance and calling
    /// StateHasChanged on a disposed component.
    /// </summary>
    public void Dispose()
    {
        ChatNav.PollRequested -= Open;
        ChatNav.Changed -= Refresh;
    }

    /// <summary>
    /// Mutable answer row. Key gives it a stable identity for SetKey across reorderings, and Text
    /// holds the raw, untrimmed input.
    /// </summary>
    private sealed class Opt
    {
        public int Key;
        public string Text = "";
    }
}
