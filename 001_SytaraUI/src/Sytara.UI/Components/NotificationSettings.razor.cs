/*
 * Renders the notification and sound settings panel by hand with a RenderTreeBuilder and turns
 * each control's event into a change in stored preferences, the push service, the chat service or
 * the sound service. Every render reads its state fresh from Prefs.Data, Push, Chat.CurrentUser
 * and the SoundService instance created at initialization. Small helpers emit repeated rows, icons
 * and buttons inside their own regions, and Section builds one block per sound category. The
 * component re-renders when Push, Chat or Prefs raise Changed, and it detaches those handlers in
 * Dispose.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

/// <summary>Ustawienia powiadomień i dźwięków.</summary>
public class NotificationSettings : ComponentBase, IDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private UserPrefs Prefs { get; set; } = default!;
    [Inject] private UiState Ui { get; set; } = default!;
    [Inject] private IChatService Chat { get; set; } = default!;
    [Inject] private IPushService Push { get; set; } = default!;
    /// <summary>
    /// True while a push toggle or test send is running; it disables the push switch and the test
    /// button so a second request can't start during the first.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Result text of the last test send, shown under the test button; TogglePush clears it.
    /// </summary>
    private string? _msg;
    /// <summary>
    /// Assigned synchronously at the start of OnInitializedAsync, before its first await, so it is
    /// already set when the first render reads DndLabel and IsDnd.
    /// </summary>
    private SoundService Sound = default!;

    /// <summary>
    /// Read again on every render, so each control shows the current preference values.
    /// </summary>
    private UserPrefsData D => Prefs.Data;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ns");
        builder.AddMarkupContent(2, "<h4 class=\"ns-h\">Ogólne</h4>");

        // The push switch is disabled when the browser refuses or lacks notifications, and also
        // while _busy is set.
        var pushBlocked = Push.Permission is "denied" or "unsupported";
        AddSwitchRow(builder, 3, "bell", "Powiadomienia push", PushHint, Push.IsEnabled,
            EventCallback.Factory.Create<ChangeEventArgs>(this, TogglePush), "Powiadomienia push",
            pushBlocked || _busy);

        // The site-settings warning appears only for "denied", not for "unsupported", because
        // changing site settings can't help an unsupported browser.
        if (Push.Permission == "denied")
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "ns-warn");
            AddIcon(builder, 6, "info", 16);
            builder.AddMarkupContent(7, " Przeglądarka blokuje powiadomienia. Zezwól na nie w ustawieniach witryny (ikona kłódki przy adresie).");
            builder.CloseElement();
        }

        AddSwitchRow(builder, 8, "volume", "Dźwięki", "Wyłącznik główny wszystkich dźwięków",
            D.SoundsEnabled, Toggle((p, v) => p.SoundsEnabled = v), "Dźwięki");

        builder.OpenElement(9, "div");
        // Adds the "off" class when the master sound switch is off, e.g. "ns-row ns-vol off".
        builder.AddAttribute(10, "class", "ns-row ns-vol " + (D.SoundsEnabled ? "" : "off"));
        AddIcon(builder, 11, "volume", 20);
        builder.OpenElement(12, "span");
        builder.AddContent(13, "Głośność");
        builder.OpenElement(14, "small");
        builder.AddContent(15, D.Volume);
        builder.AddContent(16, "%");
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(17, "input");
        builder.AddAttribute(18, "type", "range");
        builder.AddAttribute(19, "min", "0");
        builder.AddAttribute(20, "max", "100");
        builder.AddAttribute(21, "step", "5");
        builder.AddAttribute(22, "value", D.Volume);
        builder.AddAttribute(23, "class", "ns-range");
        builder.AddAttribute(24, "aria-label", "Głośność");
        // A range input raises change only when the value is committed, so SetVolume, with its
        // preview sound, runs once per adjustment and not on every drag step.
        builder.AddAttribute(25, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SetVolume));
        builder.AddAttribute(26, "disabled", !D.SoundsEnabled);
        builder.CloseElement();
        builder.OpenElement(27, "button");
        builder.AddAttribute(28, "class", "v-btn v-btn-ghost ns-mini");
        builder.AddAttribute(29, "disabled", !D.SoundsEnabled);
        builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TestSound));
        builder.AddContent(31, "Test");
        builder.CloseElement();
        builder.CloseElement();

        AddSwitchRow(builder, 32, "vibrate", "Wibracje", "Na urządzeniach mobilnych",
            D.Vibrate, Toggle((p, v) => p.Vibrate = v), "Wibracje");
        AddSwitchRow(builder, 33, "chat", "Podgląd treści", "Pokazuj fragment wiadomości w powiadomieniu",
            D.PreviewInNotifications, Toggle((p, v) => p.PreviewInNotifications = v), "Podgląd treści");
        AddSwitchRow(builder, 34, "bell", "Dźwięk w otwartym czacie", "Odtwarzaj dźwięk także dla czatu, który właśnie czytasz",
            D.InAppSoundsWhenFocused, Toggle((p, v) => p.InAppSoundsWhenFocused = v), "Dźwięk w otwartym czacie");

        // With no current user the switch shows as off, and its hint changes with the current
        // state.
        var outside = Chat.CurrentUser?.NotifyOutsideWork ?? false;
        AddSwitchRow(builder, 35, "moon", "Tryb poza pracą",
            outside ? "Powiadamiaj także poza godzinami pracy" : "Poza grafikiem tylko wzmianki i pilne",
            outside, EventCallback.Factory.Create<ChangeEventArgs>(this, SetOutside), "Powiadamiaj poza godzinami pracy");

        builder.AddMarkupContent(36, "<h4 class=\"ns-h\">Nie przeszkadzać</h4>");
        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", "ns-dnd");
        // A non-null label means do-not-disturb is on; a banner then shows it along with an off
        // link, which passes a null mode.
        var dndLabel = Sound.DndLabel();
        if (dndLabel != null)
        {
            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "ns-dnd-on");
            AddIcon(builder, 41, "moon", 16);
            builder.AddContent(42, " ");
            builder.AddContent(43, dndLabel);
            builder.AddContent(44, " ");
            AddDndButton(builder, 45, "ns-link", "Wyłącz", null);
            builder.CloseElement();
        }
        builder.OpenElement(46, "div");
        builder.AddAttribute(47, "class", "ns-chips");
        // Each chip passes its mode string ("1h", "8h", "tomorrow", "forever") to
        // Sound.SetDndAsync.
        AddDndButton(builder, 48, "ns-chip", "1 godz.", "1h");
        AddDndButton(builder, 49, "ns-chip", "8 godz.", "8h");
        AddDndButton(builder, 50, "ns-chip", "Do jutra 8:00", "tomorrow");
        AddDndButton(builder, 51, "ns-chip", "Do odwołania", "forever");
        // A second off chip is added only while do-not-disturb is active.
        if (Sound.IsDnd)
        {
            AddDndButton(builder, 52, "ns-chip off", "Wyłącz", null);
        }
        builder.CloseElement();
        builder.AddMarkupContent(53, "<small class=\"ns-note\">Wycisza dźwięki i powiadomienia (także dzwonek – połączenie nadal się wyświetli). Liczniki nieprzeczytanych działają dalej.</small>");
        builder.CloseElement();

        // Every category pairs an on/off preference with a sound-name preference; both setters go
        // through Set, so each change is saved through Prefs.UpdateAsync.
        builder.AddContent(54, Section("Wiadomości", "Czaty 1:1", "chat", SoundKind.Message,
            D.MessageNotify, v => Set(p => p.MessageNotify = v),
            D.MessageSound, s => Set(p => p.MessageSound = s)));
        builder.AddContent(55, Section("Grupy i kanały", "Czaty grupowe i kanały", "users", SoundKind.Group,
            D.GroupNotify, v => Set(p => p.GroupNotify = v),
            D.GroupSound, s => Set(p => p.GroupSound = s)));
        builder.AddContent(56, Section("Wzmianki i odpowiedzi", "@wzmianki, odpowiedzi i pilne – także w wyciszonych czatach", "info", SoundKind.Mention,
            D.MentionNotify, v => Set(p => p.MentionNotify = v),
            D.MentionSound, s => Set(p => p.MentionSound = s)));
        builder.AddContent(57, Section("Połączenia", "Dzwonek połączenia przychodzącego", "phone", SoundKind.Ringtone,
            D.CallRingtoneEnabled, v => Set(p => p.CallRingtoneEnabled = v),
            D.Ringtone, s => Set(p => p.Ringtone = s)));

        AddSwitchRow(builder, 58, "phone", "Sygnał oczekiwania", "Przy połączeniu wychodzącym, do odebrania",
            D.RingbackEnabled, Toggle((p, v) => p.RingbackEnabled = v), "Sygnał oczekiwania");

        // The test button and its result message are rendered only while push is enabled.
        if (Push.IsEnabled)
        {
            builder.OpenElement(59, "div");
            builder.AddAttribute(60, "class", "ns-test");
            builder.OpenElement(61, "button");
            builder.AddAttribute(62, "class", "v-btn v-btn-ghost");
            builder.AddAttribute(63, "disabled", _busy);
            builder.AddAttribute(64, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Test));
            AddIcon(builder, 65, "send", 16);
            builder.AddMarkupContent(66, " Wyślij powiadomienie testowe");
            builder.CloseElement();
            if (_msg != null)
            {
                builder.OpenElement(67, "small");
                builder.AddContent(68, _msg);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// The region gives the Icon frames their own sequence numbers 0–2, so one helper can be called
    /// from many places without its numbers clashing with the caller's.
    /// </summary>
    private static void AddIcon(RenderTreeBuilder builder, int sequence, string name, int size)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<Icon>(0);
        builder.AddComponentParameter(1, "Name", name);
        builder.AddComponentParameter(2, "Size", size);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// The row is a label wrapping the checkbox, so clicking anywhere on the row toggles it;
    /// disabled is false unless a caller passes it.
    /// </summary>
    private static void AddSwitchRow(RenderTreeBuilder builder, int sequence, string icon, string title, string hint,
        bool on, EventCallback<ChangeEventArgs> onChange, string ariaLabel, bool disabled = false)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "ns-row");
        AddIcon(builder, 2, icon, 20);
        builder.OpenElement(3, "span");
        builder.AddContent(4, title);
        builder.OpenElement(5, "small");
        builder.AddContent(6, hint);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(7, "input");
        builder.AddAttribute(8, "type", "checkbox");
        builder.AddAttribute(9, "class", "ns-switch");
        builder.AddAttribute(10, "checked", on);
        builder.AddAttribute(11, "disabled", disabled);
        builder.AddAttribute(12, "onchange", onChange);
        builder.AddAttribute(13, "aria-label", ariaLabel);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Each button's lambda captures its own mode, so one helper serves every do-not-disturb
    /// choice, including null from the off buttons.
    /// </summary>
    private void AddDndButton(RenderTreeBuilder builder, int sequence, string cssClass, string label, string? mode)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "class", cssClass);
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Sound.SetDndAsync(mode)));
        builder.AddContent(3, label);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// A checkbox change carries a bool; any value other than true is treated as false before apply
    /// writes it into the preferences.
    /// </summary>
    private EventCallback<ChangeEventArgs> Toggle(Action<UserPrefsData, bool> apply) =>
        EventCallback.Factory.Create<ChangeEventArgs>(this, e => Set(p => apply(p, e.Value is true)));

    /// <summary>
    /// The returned fragment numbers its frames from 0 because AddContent puts it in its own
    /// region. The switch hint joins the category hint with the current sound name, e.g. "Czaty 1:1
    /// · " followed by the name from SoundService.NameOf. The SoundPicker is rendered only while
    /// the category is on.
    /// </summary>
    private RenderFragment Section(string title, string hint, string icon, SoundKind kind,
        bool on, Func<bool, Task> setOn, string value, Func<string, Task> setValue) => builder =>
    {
        builder.OpenElement(0, "h4");
        builder.AddAttribute(1, "class", "ns-h");
        builder.AddContent(2, title);
        builder.CloseElement();
        AddSwitchRow(builder, 3, icon, kind == SoundKind.Ringtone ? "Dzwonek" : "Powiadomienia",
            $"{hint} · {SoundService.NameOf(kind, value)}", on,
            EventCallback.Factory.Create<ChangeEventArgs>(this, e => setOn(e.Value is true)), title);
        if (on)
        {
            builder.OpenComponent<SoundPicker>(4);
            builder.AddComponentParameter(5, "Kind", kind);
            builder.AddComponentParameter(6, "Value", value);
            builder.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<string>(this, setValue));
            builder.AddComponentParameter(8, "Sound", Sound);
            builder.AddComponentParameter(9, "Label", title);
            builder.CloseComponent();
        }
    };

    /// <summary>
    /// The arms are checked in order: an unsupported or denied permission wins over IsEnabled. When
    /// push is enabled, PushSupported picks between the text for "also when the app is closed" and
    /// the text for "while the tab is open".
    /// </summary>
    private string PushHint => Push.Permission switch
    {
        "unsupported" => "Ta przeglądarka nie obsługuje powiadomień",
        "denied" => "Zablokowane w przeglądarce",
        _ when Push.IsEnabled => Push.PushSupported
            ? "Włączone – także gdy aplikacja jest zamknięta"
            : "Włączone, gdy karta jest otwarta",
        _ => "Otrzymuj powiadomienia, gdy SYTARA jest w tle",
    };

    /// <summary>
    /// Handlers are attached here and detached in Dispose. InitAsync is awaited after they are
    /// attached, so changes made during it still trigger a refresh.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        Sound = SoundService.For(JS, Prefs);
        Push.Changed += Refresh;
        Chat.Changed += Refresh;
        Prefs.Changed += Refresh;
        await Sound.InitAsync();
    }

    /// <summary>
    /// InvokeAsync marshals StateHasChanged onto the renderer's context, because these events may
    /// be raised outside it.
    /// </summary>
    private void Refresh() => InvokeAsync(StateHasChanged);

    public void Dispose()
    {
        Push.Changed -= Refresh;
        Chat.Changed -= Refresh;
        Prefs.Changed -= Refresh;
    }

    /// <summary>
    /// Callers are event handlers, so Blazor re-renders after the returned task finishes.
    /// </summary>
    private Task Set(Action<UserPrefsData> change) => Prefs.UpdateAsync(change);

    private async Task SetVolume(ChangeEventArgs e)
    {
        // A value that isn't a number is ignored; a parsed value is clamped, e.g. 130 becomes 100
        // and -5 becomes 0.
        if (!int.TryParse(e.Value?.ToString(), out var v)) return;
        await Set(p => p.Volume = Math.Clamp(v, 0, 100));
        // Plays the preview after the save, so it uses the new volume.
        await TestSound();
    }

    /// <summary>Podgląd dźwięku wiadomości.</summary>
    private Task TestSound() => Sound.PreviewAsync(
        SoundKind.Message, D.MessageSound == SoundService.None ? "krysztal" : D.MessageSound);

    /// <summary>
    /// The checked state asks for browser permission; the unchecked state disables push. Because
    /// the handler is async, the busy state renders at the first await, and the finally clears it
    /// even if the call throws.
    /// </summary>
    private async Task TogglePush(ChangeEventArgs e)
    {
        _busy = true; _msg = null;
        try
        {
            if (e.Value is true) await Push.RequestPermissionAsync();
            else await Push.DisableAsync();
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// SendTestAsync returns a bool that picks the success or failure message; _busy is reset in
    /// finally either way.
    /// </summary>
    private async Task Test()
    {
        _busy = true;
        try
        {
            var sent = await Push.SendTestAsync();
            _msg = sent ? "Wysłano – sprawdź powiadomienia systemowe" : "Nie udało się wysłać";
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// The server call runs first, so if it throws, the local user isn't changed. With no current
    /// user, only the server call and Ui.Notify run.
    /// </summary>
    private async Task SetOutside(ChangeEventArgs e)
    {
        var v = e.Value is true;
        await Chat.SetNotifyOutsideWorkAsync(v);
        // stan lokalny od razu, żeby toggle nie mignął
        if (Chat.CurrentUser is { } u) u.NotifyOutsideWork = v;
        Ui.Notify();
    }
}
