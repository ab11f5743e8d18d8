// Stand-in for Microsoft.Maui.Controls.Hosting (MAUI is not served for this machine): UseMauiApp registers the application.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Maui.Hosting;

namespace Microsoft.Maui.Controls.Hosting;

public static class AppHostBuilderExtensions
{
    /// <summary>
    /// MAUI's UseMauiApp also applies the Controls defaults such as handlers; this stub skips them.
    /// </summary>
    public static MauiAppBuilder UseMauiApp<TApp>(this MauiAppBuilder builder) where TApp : class, IApplication
    {
        builder.AppType = typeof(TApp);
        builder.Services.TryAddSingleton<IApplication, TApp>();
        return builder;
    }
}
