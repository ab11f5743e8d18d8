// Stand-in for Microsoft.Maui.Hosting (MAUI is not served for this machine): MauiApp is an ASP.NET Core host that
// serves the window's BlazorWebView through Blazor Server on a loopback address.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Microsoft.Maui.Hosting;

public sealed class MauiAppBuilder
{
    internal Type? AppType { get; set; }

    public IServiceCollection Services { get; } = new ServiceCollection();

    public MauiApp Build()
    {
        var web = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            ApplicationName = (AppType ?? typeof(MauiApp)).Assembly.GetName().Name,
            ContentRootPath = AppContext.BaseDirectory
        });
        web.WebHost.UseStaticWebAssets();
        if (string.IsNullOrEmpty(web.Configuration[WebHostDefaults.ServerUrlsKey]))
            web.WebHost.UseUrls("http://127.0.0.1:0");
        foreach (var d in Services) web.Services.Add(d);
        return new MauiApp(web.Build());
    }
}

public sealed class MauiApp
{
    internal MauiApp(WebApplication web) => Web = web;

    internal WebApplication Web { get; }

    public IServiceProvider Services => Web.Services;

    public static MauiAppBuilder CreateBuilder() => new();

    /// <summary>Serves the page's BlazorWebView: its host page with the root components, the static web assets.</summary>
    internal void Serve(BlazorWebView view)
    {
        Web.Services.GetRequiredService<HostedView>().View = view;
        view.RaiseInitializing();
        Web.UseAntiforgery();
        Web.MapStaticAssets();
        Web.MapRazorComponents<BlazorWebViewHostPage>().AddInteractiveServerRenderMode();
        Web.StartAsync().GetAwaiter().GetResult();
        view.RaiseInitialized();
        Console.WriteLine($"SYTARA: {Web.Urls.First()}/");
    }

    internal void Stop() => Web.Services.GetRequiredService<IHostApplicationLifetime>().StopApplication();

    internal void WaitForShutdown() => Web.WaitForShutdown();
}
