/*
 * Lets a person replace their profile photo. It shows the Avatar without presence, a camera label
 * wrapping the file input, and an optional error line below. Choosing a file runs Upload, which
 * gets the service for AccountKey, uploads the image and then sets the returned URL as the avatar.
 * A spinner replaces the camera icon while this runs.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Sytara.Shared;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

/// <summary>Własne zdjęcie profilowe: awatar z przyciskiem aparatu; plik trafia na serwer konta <see cref="AccountKey"/>.</summary>
public class AvatarPicker : ComponentBase
{
    [Inject] private IChatService Root { get; set; } = default!;
    [Parameter] public SytaraUser? User { get; set; }
    [Parameter] public int Size { get; set; } = 120;
    /// <summary>Konto organizacji; null = podstawowe.</summary>
    [Parameter] public string? AccountKey { get; set; }

    /// <summary>
    /// _busy swaps the camera icon for a spinner. _error is rendered under the picker whenever it
    /// is set, and is cleared at the start of each real upload attempt.
    /// </summary>
    private bool _busy;
    private string? _error;

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "hero-avatar editable");
        b.OpenComponent<Avatar>(2);
        b.AddComponentParameter(3, "User", User);
        b.AddComponentParameter(4, "Size", Size);
        b.AddComponentParameter(5, "ShowPresence", false);
        b.CloseComponent();
        b.OpenElement(6, "label");
        b.AddAttribute(7, "class", "hero-cam");
        b.AddAttribute(8, "title", "Zmień zdjęcie profilowe");
        if (_busy) b.AddMarkupContent(9, "<span class=\"spin\"></span>");
        else
        {
            b.OpenComponent<Icon>(10);
            b.AddComponentParameter(11, "Name", "camera");
            b.AddComponentParameter(12, "Size", 26);
            b.CloseComponent();
        }
        b.OpenElement(13, "span");
        // The caption depends only on whether the user already has a non-empty avatar URL.
        b.AddContent(14, string.IsNullOrEmpty(User?.AvatarUrl) ? "Dodaj zdjęcie" : "Zmień zdjęcie");
        b.CloseElement();
        b.OpenComponent<InputFile>(15);
        b.AddComponentParameter(16, "class", "hero-file");
        b.AddComponentParameter(17, "accept", "image/png,image/jpeg,image/webp,image/gif");
        b.AddComponentParameter(18, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, Upload));
        b.CloseComponent();
        b.CloseElement();
        if (_error is not null)
        {
            b.OpenElement(19, "small");
            b.AddAttribute(20, "class", "err");
            b.AddContent(21, _error);
            b.CloseElement();
        }
        b.CloseElement();
    }

    private async Task Upload(InputFileChangeEventArgs e)
    {
        // A null service for this account key ends the upload with the demo-mode message, before
        // _busy or the previous error are touched.
        if (Root.ServiceForAccount(AccountKey) is not { } api) { _error = "Niedostępne w trybie demo"; return; }
        _busy = true; _error = null;
        try
        {
            // The spinner appears once this await yields, because Blazor re-renders after an event
            // handler's first incomplete await and again when the handler finishes. If no URL
            // comes back, the service's last auth error is preferred over the generic text. The
            // avatar is set only on success, and the finally block clears _busy even if either
            // call throws.
            var url = await api.UploadAvatarImageAsync(e.File);
            if (url is null) _error = api.LastAuthError ?? "Nie udało się wysłać zdjęcia";
            else await api.SetAvatarAsync(url);
        }
        finally { _busy = false; }
    }
}
