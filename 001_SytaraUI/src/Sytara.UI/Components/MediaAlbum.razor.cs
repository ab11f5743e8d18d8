/*
 * Renders a message list as an album of at most four media tiles, and the fourth tile carries a
 * count of the items left over.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Sytara.Shared;
namespace Sytara.UI.Components;
public class MediaAlbum: ComponentBase
{
    private const int MaxTiles = 4;
    private const int MaxWidth = 330;
    private const string ScopeAttribute = "b-95472q2wwz";

    [Parameter, EditorRequired]
    public IReadOnlyList<Message> Items { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Items must not be null, because Take throws on null; hidden counts the items past the
        // fourth.
        var shown = Items.Take(MaxTiles).ToList();
        int hidden = Items.Count - shown.Count;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ma n" + Math.Min(shown.Count, MaxTiles).ToString());
        builder.AddAttribute(2, "style", "--mw:" + MaxWidth.ToString() + "px");
        builder.AddAttribute(3, ScopeAttribute);
        for (int index = 0; index < shown.Count; index++)
        {
            var item = shown[index];
            // Only the fourth tile can get a nonzero More: with six items, hidden is 2 and More is
            // 3, which counts the fourth item plus the two unseen ones.
            int more = index == MaxTiles - 1 && hidden > 0 ? hidden + 1 : 0;
            builder.OpenComponent<MediaMessage>(4);
            builder.AddComponentParameter(5, "Message", item);
            builder.AddComponentParameter(6, "Tile", true);
            builder.AddComponentParameter(7, "More", more);
            // Keying by Id keeps each tile's component paired with its message across re-renders.
            builder.SetKey(item.Id);
            builder.CloseComponent();
        }
        builder.CloseElement();
    }
}
