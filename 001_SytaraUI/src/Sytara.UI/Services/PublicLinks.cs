using Microsoft.AspNetCore.Components;

namespace Sytara.UI.Services;

/// <summary>
/// Shareable web links point at the organization's Sytara web app (its public client).
/// </summary>
public static class PublicLinks
{
    public static bool IsWebOrigin(string baseUri)
    {
        if (!Uri.TryCreate(baseUri, UriKind.Absolute, out var u)) return false;
        if (u.Scheme is not ("http" or "https")) return false;
        // Only absolute http or https URIs count, and the listed hosts are rejected.
        return u.Host is not ("0.0.0.1" or "0.0.0.0" or "0.0.0.0.0");
    }

    /// <summary>Origin used for copied web links (scheme://host[:port], no path).</summary>
    public static string WebBase(NavigationManager nav, string? serverUrl)
    {
        var page = IsWebOrigin(nav.BaseUri) ? OrgAccount.NormalizeUrl(nav.BaseUri) : null;
        var cfg = string.IsNullOrWhiteSpace(serverUrl) ? null : OrgAccount.NormalizeUrl(serverUrl);
        // The configured server wins over the page origin; with neither, the result is an empty
        // string.
        return (cfg ?? page ?? "").TrimEnd('/');
    }

    public static string Invite(NavigationManager nav, string? serverUrl, string token)
    {
        var cfg = string.IsNullOrWhiteSpace(serverUrl) ? null : OrgAccount.NormalizeUrl(serverUrl);
        var page = IsWebOrigin(nav.BaseUri) ? OrgAccount.NormalizeUrl(nav.BaseUri) : null;
        // Here the page origin wins, so a link opens the web app being used and carries the server
        // in the query only when the two differ.
        var web = (page ?? cfg ?? "").TrimEnd('/');
        var link = web + "/invite/" + Uri.EscapeDataString(token);
        if (cfg != null && !cfg.TrimEnd('/').Equals(web, StringComparison.OrdinalIgnoreCase))
            link += "?server=" + Uri.EscapeDataString(cfg);
        return link;
    }

    /// <summary>Join link for a published (open) chat or channel.</summary>
    public static string Join(NavigationManager nav, string? serverUrl, string token)
    {
        var cfg = string.IsNullOrWhiteSpace(serverUrl) ? null : OrgAccount.NormalizeUrl(serverUrl);
        var page = IsWebOrigin(nav.BaseUri) ? OrgAccount.NormalizeUrl(nav.BaseUri) : null;
        var web = (page ?? cfg ?? "").TrimEnd('/');
        // The server is appended with "&" because "?join=" has already opened the query string.
        var link = web + "/?join=" + token;
        if (cfg != null && !cfg.TrimEnd('/').Equals(web, StringComparison.OrdinalIgnoreCase))
            link += "&server=" + Uri.EscapeDataString(cfg);
        return link;
    }
}
