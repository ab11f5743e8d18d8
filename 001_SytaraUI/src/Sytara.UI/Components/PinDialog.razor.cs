using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Sytara.Shared;
using Sytara.Shared.Contracts;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

/// <summary>
/// Modal przypinania: widoczność (wszyscy / tylko dla mnie) i czas
/// (24 godz. / 7 dni / 30 dni / zawsze). Gdy w wybranym zakresie jest już limit
/// przypięć w czacie, użytkownik musi wskazać, którą zastąpić. Otwiera się przez
/// <see cref="Request"/> — listę przypiętych wiadomości trzyma czat.
/// </summary>
public partial class PinDialog
{
    [Inject] private IChatService Chat { get; set; } = null!;

    [Parameter, EditorRequired] public string ChatId { get; set; } = "";
    [Parameter, EditorRequired] public string MessageId { get; set; } = "";

    /// <summary>Zamknięcie okna bez przypinania.</summary>
    [Parameter] public EventCallback OnClose { get; set; }

    /// <summary>Żądanie otwarcia dla wiadomości w czacie.</summary>
    public static event Action<string, string>? Requested;

    /// <summary>Otwiera okno przypinania — zgłasza je komponent czatu.</summary>
    public static void Request(string chatId, string messageId) => Requested?.Invoke(chatId, messageId);

    private static readonly (string Key, string Label, TimeSpan? Span)[] Durations = new[]
    {
        ("24h", "24 godz.", TimeSpan.FromHours(24)),
        ("7d", "7 dni", TimeSpan.FromDays(7)),
        ("30d", "30 dni", TimeSpan.FromDays(30)),
        ("all", "Zawsze", (TimeSpan?)null)
    };

    /// <summary>Czy użytkownik może przypiąć dla wszystkich; inaczej przypina tylko dla siebie.</summary>
    private bool CanEveryone => Chat.CanPinForEveryone(ChatId);

    private PinScope _scope = PinScope.Self;
    private string _dur = "7d";
    private Message? _msg;
    private string? _replace;
    private bool _busy;
    private string? _error;

    /// <summary>Zakres faktycznie używany przy przypinaniu.</summary>
    private PinScope EffectiveScope => CanEveryone ? _scope : PinScope.Self;

    /// <summary>Przypięcia w tym samym zakresie, które można zastąpić.</summary>
    private List<PinInfo> SameScope => Chat.GetCachedPins(ChatId)
        .Where(p => p.Scope == EffectiveScope && p.MessageId != MessageId
                    && (p.ExpiresAt == null || p.ExpiresAt > DateTimeOffset.UtcNow))
        .OrderBy(p => p.PinnedAt).ToList();

    /// <summary>Przypięć tego zakresu jest już tyle, ile jest na nie miejsca — trzeba
    /// wskazać, którą zastąpić.</summary>
    private bool Full => SameScope.Count >= Chat.MaxPins;

    protected override void OnParametersSet()
    {
        _msg = Chat.GetMessage(ChatId, MessageId);
        // This runs on every parameter update. It resets the scope to Everyone whenever the user
        // may pin for everyone.
        _scope = CanEveryone ? PinScope.Everyone : PinScope.Self;
    }

    private void SetScope(PinScope s) { _scope = s; _replace = null; } // inny zakres — inne miejsce

    private Task Close() => OnClose.InvokeAsync();

    private async Task Pin()
    {
        _busy = true;
        _error = null;
        // _dur must equal one of the Durations keys, or First throws. "all" gives a null span,
        // meaning no expiry.
        var span = Durations.First(d => d.Key == _dur).Span;
        try
        {
            // The chosen pin is removed before the new pin is placed, so that a full scope has a
            // free slot. If the scope is not full, any stale replacement choice is ignored.
            if (Full && _replace != null)
                await Chat.UnpinMessageAsync(ChatId, _replace);
            var res = await Chat.PinMessageAsync(ChatId, MessageId, EffectiveScope, span);
            // This reloads the pins after the unpin and pin calls, so the cached list behind
            // SameScope and Full matches the server.
            await Chat.GetPinsAsync(ChatId);
            // A null result counts as failure. The dialog stays open with the error instead of
            // closing.
            if (res == null) { _error = "Nie udało się przypiąć wiadomości"; return; }
            await Close();
        }
        catch (Exception ex) { _error = ex.Message; }
        finally { _busy = false; }
    }
}
