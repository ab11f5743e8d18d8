/*
 * Draws the SYTARA logo as inline SVG: a gradient-filled mark, a second band clipped to the mark's
 * outline, and an optional group of wordmark paths to its right. Size sets the pixel height, and
 * the width is scaled from the viewBox so the aspect ratio holds. Gradient and clip ids carry a
 * per-instance random prefix, so several logos on one page don't resolve each other's url(#...)
 * references.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Sytara.UI.Components;

/// <summary>The SYTARA mark — a speech bubble with a heartbeat — and,
/// optionally, the wordmark next to it.</summary>
public class SytaraLogo : ComponentBase
{
    // Geometry from the design, kept as path data in the viewBox's own
    // coordinates (x -8…410, y -5…333) so the mark scales as one unit.
    private const string Mark = "M 309 0 C 362 -1 402 39 402 91 C 402 133 376 171 335 197 C 320 207 304 216 289 220 C 295 209 300 201 301 194 C 303 188 300 187 294 187 C 280 187 270 195 263 209 C 255 224 241 257 232 277 C 221 306 199 322 173 322 C 149 322 126 310 114 290 C 110 284 107 277 103 269 L 4 65 C -6 45 -1 25 15 11 C 32 -6 61 -5 76 14 C 80 19 83 27 88 37 L 165 197 C 171 210 178 215 186 210 C 199 202 209 182 212 160 C 215 143 212 125 210 113 C 201 69 218 31 253 13 C 270 4 290 0 309 0 Z M 305 35 C 340 35 367 62 367 96 C 367 129 341 156 307 156 C 299 156 292 153 284 154 C 271 155 257 162 245 170 C 248 157 253 143 254 137 C 254 132 250 124 247 116 C 238 93 245 65 263 49 C 274 40 289 35 305 35 Z";

    /// <summary>
    /// Eight hex characters from a new GUID, prefixed so the id starts with letters. The suffixes
    /// m, w and c name the mark gradient, the band gradient and the clip path.
    /// </summary>
    private readonly string _id =
        "vg" + Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Rendered height in pixels.
    /// </summary>
    [Parameter] public int Size { get; set; } = 32;
    [Parameter] public bool ShowWordmark { get; set; } = true;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Width keeps the viewBox ratio: 418 by 338 for the mark alone, 1158 by 338 with the
        // wordmark. With Size 32, that is 32*418/338 ≈ 39.6, rounded to 40, or 32*1158/338 ≈
        // 109.6, rounded to 110.
        var width = (int)Math.Round(Size * (ShowWordmark ? 1158d : 418d) / 338d);

        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "sytara-logo");
        // The span carries the accessible name as an image, and the svg inside is hidden from
        // assistive technology so the logo is announced once.
        builder.AddAttribute(2, "aria-label", "SYTARA");
        builder.AddAttribute(3, "role", "img");

        builder.OpenElement(5, "svg");
        builder.AddAttribute(6, "height", Size);
        builder.AddAttribute(7, "width", width);
        // The origin at -8,-5 leaves room for mark curves that run slightly below zero.
        builder.AddAttribute(8, "viewBox", ShowWordmark ? "-8 -5 1158 338" : "-8 -5 418 338");
        builder.AddAttribute(9, "aria-hidden", "true");

        builder.OpenElement(11, "defs");

        builder.OpenElement(13, "linearGradient");
        builder.AddAttribute(14, "id", _id + "m");
        builder.AddAttribute(15, "x1", "0");
        builder.AddAttribute(16, "y1", "0.35");
        builder.AddAttribute(17, "x2", "1");
        builder.AddAttribute(18, "y2", "0.48");
        // Gradient coordinates are fractions of the filled shape's bounding box, the SVG default
        // units.
        builder.AddMarkupContent(20, "<stop offset=\"0\" stop-color=\"#0798AD\"></stop><stop offset=\".29\" stop-color=\"#07B8B3\"></stop><stop offset=\".66\" stop-color=\"#00DDB0\"></stop><stop offset=\"1\" stop-color=\"#00FF87\"></stop>");
        builder.CloseElement();

        builder.OpenElement(22, "linearGradient");
        builder.AddAttribute(23, "id", _id + "w");
        builder.AddAttribute(24, "x1", "0");
        builder.AddAttribute(25, "y1", "1");
        builder.AddAttribute(26, "x2", ".92");
        builder.AddAttribute(27, "y2", "0");
        builder.AddMarkupContent(29, "<stop offset=\"0\" stop-color=\"#069B9D\"></stop><stop offset=\".5\" stop-color=\"#067F95\"></stop><stop offset=\"1\" stop-color=\"#085B83\"></stop>");
        builder.CloseElement();

        // With evenodd, the area enclosed by both subpaths of Mark counts as outside, both in the
        // fill and in this clip.
        builder.OpenElement(31, "clipPath");
        builder.AddAttribute(32, "id", _id + "c");
        builder.OpenElement(34, "path");
        builder.AddAttribute(35, "d", Mark);
        builder.AddAttribute(36, "fill-rule", "evenodd");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        // The mark itself; the clipped band group after it paints on top, since later SVG elements
        // draw over earlier ones.
        builder.OpenElement(39, "path");
        builder.AddAttribute(40, "d", Mark);
        builder.AddAttribute(41, "fill", "url(#" + _id + "m)");
        builder.AddAttribute(42, "fill-rule", "evenodd");
        builder.CloseElement();

        // Both band paths inside are clipped to the mark outline, so any part outside the mark is
        // hidden.
        builder.OpenElement(45, "g");
        builder.AddAttribute(46, "clip-path", "url(#" + _id + "c)");
        // This band uses a literal fill, so it goes in as fixed markup. The next one references
        // the per-instance gradient id and so is built with attributes.
        builder.AddMarkupContent(48, "<path d=\"M 172 211 C 198 231 218 229 242 215 C 261 204 276 192 292 190 C 273 204 262 225 239 231 C 214 240 191 236 172 211 Z\" fill=\"#00D2C4\" opacity=\".23\"></path>");
        builder.OpenElement(49, "path");
        builder.AddAttribute(50, "d", "M 166 204 C 183 222 204 232 225 225 C 251 217 272 194 293 191 C 276 201 263 217 248 224 C 224 239 193 240 166 204 Z");
        builder.AddAttribute(51, "fill", "url(#" + _id + "w)");
        builder.AddAttribute(52, "opacity", ".92");
        builder.CloseElement();
        builder.CloseElement();

        // The wordmark paths set no fill, so they take inherited styles, black by default in SVG,
        // which a stylesheet can change through the wordmark class.
        if (ShowWordmark)
        {
            builder.AddMarkupContent(54, "<g class=\"wordmark\" fill-rule=\"evenodd\"><path d=\"M 464.5 80.5 H 506.5 L 546.4 186.0 L 587.0 80.5 H 628.8 L 566.4 237.8 H 525.8 Z\"></path><path d=\"M 713.5 78 C 762 78 798 113 798 159 C 798 206 762 240 713.5 240 C 665 240 629 206 629 159 C 629 113 665 78 713.5 78 Z M 713.5 113.5 C 688.4 113.5 670 132.9 670 159 C 670 184.6 688.4 204 713.5 204 C 738.5 204 757 184.6 757 159 C 757 133 738.5 113.5 713.5 113.5 Z\"></path><path d=\"M 893 78 C 925 78 948 90 965.5 114.2 L 935.3 133.0 C 925 118.0 912.2 113.8 893 113.8 C 869.5 113.8 854.1 134.2 854.1 159.0 C 854.1 185.1 869.5 204.5 893 204.5 C 911 204.5 925.5 197.4 934.9 180.4 L 965.7 199.1 C 950.4 225.9 925.2 240 892.5 240 C 845.8 240 813 205.5 813 159 C 813 113.5 847 78 893 78 Z\"></path><path d=\"M 1057 78 C 1077 78 1093 86.0 1102.5 97.4 L 1102.5 80.5 H 1141.5 V 237.5 H 1103.7 L 1103.0 218.0 C 1092.8 231.7 1075.6 240 1056.0 240 C 1010.8 240 976 204 976 159.5 C 976 114.5 1010.8 78 1057 78 Z M 1059.8 113.4 C 1035.2 113.4 1017.7 132.1 1017.7 158.7 C 1017.7 185.5 1035.4 204.2 1059.8 204.2 C 1084 204.2 1102.3 185.6 1102.3 158.7 C 1102.3 132.2 1084.2 113.4 1059.8 113.4 Z\"></path></g>");
        }

        // Closes the svg, then the span.
        builder.CloseElement();
        builder.CloseElement();
    }
}
