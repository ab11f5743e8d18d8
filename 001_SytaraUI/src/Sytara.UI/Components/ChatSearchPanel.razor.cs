/*
 * Renders a side panel that searches the open conversation's message history and lets the user
 * jump to a hit or to a chosen day. Typing goes through OnInput, which cancels any earlier search,
 * reports the trimmed query to the parent via OnQuery and starts Run in the background. Run waits
 * 250 ms and asks the chat service. If the service finds nothing, it scans the messages already
 * loaded, then sorts the hits newest first and re-renders. BuildRenderTree picks what the results
 * area shows from _q, _busy, _hits and _hint, and clicking a hit or pressing Enter passes its
 * message id to OnJump.
 */
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Sytara.Shared;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

/// <summary>Prawy panel wyszukiwania w aktywnej rozmowie — jak „Szukaj wiadomości”
/// w Messengerze, zakotwiczony w historii.
/// Góra: pole szukania + data; poniżej trafienia posortowane od najnowszych.
/// Trafienie otwiera <see cref="OnJump"/>.</summary>
public class ChatSearchPanel : ComponentBase, IDisposable
{
	/// <summary>
	/// Added as a bare attribute to each rendered element so the component's scoped styles match
	/// it; the inline calendar SVG carries the same text written out in its markup.
	/// </summary>
	private const string Scope = "b-t9vyt22go2";

	[Inject] private IJSRuntime JS { get; set; } = null!;
	[Inject] private IChatService Chat { get; set; } = null!;

	/// <summary>Rozmowa, której historia przeszukiwana.</summary>
	[Parameter, EditorRequired] public string ChatId { get; set; } = "";
	/// <summary>Nazwa rozmowy do podpowiedzi („Szukaj wiadomości w Szkoła”).</summary>
	[Parameter] public string ChatTitle { get; set; } = "";
	/// <summary>Zamknij panel (×).</summary>
	[Parameter] public EventCallback OnClose { get; set; }
	/// <summary>Aktywne zapytanie (puste, gdy krótsze niż 2 znaki lub wyczyszczone).</summary>
	[Parameter] public EventCallback<string> OnQuery { get; set; }
	/// <summary>Kliknięto trafienie — otwórz je w historii.</summary>
	[Parameter] public Func<string, Task>? OnJump { get; set; }
	/// <summary>Wybrano datę — przejdź do wiadomości z tego dnia.</summary>
	[Parameter] public Func<DateTime, Task>? OnJumpDate { get; set; }

	/// <summary>
	/// Raw input text, untrimmed; rendering, the clear button and snippet highlighting read it,
	/// while searches use its trimmed form.
	/// </summary>
	private string _q = "";
	/// <summary>
	/// True while a search is pending or running; Run clears it on success or failure, and OnInput
	/// clears it for short queries.
	/// </summary>
	private bool _busy;
	private bool _dateOpen;
	private bool _jumping;
	/// <summary>
	/// Text shown instead of the default no-results message after a failed search; Run resets it to
	/// null before each service call.
	/// </summary>
	private string? _hint;
	private List<SearchHit> _hits = new();
	private DateTime? _date;
	/// <summary>
	/// Message id of the last opened hit; it marks that hit with the on class and is the starting
	/// point for Enter cycling.
	/// </summary>
	private string? _active;
	private ElementReference _ref;
	/// <summary>
	/// Token source of the latest search; each new input cancels the previous one so an earlier,
	/// slower search cannot overwrite newer results.
	/// </summary>
	private CancellationTokenSource? _cts;

	protected override void BuildRenderTree(RenderTreeBuilder b)
	{
		b.OpenElement(0, "aside");
		b.AddAttribute(1, "class", "csp");
		b.AddAttribute(2, "role", "search");
		b.AddAttribute(3, "aria-label", "Szukaj wiadomości");
		b.AddAttribute(4, Scope);

		// Nagłówek: zamknij + tytuł.
		b.OpenElement(5, "header");
		b.AddAttribute(6, "class", "csp-head");
		b.AddAttribute(7, Scope);
		b.OpenElement(8, "button");
		b.AddAttribute(9, "class", "v-icon-btn");
		b.AddAttribute(10, "title", "Zamknij");
		b.AddAttribute(11, "aria-label", "Zamknij wyszukiwanie");
		b.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
		b.AddAttribute(13, Scope);
		b.OpenComponent<Icon>(14);
		b.AddComponentParameter(15, "Name", "close");
		b.AddComponentParameter(16, "Size", 20);
		b.CloseComponent();
		b.CloseElement();
		b.OpenElement(17, "h3");
		b.AddAttribute(18, Scope);
		b.AddContent(19, "Szukaj wiadomości");
		b.CloseElement();
		b.CloseElement();

		// Pasek: data + pole szukania.
		b.OpenElement(20, "div");
		b.AddAttribute(21, "class", "csp-bar");
		b.AddAttribute(22, Scope);
		b.OpenElement(23, "div");
		b.AddAttribute(24, "class", "csp-date");
		b.AddAttribute(25, Scope);
		b.OpenElement(26, "button");
		// Highlighted while the picker is open or once a date has been chosen, so a remembered
		// date stays visible after the picker closes.
		b.AddAttribute(27, "class", "v-icon-btn " + (_dateOpen || _date.HasValue ? "on" : ""));
		b.AddAttribute(28, "title", "Przejdź do daty");
		b.AddAttribute(29, "aria-label", "Przejdź do daty");
		b.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _dateOpen = !_dateOpen; }));
		b.AddAttribute(31, Scope);
		b.AddMarkupContent(32, "<svg width=\"20\" height=\"20\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.8\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\" b-t9vyt22go2><rect x=\"3.5\" y=\"5\" width=\"17\" height=\"15.5\" rx=\"2.5\" b-t9vyt22go2></rect><path d=\"M3.5 10h17M8 3v4M16 3v4\" b-t9vyt22go2></path></svg>");
		b.CloseElement();
		b.CloseElement();

		b.OpenElement(34, "label");
		b.AddAttribute(35, "class", "v-search csp-input");
		b.AddAttribute(36, Scope);
		b.OpenComponent<Icon>(37);
		b.AddComponentParameter(38, "Name", "search");
		b.AddComponentParameter(39, "Size", 17);
		b.CloseComponent();
		b.OpenElement(41, "input");
		b.AddAttribute(42, "placeholder", "Szukaj…");
		b.AddAttribute(43, "aria-label", "Szukaj wiadomości");
		b.AddAttribute(44, "value", _q);
		b.AddAttribute(45, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnInput));
		b.AddAttribute(46, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, Key));
		b.AddAttribute(47, Scope);
		b.AddElementReferenceCapture(48, r => _ref = r);
		b.CloseElement();
		if (_q.Length > 0)
		{
			b.OpenElement(49, "button");
			b.AddAttribute(50, "class", "csp-clear");
			b.AddAttribute(51, "title", "Wyczyść");
			b.AddAttribute(52, "aria-label", "Wyczyść");
			b.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Clear));
			b.AddAttribute(54, Scope);
			b.OpenComponent<Icon>(55);
			b.AddComponentParameter(56, "Name", "close");
			b.AddComponentParameter(57, "Size", 14);
			b.CloseComponent();
			b.CloseElement();
		}
		b.CloseElement();
		b.CloseElement();

		// Wybór daty.
		if (_dateOpen)
		{
			b.OpenElement(58, "div");
			b.AddAttribute(59, "class", "csp-datebar");
			b.AddAttribute(60, Scope);
			b.OpenComponent<VDateTime>(61);
			b.AddComponentParameter(62, "Mode", "date");
			b.AddComponentParameter(63, "AriaLabel", "Data");
			b.AddComponentParameter(64, "MaxDate", (DateTime?)DateTime.Today);
			// The picker gets the chosen day as yyyy-MM-dd, or null when no date is set.
			b.AddComponentParameter(65, "Value", _date?.ToString("yyyy-MM-dd"));
			b.AddComponentParameter(66, "OnChange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnDate));
			b.CloseComponent();
			b.OpenElement(68, "button");
			b.AddAttribute(69, "class", "v-btn v-btn-primary");
			// Disabled until a date has parsed and while a jump is in flight, so repeated clicks
			// cannot start overlapping jumps.
			b.AddAttribute(70, "disabled", !_date.HasValue || _jumping);
			b.AddAttribute(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoDate));
			b.AddAttribute(72, Scope);
			b.AddContent(73, _jumping ? "Szukam…" : "Przejdź");
			b.CloseElement();
			b.CloseElement();
		}

		// Wyniki.
		b.OpenElement(74, "div");
		b.AddAttribute(75, "class", "csp-results v-scroll");
		b.AddAttribute(76, Scope);
		// The checks run in order, so a short query shows the prompt even if _busy is still set,
		// for example after Clear cancels a pending search.
		if (_q.Trim().Length < 2)
		{
			b.OpenElement(77, "p");
			b.AddAttribute(78, "class", "csp-empty");
			b.AddAttribute(79, Scope);
			b.AddContent(80, "Szukaj wiadomości w ");
			b.AddContent(81, ChatTitle);
			b.AddContent(82, ".");
			b.CloseElement();
		}
		else if (_busy)
		{
			b.OpenElement(83, "p");
			b.AddAttribute(84, "class", "csp-empty");
			b.AddAttribute(85, Scope);
			b.AddContent(86, "Szukam…");
			b.CloseElement();
		}
		else if (_hits.Count == 0)
		{
			b.OpenElement(87, "p");
			b.AddAttribute(88, "class", "csp-empty");
			b.AddAttribute(89, Scope);
			b.AddContent(90, _hint ?? "Nie znaleziono wiadomości.");
			b.CloseElement();
		}
		else
		{
			b.OpenElement(91, "div");
			b.AddAttribute(92, "class", "csp-count");
			b.AddAttribute(93, Scope);
			b.AddContent(94, Found(_hits.Count));
			b.CloseElement();
			foreach (var h in _hits)
			{
				// The sender name is blank when the hit has no sender id or the lookup returns no
				// user, and the current user is shown as Ty.
				var sender = h.SenderId is null ? null : Chat.GetUser(h.SenderId);
				b.OpenElement(95, "button");
				b.AddAttribute(96, "class", "csp-hit " + (h.MessageId == _active ? "on" : ""));
				b.AddAttribute(97, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open(h)));
				b.AddAttribute(98, Scope);
				b.OpenElement(99, "span");
				b.AddAttribute(100, "class", "csp-hit-top");
				b.AddAttribute(101, Scope);
				b.OpenElement(102, "b");
				b.AddAttribute(103, Scope);
				b.AddContent(104, sender is null ? "" : sender.Id == Chat.CurrentUser?.Id ? "Ty" : sender.DisplayName);
				b.CloseElement();
				b.OpenElement(105, "small");
				b.AddAttribute(106, Scope);
				b.AddContent(107, DateText(h.SentAt));
				b.CloseElement();
				b.CloseElement();
				b.OpenElement(108, "span");
				b.AddAttribute(109, "class", "csp-hit-text");
				b.AddAttribute(110, Scope);
				b.AddContent(111, Snippet(h.Snippet));
				b.CloseElement();
				b.CloseElement();
			}
		}
		b.CloseElement();
		b.CloseElement();
	}

	protected override async Task OnAfterRenderAsync(bool first)
	{
		if (first)
		{
			// Focus the input on first render; a failing focus call is swallowed so it cannot
			// break the panel.
			try { await _ref.FocusAsync(); } catch { }
		}
	}

	/// <summary>
	/// Cancels a pending search so Run stops at the delay or discards its results at the token
	/// check instead of updating the panel.
	/// </summary>
	public void Dispose() => _cts?.Cancel();

	private async Task Close()
	{
		// Wyczyść zapytanie zanim zamkniesz panel.
		await OnQuery.InvokeAsync("");
		await OnClose.InvokeAsync();
	}

	private async Task Clear()
	{
		// Cancels any pending search and tells the parent the query is empty, then returns focus
		// to the input so typing can resume.
		_q = "";
		_hits = new List<SearchHit>();
		_cts?.Cancel();
		await OnQuery.InvokeAsync("");
		try { await _ref.FocusAsync(); } catch { }
	}

	private async Task Key(KeyboardEventArgs e)
	{
		if (e.Key == "Escape")
		{
			await Close();
		}
		else if (e.Key == "Enter" && _hits.Count > 0)
		{
			// FindIndex gives -1 when no hit is active, so (-1 + 1) % n opens the first hit; with
			// 3 hits and the last one active, (2 + 1) % 3 wraps back to index 0.
			var i = _hits.FindIndex(h => h.MessageId == _active);
			await Open(_hits[(i + 1) % _hits.Count]);
		}
	}

	private async Task OnInput(ChangeEventArgs e)
	{
		// A null input value is treated as an empty query.
		_q = e.Value?.ToString() ?? "";
		_cts?.Cancel();
		var q = _q.Trim();
		// Szukamy dopiero od 2 znaków.
		await OnQuery.InvokeAsync(q.Length >= 2 ? q : "");
		if (q.Length < 2)
		{
			_hits = new List<SearchHit>();
			_busy = false;
			return;
		}
		// The new source is stored in _cts for the next input to cancel and also kept locally, so
		// Run watches its own token even after _cts is replaced.
		var cts = _cts = new CancellationTokenSource();
		// Spinner podczas odmierzania debouncu, nie dopiero po nim — inaczej panel chwilę
		// wygląda na zawieszony.
		_busy = true;
		// Run is not awaited, so the handler returns and the busy text renders at once; Run
		// re-renders through InvokeAsync when it finishes.
		_ = Run(q, cts.Token);
	}

	private async Task Run(string q, CancellationToken ct)
	{
		try
		{
			// Cancellation during the delay throws TaskCanceledException, which the first catch
			// swallows without touching state.
			await Task.Delay(250, ct);        // debounce — szczególnie mobile
			_hint = null;
			// Asks the service for at most 200 hits; the token is not passed in, so a search
			// cancelled meanwhile is dropped by the check that follows.
			var res = (await Chat.SearchMessagesAsync(q, ChatId, 200)).ToList();
			if (ct.IsCancellationRequested) return;
			// Brak trafień z serwera: szukaj całej frazy lokalnie w już wczytanych wiadomościach.
			if (res.Count == 0)
			{
				// Deleted and forwarded messages are skipped, the whole trimmed query must appear
				// in the text case-insensitively, and the full text becomes the snippet.
				res = Chat.GetMessages(ChatId).Where(
						m => !m.Deleted && !m.Forwarded
							 && m.Text.Contains(q, StringComparison.OrdinalIgnoreCase))
					.Select(m => new SearchHit
					{
						ChatId = ChatId, MessageId = m.Id, SentAt = m.SentAt,
						SenderId = m.SenderId, Snippet = m.Text,
					})
					.ToList();
			}
			_hits = res.OrderByDescending(h => h.SentAt).ToList();
			_busy = false;
			await InvokeAsync(StateHasChanged);
		}
		catch (TaskCanceledException) { }
		catch (Exception ex)
		{
			// Any other failure clears the hits; a message containing Zbyt ogólne gets the
			// narrow-the-query hint and everything else the generic retry hint.
			_hits = new List<SearchHit>();
			_busy = false;
			_hint = ex.Message.Contains("Zbyt ogólne")
				? "Zbyt ogólne zapytanie – doprecyzuj, np. dodaj drugie słowo."
				: "Nie udało się wyszukać. Spróbuj ponownie.";
			await InvokeAsync(StateHasChanged);
		}
	}

	private async Task Open(SearchHit h)
	{
		// The hit is marked active before OnJump is awaited, so the highlight and Enter cycling
		// move even when no handler is set.
		_active = h.MessageId;
		if (OnJump is not null) await OnJump(h.MessageId);
	}

	/// <summary>
	/// Only the calendar day is kept; text that does not parse clears the date, which disables the
	/// jump button.
	/// </summary>
	private void OnDate(ChangeEventArgs e) =>
		_date = DateTime.TryParse(e.Value?.ToString(), out var d) ? d.Date : null;

	private async Task GoDate()
	{
		// Returns without doing anything when no date is set or no handler is attached.
		if (_date is not { } d || OnJumpDate is null) return;
		// The finally block resets the flag even if the jump throws, so the button is re-enabled.
		_jumping = true;
		try { await OnJumpDate(d); }
		finally { _jumping = false; }
	}

	/// <summary>
	/// Found(1) gives 1 wiadomość; any other count, for example 5, gives 5 wiadomości.
	/// </summary>
	private static string Found(int n) => n == 1 ? "1 wiadomość" : $"{n} wiadomości";

	/// <summary>
	/// Today's messages show local HH:mm, yesterday's show wczoraj, earlier ones this year show
	/// dd.MM such as 03.02, and older ones add the year.
	/// </summary>
	private static string DateText(DateTimeOffset t)
	{
		var local = t.LocalDateTime;
		if (local.Date == DateTime.Today) return local.ToString("HH:mm");
		if (local.Date == DateTime.Today.AddDays(-1)) return "wczoraj";
		return local.Year == DateTime.Today.Year ? local.ToString("dd.MM") : local.ToString("dd.MM.yyyy");
	}

	/// <summary>Podświetla dopasowanie zapytania (znacznik mark), bez rozróżniania wielkości liter.</summary>
	private RenderFragment Snippet(string? text) => b =>
	{
		var s = (text ?? "").Replace('\n', ' ');
		var q = _q.Trim();
		// Highlighting uses the current input rather than the query that produced the hits; an
		// empty query leaves i at -1, so nothing is marked.
		var i = q.Length == 0 ? -1 : s.IndexOf(q, StringComparison.OrdinalIgnoreCase);
		if (i > 40)    // przytnij długi kontekst od przodu, dopasowanie na widoku
		{
			// Keeps 30 characters before the match: a match at index 55 leaves s[25..] behind an
			// ellipsis, so after searching again the match sits at index 31.
			s = "…" + s[(i - 30)..];
			i = s.IndexOf(q, StringComparison.OrdinalIgnoreCase);
		}
		var seq = 0;
		var at = 0;
		// Each pass emits the text before a match and then the match inside mark with the text's
		// own casing, then searches again after it, so every occurrence is marked.
		while (i >= 0)
		{
			b.AddContent(seq++, s.Substring(at, i - at));
			b.OpenElement(seq++, "mark");
			b.AddContent(seq++, s.Substring(i, q.Length));
			b.CloseElement();
			at = i + q.Length;
			i = s.IndexOf(q, at, StringComparison.OrdinalIgnoreCase);
		}
		// Whatever follows the last match, or the whole text when nothing matched, is appended
		// last.
		b.AddContent(seq++, s[at..]);
	};
}
