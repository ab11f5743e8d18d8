/*
 * Finds web and email links in plain text as segments that give the match position, trimmed length
 * and target href. Find runs the regex, trims trailing punctuation, then checks web candidates
 * with Uri before accepting them. Other helpers test whether a link points at the app's own server
 * or web origin, and shorten a URL to its host for display.
 */
using System.Text.RegularExpressions;

namespace Sytara.UI.Services;

public sealed record LinkPreview(
    string Url, string FinalUrl, string? SiteName, string? Title,
    string? Description, string? ImageUrl, string? IconUrl, string Kind);

public static partial class LinkText
{
    public enum LinkKind { Web, Email }

    /// <summary>
    /// The lookbehind stops a match that starts inside a word or right after '@', '/' or '.'; a web
    /// link runs to whitespace, '&lt;', '&gt;' or a quote, and an email needs a top-level domain of
    /// two or more letters.
    /// </summary>
    [GeneratedRegex(@"(?<![\w@/.])(?:(?:https?://|www\.)[^\s<>""]+|[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,})", RegexOptions.IgnoreCase)]
    private static partial Regex LinkRx();

    public readonly record struct Segment(int Start, int Length, string Href, LinkKind Kind);

    public static List<Segment> Find(string text)
    {
        var segs = new List<Segment>();
        if (string.IsNullOrEmpty(text)
            || (text.IndexOf("://", StringComparison.Ordinal) < 0
                && text.IndexOf("www.", StringComparison.OrdinalIgnoreCase) < 0
                && !text.Contains('@')))
            return segs;
        foreach (Match m in LinkRx().Matches(text))
        {
            var raw = TrimTrailing(m.Value);
            if (raw.Length == 0) continue;
            if (raw.Contains("://") || raw.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
            {
                var href = raw.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? "https://" + raw : raw;
                if (!Uri.TryCreate(href, UriKind.Absolute, out var u)
                    || (u.Scheme != "http" && u.Scheme != "https")
                    || (!u.Host.Contains('.') && u.Host != "localhost"))
                    continue; // не сайт — остаётся обычным текстом
                // The length is the trimmed length, so punctuation cut by TrimTrailing stays
                // outside the link.
                segs.Add(new Segment(m.Index, raw.Length, href, LinkKind.Web));
            }
            else segs.Add(new Segment(m.Index, raw.Length, "mailto:" + raw, LinkKind.Email));
        }
        return segs;
    }

    /// <summary>Первая веб-ссылка в тексте (для превью) или null.</summary>
    public static string? FirstWebUrl(string text)
        => Find(text).FirstOrDefault(s => s.Kind == LinkKind.Web).Href;

    private static string TrimTrailing(string s)
    {
        while (s.Length > 0)
        {
            var c = s[^1];
            if (".,;:!?'\"»”…".IndexOf(c) >= 0) { s = s[..^1]; continue; }
            if (c is ')' or ']' or '}')
            {
                var open = c == ')' ? '(' : c == ']' ? '[' : '{';
                if (s.Count(ch => ch == open) >= s.Count(ch => ch == c)) break;
                s = s[..^1];
                continue;
            }
            break;
        }

        return s;
    }

    /// <summary>Ссылка на свой же сервер (или на веб-origin): классическая форма /invite/{token}
    /// либо непустой параметр join.</summary>
    public static bool IsOwnAppLink(string href, string serverUrl, string webBase)
    {
        if (!Uri.TryCreate(href, UriKind.Absolute, out var u)) return false;
        // Authority includes the port and is compared without case; webBase counts only if
        // PublicLinks treats it as a web origin.
        if (!SameAuthority(serverUrl, u) && !(PublicLinks.IsWebOrigin(webBase) && SameAuthority(webBase, u))) return false;
        if (u.AbsolutePath.StartsWith("/invite/", StringComparison.OrdinalIgnoreCase)) return true;
        var join = System.Web.HttpUtility.ParseQueryString(u.Query)["join"];
        return join is { Length: > 0 };
    }

    public static string DisplayHost(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return url;
        return u.Host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? u.Host[4..] : u.Host;
    }

    /// <summary>
    /// A null or relative base never parses as absolute, so the result is false.
    /// </summary>
    private static bool SameAuthority(string? b, Uri u)
        => Uri.TryCreate(b, UriKind.Absolute, out var bu)
           && string.Equals(bu.Authority, u.Authority, StringComparison.OrdinalIgnoreCase);
}
