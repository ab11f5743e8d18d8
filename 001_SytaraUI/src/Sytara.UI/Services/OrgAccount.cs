using System.Net.Http.Json;
using Microsoft.AspNetCore.SignalR.Client;
using Sytara.Shared;

namespace Sytara.UI.Services;

/// <summary>
/// One Sytara SERVER (organization) the user has a session with. Every account keeps
/// its own session token, so chats, groups and saved messages stay separated per
/// organization. "Primary" is the organization the app was opened for — it keeps the
/// original token key (sytara.token).
/// </summary>
public sealed class OrgAccount
{
    public string Key { get; set; } = "";            // stable id: hostname[_port]
    public string ServerUrl { get; set; } = "";      // normalized https://host[:port], no trailing slash
    public string OrgName { get; set; } = "";
    public string? ShortName { get; set; }
    public string? LogoUrl { get; set; }
    public string Color { get; set; } = "#0B192C";
    public bool IsPrimary { get; set; }
    public string? UserId { get; set; }              // null until signed in
    public string? DisplayName { get; set; }         // email while pending, then display name
    public OrgAccountStatus Status { get; set; }
    public DateTimeOffset AddedAt { get; set; } = DateTimeOffset.Now;

    /// <summary>localStorage key holding this account's session token.</summary>
    public string TokenStorageKey => IsPrimary ? "sytara.token" : "sytara.token." + Key;

    /// <summary>Short letters shown in place of a logo (derived from the org name).</summary>
    public string Badge => !string.IsNullOrWhiteSpace(ShortName)
        ? ShortName!
        : string.Concat((string.IsNullOrWhiteSpace(OrgName) ? Key : OrgName)
            .Split(' ', '.', '-')
            .Where(p => p.Length > 0).Take(3).Select(p => char.ToUpperInvariant(p[0])));

    public string StatusLabel => Status switch
    {
        OrgAccountStatus.Pending => "Oczekuje na akceptację",
        OrgAccountStatus.Blocked => "Zablokowane",
        _ => "Aktywne"
    };

    /// <summary>Stable key from a server address: host, plus the port when non-default —
    /// so http://localhost:5228 and http://localhost:5000 stay distinct.</summary>
    public static string KeyFor(string serverUrl)
    {
        var u = NormalizeUrl(serverUrl);
        // Unparseable addresses still get a key: the normalized text, lowercased. Empty input
        // gives an empty key.
        if (!Uri.TryCreate(u, UriKind.Absolute, out var uri)) return u.ToLowerInvariant();
        return ((uri.IsDefaultPort ? uri.Host : $"{uri.Host}_{uri.Port}")).ToLowerInvariant();
    }
    /// <summary>https:// (or http:// for localhost) + host[:port], no path/slash.</summary>
    public static string NormalizeUrl(string input)
    {
        var s = (input ?? "").Trim();
        // Blank input stays empty instead of becoming a bare scheme.
        if (s.Length == 0) return s;
        if (!s.Contains("://"))
            s = (s.StartsWith("localhost") || s.StartsWith("127.") ? "http://" : "https://") + s;
        if (Uri.TryCreate(s, UriKind.Absolute, out var u))
            return u.GetLeftPart(UriPartial.Authority); // scheme://host[:port]
        // Unparseable text is returned as it is, minus trailing slashes.
        return s.TrimEnd('/');
    }
}
