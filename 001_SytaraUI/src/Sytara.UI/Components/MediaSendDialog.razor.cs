/*
 * Stages photos and videos for one chat, then uploads them and sends them as message attachments.
 * Selection goes through a JS module: ChatNav.MediaPickRequested or the static CameraRequested
 * event triggers Pick, and the module calls back into OnMediaAdded, OnMediaRejected and OnProgress
 * through a DotNetObjectReference to this component. The module and that reference are created
 * lazily by whichever of OnAfterRenderAsync or Pick runs first, and they are shared by every later
 * call. Send uploads the staged items one by one, clears the list and hands the attachments to the
 * chat service. DisposeAsync unsubscribes the events and releases whatever is still staged.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Sytara.Shared;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

public partial class MediaSendDialog : ComponentBase, IAsyncDisposable
{
    /// <summary>Aktywny czat, do którego zostaną wysłane media.</summary>
    [Parameter, EditorRequired] public string ChatId { get; set; } = "";

    /// <summary>Element przechwytujący przeciągnięcie pliku (musi być stale w drzewie).</summary>
    [Parameter] public string DropTarget { get; set; } = ".cv";
 
    [Inject] private UserPrefs     Prefs { get; set; } = null!;
    [Inject] private IJSRuntime    JS    { get; set; } = null!;
    [Inject] private UiState       Ui    { get; set; } = null!;
    [Inject] private IChatService  Chat  { get; set; } = null!;

    /// <summary>
    /// Upper limit on staged items across all batches; OnMediaAdded drops anything beyond it.
    /// </summary>
    private const int Max = 30;

    private readonly List<MediaPick> _items = [];
    private string  _caption    = "";
    private string? _error;
    private int     _index;
    private bool    _sending;
    private bool    _focus;
    private ElementReference _root;
    private IJSObjectReference? _mod;
    private DotNetObjectReference<MediaSendDialog>? _self;
    /// <summary>
    /// Selector the JS module is currently attached to; when DropTarget changes, the next render
    /// attaches again.
    /// </summary>
    private string? _attachedTo;

    /// <summary>Funkcja przejmująca wpisany tekst jako podpis — podaje czat.</summary>
    public static event Func<string, string>? TakeComposerText;

    /// <summary>Żądanie wyboru zdjęcia lub filmu z aparatu dla danego czatu.</summary>
    public static event Action<string>? CameraRequested;
    /// <summary>
    /// Every live instance receives this static event; only the one whose ChatId matches opens the
    /// picker.
    /// </summary>
    public static void RequestCamera(string chatId) => CameraRequested?.Invoke(chatId);

    /// <summary>Wysyłka w HD jest domyślna.</summary>
    private bool _hd = true;

    /// <summary>
    /// One item gives "Film" or "Zdjęcie"; any other count gives the number followed by the form
    /// Format.Plural picks for it.
    /// </summary>
    private string Title => _items.Count == 1
        ? (_items[0].IsVideo ? "Film" : "Zdjęcie")
        : $"{_items.Count} {Format.Plural(_items.Count, "plik", "pliki", "plików")}";

    protected override async Task OnInitializedAsync()
    {
        ChatNav.MediaPickRequested += OnPickRequested;
        CameraRequested += OnCameraRequested;
        await Prefs.LoadAsync();
        _hd = Prefs.Data.MediaQuality != MediaQuality.Compressed;
    }

    private void OnCameraRequested(string chatId)
    {
        // InvokeAsync runs the pick on the component's dispatcher, because the event may be raised
        // outside it.
        if (chatId == ChatId) InvokeAsync(() => Pick(camera: true));
    }

    /// <summary>Rozmiar i jakość kodowania zależnie od trybu HD i preferencji.</summary>
    private (int medium, double quality) UploadParams => _hd
        ? Prefs.Data.MediaQuality == MediaQuality.Original ? (0, 1.0) : (2048, 0.85)
        : (1280, 0.75);

    protected override async Task OnAfterRenderAsync(bool first)
    {
        try
        {
            // ??= makes the import happen once; Pick uses the same pattern because a pick may
            // arrive before any render has done it.
            _mod ??= await JS.InvokeAsync<IJSObjectReference>("import", "./_content/Sytara.UI/sytara-media.js");
            _self ??= DotNetObjectReference.Create(this);
            if (_attachedTo != DropTarget)
            {
                await _mod.InvokeVoidAsync("attach", DropTarget, _self);
                _attachedTo = DropTarget;
            }
            // _focus is set by OnMediaAdded and handled here, after render, so that _root refers
            // to the rendered element.
            if (_focus) { _focus = false; await _mod.InvokeVoidAsync("focus", _root); }
        }
        catch (Exception ex) { Console.WriteLine($"[SYTARA] media js: {ex.Message}"); }
    }

    private void OnPickRequested(string chatId)
    {
        if (chatId == ChatId) InvokeAsync(Pick);
    }

    // ───── Wybór ─────

    private async Task Pick() => await Pick(camera: false);

    private async Task Pick(bool camera)
    {
        try
        {
            _mod ??= await JS.InvokeAsync<IJSObjectReference>("import", "./_content/Sytara.UI/sytara-media.js");
            _self ??= DotNetObjectReference.Create(this);
            // Results do not come back from this call; they arrive later through OnMediaAdded or
            // OnMediaRejected.
            await _mod.InvokeVoidAsync("pick", _self, camera);
        }
        catch (Exception ex) { Console.WriteLine($"[SYTARA] pick: {ex.Message}"); }
    }

    [JSInvokable]
    public Task OnMediaAdded(List<MediaPick> items)
    {
        // While a send is running, newly added media are ignored.
        if (_sending) return Task.CompletedTask;
        // For example, with 28 items staged and 5 incoming, room is 2: the error is set, 2 items
        // are taken and the other 3 are released.
        var room = Max - _items.Count;
        _error = items.Count > room ? $"Można wysłać maksymalnie {Max} plików naraz." : null;

        // Math.Max keeps Take from receiving a negative count.
        var take = items.Take(Math.Max(0, room)).ToList();
        foreach (var p in items.Skip(take.Count)) _ = Release(p.Key, keep: false);
        if (take.Count > 0)
        {
            // For the first batch, the index, the HD flag and possibly the caption (from the
            // composer text) start fresh.
            if (_items.Count == 0)
            {
                _index = 0;
                _hd = Prefs.Data.MediaQuality != MediaQuality.Compressed;
                if (string.IsNullOrWhiteSpace(_caption) && TakeComposerText is { } takeText)
                {
                    var prefix = takeText(ChatId);
                    if (prefix is { Length: > 0 }) _caption = prefix;
                }
            }
            else _index = _items.Count;
            // _index was set to the old count, so it points at the first newly added item.
            _items.AddRange(take);
            _focus = true;
        }
        StateHasChanged();
        return Task.CompletedTask;
    }

    [JSInvokable]
    public Task OnMediaRejected()
    {
        _error = "Obsługiwane są tylko zdjęcia i filmy. Inne pliki wyślij jako dokument.";
        if (_items.Count == 0) Ui.Notify();
        StateHasChanged();
        return Task.CompletedTask;
    }

    [JSInvokable]
    public void OnProgress(string key, int pct)
    {
        // Items are matched by Key; progress for an item that has already been removed is ignored.
        var it = _items.FirstOrDefault(x => x.Key == key);
        if (it is null) return;
        it.Progress = pct;
        StateHasChanged();
    }

    // ───── Usuwanie i anulowanie ─────

    private async Task Remove(int idx)
    {
        var it = _items[idx];
        _items.RemoveAt(idx);
        await Release(it.Key, keep: false);
        // The selection shifts left when an item at or before it is removed. For example, with 4
        // items and index 2, removing item 1 gives index 1; removing item 0 while the index is 0
        // gives -1, which is clamped to 0.
        _index = Math.Clamp(_index >= idx ? _index - 1 : _index, 0, Math.Max(0, _items.Count - 1));
        if (_items.Count == 0) Reset();
    }

    private async Task Release(string key, bool keep)
    {
        // Release failures are swallowed so that removing, cancelling or sending still goes ahead.
        try { if (_mod is not null) await _mod.InvokeVoidAsync("release", key, keep); } catch { }
    }

    private async Task Cancel()
    {
        if (_sending) return;
        foreach (var it in _items) await Release(it.Key, keep: false);
        _items.Clear();
        Reset();
    }

    private void Reset()
    {
        _caption = ""; _error = null; _index = 0; _sending = false;
    }

    private async Task Key(KeyboardEventArgs e)
    {
        if (e.Key == "Escape") { await Cancel(); return; }
        if (e.Key == "ArrowRight" && e.AltKey) _index = Math.Min(_items.Count - 1, _index + 1);
        if (e.Key == "ArrowLeft"  && e.AltKey) _index = Math.Max(0, _index - 1);
    }

    private async Task CaptionKey(KeyboardEventArgs e)
    {
        // Enter sends only without Shift and outside IME composition.
        if (e is { Key: "Enter", ShiftKey: false, IsComposing: false }) await Send();
    }

    // ───── Wysyłka ─────

    private async Task Send()
    {
        // Prevents a second send while one is running, and blocks sending with nothing staged or
        // with no module loaded.
        if (_sending || _items.Count == 0 || _mod is null) return;
        _sending = true;
        _error = null;
        StateHasChanged();

        // When fileId is null, items are not uploaded; the attachment is built from the pick data
        // and its Url.
        var (fileId, token) = Chat.GetUploadTarget(ChatId);
        var sent = new List<Attachment>();
        try
        {
            foreach (var it in _items)
            {
                it.Error = null;
                if (fileId is null) { sent.Add(new Attachment { FileName = it.Name, SizeBytes = it.Size, ContentType = it.Type, Url = it.Url, ThumbnailUrl = it.PosterUrl, Width = it.Width, Height = it.Height, DurationSeconds = it.Duration }); it.Progress = 100; continue; }
                try
                {
                    var (medium, quality) = UploadParams;
                    // Uploads run one at a time; _self lets the module report OnProgress, and
                    // UploadParams is read for each item.
                    var res = await _mod.InvokeAsync<MediaUploadResult>("upload", it.Key, fileId, token, _self, new { medium, quality });
                    it.Progress = 100;
                    // The content type and dimensions fall back to the values from the pick when
                    // the upload result leaves them empty.
                    sent.Add(new Attachment
                    {
                        FileName = res.FileName, SizeBytes = res.SizeBytes,
                        ContentType = string.IsNullOrEmpty(res.ContentType) ? it.Type : res.ContentType,
                        Url = res.Url, ThumbnailUrl = res.ThumbnailUrl,
                        Width = res.Width ?? it.Width, Height = res.Height ?? it.Height,
                        DurationSeconds = it.Duration,
                    });
                }
                catch (Microsoft.JSInterop.JSException ex)
                {
                    it.Error = ex.Message;
                    // The first failure stops the loop; the outer catch shows the item name and
                    // the first line of the message. A later Send uploads every staged item again.
                    throw new InvalidOperationException($"{it.Name}: {FirstLine(ex.Message)}");
                }
                StateHasChanged();
            }

            // The reply target is read and cleared before sending, so it applies only to this
            // message.
            var replyTo = Ui.ReplyToMessageId;
            Ui.ReplyToMessageId = null;
            var caption = string.IsNullOrWhiteSpace(_caption) ? null : _caption.Trim();

            // The list is released and cleared before SendMediaAsync is awaited. If that call
            // throws, the error is shown but the staged items are already gone.
            foreach (var it in _items) await Release(it.Key, keep: fileId is null);
            _items.Clear();
            Reset();
            Ui.Notify();

            await Chat.SendMediaAsync(ChatId, sent, caption, replyTo);
        }
        catch (Exception ex)
        {
            _sending = false;
            _error = $"Nie udało się wysłać: {ex.Message}";
            StateHasChanged();
        }
    }

    private static string FirstLine(string s) => s.Split('\n')[0];

    public async ValueTask DisposeAsync()
    {
        // The events are static, so unsubscribing is what stops them from reaching a disposed
        // component.
        ChatNav.MediaPickRequested -= OnPickRequested;
        CameraRequested -= OnCameraRequested;
        try
        {
            if (_mod is not null)
            {
                // Remaining items are released, the drop target is detached and the module is
                // disposed; failures here are swallowed.
                foreach (var it in _items) await _mod.InvokeVoidAsync("release", it.Key, false);
                if (_attachedTo is not null) await _mod.InvokeVoidAsync("detach", _attachedTo);
                await _mod.DisposeAsync();
            }
        }
        catch { }
        // This runs outside the try, so the reference is disposed even when the JS calls fail.
        _self?.Dispose();
    }
}
