// Stand-in for the BlazorWebView registration (Microsoft.AspNetCore.Components.WebView.Maui is not served for this
// machine): Blazor Server's interactive components and the served view.
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Microsoft.Extensions.DependencyInjection;

public static class BlazorWebViewServiceCollectionExtensions
{
    public static IServiceCollection AddMauiBlazorWebView(this IServiceCollection services)
    {
        services.AddRazorComponents().AddInteractiveServerComponents();
        services.TryAddSingleton<HostedView>();
        return services;
    }
}
