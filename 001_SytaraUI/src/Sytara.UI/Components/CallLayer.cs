/*
 * Renders an IncomingCallToast, then a CallOverlay, both without parameters and separated by a
 * newline text node.
 */
using Microsoft.AspNetCore.Components;

namespace Sytara.UI.Components;


public class CallLayer : ComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Sequence numbers 0 to 2 stay constant and ascending so Blazor's diffing can match these
        // frames across renders.
        __builder.OpenComponent<IncomingCallToast>(0);
        __builder.CloseComponent();
        __builder.AddMarkupContent(1, "\n");
        __builder.OpenComponent<CallOverlay>(2);
        __builder.CloseComponent();
    }
}
