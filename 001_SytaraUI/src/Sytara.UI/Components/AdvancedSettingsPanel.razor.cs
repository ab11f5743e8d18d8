/*
 * Renders the advanced settings panel of the chat UI as a hand-built Blazor render tree, and the
 * _sub field switches it between a main list and sub-panels. The selected account key decides
 * which chat service the panel reads and writes. That service is cascaded to child components
 * under the name "AccountService", and changing the account reloads blocked users, auto-reply and
 * read-receipt settings. Local preferences go through UserPrefs and server-side settings through
 * the chat service. Change events from the chat service, UiState or UserPrefs trigger a re-render
 * until Dispose unsubscribes. Search results, picked inside the panel or passed in as a
 * NavRequest, open a sub-panel or scroll to a row on the main list and briefly highlight it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Sytara.Shared;
using Sytara.Shared.Contracts;
using Sytara.UI.Services;

namespace Sytara.UI.Components
{
    /// <summary>
    /// Implements IDisposable to drop the event subscriptions taken in OnInitializedAsync.
    /// </summary>
    public class AdvancedSettingsPanel : ComponentBase, IDisposable
    {
        private string? _accKey;                                    // Konto i usługa, których ustawienia są oglądane. Punkty operacji usługowe kierujemy na usługę konta.
        /// <summary>
        /// Resolved on every access, so every read and write follows the current _accKey. When
        /// ServiceForAccount gives null, the injected root service is used instead.
        /// </summary>
        private IChatService Chat => Root.ServiceForAccount(_accKey) ?? Root;
        /// <summary>
        /// Called by both AccountSelector instances when the user picks another account. Unlike the
        /// first load, a failed auto-reply or read-receipt fetch resets the field to null. The main
        /// list then shows "Niedostępna" or the default receipt state instead of the previous
        /// account's values. StateHasChanged is called explicitly because the values arrive after
        /// the awaits.
        /// </summary>
        private async Task OnAccount(string? key)
        {
            _accKey = key;
            // Errors are swallowed so that one failing call doesn't stop the remaining reloads.
            try { await Chat.LoadBlockedAsync(); } catch { }
            try { _auto = await Chat.GetAutoReplyAsync(); } catch { _auto = null; }
            try { _rr = await Chat.GetReadReceiptsSettingAsync(); } catch { _rr = null; }
            StateHasChanged();
        }
        /// <summary>
        /// Invoked by the main list's back button, which leaves the whole panel.
        /// </summary>
        [Parameter] public EventCallback OnBack { get; set; }
        /// <summary>
        /// A navigation request from the parent; it is applied only once per distinct Id, see
        /// OnParametersSetAsync.
        /// </summary>
        [Parameter] public NavRequest? Nav { get; set; }
        /// <summary>
        /// Receives search results whose Target this panel doesn't handle itself.
        /// </summary>
        [Parameter] public EventCallback<SettingsSearch.SettingEntry> OnPickBasic { get; set; }
        [Inject] private IServiceProvider Services { get; set; } = default!;
        [Inject] private IJSRuntime JS { get; set; } = default!;
        [Inject] private UserPrefs Prefs { get; set; } = default!;
        [Inject] private UiState Ui { get; set; } = default!;
        [Inject] private IChatService Root { get; set; } = default!;        // każda aktywna usługa czatu

        private string? _sub;                                               // Podkategoria otwarta w panelu („notif”, „media”, „quick”, „auto”, „work”, „wall” lub null).
        /// <summary>
        /// Id of the row currently highlighted by Flash, or null; FlashClass compares against it
        /// while rendering.
        /// </summary>
        private string? _flash;
        /// <summary>
        /// Id of the last NavRequest already applied, so parameters re-sent with the same request
        /// don't reopen or re-flash anything.
        /// </summary>
        private Guid _navSeen;

        /// <summary>
        /// Auto-reply settings of the selected account. The value is null before loading or after a
        /// failed fetch, and the main list shows that as unavailable.
        /// </summary>
        private Sytara.Shared.AutoReplySettings? _auto;
        private string FlashClass(string id) => _flash == id ? "as-flash" : "";      // Klasa podświetlenia wiersza znalezionego w wyszukiwarce.

        /// <summary>
        /// A stored work schedule wins and is evaluated at the current UTC time. Without one, the
        /// user's IsWorkingNow flag is used, and with no signed-in user the result is false.
        /// </summary>
        private bool Working => Chat.CurrentUser is { } u
            ? u.WorkSchedule?.IsWorkingAt(DateTimeOffset.UtcNow) ?? u.IsWorkingNow
            : false;

        /// <summary>
        /// Builds a new list sorted by display name on every access, which is why BlockedRow reads
        /// it only once per render.
        /// </summary>
        private List<SytaraUser> Blocked =>
            Chat.Users.Where(u => Chat.IsBlocked(u.Id)).OrderBy(u => u.DisplayName).ToList();

        /// <summary>
        /// The == true comparison turns a missing user or a missing provider list into false.
        /// </summary>
        private bool HasProvider(string p) => Chat.CurrentUser?.AuthProviders?.Contains(p) == true;

        /// <summary>
        /// Summary under the sound row. For example, sounds on at volume 70 with vibration off
        /// gives "Głośność 70% · wibracje wył. · dzwonek: " followed by the ringtone name from
        /// SoundService.
        /// </summary>
        private string SoundSummary
        {
            get
            {
                var d = Prefs.Data;
                string sound = d.SoundsEnabled ? $"Głośność {d.Volume}%" : "Dźwięki wyciszone";
                return $"{sound} · wibracje {(d.Vibrate ? "wł." : "wył.")} · dzwonek: {SoundService.NameOf(SoundKind.Ringtone, d.Ringtone)}";
            }
        }

        /// <summary>
        /// Any MediaQuality other than Standard and Original reads as high quality. Any CallQuality
        /// other than the three named ones reads as automatic.
        /// </summary>
        private string MediaSummary
        {
            get
            {
                var d = Prefs.Data;
                string photo = d.MediaQuality switch { MediaQuality.Standard => "Zdjęcia: standardowe", MediaQuality.Original => "Zdjęcia: oryginał", _ => "Zdjęcia: wysoka jakość" };
                string video = d.CallQuality switch { CallQuality.DataSaver => "wideo 360p", CallQuality.Standard => "wideo 480p", CallQuality.HD => "wideo HD", _ => "wideo automatyczne" };
                return photo + " · " + video;
            }
        }

        /// <summary>
        /// Maps known provider ids to labels and keeps unknown ids as they are, so ["password",
        /// "phone"] gives "Login i hasło · Telefon (SMS)". An empty or missing list falls back to
        /// the SMS label.
        /// </summary>
        private string Providers
        {
            get
            {
                var list = (Chat.CurrentUser?.AuthProviders ?? new List<string>()).Select(x => x switch
                {
                    "phone" => "Telefon (SMS)",
                    "password" => "Login i hasło",
                    "microsoft" => "Microsoft 365",
                    _ => x
                }).ToList();
                return list.Count > 0 ? string.Join(" · ", list) : "Telefon (SMS)";
            }
        }

        /// <summary>
        /// Pairs of wallpaper id and display name; the order here is the order of the buttons in
        /// the wallpaper sub-panel.
        /// </summary>
        private static readonly (string, string)[] Walls =
        {
            ("default", "Domyślna"), ("none", "Bez wzoru"), ("mint", "Miętowa"), ("sky", "Błękitna"),
            ("peach", "Brzoskwiniowa"), ("lavender", "Lawendowa"), ("rose", "Różana"),
            ("sand", "Piaskowa"), ("sage", "Szałwiowa"), ("slate", "Grafitowa")
        };

        /// <summary>
        /// A null preference counts as "default".
        /// </summary>
        private string Wall => Prefs.Data.Wallpaper ?? "default";
        /// <summary>
        /// FirstOrDefault on a value tuple yields (null, null) when no id matches, so an unknown
        /// stored id shows the default name.
        /// </summary>
        private string WallName => Walls.FirstOrDefault(w => w.Item1 == Wall).Item2 ?? "Domyślna";
        /// <summary>
        /// Only writes the preference. The wallpaper button's EventCallback re-renders this
        /// component once the returned task completes.
        /// </summary>
        private Task SetWall(string id) => Prefs.UpdateAsync(d => d.Wallpaper = id);

        private async Task Pick(SettingsSearch.SettingEntry e)                        // Skok do wyniku wyszukiwarki – to samo, co wiersz otwarty przez myszkę.
        {
            // "adv" targets a row of the main list, so the sub-panel is closed before that row is
            // flashed. Sub-panel ids open their panel, and any other target goes to the parent
            // through OnPickBasic.
            switch (e.Target)
            {
                case "adv": _sub = null; await Flash(e.Row); break;
                case "notif": _sub = "notif"; break;
                case "media": _sub = "media"; break;
                case "quick": _sub = "quick"; break;
                case "auto": _sub = "auto"; break;
                case "work": _sub = "work"; break;
                case "wall": _sub = "wall"; break;
                default: await OnPickBasic.InvokeAsync(e); break;
            }
        }

        /// <summary>
        /// Read-receipt setting of the selected account, including whether the organisation
        /// enforces it; null until loaded or after a failed fetch.
        /// </summary>
        private ReadReceiptsSetting? _rr;
        /// <summary>
        /// A checkbox change carries a bool, so e.Value is true maps anything else to false. A null
        /// reply keeps the previous setting, and a failure is ignored, leaving _rr unchanged.
        /// </summary>
        private async Task SetReceipts(ChangeEventArgs e)
        {
            try { _rr = await Chat.SetReadReceiptsAsync(e.Value is true) ?? _rr; }
            catch { }
        }

        protected override async Task OnInitializedAsync()
        {
            // Subscribing before the awaits means changes raised during loading already cause a
            // re-render; Dispose removes these same three handlers.
            Root.Changed += Refresh;
            Ui.Changed += Refresh;
            Prefs.Changed += Refresh;
            // Each load is guarded separately, and on failure the field keeps its initial null.
            try { await Chat.LoadBlockedAsync(); } catch { }
            try { _auto = await Chat.GetAutoReplyAsync(); } catch { }               // ustawienia autoodpowiedzi
            try { _rr = await Chat.GetReadReceiptsSettingAsync(); } catch { }       // potwierdzenia odczytu (może wymuszać organizacja)
            // Loaded last; its failure is handled inside LoadInfo.
            await LoadInfo();
        }

        /// <summary>
        /// Copies the server's app info into _info and turns blank values into null. Missing links
        /// are then hidden and the version falls back to AppVersion. Any failure sets _info to
        /// null, which hides every optional help row at once.
        /// </summary>
        private async Task LoadInfo()
        {
            try
            {
                var info = await Chat.GetAppInfoAsync();
                _info = new AboutInfo
                {
                    Version = NullIfEmpty(info.ServerVersion),
                    PrivacyUrl = NullIfEmpty(info.PrivacyUrl),
                    TermsUrl = NullIfEmpty(info.TermsUrl),
                    SupportEmail = NullIfEmpty(info.ContactEmail)
                };
            }
            catch { _info = null; }
        }


        protected override async Task OnParametersSetAsync()
        {
            // Parameters are set again on every parent render. Comparing Nav.Id makes each request
            // act once, so a parent must send a new Id to repeat the same navigation.
            if (Nav is null || Nav.Id == _navSeen) return;
            _navSeen = Nav.Id;
            // Only known sub-panel ids are accepted. Anything else, including "adv" or null, shows
            // the main list.
            _sub = Nav.Sub is "notif" or "media" or "quick" or "auto" or "work" or "wall" ? Nav.Sub : null;
            if (_sub is null && Nav.Row is { } row) _ = Flash(row);         // wiersz z wyszukiwarki podświetlamy na liście głównej
            // Keeps the method async without doing any awaited work.
            await Task.CompletedTask;
        }

        private async Task Flash(string row)                                // Przewiń do wiersza i podświetl go łagodnym pulsowaniem.
        {
            // Setting _flash and rendering first gives the row its highlight class before the
            // scroll starts.
            _flash = row;
            await InvokeAsync(StateHasChanged);
            // A short wait so the render reaches the DOM before the element is looked up by id.
            await Task.Delay(60);
            // The row id is JSON-serialised so it enters the script as a quoted, escaped string
            // literal. Optional chaining skips a missing element, and any interop error is
            // ignored.
            try { await JS.InvokeVoidAsync("eval", $"document.getElementById({JsonSerializer.Serialize(row)})?.scrollIntoView({{behavior:'smooth',block:'center'}})"); } catch { }
            // The highlight stays for about 1.6 seconds.
            await Task.Delay(1600);
            // Cleared only if no later Flash replaced the row. If "row-gif" is flashed and
            // "row-links" follows 500 ms later, the first call's check is false, so it doesn't end
            // the second highlight.
            if (_flash == row) { _flash = null; await InvokeAsync(StateHasChanged); }
        }

        /// <summary>
        /// Returns to the main list and refetches auto-reply settings so the main row shows edits
        /// made in a sub-panel. A failed fetch keeps the old value.
        /// </summary>
        private async Task SubBack()
        {
            _sub = null;
            try { _auto = await Chat.GetAutoReplyAsync(); } catch { }
        }

        /// <summary>
        /// Id of the user whose unblock call is running; only that user's button is disabled.
        /// </summary>
        private string? _busyId;
        /// <summary>
        /// Message returned by the last unblock call; it is shown under the blocked list when not
        /// null.
        /// </summary>
        private string? _blockErr;

        /// <summary>
        /// Clears the previous error first, then stores whatever string the service returns, so a
        /// null reply leaves no message. The busy marker is reset only after the call finishes.
        /// </summary>
        private async Task Unblock(SytaraUser u)
        {
            _busyId = u.Id;
            _blockErr = null;
            _blockErr = await Chat.SetUserBlockedAsync(u.Id, false);
            _busyId = null;
        }

        private void OpenProfile()
        {
            // Switches the main navigation to the chats section before opening the profile in the
            // left panel.
            Ui.ShowSection(NavSection.Chats);
            Ui.ShowLeft(LeftPanel.Profile);                 // Hasło, telefon i połączenie Microsoft 365 są w Profilu.
        }

        private async Task LinkTeams()
        {
            // Uses ServiceForAccount directly, without the Root fallback. MicrosoftLoginAsync runs
            // only when the selected account's own service is an ApiChatService; otherwise the
            // click does nothing.
            if (Root.ServiceForAccount(_accKey) is ApiChatService a) await a.MicrosoftLoginAsync();
        }

        /// <summary>
        /// Events may be raised off the renderer's synchronization context, so the render is
        /// marshalled through InvokeAsync; the returned task is not awaited.
        /// </summary>
        private void Refresh() => InvokeAsync(StateHasChanged);

        /// <summary>
        /// Mirrors the subscriptions in OnInitializedAsync. While the injected services outlive
        /// this component, their events would otherwise keep it referenced and keep calling
        /// Refresh.
        /// </summary>
        public void Dispose()
        {
            Root.Changed -= Refresh;
            Ui.Changed -= Refresh;
            Prefs.Changed -= Refresh;
        }

        // Atrybut izolacji stylów komponentu.
        private const string Scope = "b-ubhvltnsnw";

        /// <summary>
        /// Wraps the whole panel in a named cascading value so descendants receive the selected
        /// account's chat service. IsFixed is false because Chat changes with _accKey, and
        /// subscribers must be notified when it does.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder b)
        {
            b.OpenComponent<CascadingValue<IChatService>>(0);
            b.AddComponentParameter(1, "Name", "AccountService");
            b.AddComponentParameter(2, "Value", Chat);
            b.AddComponentParameter(3, "IsFixed", false);
            b.AddComponentParameter(4, "ChildContent", (RenderFragment)RenderPanel);
            b.CloseComponent();
        }

        /// <summary>
        /// Chooses what fills the cascading value. Media, quick replies and auto-reply are separate
        /// components, notifications, work hours and wallpaper are inline markup, and anything else
        /// shows the main list. Each branch has its own sequence numbers so the diff can tell them
        /// apart when _sub changes.
        /// </summary>
        private void RenderPanel(RenderTreeBuilder b)
        {
            switch (_sub)
            {
                case "media":
                    b.OpenComponent<MediaCallSettings>(0);
                    b.AddComponentParameter(1, "OnBack", EventCallback.Factory.Create(this, SubBack));
                    b.CloseComponent();
                    return;
                case "quick":
                    b.OpenComponent<QuickRepliesPanel>(2);
                    b.AddComponentParameter(3, "OnBack", EventCallback.Factory.Create(this, SubBack));
                    // Keying by account makes Blazor create a fresh instance when the account
                    // changes, instead of reusing one that loaded the previous account's data.
                    b.SetKey(_accKey);
                    b.CloseComponent();
                    return;
                case "auto":
                    b.OpenComponent<AutoReplySettings>(4);
                    b.AddComponentParameter(5, "OnBack", EventCallback.Factory.Create(this, SubBack));
                    b.SetKey(_accKey);
                    b.CloseComponent();
                    return;
                case "notif":
                case "work":
                case "wall":
                    // Regions give RenderSub and RenderMain their own sequence numbering from zero
                    // inside slots 6 and 7.
                    b.OpenRegion(6);
                    RenderSub(b);
                    b.CloseRegion();
                    return;
            }
            b.OpenRegion(7);
            RenderMain(b);
            b.CloseRegion();
        }

        private void RenderSub(RenderTreeBuilder b)
        {
            // Only "notif", "work" and "wall" reach this method, so the default arm is the
            // wallpaper title.
            string title = _sub switch { "notif" => "Dźwięki i powiadomienia", "work" => "Czas pracy", _ => "Tapeta czatu" };

            b.OpenElement(0, "section");
            b.AddAttribute(1, "class", "as v-slide-in");
            b.AddAttribute(2, Scope);
            // The back arrow in a sub-panel returns to the main list through SubBack rather than
            // leaving the panel.
            Header(b, 3, EventCallback.Factory.Create<MouseEventArgs>(this, SubBack), title);
            b.OpenElement(4, "div");
            b.AddAttribute(5, "class", "as-body v-scroll");
            b.AddAttribute(6, Scope);

            if (_sub == "notif")
            {
                b.OpenElement(7, "div");
                b.AddAttribute(8, "class", "v-card as-group as-flush");
                b.AddAttribute(9, Scope);
                b.OpenComponent<NotificationSettings>(10);
                b.CloseComponent();
                b.CloseElement();
            }
            else if (_sub == "work")
            {
                // Work hours are per account, so this sub-panel repeats the selector, and picking
                // an account here runs the same OnAccount reload.
                b.OpenComponent<AccountSelector>(11);
                b.AddComponentParameter(12, "Key", _accKey);
                b.AddComponentParameter(13, "KeyChanged", EventCallback.Factory.Create<string>(this, OnAccount));
                b.CloseComponent();
                b.OpenElement(14, "div");
                b.AddAttribute(15, "class", "v-card as-group as-flush");
                b.AddAttribute(16, Scope);
                b.OpenComponent<WorkScheduleEditor>(17);
                // Keyed like the quick-reply and auto-reply panels so the editor restarts for a
                // newly selected account.
                b.SetKey(_accKey);
                b.CloseComponent();
                b.CloseElement();
                b.OpenElement(18, "p");
                b.AddAttribute(19, "class", "as-note");
                b.AddAttribute(20, Scope);
                b.AddContent(21, "Powiadomienia poza godzinami pracy włączysz w sekcji „Dźwięki i powiadomienia”.");
                b.CloseElement();
                // Links into the notification sub-panel, and its note shows the selected account's
                // NotifyOutsideWork flag.
                LinkRow(b, 22, "v-card as-row as-link as-solo", OpenSub("notif"), "bell", "Powiadomienia poza pracą",
                    Chat.CurrentUser?.NotifyOutsideWork == true ? "Włączone" : "Wyłączone");
            }
            else
            {
                b.OpenElement(23, "div");
                b.AddAttribute(24, "class", "v-card as-group");
                b.AddAttribute(25, Scope);
                b.OpenElement(26, "div");
                b.AddAttribute(27, "class", "as-walls");
                b.AddAttribute(28, Scope);
                // The deconstructed loop variables are fresh on each iteration, so each button's
                // lambda sets its own id. Sequence numbers repeat for every item, as is usual for
                // loop content.
                foreach (var (id, name) in Walls)
                {
                    b.OpenElement(29, "button");
                    // The current wallpaper gets the "on" class and aria-pressed true.
                    b.AddAttribute(30, "class", "st-wall as-wall " + (Wall == id ? "on" : ""));
                    b.AddAttribute(31, "data-w", id);
                    b.AddAttribute(32, "title", name);
                    b.AddAttribute(33, "aria-label", "Tapeta: " + name);
                    b.AddAttribute(34, "aria-pressed", Wall == id);
                    b.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetWall(id)));
                    b.AddAttribute(36, Scope);
                    b.OpenElement(37, "span");
                    b.AddAttribute(38, Scope);
                    b.AddContent(39, name);
                    b.CloseElement();
                    b.CloseElement();
                }
                b.CloseElement();
                b.CloseElement();
            }

            b.CloseElement();
            b.CloseElement();
        }

        private void RenderMain(RenderTreeBuilder b)
        {
            b.OpenElement(0, "section");
            b.AddAttribute(1, "class", "as v-slide-in");
            b.AddAttribute(2, Scope);
            // The back button here leaves the whole panel through the parent's OnBack.
            Header(b, 3, EventCallback.Factory.Create<MouseEventArgs>(this, OnBack), "Ustawienia zaawansowane");
            b.OpenComponent<AccountSelector>(4);
            b.AddComponentParameter(5, "Key", _accKey);
            b.AddComponentParameter(6, "KeyChanged", EventCallback.Factory.Create<string>(this, OnAccount));
            // This selector decides which account every row below reads from and writes to.
            b.AddComponentParameter(7, "Label", "Ustawienia dla organizacji:");
            b.CloseComponent();
            b.OpenComponent<SettingsSearch>(8);
            // Picks made in the panel's own search box go to Pick.
            b.AddComponentParameter(9, "OnPick", EventCallback.Factory.Create<SettingsSearch.SettingEntry>(this, Pick));
            b.CloseComponent();
            b.OpenElement(10, "div");
            b.AddAttribute(11, "class", "as-body v-scroll");
            b.AddAttribute(12, Scope);

            // Dźwięki i powiadomienia
            Label(b, 13, "Dźwięki i powiadomienia");
            b.OpenElement(14, "div");
            b.AddAttribute(15, "class", "v-card as-group");
            b.AddAttribute(16, Scope);
            LinkRow(b, 17, "as-row as-link", OpenSub("notif"), "bell", "Dźwięki i powiadomienia", SoundSummary);
            b.CloseElement();

            // Multimedia i połączenia
            Label(b, 18, "Multimedia i połączenia");
            b.OpenElement(19, "div");
            b.AddAttribute(20, "class", "v-card as-group");
            b.AddAttribute(21, Scope);
            LinkRow(b, 22, "as-row as-link", OpenSub("media"), "video", "Jakość, pobieranie i urządzenia", MediaSummary);
            b.CloseElement();

            // Czat
            Label(b, 23, "Czat");
            b.OpenElement(24, "div");
            b.AddAttribute(25, "class", "v-card as-group");
            b.AddAttribute(26, Scope);
            // The id given to each SwitchRow is also a search target for Flash. Toggle writes the
            // new checkbox value into the preferences.
            SwitchRow(b, 27, "row-enter", "send", "Wysyłaj Enterem",
                Prefs.Data.EnterToSend ? "Enter wysyła, Shift+Enter – nowa linia" : "Enter dodaje nową linię",
                Prefs.Data.EnterToSend, Toggle((p, v) => p.EnterToSend = v));
            // When the organisation enforces receipts, the switch is shown on and disabled.
            // Otherwise a missing setting counts as enabled: with _rr null the switch is on with
            // the "others see" note, and with Enabled false it is off with the warning note.
            bool enforced = _rr?.Enforced == true;
            SwitchRow(b, 28, "row-receipts", "check-double", "Potwierdzenia odczytu",
                enforced ? "Wymuszone przez organizację"
                    : _rr?.Enabled == false ? "Wyłączone – nie widzisz też, kto przeczytał Twoje wiadomości"
                    : "Inni widzą, że przeczytałeś wiadomość",
                enforced || (_rr?.Enabled ?? true),
                EventCallback.Factory.Create<ChangeEventArgs>(this, SetReceipts),
                enforced);
            LinkRow(b, 29, "as-row as-link", OpenSub("wall"), "image", "Tapeta czatu", WallName);
            LinkRow(b, 30, "as-row as-link", OpenSub("quick"), "chat", "Szybkie odpowiedzi", "Szablony wstawiane przez „/”");
            SwitchRow(b, 31, "row-gif", "play", "Autoodtwarzanie GIF-ów",
                Prefs.Data.AutoplayGifs ? "Włączone" : "Wyłączone",
                Prefs.Data.AutoplayGifs, Toggle((p, v) => p.AutoplayGifs = v));
            SwitchRow(b, 32, "row-links", "link", "Podgląd linków",
                Prefs.Data.LinkPreviews ? "Tytuł, opis i obrazek strony pod wiadomością" : "Wyłączony – linki bez podglądu",
                Prefs.Data.LinkPreviews, Toggle((p, v) => p.LinkPreviews = v));
            b.CloseElement();

            // Czas pracy
            Label(b, 33, "Czas pracy");
            b.OpenElement(34, "div");
            b.AddAttribute(35, "class", "v-card as-group");
            b.AddAttribute(36, Scope);
            // The note combines the work state and the outside-work flag, e.g. "Teraz: w pracy ·
            // powiadomienia poza pracą: wył.".
            LinkRow(b, 37, "as-row as-link", OpenSub("work"), "building", "Godziny pracy",
                (Working ? "Teraz: w pracy" : "Teraz: poza pracą")
                + " · powiadomienia poza pracą: "
                + (Chat.CurrentUser?.NotifyOutsideWork == true ? "wł." : "wył."));
            b.CloseElement();

            // Autoodpowiedź
            Label(b, 38, "Autoodpowiedź");
            b.OpenElement(39, "div");
            b.AddAttribute(40, "class", "v-card as-group");
            b.AddAttribute(41, Scope);
            // A null _auto, including after a failed load, shows as unavailable rather than
            // disabled.
            LinkRow(b, 42, "as-row as-link", OpenSub("auto"), "reply", "Treść, harmonogram i odbiorcy",
                _auto is null ? "Niedostępna" : _auto.Enabled ? "Włączona" : "Wyłączona");
            b.CloseElement();

            // Konto i prywatność
            Label(b, 43, "Konto i prywatność", "row-account");
            b.OpenElement(44, "div");
            b.AddAttribute(45, "class", "v-card as-group");
            b.AddAttribute(46, Scope);
            // Read once for the account rows; with no user, the phone and role rows show empty
            // text.
            var me = Chat.CurrentUser;
            InfoRow(b, 47, "phone", "Numer telefonu", me is null ? "" : Format.Phone(me.Phone));
            // Password and sign-in methods are changed in the profile, so this row navigates there
            // instead of opening a sub-panel.
            LinkRow(b, 48, "as-row as-link", EventCallback.Factory.Create<MouseEventArgs>(this, OpenProfile), "key", "Hasło i metody logowania", Providers);
            bool microsoft = HasProvider("microsoft");
            // A linked Microsoft provider gets a check mark with no text.
            InfoRow(b, 49, "building", "Microsoft 365", microsoft ? "Konto połączone" : "Niepołączone", microsoft ? Ok(null) : null);
            InfoRow(b, 50, "shield", "Rola", me is null ? "" : ProfilePanel.RoleName(me.Role));
            // The blocked list takes slot 51 as its own region.
            BlockedRow(b, 51);
            b.CloseElement();

            // Integracje
            Label(b, 52, "Integracje", "row-teams");
            b.OpenElement(53, "div");
            b.AddAttribute(54, "class", "v-card as-group");
            b.AddAttribute(55, Scope);
            // This status comes from the user's TeamsLinked flag, independent of the provider
            // check above.
            bool teams = Chat.CurrentUser?.TeamsLinked == true;
            // Button fragment rendered only while not linked; it starts MicrosoftLoginAsync for
            // the selected account.
            RenderFragment connect = t =>
            {
                t.OpenElement(0, "button");
                t.AddAttribute(1, "class", "v-btn v-btn-mint");
                t.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LinkTeams));
                t.AddAttribute(3, Scope);
                t.AddContent(4, "Połącz");
                t.CloseElement();
            };
            InfoRow(b, 56, "teams", "Microsoft Teams",
                teams ? "Konto Microsoft 365 połączone – czat, połączenia i spotkania Teams z karty kontaktu" : "Połącz konto Microsoft 365 swojej firmy",
                teams ? Ok(" Połączono") : connect);
            b.CloseElement();

            // Pomoc i informacje
            Label(b, 57, "Pomoc i informacje", "row-help");
            b.OpenElement(58, "div");
            b.AddAttribute(59, "class", "v-card as-group");
            b.AddAttribute(60, Scope);
            // Shows the server version when known, otherwise the built-in AppVersion.
            InfoRow(b, 61, "logo", "SYTARA", "Wersja " + (_info?.Version ?? AppVersion));
            // Each link row appears only when the server sent a non-blank value; _info is non-null
            // inside because IsNullOrWhiteSpace returned false.
            if (!string.IsNullOrWhiteSpace(_info?.PrivacyUrl))
                HrefRow(b, 62, _info.PrivacyUrl, true, "lock", "Polityka prywatności (RODO)", null);
            if (!string.IsNullOrWhiteSpace(_info?.TermsUrl))
                HrefRow(b, 63, _info.TermsUrl, true, "doc", "Regulamin", null);
            // The e-mail row is a mailto link opened in place, with the address as its note.
            if (!string.IsNullOrWhiteSpace(_info?.SupportEmail))
                HrefRow(b, 64, "mailto:" + _info.SupportEmail, false, "info", "Kontakt z pomocą", _info.SupportEmail);
            b.CloseElement();

            b.CloseElement();
            b.CloseElement();
        }

        private void BlockedRow(RenderTreeBuilder b, int seq)
        {
            // A snapshot taken once so the count and the rows below come from the same list.
            var blocked = Blocked;
            b.OpenRegion(seq);
            b.OpenElement(0, "div");
            b.AddAttribute(1, "id", "row-blocked");
            // Carries the highlight class when a search result points at "row-blocked".
            b.AddAttribute(2, "class", "as-row as-col " + FlashClass("row-blocked"));
            b.AddAttribute(3, Scope);
            b.OpenElement(4, "span");
            b.AddAttribute(5, "class", "as-head");
            b.AddAttribute(6, Scope);
            Tile(b, 7, "lock");
            // Zero blocked users shows "Brak"; otherwise the count is shown as a number.
            Txt(b, 8, "Zablokowane kontakty", blocked.Count == 0 ? "Brak" : $"{blocked.Count}");
            b.CloseElement();
            foreach (var user in blocked)
            {
                b.OpenElement(9, "div");
                b.AddAttribute(10, "class", "as-blocked");
                b.AddAttribute(11, Scope);
                b.OpenComponent<Avatar>(12);
                b.AddComponentParameter(13, "User", user);
                b.AddComponentParameter(14, "Size", 32);
                b.CloseComponent();
                b.OpenElement(15, "span");
                b.AddAttribute(16, "class", "as-txt");
                b.AddAttribute(17, Scope);
                b.AddContent(18, user.DisplayName);
                b.CloseElement();
                b.OpenElement(19, "button");
                b.AddAttribute(20, "class", "v-btn v-btn-ghost as-unblock");
                // Only the row whose unblock is in flight is disabled; the other rows stay
                // clickable.
                b.AddAttribute(21, "disabled", _busyId == user.Id);
                b.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Unblock(user)));
                b.AddAttribute(23, Scope);
                b.AddContent(24, "Odblokuj");
                b.CloseElement();
                b.CloseElement();
            }
            // The message stays visible until the next unblock attempt clears it.
            if (_blockErr != null)
            {
                b.OpenElement(25, "small");
                b.AddAttribute(26, "class", "as-err");
                b.AddAttribute(27, Scope);
                b.AddContent(28, _blockErr);
                b.CloseElement();
            }
            b.CloseElement();
            b.CloseRegion();
        }

        /// <summary>
        /// Click callback that only sets _sub. Creating it with this as receiver makes Blazor
        /// re-render the panel afterwards.
        /// </summary>
        private EventCallback<MouseEventArgs> OpenSub(string sub) =>
            EventCallback.Factory.Create<MouseEventArgs>(this, () => _sub = sub);

        /// <summary>
        /// Builds a checkbox handler that writes the new value into the preferences through the
        /// given setter. For example, Toggle((p, v) =&gt; p.AutoplayGifs = v) stores true when the
        /// box is checked.
        /// </summary>
        private EventCallback<ChangeEventArgs> Toggle(Action<UserPrefsData, bool> set) =>
            EventCallback.Factory.Create<ChangeEventArgs>(this, e => Prefs.UpdateAsync(p => set(p, e.Value is true)));

        /// <summary>
        /// Like the other helpers, takes a seq from the caller and opens a region there so the
        /// numbers inside can restart at zero. Each call site must still pass a seq unique within
        /// its own builder scope.
        /// </summary>
        private static void Header(RenderTreeBuilder b, int seq, EventCallback<MouseEventArgs> back, string title)
        {
            b.OpenRegion(seq);
            b.OpenElement(0, "header");
            b.AddAttribute(1, "class", "v-panel-header");
            b.AddAttribute(2, Scope);
            b.OpenElement(3, "button");
            b.AddAttribute(4, "class", "v-icon-btn");
            b.AddAttribute(5, "title", "Wstecz");
            b.AddAttribute(6, "aria-label", "Wstecz");
            b.AddAttribute(7, "onclick", back);
            b.AddAttribute(8, Scope);
            AddIcon(b, 9, "back", 22);
            b.CloseElement();
            b.OpenElement(10, "h2");
            b.AddAttribute(11, Scope);
            b.AddContent(12, title);
            b.CloseElement();
            b.CloseElement();
            b.CloseRegion();
        }

        /// <summary>
        /// Section label. An id lets search results flash it; without one, no id attribute or
        /// highlight class is added.
        /// </summary>
        private void Label(RenderTreeBuilder b, int seq, string text, string? id = null)
        {
            b.OpenRegion(seq);
            b.OpenElement(0, "div");
            if (id != null) b.AddAttribute(1, "id", id);
            b.AddAttribute(2, "class", id == null ? "v-section-label" : "v-section-label " + FlashClass(id));
            b.AddAttribute(3, Scope);
            b.AddContent(4, text);
            b.CloseElement();
            b.CloseRegion();
        }

        /// <summary>
        /// Wraps the Icon component in a region so callers can place an icon with a single seq.
        /// </summary>
        private static void AddIcon(RenderTreeBuilder b, int seq, string name, int size)
        {
            b.OpenRegion(seq);
            b.OpenComponent<Icon>(0);
            b.AddComponentParameter(1, "Name", name);
            b.AddComponentParameter(2, "Size", size);
            b.CloseComponent();
            b.CloseRegion();
        }

        /// <summary>
        /// Icon tile at the start of each row, always using icon size 18.
        /// </summary>
        private static void Tile(RenderTreeBuilder b, int seq, string icon)
        {
            b.OpenRegion(seq);
            b.OpenElement(0, "span");
            b.AddAttribute(1, "class", "as-tile");
            b.AddAttribute(2, Scope);
            AddIcon(b, 3, icon, 18);
            b.CloseElement();
            b.CloseRegion();
        }

        /// <summary>
        /// Title with an optional note. A null note leaves out the small element entirely, while an
        /// empty string still renders it.
        /// </summary>
        private static void Txt(RenderTreeBuilder b, int seq, string title, string? note)
        {
            b.OpenRegion(seq);
            b.OpenElement(0, "span");
            b.AddAttribute(1, "class", "as-txt");
            b.AddAttribute(2, Scope);
            b.AddContent(3, title);
            if (note != null)
            {
                b.OpenElement(4, "small");
                b.AddAttribute(5, Scope);
                b.AddContent(6, note);
                b.CloseElement();
            }
            b.CloseElement();
            b.CloseRegion();
        }

        /// <summary>
        /// A button row that runs the given callback and ends with a chevron icon.
        /// </summary>
        private static void LinkRow(RenderTreeBuilder b, int seq, string cls, EventCallback<MouseEventArgs> click, string icon, string title, string? note)
        {
            b.OpenRegion(seq);
            b.OpenElement(0, "button");
            b.AddAttribute(1, "class", cls);
            b.AddAttribute(2, "onclick", click);
            b.AddAttribute(3, Scope);
            Tile(b, 4, icon);
            Txt(b, 5, title, note);
            AddIcon(b, 6, "chevron-right", 20);
            b.CloseElement();
            b.CloseRegion();
        }

        /// <summary>
        /// Same layout as LinkRow but as an anchor. External links open in a new tab with noopener
        /// noreferrer, and the mailto row skips those attributes.
        /// </summary>
        private static void HrefRow(RenderTreeBuilder b, int seq, string href, bool external, string icon, string title, string? note)
        {
            b.OpenRegion(seq);
            b.OpenElement(0, "a");
            b.AddAttribute(1, "class", "as-row as-link");
            b.AddAttribute(2, "href", href);
            if (external)
            {
                b.AddAttribute(3, "target", "_blank");
                b.AddAttribute(4, "rel", "noopener noreferrer");
            }
            b.AddAttribute(5, Scope);
            Tile(b, 6, icon);
            Txt(b, 7, title, note);
            AddIcon(b, 8, "chevron-right", 20);
            b.CloseElement();
            b.CloseRegion();
        }

        /// <summary>
        /// A label around the checkbox makes the whole row toggle it. The id is both the DOM target
        /// for scrollIntoView and the key FlashClass compares with _flash.
        /// </summary>
        private void SwitchRow(RenderTreeBuilder b, int seq, string id, string icon, string title, string note, bool on, EventCallback<ChangeEventArgs> change, bool disabled = false)
        {
            b.OpenRegion(seq);
            b.OpenElement(0, "label");
            b.AddAttribute(1, "id", id);
            b.AddAttribute(2, "class", "as-row " + FlashClass(id));
            b.AddAttribute(3, Scope);
            Tile(b, 4, icon);
            Txt(b, 5, title, note);
            b.OpenElement(6, "input");
            b.AddAttribute(7, "type", "checkbox");
            b.AddAttribute(8, "class", "as-switch");
            b.AddAttribute(9, "checked", on);
            b.AddAttribute(10, "disabled", disabled);
            b.AddAttribute(11, "onchange", change);
            b.AddAttribute(12, "aria-label", title);
            b.AddAttribute(13, Scope);
            b.CloseElement();
            b.CloseElement();
            b.CloseRegion();
        }

        /// <summary>
        /// A row that can't be clicked; extra content such as a check mark or button goes after the
        /// text.
        /// </summary>
        private static void InfoRow(RenderTreeBuilder b, int seq, string icon, string title, string? note, RenderFragment? extra = null)
        {
            b.OpenRegion(seq);
            b.OpenElement(0, "div");
            b.AddAttribute(1, "class", "as-row");
            b.AddAttribute(2, Scope);
            Tile(b, 3, icon);
            Txt(b, 4, title, note);
            if (extra != null) b.AddContent(5, extra);
            b.CloseElement();
            b.CloseRegion();
        }

        /// <summary>
        /// Check-mark fragment with optional trailing text; a null text renders only the icon.
        /// </summary>
        private static RenderFragment Ok(string? text) => b =>
        {
            b.OpenElement(0, "span");
            b.AddAttribute(1, "class", "as-ok");
            b.AddAttribute(2, Scope);
            AddIcon(b, 3, "check", 16);
            if (text != null) b.AddContent(4, text);
            b.CloseElement();
        };

        /// <summary>
        /// Trims the value and turns null, empty or whitespace-only strings into null, e.g. "  x "
        /// gives "x".
        /// </summary>
        internal static string? NullIfEmpty(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
        /// <summary>
        /// Help-section data from the server; null when loading failed.
        /// </summary>
        private AboutInfo? _info;
        /// <summary>
        /// Version shown when the server doesn't report one.
        /// </summary>
        private const string AppVersion = "1.0";

        /// <summary>
        /// Sub opens a sub-panel, and Row names an element id to flash when no sub-panel is chosen.
        /// Id marks each request as new.
        /// </summary>
        public sealed record NavRequest(string? Sub, string? Row, Guid Id);

        /// <summary>
        /// Holds the trimmed app info, and any of its properties may be null.
        /// </summary>
        private sealed class AboutInfo
        {
            public string? Version { get; set; }
            public string? PrivacyUrl { get; set; }
            public string? TermsUrl { get; set; }
            public string? SupportEmail { get; set; }
        }
    }
}
