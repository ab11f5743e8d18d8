/*
 * Renders a company marker: a coloured dot and the short or full company name, with the full name
 * as tooltip, looked up by Id in the service's companies. A null Id shows the Empty text, and an
 * unmatched Id shows "Nieznana".
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Sytara.Shared;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

public class AdminCompanyDot : ComponentBase
{
    [CascadingParameter] public AdminPanel? Panel { get; set; }
    /// <summary>
    /// Uses the cascading admin panel's service when one is present, otherwise the injected root
    /// service.
    /// </summary>
    private IChatService Svc => Panel?.Service ?? Root;

    [Parameter] public string? Id { get; set; }
    [Parameter] public string Empty { get; set; } = "Wspólne";
    [Inject] private IChatService Root { get; set; } = null!;

    private Company? Co => Id is null ? null : Svc.Companies.FirstOrDefault(x => x.Id == Id);

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        var co = Co;
        if (co is not null)
        {
            b.OpenElement(0, "span");
            b.AddAttribute(1, "class", "co-dot");
            b.AddAttribute(2, "title", co.Name);
            b.OpenElement(3, "i");
            b.AddAttribute(4, "style", "background:" + co.Color);
            b.CloseElement();
            b.AddContent(5, co.ShortName ?? co.Name);
            b.CloseElement();
            return;
        }

        b.OpenElement(6, "span");
        b.AddAttribute(7, "class", "co-dot none");
        b.AddContent(8, Id is null ? Empty : "Nieznana");
        b.CloseElement();
    }
}
