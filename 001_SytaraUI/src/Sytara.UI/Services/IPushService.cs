/*
 * Contract for push notifications: implementers must supply only IsEnabled,
 * RequestPermissionAsync, DisableAsync and ShowLocalAsync, while the other members default to
 * "unsupported", false, true or no-op tasks.
 */
namespace Sytara.UI.Services
{
    public interface IPushService
    {
        bool IsEnabled { get; }
        string Permission => "unsupported";
        bool PushSupported => false;
        bool SoundEnabled => true;
        bool PreviewEnabled => true;
        /// <summary>
        /// The default accessors discard handlers, so Changed never fires unless an implementer
        /// overrides it.
        /// </summary>
        event Action Changed { add { } remove { } }

        Task InitializeAsync() => Task.CompletedTask;
        Task<bool> RequestPermissionAsync();
        Task SetSoundAsync(bool on) => Task.CompletedTask;
        Task SetPreviewAsync(bool on) => Task.CompletedTask;
        Task DisableAsync();
        Task<bool> SendTestAsync() => Task.FromResult(false);
        Task PlaySoundAsync() => Task.CompletedTask;
        Task ShowLocalAsync(string title, string body, string tag = null);
    }
}
