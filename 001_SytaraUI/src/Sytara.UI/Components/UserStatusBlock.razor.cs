using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Sytara.Shared;
using Sytara.Shared.Contracts;

namespace Sytara.UI.Components;

public class UserStatusBlock : ComponentBase
{
    [Parameter] public UserStatusInfo? Status { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        UserStatusInfo? s = Status;
        // A null Status renders nothing at all, not even the outer container.
        if (s is null) return;

        // Sequence numbers are fixed literals per source position so the renderer can diff by
        // position. Each branch uses its own range, so keep them unique and increasing when adding
        // elements, and never compute them.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "usb");
        builder.AddAttribute(2, "role", "group");
        builder.AddAttribute(3, "aria-label", "Status dostępności");

        // obecnosc z Teams (kolor kropki po klasie .usb-dot.<stan>)
        builder.OpenElement(4, "div");
        // The "on" class is added only for Available; other states leave the base "usb-line"
        // class.
        builder.AddAttribute(5, "class",
            "usb-line " + (s.Presence == Presence.Available ? "on" : ""));
        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "usb-dot " + PresClass(s.Presence));
        builder.AddAttribute(8, "aria-hidden", "true");
        builder.CloseElement();
        builder.AddMarkupContent(9, "\r\n            ");
        builder.OpenElement(10, "span");
        builder.AddContent(11, PresenceText(s));
        builder.CloseElement();
        builder.CloseElement();

        if (s.TeamsLabel is { } teams)
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "usb-line");
            builder.OpenComponent<Icon>(14);
            builder.AddComponentParameter(15, nameof(Icon.Name), "teams");
            builder.AddComponentParameter(16, nameof(Icon.Size), 15);
            builder.CloseComponent();
            builder.OpenElement(17, "span");
            builder.AddContent(18, teams);
            builder.CloseElement();
            builder.CloseElement();
        }

        if (s.OutlookStatus is { } oof)
        {
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "usb-line");
            builder.OpenComponent<Icon>(21);
            builder.AddComponentParameter(22, nameof(Icon.Name), "calendar");
            builder.AddComponentParameter(23, nameof(Icon.Size), 15);
            builder.CloseComponent();
            builder.OpenElement(24, "span");
            // The end time shows only hours and minutes in server-local time, with no date.
            builder.AddContent(25, OutlookText(oof) + (s.OutlookUntil is { } u
                ? " do " + u.ToLocalTime().ToString("H:mm") : ""));
            builder.CloseElement();
            builder.CloseElement();
        }

        // The working and off-hours lines are mutually exclusive, and neither appears without a
        // schedule.
        if (s.HasSchedule)
        {
            if (s.IsWorkingNow)
            {
                builder.OpenElement(26, "div");
                builder.AddAttribute(27, "class", "usb-line work");
                builder.OpenComponent<Icon>(28);
                builder.AddComponentParameter(29, nameof(Icon.Name), "sun");
                builder.AddComponentParameter(30, nameof(Icon.Size), 15);
                builder.CloseComponent();
                builder.OpenElement(31, "span");
                builder.AddContent(32, "W pracy" + (s.WorkEnd is { } we
                    ? " · do " + we.ToLocalTime().ToString("H:mm") : ""));
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(33, "div");
                builder.AddAttribute(34, "class", "usb-line off");
                builder.OpenComponent<Icon>(35);
                builder.AddComponentParameter(36, nameof(Icon.Name), "moon");
                builder.AddComponentParameter(37, nameof(Icon.Size), 15);
                builder.CloseComponent();
                builder.OpenElement(38, "span");
                builder.AddContent(39, "Poza godzinami pracy" + (s.NextWorkStart is { } n
                    ? " · wraca " + When(n) : ""));
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        if (s.AutoReplyActive)
        {
            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "usb-ar");
            builder.AddAttribute(42, "role", "note");
            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "usb-ar-head");
            builder.OpenComponent<Icon>(45);
            builder.AddComponentParameter(46, nameof(Icon.Name), "reply");
            builder.AddComponentParameter(47, nameof(Icon.Size), 15);
            builder.CloseComponent();
            // AddMarkupContent inserts raw HTML, so it is used only for this constant string. User
            // text such as AutoReplyText goes through AddContent, which encodes it.
            builder.AddMarkupContent(48, "<span>Autoodpowiedź włączona</span>");
            if (s.AutoReplyUntil is { } arUntil)
            {
                builder.OpenElement(49, "span");
                builder.AddAttribute(50, "class", "usb-ar-until");
                builder.AddContent(51, "do ");
                // Only day and month are shown, with no year or time.
                builder.AddContent(52, arUntil.ToLocalTime().ToString("dd.MM"));
                builder.CloseElement();
            }
            builder.CloseElement();
            // Empty or whitespace-only reply text gets no blockquote.
            if (!string.IsNullOrWhiteSpace(s.AutoReplyText))
            {
                builder.OpenElement(53, "blockquote");
                builder.AddContent(54, s.AutoReplyText);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.CloseElement(); // .usb
    }

    /// <summary>
    /// An unlisted presence gets no state class, so the dot keeps its base style.
    /// </summary>
    private static string PresClass(Presence p) => p switch
    {
        Presence.Available => "on",
        Presence.Busy => "busy",
        Presence.Away => "away",
        _ => ""
    };

    /// <summary>
    /// Any presence not listed falls back to last-seen, or to the never-seen text if the user never
    /// logged in.
    /// </summary>
    private static string PresenceText(UserStatusInfo s) => s.Presence switch
    {
        Presence.Available => "Dostępny",
        Presence.Busy => "Zajęty",
        Presence.Away => "Zaraz wracam",
        _ => s.HasLoggedIn
            ? "Ostatnio widziany(a) " + Format.SeenWhen(s.LastSeen)
            : Format.NeverSeen
    };

    /// <summary>
    /// Matching is exact and case-sensitive. Any other value, including an empty one, reads as busy
    /// in the calendar.
    /// </summary>
    private static string OutlookText(string status) => status switch
    {
        "oof" => "Poza biurem (Outlook)",
        "tentative" => "Wstępnie zajęty w kalendarzu",
        "workingElsewhere" => "Pracuje w innym miejscu (Outlook)",
        _ => "Zajęty w kalendarzu"
    };

    /// <summary>
    /// Days are compared as local calendar dates. Today, tomorrow and yesterday win first. Then
    /// within 6 days either way a Polish weekday name is used; for example, Monday to Wednesday
    /// 9:05 gives "środa o 9:05". From 7 days out the full date is used.
    /// </summary>
    private static string When(DateTimeOffset t)
    {
        DateTimeOffset local = t.ToLocalTime();
        DateTime day = local.Date;
        DateTime today = DateTime.Today;
        if (day == today) return $"dziś o {local:H:mm}";
        if (day == today.AddDays(1)) return $"jutro o {local:H:mm}";
        if (day == today.AddDays(-1)) return $"wczoraj o {local:H:mm}";
        if (Math.Abs((day - today).TotalDays) < 7)
            return local.ToString("dddd 'o' H:mm", new System.Globalization.CultureInfo("pl-PL"));
        return local.ToString("dd.MM.yyyy 'o' H:mm");
    }
}
