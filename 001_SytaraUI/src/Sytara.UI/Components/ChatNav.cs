using Sytara.Shared;

namespace Sytara.UI.Components;

/// <summary>Prosta nawigacja poza standardowy routing: skok do wiadomości w czacie (zakładka Multimedia).</summary>
public static class ChatNav
{
    /// <summary>Oczekujący skok: chatId + messageId. Odbiorca po załadowaniu przewija do wiadomości i wywołuje ConsumeJump.</summary>
    public static (string chat, string msg)? PendingJump { get; private set; }

    /// <summary>
    /// Raised after the state is set, by every request below except the media pick. Handlers must
    /// re-read the properties to see what changed.
    /// </summary>
    public static event Action? Changed;

    public static void JumpTo(string chatId, string messageId)
    {
        PendingJump = (chatId, messageId);
        Changed?.Invoke();
    }

    /// <summary>
    /// A pending jump stays until consumed. A second JumpTo before that replaces it.
    /// </summary>
    public static void ConsumeJump() => PendingJump = null;

    /// <summary>Wyszukiwanie w rozmowie – żądanie zostaje do skonsumowania (ConsumeSearch).</summary>
    public static string? SearchRequest { get; private set; }
    /// <summary>
    /// Same pattern: one pending request, replaced by a later one until ConsumeSearch.
    /// </summary>
    public static void RequestSearch(string chatId) { SearchRequest = chatId; Changed?.Invoke(); }
    public static void ConsumeSearch() => SearchRequest = null;

    /// <summary>Podgląd obrazu (lightbox); tu tylko żądanie.</summary>
    public static Sytara.Shared.Message? Image { get; private set; }
    public static void ShowImage(Sytara.Shared.Message m) { Image = m; Changed?.Invoke(); }

    public static event Action<string>? MediaPickRequested;
    /// <summary>Żądanie wyboru i wysłania załącznika w danej rozmowie (event-bus jak ChatNav.JumpTo).</summary>
    public static void RequestMediaPick(string chatId) => MediaPickRequested?.Invoke(chatId);

    /// <summary>Czy wiadomość należy do sekcji mediów: ma załącznik i nie jest usunięta.</summary>
    public static bool IsMedia(Sytara.Shared.Message m) =>
        m.Attachment != null && !m.Deleted && m.Kind is MessageKind.Image or MessageKind.File or MessageKind.Audio;

    /// <summary>Ankiety: żądanie otwarcia okna ankiety dla rozmowy.</summary>
    public static string? PollChatId { get; private set; }
    public static event Action<string>? PollRequested;
    /// <summary>
    /// Raises PollRequested with the id, then Changed. PollChatId stays set until ClosePoll.
    /// </summary>
    public static void RequestPoll(string chatId) { PollChatId = chatId; PollRequested?.Invoke(chatId); Changed?.Invoke(); }
    public static void ClosePoll() { PollChatId = null; Changed?.Invoke(); }

    /// <summary>Żądanie informacji o wiadomości: chatId + messageId.</summary>
    public static (string chat, string msg)? InfoRequest { get; private set; }
    public static void RequestInfo(string chatId, string messageId) { InfoRequest = (chatId, messageId); Changed?.Invoke(); }
    public static void ConsumeInfo() => InfoRequest = null;
}
