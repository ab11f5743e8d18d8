/*
 * Declares the platform hooks for call notifications: show and cancel an incoming-call alert, show
 * an ongoing-call notice, clear them all, request ringing, decline remotely, and a Supported flag.
 */
namespace Sytara.App.Services;

// Natywne powiadomienia o połączeniach.
public interface INativeCalls
{
    bool Supported { get; }

    void ShowIncoming(string callId, string chatId, string title, bool isVideo);
    void CancelIncoming(string callId);

    void ShowOngoing(string callId, string title, bool isVideo);

    void Clear();

    Task<bool> RequestRingAsync(string callId);

    Task DeclineRemoteAsync(string callId);
}
