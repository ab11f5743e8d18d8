/*
 * Two Blazor components with hand-written render trees for an admin area. AdminPager shows a page
 * counter with previous/next buttons and reports the requested zero-based page through
 * PageChanged, so the parent owns the page state. AdminPending uses the cascaded AdminPanel to
 * list accounts awaiting approval and to approve, edit or suspend them, reloading through Load
 * after each action. It subscribes to Panel.Service.Changed in OnInitializedAsync and unsubscribes
 * in Dispose. Every API call goes through Panel.Run, whose result Approve treats as success or
 * failure.
 */
using Sytara.Shared;
using Sytara.Shared.Contracts;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Sytara.UI.Components;

/// <summary>
/// Stronicowanie list: przyciski poprzednia/następna strona + licznik.
/// </summary>
public class AdminPager : ComponentBase
{
	/// <summary>
	/// Zero-based page index. It may be out of range, because rendering clamps it before use.
	/// </summary>
	[Parameter]
	public int Page { get; set; }

	/// <summary>
	/// Total item count. When it is at most PageSize, only a plain count is rendered and no buttons
	/// appear.
	/// </summary>
	[Parameter]
	public int Total { get; set; }

	/// <summary>
	/// Must be positive, because it is the divisor in the page count and the offset multiplier.
	/// </summary>
	[Parameter]
	public int PageSize { get; set; } = 25;

	/// <summary>
	/// Receives the requested page index. The pager never changes Page itself, so the parent must
	/// pass the new value back for the display to move.
	/// </summary>
	[Parameter]
	public EventCallback<int> PageChanged { get; set; }

	protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
	{
		// Single-page case. A Total of 0 or less renders nothing, and 1 to PageSize renders only
		// "Pozycji: N". Its sequence numbers 34–38 differ from the multi-page branch's numbers.
		if (Total <= PageSize)
		{
			if (Total > 0) { __builder.OpenElement(34, "div"); __builder.AddAttribute(35, "class", "adm-pager"); __builder.OpenElement(36, "span"); __builder.AddContent(37, "Pozycji: "); __builder.AddContent(38, Total); __builder.CloseElement(); __builder.CloseElement(); }
			return;
		}
		// Ceiling division. With Total 60 and PageSize 25, (60 + 24) / 25 gives 3 pages.
		var pages = (Total + PageSize - 1) / PageSize;
		// Keeps the shown range valid. With 3 pages, a Page of 7 becomes 2, and a negative Page
		// becomes 0.
		var cur = Math.Clamp(Page, 0, pages - 1);
		__builder.OpenElement(0, "div"); __builder.AddAttribute(1, "class", "adm-pager");
			// Item range for the current page. For cur 2 with 25 per page and 60 items, this gives
			// 51, and min(60, 75) gives 60, so it shows "51–60 z 60".
			__builder.OpenElement(2, "span"); __builder.AddContent(3, cur * PageSize + 1); __builder.AddMarkupContent(4, "–"); __builder.AddContent(5, Math.Min(Total, (cur + 1) * PageSize)); __builder.AddContent(6, " z "); __builder.AddContent(7, Total); __builder.CloseElement();
			__builder.AddMarkupContent(8, "\n        ");
			{ __builder.OpenElement(9, "div");
				// Disabled on the first page. The lambda captures cur from this render, so a click
				// requests cur - 1 even if Page was clamped.
				__builder.OpenElement(10, "button"); __builder.AddAttribute(11, "class", "v-icon-btn"); __builder.AddAttribute(12, "aria-label", "Poprzednia strona"); __builder.AddAttribute(13, "disabled", cur == 0); __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(14, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => PageChanged.InvokeAsync(cur - 1)));
					__builder.OpenElement(15, "span"); __builder.AddAttribute(16, "class", "flip"); __builder.OpenComponent<Icon>(17); __builder.AddComponentParameter(18, "Name", "chevron-right"); __builder.AddComponentParameter(19, "Size", 16); __builder.CloseComponent(); __builder.CloseElement();
				__builder.CloseElement();
				__builder.AddMarkupContent(20, "\n            "); __builder.OpenElement(21, "strong"); __builder.AddContent(22, cur + 1); __builder.AddContent(23, " / "); __builder.AddContent(24, pages); __builder.CloseElement();
				// Disabled on the last page. A click requests cur + 1, and the parent decides what
				// to do with it.
				__builder.AddMarkupContent(25, "\n            "); __builder.OpenElement(26, "button"); __builder.AddAttribute(27, "class", "v-icon-btn"); __builder.AddAttribute(28, "aria-label", "Następna strona"); __builder.AddAttribute(29, "disabled", cur >= pages - 1); __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(30, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => PageChanged.InvokeAsync(cur + 1)));
					__builder.OpenComponent<Icon>(31); __builder.AddComponentParameter(32, "Name", "chevron-right"); __builder.AddComponentParameter(33, "Size", 16); __builder.CloseComponent();
				__builder.CloseElement(); __builder.CloseElement(); }
		__builder.CloseElement();
	}
}

/// <summary>
/// Konta oczekujące na akceptację (zarejestrowane SMS-em i wypełnione przez
/// pracownika) oraz akceptacja/zawieszenie.
/// </summary>
public class AdminPending : ComponentBase, IDisposable
{
	/// <summary>
	/// Supplies Service, Api, Run, Toast and CompanyName. It must be cascaded, because
	/// initialization and Dispose dereference it without checks.
	/// </summary>
	[CascadingParameter] public AdminPanel Panel { get; set; } = default!;

	/// <summary>
	/// Null means not loaded yet and shows the loading message. An empty list shows the empty
	/// state.
	/// </summary>
	private List<PendingUser>? items;
	/// <summary>
	/// User shown in UserEditorDialog. A non-null value opens the dialog.
	/// </summary>
	private SytaraUser? editing;
	/// <summary>
	/// Disables the approve and suspend buttons while a call runs. The edit button stays enabled.
	/// </summary>
	private bool busy;
	/// <summary>
	/// Count at the last load or change notification. It starts at -1 so it never matches a real
	/// count.
	/// </summary>
	private int lastCount = -1;

	/// <summary>
	/// Maps MissingFields keys to Polish labels. Unknown keys are shown unchanged.
	/// </summary>
	private static string Label(string f) => f switch
	{
		"displayName" => "imię i nazwisko",
		"jobTitle" => "stanowisko",
		"department" => "dział",
		_ => f,
	};

	protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
	{
		__builder.OpenElement(0, "header"); __builder.AddAttribute(1, "class", "adm-head");
			__builder.OpenElement(2, "div");
				// Before the first load finishes, the header falls back to the service's pending
				// count.
				__builder.OpenElement(3, "h1"); __builder.AddContent(4, "Do akceptacji ("); __builder.AddContent(5, items?.Count ?? Panel.Service.PendingUsersCount); __builder.AddContent(6, ")"); __builder.CloseElement();
				__builder.AddMarkupContent(7, "<p>Konta zarejestrowane z zaproszenia SMS czekają na akceptację. Możesz poprawić dane, zaakceptować lub zawiesić konto.</p>");
			__builder.CloseElement();
			__builder.AddMarkupContent(8, "\n    ");
			__builder.OpenElement(9, "div"); __builder.AddAttribute(10, "class", "adm-head-acts");
				__builder.OpenElement(11, "button"); __builder.AddAttribute(12, "class", "v-btn v-btn-ghost"); __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(13, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Load));
					__builder.OpenComponent<Icon>(14); __builder.AddComponentParameter(15, "Name", "check"); __builder.AddComponentParameter(16, "Size", 18); __builder.CloseComponent();
					__builder.AddMarkupContent(17, " Odśwież");
				__builder.CloseElement();
			__builder.CloseElement();
		__builder.CloseElement();
		__builder.AddMarkupContent(18, "\n\n");
		__builder.OpenElement(19, "div"); __builder.AddAttribute(20, "class", "v-card adm-table-wrap");
		if (items is null)
		{
			__builder.AddMarkupContent(21, "<div class=\"adm-empty\"><p>Wczytywanie…</p></div>");
		}
		else if (items.Count == 0)
		{
			__builder.OpenElement(22, "div"); __builder.AddAttribute(23, "class", "adm-empty");
				__builder.OpenComponent<Icon>(24); __builder.AddComponentParameter(25, "Name", "check"); __builder.AddComponentParameter(26, "Size", 28); __builder.CloseComponent();
				__builder.AddMarkupContent(27, "<h3>Brak kont do akceptacji</h3>");
				__builder.AddMarkupContent(28, "<p>Nowe rejestracje z zaproszeń pojawią się tutaj.</p>");
			__builder.CloseElement();
		}
		else
		{
			__builder.OpenElement(29, "table"); __builder.AddAttribute(30, "class", "adm-table");
				__builder.AddMarkupContent(31, "<thead><tr><th>Pracownik</th><th>Telefon / e-mail</th><th>Dział / stanowisko</th><th>Spółki</th><th>Grupy z zaproszenia</th><th>Zarejestrowano</th><th></th></tr></thead>\n            ");
				__builder.OpenElement(32, "tbody");
				foreach (var p in items)
				{
					// Keying rows by user Id keeps row identity stable when Approve removes an
					// item from the middle of the list.
					__builder.OpenElement(33, "tr"); __builder.SetKey(p.User.Id);
						__builder.OpenElement(34, "td"); __builder.AddAttribute(35, "data-l", "Pracownik");
							__builder.OpenElement(36, "div"); __builder.AddAttribute(37, "class", "u-cell");
								__builder.OpenComponent<Avatar>(38); __builder.AddComponentParameter(39, "User", p.User); __builder.AddComponentParameter(40, "Size", 36); __builder.CloseComponent();
								__builder.OpenElement(41, "div");
									__builder.OpenElement(42, "strong"); __builder.AddContent(43, p.User.DisplayName); __builder.CloseElement();
									if (p.Org.CompletedByUser) { __builder.AddMarkupContent(44, "<small>Uzupełnione przez pracownika</small>"); }
									if (p.MissingFields.Count > 0) { __builder.OpenElement(45, "small"); __builder.AddAttribute(46, "class", "err"); __builder.AddContent(47, "Brakuje: "); __builder.AddContent(48, string.Join(", ", p.MissingFields.Select(Label))); __builder.CloseElement(); }
								__builder.CloseElement();
							__builder.CloseElement();
						__builder.CloseElement();
						__builder.AddMarkupContent(49, "\n                        ");
						__builder.OpenElement(50, "td"); __builder.AddAttribute(51, "data-l", "Telefon");
							__builder.AddContent(52, Format.Phone(p.User.Phone)); __builder.AddMarkupContent(53, "<br>");
							__builder.OpenElement(54, "small"); __builder.AddAttribute(55, "class", "muted"); __builder.AddContent(56, p.User.Email ?? "brak e-maila"); __builder.CloseElement();
						__builder.CloseElement();
						__builder.AddMarkupContent(57, "\n                        ");
						__builder.OpenElement(58, "td"); __builder.AddAttribute(59, "data-l", "Dział");
							__builder.AddContent(60, p.User.Department ?? "—"); __builder.AddMarkupContent(61, "<br>");
							__builder.OpenElement(62, "small"); __builder.AddAttribute(63, "class", "muted"); __builder.AddContent(64, p.User.JobTitle ?? "—"); __builder.CloseElement();
						__builder.CloseElement();
						__builder.AddMarkupContent(65, "\n                        ");
						// Company ids are shown through Panel.CompanyName, falling back to the raw
						// id when it returns null.
						__builder.OpenElement(66, "td"); __builder.AddAttribute(67, "data-l", "Spółki"); __builder.AddContent(68, string.Join(", ", p.Org.CompanyIds.Select(id => Panel.CompanyName(id) ?? id))); __builder.CloseElement();
						__builder.AddMarkupContent(69, "\n                        ");
						__builder.OpenElement(70, "td"); __builder.AddAttribute(71, "data-l", "Grupy"); __builder.AddContent(72, p.GroupTitles.Count == 0 ? "—" : string.Join(", ", p.GroupTitles)); __builder.CloseElement();
						__builder.AddMarkupContent(73, "\n                        ");
						// Converted to local time. A null RegisteredAt leaves the cell empty.
						__builder.OpenElement(74, "td"); __builder.AddAttribute(75, "data-l", "Zarejestrowano"); __builder.AddContent(76, p.Org.RegisteredAt?.ToLocalTime().ToString("dd.MM.yyyy HH:mm")); __builder.CloseElement();
						__builder.AddMarkupContent(77, "\n                        ");
						__builder.OpenElement(78, "td"); __builder.AddAttribute(79, "class", "acts");
							__builder.OpenElement(80, "button"); __builder.AddAttribute(81, "class", "v-btn v-btn-primary sm"); __builder.AddAttribute(82, "disabled", busy); __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(83, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Approve(p)));
								__builder.OpenComponent<Icon>(84); __builder.AddComponentParameter(85, "Name", "check"); __builder.AddComponentParameter(86, "Size", 16); __builder.CloseComponent();
								__builder.AddContent(87, " Akceptuj");
							__builder.CloseElement();
							__builder.AddMarkupContent(88, "\n                            ");
							// Only sets editing. The re-render after the click event opens the
							// dialog below the table.
							__builder.OpenElement(89, "button"); __builder.AddAttribute(90, "class", "v-btn v-btn-ghost sm"); __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(91, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => { editing = p.User; }));
								__builder.OpenComponent<Icon>(92); __builder.AddComponentParameter(93, "Name", "edit"); __builder.AddComponentParameter(94, "Size", 16); __builder.CloseComponent();
								__builder.AddContent(95, " Edytuj");
							__builder.CloseElement();
							__builder.AddMarkupContent(96, "\n                            ");
							__builder.OpenElement(97, "button"); __builder.AddAttribute(98, "class", "v-btn v-btn-ghost sm"); __builder.AddAttribute(99, "disabled", busy); __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(100, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Suspend(p)));
								__builder.OpenComponent<Icon>(101); __builder.AddComponentParameter(102, "Name", "lock"); __builder.AddComponentParameter(103, "Size", 16); __builder.CloseComponent();
								__builder.AddMarkupContent(104, " Zawieś");
							__builder.CloseElement();
						__builder.CloseElement();
					__builder.CloseElement();
				}
				__builder.CloseElement();
			__builder.CloseElement();
		}
		__builder.CloseElement();
		if (editing is not null)
		{
			__builder.OpenComponent<UserEditorDialog>(105);
			__builder.AddComponentParameter(106, "User", editing);
			// Closing clears editing and reloads, so the saved changes and any changed
			// missing-field markers appear.
			__builder.AddComponentParameter(107, "OnClose", EventCallback.Factory.Create(this, async () => { editing = null; await Load(); }));
			// The save message from the dialog is forwarded to Panel.Toast with false as the flag.
			__builder.AddComponentParameter(108, "OnSaved", EventCallback.Factory.Create<string>(this, (string t) => { Panel.Toast(t, false); }));
			__builder.CloseComponent();
		}
	}

	/// <summary>
	/// Subscribing before the first load means notifications raised during loading are still seen.
	/// OnChanged ignores them until items is set.
	/// </summary>
	protected override async Task OnInitializedAsync()
	{
		Panel.Service.Changed += OnChanged;
		await Load();
	}

	/// <summary>
	/// Reacts to service notifications. The reload is marshalled with InvokeAsync and its task is
	/// discarded. It skips when the count is unchanged since last seen, when nothing is loaded yet,
	/// or when the count already equals the list size. Example: 3 rows loaded and the service
	/// reports 4, so lastCount becomes 4 and one reload starts; a repeated 4 is then ignored.
	/// </summary>
	private void OnChanged()
	{
		var n = Panel.Service.PendingUsersCount;
		if (n == lastCount || items is null || n == items.Count) return;
		lastCount = n;
		_ = InvokeAsync(Load);
	}

	/// <summary>
	/// Without an Api, an empty list is shown instead of the loading message. If Run's call does
	/// not assign items, the previous list is kept, or an empty one is created when it was still
	/// null, so "Wczytywanie…" cannot remain forever. StateHasChanged is needed because Load also
	/// runs from OnChanged, outside an event handler.
	/// </summary>
	private async Task Load()
	{
		if (Panel.Api is null) { items = new(); return; }
		await Panel.Run(async () => items = (await Panel.Api.AdminListPendingAsync()).ToList());
		items ??= new();
		lastCount = items.Count;
		StateHasChanged();
	}

	/// <summary>
	/// On success the row is removed at once, then busy is cleared and the list reloads from the
	/// server. The reload also runs after a failure. The display name is appended to the message
	/// passed to Run.
	/// </summary>
	private async Task Approve(PendingUser p)
	{
		busy = true;
		if (await Panel.Run(() => Panel.Api!.AdminApproveUserAsync(p.User.Id), "Zaakceptowano konto: " + p.User.DisplayName))
		{
			items?.Remove(p);
		}
		busy = false;
		await Load();
	}

	/// <summary>
	/// Suspends the account via DeactivateUserAsync. Run's result is ignored, because the reload
	/// shows the outcome either way.
	/// </summary>
	private async Task Suspend(PendingUser p)
	{
		busy = true;
		await Panel.Run(() => Panel.Api!.DeactivateUserAsync(p.User.Id), "Zawieszono konto: " + p.User.DisplayName);
		busy = false;
		await Load();
	}

	/// <summary>
	/// Removes the handler so the service no longer calls OnChanged on this component after it is
	/// disposed.
	/// </summary>
	public void Dispose()
	{
		Panel.Service.Changed -= OnChanged;
	}
}
