using Sytara.Shared;

namespace Sytara.UI.Services;

/// <summary>
/// Uczestnik rozmowy grupowej
/// </summary>
public sealed record CallPeer(string UserId, bool HasVideo, string State);

/// <summary>
/// Połączenia głosowe i wideo
/// </summary>
public interface ICallService
{
    /// <summary> Trwające połączenie: <c>null</c> gdy brak </summary>
    CallInfo? CurrentCall { get; }
    /// <summary> Czy mikrofon jest wyciszony </summary>
    bool IsMuted { get; }
    /// <summary> Czy kamera wideo jest włączona </summary>
    bool IsCameraOn { get; }
    /// <summary> Czy udostępnianie ekranu jest aktywne </summary>
    bool IsScreenSharing => false;
    /// <summary> Czy bieżące połączenie jest zminimalizowane </summary>
    bool IsMinimized => false;
    /// <summary> Moment nawiązania połączenia – null gdy brak </summary>
    DateTimeOffset? ConnectedAt => null;
    /// <summary> Komunikat o błędzie bieżącej rozmowy – null gdy w porządku </summary>
    string? Error => null;
    /// <summary> Uczestnicy bieżącej rozmowy grupowej </summary>
    IReadOnlyList<CallPeer> Peers => Array.Empty<CallPeer>();
    /// <summary>
    /// Przełącza udostępnianie ekranu
    /// </summary>
    Task ToggleScreenShareAsync() => Task.CompletedTask;
    /// <summary>
    /// Przełącza minimalizację połączenia
    /// </summary>
    void ToggleMinimize() { }
    /// <summary>
    /// Czyści komunikat błędu rozmowy
    /// </summary>
    void ClearError() { }
    /// <summary>
    /// Historia połączeń
    /// </summary>
    Task<IReadOnlyList<CallInfo>> GetHistoryAsync(int take = 50) => Task.FromResult<IReadOnlyList<CallInfo>>(Array.Empty<CallInfo>());
    /// <summary>
    /// Dołącza strumienie do elementów video/audio
    /// </summary>
    Task AttachMediaAsync() => Task.CompletedTask;
    /// <summary>
    /// Umożliwia przeciąganie bloku połączenia
    /// </summary>
    Task MakeDraggableAsync(string elementId) => Task.CompletedTask;
    /// <summary>Klucz konta połączeń; domyślnie <c>""</c></summary>
    string CallAccountKey => "";
    /// <summary>Id elementu mediów dla uczestnika</summary>
    string MediaId(string userId) => userId;
    /// <summary>
    /// Dołącza do trwającego połączenia w czacie
    /// </summary>
    Task JoinAsync(string chatId) => Task.CompletedTask;
    /// <summary>
    /// Trwające nagranie – null gdy nie nagrywane
    /// </summary>
    Sytara.Shared.Contracts.CallRecordingInfo? Recording => null;
    /// <summary>
    /// Czy rozmowa jest nagrywana lokalnie
    /// </summary>
    bool IsRecordingLocally => false;
    /// <summary>
    /// Start/stop nagrania
    /// </summary>
    Task ToggleRecordingAsync() => Task.CompletedTask;
    /// <summary>
    /// Czy bieżące połączenie jest przychodzące
    /// </summary>
    bool IsIncoming { get; }
    /// <summary>
    /// Czy połączenia są dostępne
    /// </summary>
    bool IsAvailable => false;
    /// <summary> Zdarzenie gdy stan połączenia sie zmienił </summary>
    event Action? Changed;
    /// <summary>
    /// Rozpocznij połączenie w czacie
    /// </summary>
    Task StartAsync(string chatId, bool video);
    /// <summary>
    /// Odpowiedz (akceptuj) na oferte połączenia
    /// </summary>
    Task AcceptAsync();
    /// <summary>
    /// Odrzuć połączenie
    /// </summary>
    Task DeclineAsync();
    /// <summary>
    /// Zakończ połączenie
    /// </summary>
    Task HangupAsync();
    /// <summary>
    /// Przełączanie wyciszenia mikrofonu
    /// </summary>
    Task ToggleMuteAsync();
    /// <summary>
    /// Przełączanie włączenia kamery wideo
    /// </summary>
    Task ToggleCameraAsync();
}
