using Sytara.UI.Components;
using Sytara.UI.Services;
using Sytara.App.Services;

namespace Sytara.App.Components;

// Initializes accounts and attaches the native bridge before the inner
// SytaraRoot renders.
public class MauiRoot : Microsoft.AspNetCore.Components.ComponentBase
{
    /// <summary>
    /// Injection happens before OnInitializedAsync runs, so the null-forgiving uses below hold
    /// there.
    /// </summary>
    [Microsoft.AspNetCore.Components.Inject]
    private System.IServiceProvider? Services { get; set; }

    // Until the accounts init + native bridge attach complete, render a small
    // loading placeholder instead of SytaraRoot.
    private bool _ready;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        if (_ready)
        {
            // Sequence numbers differ per branch, so swapping placeholder for SytaraRoot replaces
            // the frame rather than patching it.
            __builder.OpenComponent<SytaraRoot>(0);
            __builder.CloseComponent();
        }
        else
        {
            __builder.AddMarkupContent(1,
                "<div id=\"boot\"><img src=\"icon-maskable-192.png\" alt=\"SYTARA\"></div>");
        }
    }

    protected override async System.Threading.Tasks.Task OnInitializedAsync()
    {
        await ServiceCollectionExtensions.InitSytaraAccountsAsync(Services!);

        // Passing InvokeAsync lets bridge callbacks run on this component's renderer dispatcher.
        NativeBridge.Attach(Services!, InvokeAsync);

        // Mount the UI only now. A failure above leaves the loading
        // placeholder up.
        _ready = true;
    }
}
