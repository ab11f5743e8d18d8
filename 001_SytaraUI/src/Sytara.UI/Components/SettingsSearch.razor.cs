/*
 * Shows a search box over the fixed settings list in Index, filters and ranks entries as the user
 * types, and hands the chosen entry to the parent through OnPick. OnInput stores the raw text in
 * _q. On each render, a non-blank query runs Search and draws up to eight result buttons, or a
 * no-results message. Clicking a result or pressing Enter goes through Pick, which empties _q
 * before invoking the callback. Escape and the clear button also empty _q. Both query and entries
 * pass through Norm, so matching ignores case and Polish diacritics.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Sytara.UI.Components
{
	public class SettingsSearch : ComponentBase
	{
		/// <summary>
		/// Title and Keywords are searched, and Title, Path and Icon are displayed. Target and Row
		/// are not read here and only reach the OnPick handler; Row is an empty string for several
		/// entries.
		/// </summary>
		public sealed record SettingEntry(string Title, string Path, string Icon, string Target, string Row, string Keywords);

		/// <summary>
		/// Added as a valueless attribute to every element this component writes, so style rules
		/// keyed on it match. The Icon components do not receive it.
		/// </summary>
		private const string Scope = "b-hjuq1jw7n3";

		/// <summary>
		/// Raw query text, never null, because OnInput and every reset fall back to string.Empty.
		/// </summary>
		private string _q = string.Empty;

		[Parameter] public EventCallback<SettingEntry> OnPick { get; set; }

		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			builder.OpenElement(0, "div");
			builder.AddAttribute(1, "class", "ss");
			builder.AddAttribute(2, Scope);

			builder.OpenElement(3, "div");
			builder.AddAttribute(4, "class", "ss-box");
			builder.AddAttribute(5, Scope);
			builder.OpenComponent<Icon>(6);
			builder.AddComponentParameter(7, "Name", "search");
			builder.AddComponentParameter(8, "Size", 18);
			builder.CloseComponent();
			builder.AddMarkupContent(9, "\r\n        ");
			builder.OpenElement(10, "input");
			builder.AddAttribute(11, "class", "ss-input");
			builder.AddAttribute(12, "type", "search");
			builder.AddAttribute(13, "placeholder", "Szukaj w ustawieniach");
			builder.AddAttribute(14, "aria-label", "Szukaj w ustawieniach");
			builder.AddAttribute(15, "value", _q);
			// The value attribute only writes _q out; this handler copies each keystroke back, and
			// the component re-renders after the callback.
			builder.AddAttribute(16, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnInput));
			builder.AddAttribute(17, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, Key));
			builder.AddAttribute(18, Scope);
			builder.CloseElement();
			// Tests the raw length, so a whitespace-only query such as "  " still shows the clear
			// button even though no result list appears.
			if (_q.Length > 0)
			{
				builder.OpenElement(19, "button");
				builder.AddAttribute(20, "class", "ss-clear");
				builder.AddAttribute(21, "title", "Wyczyść");
				builder.AddAttribute(22, "aria-label", "Wyczyść");
				// After this callback the component re-renders with an empty _q, which removes
				// both this button and the result list.
				builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _q = string.Empty; }));
				builder.AddAttribute(24, Scope);
				builder.OpenComponent<Icon>(25);
				builder.AddComponentParameter(26, "Name", "close");
				builder.AddComponentParameter(27, "Size", 16);
				builder.CloseComponent();
				builder.CloseElement();
			}
			builder.CloseElement();

			if (_q.Trim().Length > 0)
			{
				// Search runs again on every render while the query is non-blank.
				var hits = Search(_q);
				builder.OpenElement(28, "div");
				builder.AddAttribute(29, "class", "ss-list v-card");
				builder.AddAttribute(30, "role", "listbox");
				builder.AddAttribute(31, Scope);
				// When there are no hits only this message is written, and the loop below does
				// nothing.
				if (hits.Count == 0)
				{
					builder.OpenElement(32, "div");
					builder.AddAttribute(33, "class", "ss-empty");
					builder.AddAttribute(34, Scope);
					builder.AddMarkupContent(35, "Brak wyników dla „");
					// The user's text goes through AddContent, so it renders as encoded text, not
					// as markup.
					builder.AddContent(36, _q.Trim());
					builder.AddMarkupContent(37, "”");
					builder.CloseElement();
				}
				foreach (var hit in hits)
				{
					builder.OpenElement(38, "button");
					builder.AddAttribute(39, "class", "ss-hit");
					builder.AddAttribute(40, "role", "option");
					// The foreach variable is new on each iteration, so each button's lambda picks
					// its own entry.
					builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Pick(hit)));
					builder.AddAttribute(42, Scope);
					builder.OpenElement(43, "span");
					builder.AddAttribute(44, "class", "ss-tile");
					builder.AddAttribute(45, Scope);
					builder.OpenComponent<Icon>(46);
					builder.AddComponentParameter(47, "Name", hit.Icon);
					builder.AddComponentParameter(48, "Size", 16);
					builder.CloseComponent();
					builder.CloseElement();
					builder.AddMarkupContent(49, "\r\n                    ");
					builder.OpenElement(50, "span");
					builder.AddAttribute(51, "class", "ss-txt");
					builder.AddAttribute(52, Scope);
					builder.OpenElement(53, "strong");
					builder.AddAttribute(54, Scope);
					builder.AddContent(55, hit.Title);
					builder.CloseElement();
					builder.OpenElement(56, "small");
					builder.AddAttribute(57, Scope);
					builder.AddContent(58, hit.Path);
					builder.CloseElement();
					builder.CloseElement();
					builder.AddMarkupContent(59, "\r\n                    ");
					builder.OpenComponent<Icon>(60);
					builder.AddComponentParameter(61, "Name", "chevron-right");
					builder.AddComponentParameter(62, "Size", 18);
					builder.CloseComponent();
					builder.CloseElement();
				}
				builder.CloseElement();
			}
			builder.CloseElement();
		}

		private void OnInput(ChangeEventArgs e) { _q = e.Value?.ToString() ?? string.Empty; }

		/// <summary>
		/// Lowercases first, so capitals like 'Ł' become 'ł' and then fold to 'l'. For example,
		/// "Dźwięki" becomes "dzwieki".
		/// </summary>
		private static string Norm(string s)
		{
			var map = new Dictionary<char, char> { ['ą'] = 'a', ['ć'] = 'c', ['ę'] = 'e', ['ł'] = 'l', ['ń'] = 'n', ['ó'] = 'o', ['ś'] = 's', ['ź'] = 'z', ['ż'] = 'z' };
			return new string(s.ToLowerInvariant().Select(c => map.TryGetValue(c, out var r) ? r : c).ToArray());
		}

		private static List<SettingEntry> Search(string q)
		{
			// Splits only on the space character. "  ciemny  motyw" yields ["ciemny", "motyw"],
			// while a tab stays inside a term.
			var terms = Norm(q).Split(' ', StringSplitOptions.RemoveEmptyEntries);
			// An entry matches only if every term is a substring of its normalized title plus
			// keywords. Matches are ordered by how many terms also occur in the title, and the
			// sort is stable, so ties keep Index order. For example, "wycisz" matches "Nie
			// przeszkadzać" and "Dźwięki" through keywords only, so both score 0 and stay in that
			// order. At most eight are kept.
			return Index
				.Select(e => (e, h: Norm(e.Title + " " + e.Keywords), t: Norm(e.Title)))
				.Where(x => terms.All(x.h.Contains))
				.OrderByDescending(x => terms.Count(x.t.Contains))
				.Take(8).Select(x => x.e).ToList();
		}

		private async Task Pick(SettingEntry e)
		{
			// _q is cleared before the await so the list is gone on the next render, even while
			// the parent's handler is still running.
			_q = string.Empty;
			await OnPick.InvokeAsync(e);
		}

		private async Task Key(KeyboardEventArgs e)
		{
			// Escape clears the query. Enter picks the same entry the first result button shows,
			// and does nothing if the query is blank or has no hits.
			if (e.Key == "Escape") _q = string.Empty;
			else if (e.Key == "Enter" && _q.Trim().Length > 0)
			{
				var h = Search(_q);
				if (h is { Count: > 0 }) await Pick(h[0]);
			}
		}

		/// <summary>
		/// Shared, fixed catalogue. Its order breaks ranking ties and so decides what Enter picks.
		/// Keywords keep their diacritics because Norm folds them on every search.
		/// </summary>
		public static readonly SettingEntry[] Index = new[]
		{
			new SettingEntry("Profil", "Podstawowe", "user", "profile", "st-me", "profil zdjęcie avatar imię nazwisko opis o mnie telefon"),
			new SettingEntry("Nie przeszkadzać", "Podstawowe", "bell-off", "basic", "row-dnd", "dnd cisza wycisz nie przeszkadzać tryb"),
			new SettingEntry("Autoodpowiedź (wł./wył.)", "Podstawowe", "reply", "basic", "row-auto", "autoodpowiedź urlop nieobecność automatyczna odpowiedź"),
			new SettingEntry("Status pracy", "Podstawowe", "building", "basic", "row-work", "praca w pracy poza pracą status"),
			new SettingEntry("Powiadomienia", "Podstawowe", "bell", "basic", "row-notify", "powiadomienia alerty push"),
			new SettingEntry("Dźwięki", "Podstawowe", "volume", "basic", "row-sounds", "dźwięki dźwięk dzwonek wycisz"),
			new SettingEntry("Tryb ciemny", "Podstawowe", "moon", "basic", "row-dark", "ciemny motyw noc jasny wygląd dark"),
			new SettingEntry("Rozmiar tekstu", "Podstawowe", "text-size", "font", "", "czcionka tekst rozmiar litery powiększ wielkość"),
			new SettingEntry("Dźwięki i powiadomienia", "Zaawansowane", "bell", "notif", "", "dzwonek dźwięk głośność wibracje podgląd treści wzmianki odpowiedzi melodia sygnał"),
			new SettingEntry("Dzwonek połączeń", "Zaawansowane › Dźwięki", "phone", "notif", "", "dzwonek połączenie rozmowa melodia sygnał oczekiwania"),
			new SettingEntry("Głośność i wibracje", "Zaawansowane › Dźwięki", "vibrate", "notif", "", "głośność wibracje głośno cicho"),
			new SettingEntry("Multimedia i połączenia", "Zaawansowane", "video", "media", "", "multimedia zdjęcia jakość wideo pobieranie kamera mikrofon głośnik urządzenia połączenia szum"),
			new SettingEntry("Wysyłaj Enterem", "Zaawansowane › Czat", "send", "adv", "row-enter", "enter wysyłanie klawisz klawiatura"),
			new SettingEntry("Tapeta czatu", "Zaawansowane › Czat", "image", "wall", "", "tapeta tło wzór czat"),
			new SettingEntry("Szybkie odpowiedzi", "Zaawansowane › Czat", "chat", "quick", "", "szybkie odpowiedzi szablony skróty"),
			new SettingEntry("Autoodtwarzanie GIF-ów", "Zaawansowane › Czat", "play", "adv", "row-gif", "gif animacje autoodtwarzanie"),
			new SettingEntry("Podgląd linków", "Zaawansowane › Czat", "link", "adv", "row-links", "link linki podgląd url strona prywatność"),
			new SettingEntry("Czas pracy", "Zaawansowane", "building", "work", "", "godziny pracy grafik harmonogram czas pracy poza pracą"),
			new SettingEntry("Autoodpowiedź – ustawienia", "Zaawansowane", "reply", "auto", "", "autoodpowiedź treść harmonogram odbiorcy urlop"),
			new SettingEntry("Konto i prywatność", "Zaawansowane", "lock", "adv", "row-account", "konto hasło numer telefonu logowanie microsoft 365 prywatność rola"),
			new SettingEntry("Zablokowane kontakty", "Zaawansowane › Konto", "shield", "adv", "row-blocked", "zablokowani blokada odblokuj kontakty"),
			new SettingEntry("Integracje", "Zaawansowane", "teams", "adv", "row-teams", "integracje teams microsoft"),
			new SettingEntry("Pomoc i informacje", "Zaawansowane", "info", "adv", "row-help", "pomoc wersja rodo regulamin prywatność informacje"),
			new SettingEntry("Wyloguj", "Podstawowe", "logout", "basic", "row-logout", "wyloguj wyjdź"),
		};
	}
}
