/*
 * Draws a preview card for a link in a chat, fetching the data through IChatService and drawing
 * nothing when link previews are off in UserPrefs or Url is empty. Load runs on every parameter
 * set and on every prefs change. It skips the fetch when Url equals the last requested one, shows
 * a skeleton only while the fetch is still pending, and drops results that arrive for a Url that
 * has since changed. The card is drawn only once a preview has a title or a site name. Image or
 * icon load errors set flags that remove the thumbnail or swap in a generic link icon on the next
 * render.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

/// <summary>
/// Podgląd linku - karta z ikoną i nazwą serwisu, tytułem, opisem i miniaturą
/// (o ile serwis je poda). Gdy obraz lub ikona się nie wczyta, karta je pomija.
/// Wyłączenie podglądów w ustawieniach ukrywa kartę.
/// </summary>
public class LinkPreviewCard : ComponentBase, IDisposable
{
    [Inject] private UserPrefs Prefs { get; set; } = default!;
    [Inject] private IChatService Chat { get; set; } = default!;

    [Parameter, EditorRequired] public string ChatId { get; set; } = "";
    [Parameter] public string? Url { get; set; }
    /// <summary>Wersja skrócona - bez miniatury i opisu.</summary>
    [Parameter] public bool Compact { get; set; }
    /// <summary>Wywoływane po pobraniu podglądu; argument mówi, czy podgląd
    /// został znaleziony.</summary>
    [Parameter] public EventCallback<bool> OnLoaded { get; set; }

    /// <summary>
    /// Url of the last request. It blocks repeat fetches, marks older responses as stale, and is
    /// reset to null when previews are off so that turning them back on fetches again.
    /// </summary>
    private string? _loadedUrl;
    private LinkPreview? _preview;
    private bool _loading;
    /// <summary>
    /// Both error flags are cleared for each new Url, so a failed image from an earlier link does
    /// not hide a working one.
    /// </summary>
    private bool _imgFailed;
    private bool _iconFailed;

    protected override void OnInitialized() => Prefs.Changed += OnPrefs;

    /// <summary>
    /// A prefs change reloads and re-renders through InvokeAsync, because the event may fire
    /// outside the render context.
    /// </summary>
    private void OnPrefs() => InvokeAsync(async () =>
    {
        await Load();
        StateHasChanged();
    });

    protected override Task OnParametersSetAsync() => Load();

    private async Task Load()
    {
        if (!Prefs.Data.LinkPreviews || string.IsNullOrEmpty(Url))
        {
            _preview = null;
            _loadedUrl = null;
            return;
        }
        if (Url == _loadedUrl) return;

        // Recorded before the await, so a later call with a different Url makes this call's result
        // stale.
        var url = _loadedUrl = Url;
        _imgFailed = _iconFailed = false;

        var t = Chat.GetLinkPreviewAsync(ChatId, url);
        // A task that has already completed skips the skeleton, so the finished card appears
        // without a flash of placeholder lines.
        if (!t.IsCompleted)
        {
            // podgląd nie jest gotowy od razu - szkielet karty do czasu odpowiedzi
            _loading = true;
            _preview = null;
            StateHasChanged();
        }
        var p = await t;
        // Example: a fetch for A starts, then Url becomes B. When A finishes, _loadedUrl is B, so
        // A's preview is dropped and the skeleton stays until B's fetch finishes.
        if (url != _loadedUrl) return;             // Url zmienił się w międzyczasie
        _preview = p;
        _loading = false;

        // Tells the parent whether a preview was found: true for a result, false for null.
        await OnLoaded.InvokeAsync(p != null);
    }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Mirrors the checks at the start of Load, so the card disappears at once when previews
        // are switched off.
        if (!Prefs.Data.LinkPreviews || string.IsNullOrEmpty(Url)) return;

        if (_loading)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "lp-card skel " + (Compact ? "compact" : ""));
            __builder.AddAttribute(2, "aria-hidden", "true");
            __builder.AddMarkupContent(3, "<span class=\"lp-sk-line w60\"></span><span class=\"lp-sk-line w90\"></span><span class=\"lp-sk-line w40\"></span>");
            __builder.CloseElement();
            return;
        }

        var p = _preview;
        // A preview with neither a title nor a site name is treated as empty and draws nothing.
        if (p == null || (p.Title == null && p.SiteName == null)) return;

        __builder.OpenElement(4, "a");
        // has-img is added only while the thumbnail is usable. The preview's kind is appended as a
        // class as well.
        __builder.AddAttribute(5, "class", $"lp-card {(Compact ? "compact" : "")} {(p.ImageUrl != null && !_imgFailed ? "has-img" : "")} {p.Kind}");
        __builder.AddAttribute(6, "href", Url);
        __builder.AddAttribute(7, "target", "_blank");
        __builder.AddAttribute(8, "rel", "noopener noreferrer nofollow");
        __builder.AddAttribute(9, "title", Url);
        // Stops the click from reaching the message's own click handler while the link itself
        // still opens.
        __builder.AddEventStopPropagationAttribute(10, "onclick", true);

        // w wersji skróconej miniatury nie ma
        if (p.ImageUrl != null && !_imgFailed && !Compact)
        {
            __builder.OpenElement(11, "span");
            __builder.AddAttribute(12, "class", "lp-img");
            __builder.OpenElement(13, "img");
            __builder.AddAttribute(14, "src", p.ImageUrl);
            __builder.AddAttribute(15, "alt", "");
            __builder.AddAttribute(16, "loading", "lazy");
            __builder.AddAttribute(17, "decoding", "async");
            __builder.AddAttribute(18, "referrerpolicy", "no-referrer");
            // A failed image load sets the flag, and the callback's re-render drops both the
            // thumbnail and the has-img class.
            __builder.AddAttribute(19, "onerror", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.ErrorEventArgs>(this, () => _imgFailed = true));
            __builder.CloseElement();
            if (p.Kind == "video")
            {
                __builder.OpenElement(20, "span");
                __builder.AddAttribute(21, "class", "lp-play");
                __builder.OpenComponent<Icon>(22);
                __builder.AddComponentParameter(23, "Name", "play");
                __builder.AddComponentParameter(24, "Size", 20);
                __builder.CloseComponent();
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }

        __builder.OpenElement(25, "span");
        __builder.AddAttribute(26, "class", "lp-body");

        __builder.OpenElement(27, "span");
        __builder.AddAttribute(28, "class", "lp-site");
        if (p.IconUrl != null && !_iconFailed)
        {
            __builder.OpenElement(29, "img");
            __builder.AddAttribute(30, "class", "lp-icon");
            __builder.AddAttribute(31, "src", p.IconUrl);
            __builder.AddAttribute(32, "alt", "");
            __builder.AddAttribute(33, "loading", "lazy");
            __builder.AddAttribute(34, "referrerpolicy", "no-referrer");
            // A failed icon is replaced by the generic link icon on the next render.
            __builder.AddAttribute(35, "onerror", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.ErrorEventArgs>(this, () => _iconFailed = true));
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenComponent<Icon>(36);
            __builder.AddComponentParameter(37, "Name", "link");
            __builder.AddComponentParameter(38, "Size", 14);
            __builder.CloseComponent();
        }
        __builder.OpenElement(39, "span");
        __builder.AddAttribute(40, "class", "lp-site-name");
        // Without a site name, the host of the link itself is shown.
        __builder.AddContent(41, p.SiteName ?? LinkText.DisplayHost(Url));
        __builder.CloseElement();
        __builder.CloseElement();

        if (p.Title != null)
        {
            __builder.OpenElement(42, "span");
            __builder.AddAttribute(43, "class", "lp-title");
            __builder.AddContent(44, p.Title);
            __builder.CloseElement();
        }
        if (p.Description != null && !Compact)
        {
            __builder.OpenElement(45, "span");
            __builder.AddAttribute(46, "class", "lp-desc");
            __builder.AddContent(47, p.Description);
            __builder.CloseElement();
        }

        __builder.OpenElement(48, "span");
        __builder.AddAttribute(49, "class", "lp-domain");
        // The domain line uses FinalUrl, so it can differ from the host shown in the site line.
        __builder.AddContent(50, LinkText.DisplayHost(p.FinalUrl));
        __builder.CloseElement();

        __builder.CloseElement();
        __builder.CloseElement();
    }

    public void Dispose() => Prefs.Changed -= OnPrefs;
}
