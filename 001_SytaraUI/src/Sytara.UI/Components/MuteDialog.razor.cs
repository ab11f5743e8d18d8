/*
 * Shows a modal dialog that lets the user choose how long to mute a chat and reports the choice to
 * the parent. The selected radio key lives in _pick, and each change re-renders so the highlighted
 * option follows it. Confirm maps the key to a duration and passes it through OnMute, where null
 * means no end time. Describe is a separate static helper that formats a chat's current mute state
 * as text and does not use any dialog state.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Sytara.Shared;

namespace Sytara.UI.Components;

public class MuteDialog : ComponentBase
{
    /// <summary>
    /// Receives 8 hours, 7 days, or null for the "always" option.
    /// </summary>
    [Parameter] public EventCallback<TimeSpan?> OnMute { get; set; }
    [Parameter] public EventCallback OnCancel { get; set; }

    /// <summary>
    /// The dialog opens with the 8-hour option preselected, and this instance keeps whatever the
    /// user last picked.
    /// </summary>
    private string _pick = "8h";
    private static readonly (string Key, string Label)[] Options =
    [
        ("8h", "8 godzin"), ("1w", "1 tydzień"), ("always", "Zawsze")
    ];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "v-modal-backdrop");
        // Clicking the backdrop outside the dialog cancels it.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "v-modal md");
        builder.AddAttribute(5, "role", "dialog");
        builder.AddAttribute(6, "aria-label", "Wycisz powiadomienia");
        // Stops clicks inside the dialog from bubbling to the backdrop, whose handler would
        // otherwise cancel the dialog.
        builder.AddEventStopPropagationAttribute(7, "onclick", true);

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "md-body");
        builder.AddMarkupContent(10, "<h3>Wyciszyć powiadomienia?</h3>");
        builder.AddMarkupContent(11, "<p>Inni uczestnicy nie zobaczą, że ten czat jest wyciszony. Nadal będziesz otrzymywać powiadomienia, gdy ktoś Cię oznaczy.</p>");
        foreach (var (key, label) in Options)
        {
            builder.OpenElement(12, "label");
            builder.AddAttribute(13, "class", "md-opt " + (_pick == key ? "on" : ""));
            builder.OpenElement(14, "input");
            builder.AddAttribute(15, "type", "radio");
            builder.AddAttribute(16, "name", "mute");
            builder.AddAttribute(17, "checked", _pick == key);
            // The lambda captures this iteration's key, so each radio sets its own option.
            builder.AddAttribute(18, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => { _pick = key; }));
            builder.CloseElement();
            builder.AddMarkupContent(19, "<span class=\"md-radio\"></span>");
            builder.OpenElement(20, "span");
            builder.AddContent(21, label);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "md-foot");
        builder.OpenElement(24, "button");
        builder.AddAttribute(25, "class", "v-btn v-btn-ghost");
        builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddContent(27, "Anuluj");
        builder.CloseElement();
        builder.OpenElement(28, "button");
        builder.AddAttribute(29, "class", "v-btn v-btn-primary");
        builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Confirm));
        builder.AddContent(31, "Wycisz");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private Task Cancel() => OnCancel.InvokeAsync();
    /// <summary>
    /// Any key other than the two timed ones, including "always", yields null.
    /// </summary>
    private Task Confirm() => OnMute.InvokeAsync(_pick switch
    {
        "8h" => TimeSpan.FromHours(8),
        "1w" => TimeSpan.FromDays(7),
        _ => null
    });

    public static string Describe(Chat c)
    {
        // Returns an empty string for chats that are not muted, so callers show nothing.
        if (!c.Muted) return "";
        // A muted chat with no end time counts as muted indefinitely.
        if (c.MutedUntil is not { } until) return "Zawsze wyciszone";
        var l = until.ToLocalTime();
        // An end time later today shows only hours and minutes. Any other day adds the two-digit
        // day and month before the time.
        return l.Date == DateTime.Today ? $"do {l:HH:mm}" : $"do {l:dd.MM}, {l:HH:mm}";
    }
}
