/*
 * Holds the poll component's injected chat service, its parameters and the flag for the voters
 * dialog, a Polish vote-count label, and the handlers that turn a click into a full replacement
 * selection sent to the chat service.
 */
using Microsoft.AspNetCore.Components;
using Sytara.Shared;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

public partial class PollMessage
{
    [Inject] private IChatService Chat { get; set; } = default!;
    [Parameter, EditorRequired] public Message Message { get; set; } = default!;
    [Parameter] public bool Outgoing { get; set; }

    private bool _show;

    /// <summary>
    /// Picks the Polish plural form: a last digit of 2–4 takes "głosy" unless the last two digits
    /// are 12–14, so 22 gives "22 głosy" while 12 and 25 give "głosów".
    /// </summary>
    private static string VotesLabel(int n) => n switch
    {
        0 => "Brak głosów",
        1 => "1 głos",
        _ => n % 10 is >= 2 and <= 4 && (n % 100 < 12 || n % 100 > 14) ? $"{n} głosy" : $"{n} głosów",
    };

    // Toggle an option. Single-answer: replaces the previous choice; re-clicking your
    // own sends an empty selection.
    private Task Vote(Poll p, string optionId)
    {
        if (p.Closed) return Task.CompletedTask;
        var me = Chat.CurrentUser?.Id ?? "";
        var mine = p.Options.Where(o => o.VoterIds.Contains(me)).Select(o => o.Id).ToList();
        List<string> selection = p.MultipleAnswers
            ? (mine.Contains(optionId) ? mine.Where(x => x != optionId).ToList() : mine.Append(optionId).ToList())
            : (mine.Contains(optionId) ? [] : [optionId]);
        return Chat.VotePollAsync(Message.ChatId, Message.Id, selection);
    }

    private Task Close() => Chat.ClosePollAsync(Message.ChatId, Message.Id);
}
