// Stand-in for Microsoft.AspNetCore.Components.WebView.Maui (not served for this machine): the BlazorWebView's root
// components are rendered in a browser through Blazor Server, on the page that HostPage names.
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Hosting;

namespace Microsoft.AspNetCore.Components.WebView.Maui;

public class RootComponent
{
    public string? Selector { get; set; }
    public Type? ComponentType { get; set; }
}

public class RootComponentsCollection : List<RootComponent> { }

public class BlazorWebView : Microsoft.Maui.Controls.View
{
    public string? HostPage { get; set; }
    public RootComponentsCollection RootComponents { get; } = [];

    public event EventHandler<BlazorWebViewInitializingEventArgs>? BlazorWebViewInitializing;
    public event EventHandler<BlazorWebViewInitializedEventArgs>? BlazorWebViewInitialized;

    internal void RaiseInitializing() => BlazorWebViewInitializing?.Invoke(this, new());
    internal void RaiseInitialized() => BlazorWebViewInitialized?.Invoke(this, new());
}

/// <summary>The view that the host serves.</summary>
internal sealed class HostedView
{
    public BlazorWebView? View { get; set; }
}

/// <summary>
/// The host page (HostPage, read from the web root) with each root component at its selector ("#id" fills the
/// element, "tag::after" goes before its end tag), interactive on the server, and the window's visibility reported.
/// </summary>
[Route("/")]
[Route("/{*path:nonfile}")]
public sealed class BlazorWebViewHostPage : ComponentBase
{
    private static readonly IComponentRenderMode Interactive = new InteractiveServerRenderMode(prerender: false);

    private const string VisibilityScript =
        "<script>document.addEventListener('visibilitychange', () => " +
        "DotNet.invokeMethodAsync('Maui', 'OnVisibility', !document.hidden).catch(() => { }));</script>";

    [Inject] private HostedView Hosted { get; set; } = default!;
    [Inject] private IWebHostEnvironment Env { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var view = Hosted.View ?? throw new InvalidOperationException("No BlazorWebView is served.");
        var page = (view.HostPage ?? "wwwroot/index.html").Replace('\\', '/');
        var webRoot = Path.GetDirectoryName(page) ?? "";
        var file = Env.WebRootFileProvider.GetFileInfo(page[(webRoot.Length > 0 ? webRoot.Length + 1 : 0)..]);
        using var reader = new StreamReader(file.CreateReadStream());
        var html = reader.ReadToEnd();
        var body = html.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);
        if (body >= 0) html = html.Insert(body, VisibilityScript);

        var spots = view.RootComponents.Select(c => (Range: Find(html, c.Selector ?? ""), c.ComponentType!))
            .OrderBy(s => s.Range.Start).ToList();
        var at = 0;
        var seq = 0;
#pragma warning disable ASP0006 // the page is rendered once, statically: its parts follow the page's order
        foreach (var ((start, end), type) in spots)
        {
            builder.AddMarkupContent(seq++, html[at..start]);
            builder.OpenComponent(seq++, type);
            builder.AddComponentRenderMode(Interactive);
            builder.CloseComponent();
            at = end;
        }
        builder.AddMarkupContent(seq, html[at..]);
#pragma warning restore ASP0006
    }

    /// <summary>Where a selector's component goes: the content of the element with that id, or before the end tag.</summary>
    private static (int Start, int End) Find(string html, string selector)
    {
        if (selector.EndsWith("::after"))
        {
            var close = html.IndexOf("</" + selector[..^7] + ">", StringComparison.OrdinalIgnoreCase);
            if (close >= 0) return (close, close);
        }
        else if (selector.StartsWith('#'))
        {
            var open = Regex.Match(html, $@"<(\w+)[^>]*\sid=""{Regex.Escape(selector[1..])}""[^>]*>");
            if (open.Success)
            {
                var tag = open.Groups[1].Value;
                var from = open.Index + open.Length;
                var depth = 1;
                foreach (Match m in Regex.Matches(html[from..], $@"<(/?){tag}\b[^>]*>", RegexOptions.IgnoreCase))
                {
                    depth += m.Groups[1].Value == "/" ? -1 : 1;
                    if (depth == 0) return (from, from + m.Index);
                }
            }
        }
        throw new InvalidOperationException($"The host page has no place for the root component '{selector}'.");
    }
}
