/*
 * Shows a button and menu that put the chat named by ChatId into lists held by the injected chat
 * service, or create a new list from a typed name. Membership is read afresh from Svc.Lists on
 * each use, and each change sends the chat's complete set of list ids back to the service.
 */
namespace Sytara.UI.Components;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Sytara.Shared;
using Sytara.UI.Services;

/// <summary>Przycisk w pasku czatu otwierający menu, którym czat przydziela się do list
/// (&quot;Projekt Alfa&quot;…).</summary>
public partial class ChatLabelsMenu : ComponentBase
{
    [Parameter, EditorRequired] public string ChatId { get; set; } = "";
    [Inject] private IChatService Svc { get; set; } = default!;

    private bool _open, _adding, _manage;
    private string _name = "";
    private ElementReference _input;

    /// <summary>Listy, do których należy czat — kolory kropki na przycisku i w wierszu.</summary>
    private List<ChatFolder> ListsOfChat => Svc.Lists.Where(l => l.ChatIds.Contains(ChatId)).ToList();

    /// <summary>
    /// Polish plural, e.g. 22 gives "22 czaty", 12 and 0 give "czatów".
    /// </summary>
    private static string Count(int n) => n switch
    {
        1 => "1 czat",
        var k when k % 10 is >= 2 and <= 4 && k % 100 is < 12 or > 14 => $"{k} czaty",
        var k => $"{k} czatów",
    };

    private void Toggle() { _open = !_open; _adding = false; _name = ""; }

    /// <summary>
    /// Adding an existing id or removing a missing one leaves the set unchanged.
    /// </summary>
    private Task Set(string listId, bool on)
    {
        var ids = ListsOfChat.Select(l => l.Id).ToHashSet();
        if (on) ids.Add(listId); else ids.Remove(listId);
        return Svc.SetChatListsAsync(ChatId, [.. ids]);
    }

    private async Task StartAdd()
    {
        _adding = true;
        StateHasChanged();
        // Yields so the input is rendered before focusing; focus failures are ignored.
        await Task.Yield();                      // po rysunku pola
        try { await _input.FocusAsync(); } catch { }
    }

    private async Task NewKey(KeyboardEventArgs e)
    {
        if (e.Key == "Enter") await Create();
        else if (e.Key == "Escape") { _adding = false; _name = ""; }
    }

    private async Task Create()
    {
        var name = _name.Trim();
        if (name.Length == 0) return;
        _name = ""; _adding = false;
        var l = await Svc.CreateListAsync(name, null, [ChatId]);   // nowa i zaraz z tym czatem
        // If the returned list lacks this chat, it is added afterwards.
        if (l != null && !l.ChatIds.Contains(ChatId)) await Set(l.Id, true);
    }
}
