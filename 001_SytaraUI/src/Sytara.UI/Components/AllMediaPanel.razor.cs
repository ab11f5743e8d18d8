/*
 * Renders a wrapper div holding a MediaGallery with AllChats set to true, passing the InitialTab
 * parameter and the parent's OnClose and OnNavigated callbacks straight through to it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Sytara.UI.Components;

public class AllMediaPanel : ComponentBase
{
    [Parameter] public EventCallback OnClose { get; set; }
    [Parameter] public EventCallback OnNavigated { get; set; }

    /// <summary>Która zakładka otwiera się od razu.</summary>
    [Parameter] public string InitialTab { get; set; } = "media";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "amp");
        // Same scope attribute as the surrounding markup, so the panel's isolated styles match
        // this element.
        builder.AddAttribute(2, "b-txnr8wxwxb");
        builder.OpenComponent<MediaGallery>(3);
        builder.AddComponentParameter(4, "AllChats", true);
        builder.AddComponentParameter(5, "InitialTab", InitialTab);
        builder.AddComponentParameter(6, "OnClose", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, OnClose));
        builder.AddComponentParameter(7, "OnNavigated", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, OnNavigated));
        builder.CloseComponent();
        builder.CloseElement();
    }
}
