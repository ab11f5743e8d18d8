/*
 * Renders a poll message as a card and, on request, a dialog listing every voter. The card shows
 * the question and a hint line. Each option button carries a check mark, up to three voter
 * avatars, a count, a bar and a percentage. A footer holds the total, an optional close link and a
 * button that opens the dialog. Every number is recomputed from the options' voter lists on each
 * render, so new votes only appear once the component re-renders. Option clicks go to Vote and the
 * close link goes to Close, while the dialog is driven only by the _show flag, which the footer
 * button, the backdrop and the dialog's close icon share.
 */
namespace Sytara.UI.Components
{
    using System.Linq;

    using Microsoft.AspNetCore.Components;

    using Sytara.Shared;

    using Sytara.UI.Services;

    public partial class PollMessage : ComponentBase
    {
        protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
        {
            // A message without a poll renders nothing at all, the dialog included, even if _show
            // is set.
            var p = Message.Poll;
            if (p is not null)
            {
                // With no signed-in user the id is empty, so no option is marked as chosen and the
                // user counts as neither sender nor admin.
                var me = this.Chat.CurrentUser?.Id ?? "";
                // Counts distinct voters, not votes: in a multiple-answer poll where option A has
                // {u1,u2} and B has {u1}, total is 2.
                var total = p.Options.SelectMany(o => o.VoterIds).Distinct().Count();
                // Max throws on an empty sequence, so a poll with no options yields 0 here.
                var max = p.Options.Count == 0 ? 0 : p.Options.Max(o => o.VoterIds.Count);
                var chat = this.Chat.GetChat(this.Message.ChatId);
                // Closing is offered only while the poll is open and only to the message sender or
                // an admin of the chat; an unknown chat counts as no admin rights.
                var canClose = !p.Closed && (this.Message.SenderId == me || (chat?.AdminIds.Contains(me) ?? false));

                builder.OpenElement(0, "div");
                // The class string can hold extra spaces when a flag is off; CSS class matching
                // ignores them.
                builder.AddAttribute(1, "class", "pm " + (this.Outgoing ? "out" : "") + " " + (p.Closed ? "closed" : ""));
                builder.AddAttribute(2, "b-90ijze57oo");
                builder.OpenElement(3, "div");
                builder.AddAttribute(4, "class", "pm-q");
                builder.AddAttribute(5, "b-90ijze57oo");
                builder.AddContent(6, p.Question);
                builder.CloseElement();
                builder.AddMarkupContent(7, "\n        ");
                builder.OpenElement(8, "div");
                builder.AddAttribute(9, "class", "pm-sub");
                builder.AddAttribute(10, "b-90ijze57oo");
                builder.OpenComponent<Icon>(11);
                builder.AddComponentParameter(12, "Name", "poll");
                builder.AddComponentParameter(13, "Size", 14);
                builder.CloseComponent();
                builder.AddMarkupContent(14, "\n            ");
                // The hint follows the poll state: a closed notice first, otherwise a single- or
                // multiple-answer instruction.
                builder.AddContent(15, p.Closed ? "Głosowanie zakończone" : p.MultipleAnswers ? "Wybierz jedną lub więcej odpowiedzi" : "Wybierz jedną odpowiedź");
                builder.CloseElement();
                builder.AddMarkupContent(16, "\n        ");
                builder.OpenElement(17, "div");
                builder.AddAttribute(18, "class", "pm-opts");
                // The container role matches the option roles set below: radiogroup with radio for
                // single-answer polls, group with checkbox for multiple-answer polls.
                builder.AddAttribute(19, "role", p.MultipleAnswers ? "group" : "radiogroup");
                builder.AddAttribute(20, "aria-label", p.Question);
                builder.AddAttribute(21, "b-90ijze57oo");
                // Sequence numbers repeat on every loop pass, which the diff tolerates because
                // each button is keyed by its option id.
                foreach (var o in p.Options)
                {
                    var on = o.VoterIds.Contains(me);
                    // Percentages are taken against distinct voters, so in multiple-answer polls
                    // they can sum past 100: with A {u1,u2} and B {u1}, A shows 100 and B 50. One
                    // vote out of three rounds to 33.
                    var pct = total == 0 ? 0 : (int)System.Math.Round(o.VoterIds.Count * 100.0 / total);
                    // Leaders are marked only after closing and only when they have at least one
                    // vote; options tied at the maximum are all marked.
                    var lead = p.Closed && o.VoterIds.Count > 0 && o.VoterIds.Count == max;
                    builder.OpenElement(22, "button");
                    builder.AddAttribute(23, "class", "pm-opt " + (on ? "on" : "") + " " + (lead ? "lead" : ""));
                    // Disabling the button on closed polls mirrors the early return in Vote, which
                    // also ignores closed polls.
                    builder.AddAttribute(24, "disabled", p.Closed);
                    builder.AddAttribute(25, "role", p.MultipleAnswers ? "checkbox" : "radio");
                    builder.AddAttribute(26, "aria-checked", on ? "true" : "false");
                    // The foreach variable is a fresh copy on each pass, so each lambda votes for
                    // its own option.
                    builder.AddAttribute(27, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Vote(p, o.Id)));
                    builder.AddAttribute(28, "b-90ijze57oo");
                    // The key lets the diff keep each button tied to its option when options are
                    // added, removed or reordered.
                    builder.SetKey(o.Id);
                    builder.OpenElement(29, "span");
                    builder.AddAttribute(30, "class", "pm-mark " + (p.MultipleAnswers ? "sq" : ""));
                    builder.AddAttribute(31, "b-90ijze57oo");
                    // The check mark appears only on options the current user has voted for.
                    if (on)
                    {
                        builder.OpenComponent<Icon>(32);
                        builder.AddComponentParameter(33, "Name", "check");
                        builder.AddComponentParameter(34, "Size", 12);
                        builder.CloseComponent();
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(35, "\n                    ");
                    builder.OpenElement(36, "span");
                    builder.AddAttribute(37, "class", "pm-body");
                    builder.AddAttribute(38, "b-90ijze57oo");
                    builder.OpenElement(39, "span");
                    builder.AddAttribute(40, "class", "pm-row");
                    builder.AddAttribute(41, "b-90ijze57oo");
                    builder.OpenElement(42, "span");
                    builder.AddAttribute(43, "class", "pm-text");
                    builder.AddAttribute(44, "b-90ijze57oo");
                    builder.AddContent(45, o.Text);
                    builder.CloseElement();
                    builder.AddMarkupContent(46, "\n                            ");
                    builder.OpenElement(47, "span");
                    builder.AddAttribute(48, "class", "pm-voters");
                    builder.AddAttribute(49, "b-90ijze57oo");
                    // Only the first three voter ids get avatars, and ids the chat service cannot
                    // resolve are skipped, so fewer than three may show while the count still
                    // includes them.
                    foreach (var vid in o.VoterIds.Take(3))
                    {
                        var u = this.Chat.GetUser(vid);
                        if (u is not null)
                        {
                            builder.OpenComponent<Avatar>(50);
                            builder.AddComponentParameter(51, "User", u);
                            builder.AddComponentParameter(52, "Size", 18);
                            builder.AddComponentParameter(53, "ShowPresence", false);
                            builder.AddComponentParameter(54, "Class", "pm-av");
                            builder.CloseComponent();
                        }
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(55, "\n                            ");
                    builder.OpenElement(56, "span");
                    builder.AddAttribute(57, "class", "pm-count");
                    builder.AddAttribute(58, "b-90ijze57oo");
                    // This count is the raw number of ids on this option, unlike the
                    // distinct-voter total used for percentages.
                    builder.AddContent(59, o.VoterIds.Count);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(60, "\n                        ");
                    builder.OpenElement(61, "span");
                    builder.AddAttribute(62, "class", "pm-bar");
                    builder.AddAttribute(63, "b-90ijze57oo");
                    builder.OpenElement(64, "span");
                    builder.AddAttribute(65, "class", "pm-fill");
                    // The fill width is the rounded percentage computed above, from 0 to 100.
                    builder.AddAttribute(66, "style", "width:" + pct + "%");
                    builder.AddAttribute(67, "b-90ijze57oo");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(68, "\n                    ");
                    builder.OpenElement(69, "span");
                    builder.AddAttribute(70, "class", "pm-pct");
                    builder.AddAttribute(71, "b-90ijze57oo");
                    builder.AddContent(72, pct);
                    builder.AddContent(73, "%");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(74, "\n        ");
                builder.OpenElement(75, "div");
                builder.AddAttribute(76, "class", "pm-foot");
                builder.AddAttribute(77, "b-90ijze57oo");
                builder.OpenElement(78, "span");
                builder.AddAttribute(79, "class", "pm-total");
                builder.AddAttribute(80, "b-90ijze57oo");
                builder.AddContent(81, VotesLabel(total));
                builder.CloseElement();
                builder.AddMarkupContent(82, "\n            ");
                builder.OpenElement(83, "span");
                builder.AddAttribute(84, "class", "pm-actions");
                builder.AddAttribute(85, "b-90ijze57oo");
                // The close link is left out entirely, rather than disabled, for users who may not
                // close the poll.
                if (canClose)
                {
                    builder.OpenElement(86, "button");
                    builder.AddAttribute(87, "class", "pm-link");
                    builder.AddAttribute(88, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Close));
                    builder.AddAttribute(89, "b-90ijze57oo");
                    builder.AddMarkupContent(90, "Zakończ głosowanie");
                    builder.CloseElement();
                }
                builder.OpenElement(91, "button");
                builder.AddAttribute(92, "class", "pm-link strong");
                // With no votes the dialog cannot be opened, since it would list only empty
                // options.
                builder.AddAttribute(93, "disabled", total == 0);
                // Setting the flag inside an event callback makes the component re-render, which
                // draws the dialog below.
                builder.AddAttribute(94, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => this._show = true));
                builder.AddAttribute(95, "b-90ijze57oo");
                builder.AddMarkupContent(96, "Zobacz głosy");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                // The dialog is drawn after the card, inside the poll check, and stays open until
                // the backdrop or the close icon clears the flag.
                if (this._show)
                {
                    builder.OpenElement(97, "div");
                    builder.AddAttribute(98, "class", "v-modal-backdrop");
                    // Clicking the backdrop closes the dialog.
                    builder.AddAttribute(99, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => this._show = false));
                    builder.AddAttribute(100, "b-90ijze57oo");
                    builder.OpenElement(101, "div");
                    builder.AddAttribute(102, "class", "v-modal pm-modal");
                    builder.AddAttribute(103, "role", "dialog");
                    builder.AddAttribute(104, "aria-modal", "true");
                    builder.AddAttribute(105, "aria-label", "Wyniki ankiety");
                    // Stopping propagation keeps clicks inside the dialog from reaching the
                    // backdrop's handler, which would otherwise close it on any click.
                    global::Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(builder, 106, "onclick", true);
                    builder.AddAttribute(107, "b-90ijze57oo");
                    builder.OpenElement(108, "div");
                    builder.AddAttribute(109, "class", "pm-mhead");
                    builder.AddAttribute(110, "b-90ijze57oo");
                    builder.OpenElement(111, "div");
                    builder.AddAttribute(112, "b-90ijze57oo");
                    builder.AddMarkupContent(113, "<h3 b-90ijze57oo>Wyniki ankiety</h3>\n                        ");
                    builder.OpenElement(114, "div");
                    builder.AddAttribute(115, "class", "pm-mq");
                    builder.AddAttribute(116, "b-90ijze57oo");
                    builder.AddContent(117, p.Question);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(118, "\n                    ");
                    builder.OpenElement(119, "button");
                    builder.AddAttribute(120, "class", "v-icon-btn");
                    builder.AddAttribute(121, "title", "Zamknij");
                    builder.AddAttribute(122, "aria-label", "Zamknij");
                    builder.AddAttribute(123, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => this._show = false));
                    builder.AddAttribute(124, "b-90ijze57oo");
                    builder.OpenComponent<Icon>(125);
                    builder.AddComponentParameter(126, "Name", "close");
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(127, "\n                ");
                    builder.OpenElement(128, "div");
                    builder.AddAttribute(129, "class", "pm-mlist v-scroll");
                    builder.AddAttribute(130, "b-90ijze57oo");
                    // Unlike the card, the dialog lists all voters of every option, with no
                    // three-avatar limit.
                    foreach (var o in p.Options)
                    {
                        builder.OpenElement(131, "section");
                        builder.AddAttribute(132, "class", "pm-mopt");
                        builder.AddAttribute(133, "b-90ijze57oo");
                        builder.OpenElement(134, "div");
                        builder.AddAttribute(135, "class", "pm-mtitle");
                        builder.AddAttribute(136, "b-90ijze57oo");
                        builder.OpenElement(137, "span");
                        builder.AddAttribute(138, "b-90ijze57oo");
                        builder.AddContent(139, o.Text);
                        builder.CloseElement();
                        builder.OpenElement(140, "span");
                        builder.AddAttribute(141, "class", "pm-count");
                        builder.AddAttribute(142, "b-90ijze57oo");
                        builder.AddContent(143, VotesLabel(o.VoterIds.Count));
                        builder.CloseElement();
                        builder.CloseElement();
                        // Options with no votes get a placeholder line instead of an empty list.
                        if (o.VoterIds.Count == 0)
                        {
                            builder.AddMarkupContent(144, "<div class=\"pm-none\" b-90ijze57oo>Brak głosów</div>");
                        }
                        // Voters the chat service cannot resolve still get a row, just without an
                        // avatar.
                        foreach (var vid in o.VoterIds)
                        {
                            var u = this.Chat.GetUser(vid);
                            builder.OpenElement(145, "div");
                            builder.AddAttribute(146, "class", "pm-voter");
                            builder.AddAttribute(147, "b-90ijze57oo");
                            if (u is not null)
                            {
                                builder.OpenComponent<Avatar>(148);
                                builder.AddComponentParameter(149, "User", u);
                                builder.AddComponentParameter(150, "Size", 32);
                                builder.AddComponentParameter(151, "ShowPresence", false);
                                builder.CloseComponent();
                            }
                            builder.OpenElement(152, "span");
                            builder.AddAttribute(153, "b-90ijze57oo");
                            // The current user is shown as "Ty"; otherwise the display name is
                            // used, falling back to a generic label for unknown ids.
                            builder.AddContent(154, vid == me ? "Ty" : u?.DisplayName ?? "Nieznany użytkownik");
                            builder.CloseElement();
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
        }
    }
}
