/*
 * Renders one image, GIF or video message as a clickable preview box, either as a chat bubble or,
 * with Tile set, as a thumbnail in an album grid. BuildRenderTree reads the message's attachment
 * and, in bubble mode only, sizes the box through SizeStyle and Letterbox, which both derive from
 * Dims. A background span from BgUrl sits under the image, the video thumbnail with play and
 * duration badges, or a placeholder when the file has no URL. Clicking the box calls Open;
 * qualifying tiles also get reply and download controls, and Reply writes the reply target into
 * the injected UiState.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Sytara.Shared;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

/// <summary>Zdjęcie / GIF / film w chmurce. <c>Tile</c> — miniatura w siatce
/// albumu ("wspólnie") na profilu (bez rozmiaru z proporcji, z przyciskami odpowiedzi i pobierania).</summary>
public class MediaMessage : ComponentBase
{
    /// <summary>
    /// Added as a valueless attribute to every element this component emits, including those
    /// written as raw markup strings.
    /// </summary>
    private const string Scope = "b-bouqx4fadm";

    /// <summary>
    /// Shared UI state; only Reply writes to it here.
    /// </summary>
    [Inject] private UiState Ui { get; set; } = null!;

    [Parameter, EditorRequired] public Message Message { get; set; } = null!;
    /// <summary>
    /// When true, the box gets no computed size style and no letterbox class, and the reply and
    /// download tools may appear.
    /// </summary>
    [Parameter] public bool Tile { get; set; }

    /// <summary>Liczba dalszych załączników, pokazywana na miniaturze jako „+N”.
    /// Gdy jest większa od zera, kafelek nie ma przycisków.</summary>
    [Parameter] public int More { get; set; }

    /// <summary>Największa szerokość pudełka z podglądem (px).</summary>
    public const int MaxWidth = 330;

    /// <summary>Najmniejsza szerokość i wysokość pudełka (px).</summary>
    public const int MinWidth = 200;
    public const int MinHeight = 120;
    /// <summary>
    /// Tallest box height (px); an image taller than this gets a narrower box rather than
    /// overflowing, see Dims.
    /// </summary>
    public const int MaxHeight = 420;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var a = Message.Attachment;
        // A missing or empty URL disables the main button and swaps the preview for a placeholder
        // with the file name.
        var hasUrl = !string.IsNullOrEmpty(a.Url);
        var isVideo = Message.Kind == MessageKind.Video;
        var openLabel = isVideo ? "Odtwórz film" : "Otwórz zdjęcie";
        // Falls back to the file name when the message text is null, empty or whitespace.
        var alt = string.IsNullOrWhiteSpace(Message.Text) ? a.FileName : Message.Text;

        // Uses nine sequence numbers from seq through seq+8, so its callers start at 15, 39 and 50
        // to keep each branch's numbers apart from the others and from the placeholder's 59–67.
        void Img(int seq, string? src)
        {
            builder.OpenElement(seq, "img");
            builder.AddAttribute(seq + 1, "class", "mm-img");
            builder.AddAttribute(seq + 2, "src", src);
            builder.AddAttribute(seq + 3, "alt", alt);
            builder.AddAttribute(seq + 4, "loading", "lazy");
            builder.AddAttribute(seq + 5, "decoding", "async");
            builder.AddAttribute(seq + 6, "width", a.Width);
            builder.AddAttribute(seq + 7, "height", a.Height);
            builder.AddAttribute(seq + 8, Scope);
            builder.CloseElement();
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mm-wrap " + (Tile ? "tile" : ""));
        builder.AddAttribute(2, Scope);

        builder.OpenElement(3, "button");
        builder.AddAttribute(4, "class", "mm " + (isVideo ? "video" : "") + " " + (Tile ? "tile" : "") + " " + (!Tile && Letterbox(a) ? "lbx" : ""));
        // A null style is omitted by Blazor, so tiles carry no --mw/--ar variables.
        builder.AddAttribute(5, "style", Tile ? null : SizeStyle(a));
        builder.AddAttribute(6, "title", openLabel);
        builder.AddAttribute(7, "aria-label", openLabel + " " + a.FileName);
        // Blazor drops the disabled attribute entirely when the value is false.
        builder.AddAttribute(8, "disabled", !hasUrl);
        builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Open));
        builder.AddAttribute(10, Scope);

        builder.OpenElement(11, "span");
        builder.AddAttribute(12, "class", "mm-ph");
        var bg = BgUrl(a);
        // With no background URL the style attribute is null and not rendered.
        builder.AddAttribute(13, "style", bg != null ? "background-image:url('" + bg + "')" : null);
        builder.AddAttribute(14, Scope);
        builder.CloseElement();

        if (!hasUrl)
        {
            builder.OpenElement(59, "span");
            builder.AddAttribute(60, "class", "mm-missing");
            builder.AddAttribute(61, Scope);
            builder.OpenComponent<Icon>(62);
            builder.AddComponentParameter(63, "Name", isVideo ? "video" : "image");
            builder.AddComponentParameter(64, "Size", 34);
            builder.CloseComponent();
            builder.OpenElement(65, "span");
            builder.AddAttribute(66, Scope);
            builder.AddContent(67, a.FileName);
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (Message.Kind == MessageKind.Video)
        {
            // A video without a thumbnail shows only the background span, the play icon and the
            // badge.
            if (!string.IsNullOrEmpty(a.ThumbnailUrl))
                Img(15, a.ThumbnailUrl);

            builder.OpenElement(24, "span");
            builder.AddAttribute(25, "class", "mm-play");
            builder.AddAttribute(26, Scope);
            builder.OpenComponent<Icon>(27);
            builder.AddComponentParameter(28, "Name", "play");
            builder.AddComponentParameter(29, "Size", Tile ? 22 : 30);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(30, " ");

            builder.OpenElement(31, "span");
            builder.AddAttribute(32, "class", "mm-badge");
            builder.AddAttribute(33, Scope);
            builder.OpenComponent<Icon>(34);
            builder.AddComponentParameter(35, "Name", "video");
            builder.AddComponentParameter(36, "Size", 14);
            builder.CloseComponent();
            builder.AddContent(37, " ");
            // A null duration is formatted as zero seconds.
            builder.AddContent(38, Format.Duration(a.DurationSeconds.GetValueOrDefault()));
            builder.CloseElement();
        }
        else if (Message.Kind == MessageKind.Gif)
        {
            Img(39, a.Url);
            builder.AddMarkupContent(48, " ");
            builder.AddMarkupContent(49, $"<span class=\"mm-gif\" {Scope}>GIF</span>");
        }
        else
        {
            Img(50, a.Url);
        }

        // The spinner overlay shows for both tiles and bubbles while the message is still sending.
        if (Message.Status == MessageStatus.Sending)
            builder.AddMarkupContent(68, $"<span class=\"mm-sending\" {Scope}><span class=\"msd-spin\" {Scope}></span></span>");

        if (More > 0)
        {
            builder.OpenElement(69, "span");
            builder.AddAttribute(70, "class", "mm-more");
            builder.AddAttribute(71, Scope);
            builder.AddContent(72, "+");
            builder.AddContent(73, More);
            builder.CloseElement();
        }
        // Closes the main button; the tile tools below are siblings inside the wrapper rather than
        // nested in the button.
        builder.CloseElement();

        // Tools appear only on a tile whose file has a URL, that shows no +N count and whose
        // message is not sending.
        if (Tile && hasUrl && More == 0 && Message.Status != MessageStatus.Sending)
        {
            builder.OpenElement(74, "span");
            builder.AddAttribute(75, "class", "mm-tile-tools");
            builder.AddAttribute(76, Scope);

            builder.OpenElement(77, "button");
            builder.AddAttribute(78, "class", "mm-tt");
            builder.AddAttribute(79, "title", "Odpowiedz na to zdjęcie");
            builder.AddAttribute(80, "aria-label", "Odpowiedz na to zdjęcie");
            builder.AddAttribute(81, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Reply));
            // Stops the click from bubbling to the wrapper's ancestors.
            builder.AddEventStopPropagationAttribute(82, "onclick", true);
            builder.AddAttribute(83, Scope);
            builder.OpenComponent<Icon>(84);
            builder.AddComponentParameter(85, "Name", "reply");
            builder.AddComponentParameter(86, "Size", 15);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(87, " ");

            builder.OpenElement(88, "a");
            builder.AddAttribute(89, "class", "mm-tt");
            builder.AddAttribute(90, "href", a.Url);
            builder.AddAttribute(91, "download", a.FileName);
            builder.AddAttribute(92, "target", "_blank");
            builder.AddAttribute(93, "rel", "noopener");
            builder.AddAttribute(94, "title", "Pobierz");
            builder.AddAttribute(95, "aria-label", "Pobierz " + a.FileName);
            builder.AddEventStopPropagationAttribute(96, "onclick", true);
            builder.AddAttribute(97, Scope);
            builder.OpenComponent<Icon>(98);
            builder.AddComponentParameter(99, "Name", "download");
            builder.AddComponentParameter(100, "Size", 15);
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>Wymiary pudełka z wymiarów załącznika: szerokość w granicach
    /// MinWidth–MaxWidth, wysokość z proporcji, przycięta do MinHeight–MaxHeight.
    /// Trzecia wartość mówi, czy zdjęcie nie mieści się w pudełku w swojej proporcji.</summary>
    private static (int W, int H, bool Letterbox) Dims(Attachment a)
    {
        // Only when both dimensions are positive; otherwise the fixed default box below is used.
        if (a.Width is > 0 and var wA && a.Height is > 0 and var hA)
        {
            // Example 1000×2000: w = 330, h = round(330·2) = 660, which exceeds 420, so h = 420
            // and w = max(200, min(330, round(420·0.5))) = 210, giving (210, 420) with exact
            // proportion and no letterbox.
            var w = Math.Clamp(wA, MinWidth, MaxWidth);
            var h = (int)Math.Round(w * (double)hA / wA);
            if (h > MaxHeight)
            {
                h = MaxHeight;
                w = Math.Max(MinWidth, Math.Min(w, (int)Math.Round(MaxHeight * (double)wA / hA)));
            }
            // Letterbox is true when the raw height was below MinHeight, when even the narrowed
            // width still implies more than MaxHeight+1, or when the box ratio differs from the
            // image's by more than 0.05. Example 1000×100 gives h = 33, returned as (330, 120,
            // true); 100×2000 gives (200, 420, true).
            return (w, Math.Max(h, MinHeight),
                h < MinHeight || w * (double)hA / wA > MaxHeight + 1 || Math.Abs(w / (double)h - wA / (double)hA) > 0.05);
        }
        // Bez wymiarów: pudełko 4:3.
        return (MaxWidth, 248, true);
    }

    /// <summary>Czy zdjęcie nie mieści się w pudełku w swojej proporcji (pasy tła).</summary>
    private static bool Letterbox(Attachment a) => Dims(a).Letterbox;

    /// <summary>Szerokość i proporcja pudełka jako zmienne CSS.</summary>
    private static string SizeStyle(Attachment a)
    {
        var (w, h, _) = Dims(a);
        // Emits the width and a "w / h" ratio, for example "--mw:210px;--ar:210 / 420".
        return $"--mw:{w}px;--ar:{w} / {h}";
    }

    /// <summary>Tło pod podglądem: miniatura, a bez niej oryginał, o ile to obraz.</summary>
    private static string? BgUrl(Attachment a) => a.ThumbnailUrl
        ?? (a.ContentType?.StartsWith("image/") == true ? a.Url : null);

    /// <summary>Ustawia tę wiadomość jako tę, na którą się odpowiada.</summary>
    private void Reply()
    {
        // Clears any message being edited before the reply target is set, and Notify is called
        // only after both writes.
        Ui.EditingMessageId = null;
        Ui.ReplyToMessageId = Message.Id;
        Ui.Notify();
    }

    /// <summary>Otwiera zdjęcie lub film w podglądzie.</summary>
    private void Open() => ChatNav.ShowImage(Message);
}
