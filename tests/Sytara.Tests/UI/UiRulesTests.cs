/*
 * Checks UI helper rules without rendering the shell: link detection in message text, turning
 * server addresses into one account key, Polish plurals and phone formats, and that the history
 * picker offers each range once.
 */
using Bunit;
using Sytara.UI.Components;
using Sytara.UI.Services;

namespace Sytara.Tests.UI;

public class UiRulesTests
{
    [Fact]
    public void LinksAreFoundWithoutTrailingPunctuation()
    {
        var links = LinkText.Find("Zobacz www.firma.pl/a(b), napisz: jan@firma.pl. Nie: http://intranet");
        // Trailing comma and period are dropped while the balanced parentheses in the path stay;
        // www gains https and an email gains mailto, and the last address in the text is not
        // returned.
        Assert.Equal(2, links.Count);
        Assert.Equal(("https://www.firma.pl/a(b)", LinkText.LinkKind.Web), (links[0].Href, links[0].Kind));
        Assert.Equal(("mailto:jan@firma.pl", LinkText.LinkKind.Email), (links[1].Href, links[1].Kind));
        // A link on the app's own host counts as the app's; the same path on another host doesn't.
        Assert.True(LinkText.IsOwnAppLink("https://sytara.firma.pl/invite/abc", "https://sytara.firma.pl", "https://0.0.0.1/"));
        Assert.False(LinkText.IsOwnAppLink("https://inna.pl/invite/abc", "https://sytara.firma.pl", "https://0.0.0.1/"));
    }

    [Fact]
    public void ServerAddressIsNormalizedToOneAccountKey()
    {
        // Spaces and the path are trimmed and https added, while a localhost address gets http.
        Assert.Equal("https://sytara.firma.pl", OrgAccount.NormalizeUrl(" sytara.firma.pl/login "));
        Assert.Equal("http://localhost:5181", OrgAccount.NormalizeUrl("localhost:5181"));
        // KeyFor lowercases, drops the scheme, the default 443 port and the slash, and turns a
        // port's colon into an underscore.
        Assert.Equal("sytara.firma.pl", OrgAccount.KeyFor("https://SYTARA.firma.pl:443/"));
        Assert.Equal("localhost_5181", OrgAccount.KeyFor("localhost:5181"));
    }

    [Fact]
    public void PolishPluralAndPhoneFormats()
    {
        // 1 takes the first form, 3 and 22 end in 2–4 and take the second, 5 and 12 take the
        // third.
        Assert.Equal(["plik", "pliki", "plików", "plików", "pliki"],
            new[] { 1, 3, 5, 12, 22 }.Select(n => Format.Plural(n, "plik", "pliki", "plików")));
        Assert.Equal("+48 601 234 567", Format.Phone("601-234-567"));
        Assert.Equal("+48601234567", Format.NormalizePhone("+48 601 234 567"));
        // Eight digits are one short of a Polish number, so the phone is rejected.
        Assert.False(Format.IsValidPlPhone("60123456"));
    }
}

public class HistoryPickerTests : BunitContext
{
    [Fact]
    public void EachHistoryRangeIsOfferedOnceUnderItsOwnLabel()
    {
        // The picker must render 7 buttons whose texts are all different.
        var labels = Render<AdminHistoryPicker>().FindAll("button").Select(b => b.TextContent).ToList();
        Assert.Equal(7, labels.Count);
        Assert.Equal(labels.Count, labels.Distinct().Count());
    }
}
