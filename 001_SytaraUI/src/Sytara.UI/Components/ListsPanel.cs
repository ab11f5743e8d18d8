/*
 * Shows the user's chat lists in one of two modes, chosen by UiState.ListsViewId. With no list
 * open, it renders every list in the order UiState gives, each with a color dot, a name and a chat
 * count. With a list open, it renders that list's chats as ChatListItem rows. Header buttons go
 * back, create, manage or edit, and local flags open ListsManageDialog or ListsEditor as overlays.
 * The panel re-renders on changes from both the chat service and UiState, and unsubscribes when
 * disposed.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Sytara.Shared;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

/// <summary>Sekcja „Listy”: własne listy czatów; otwarta lista (<see cref="UiState.ListsViewId"/>) pokazuje swoje rozmowy.</summary>
public class ListsPanel : ComponentBase, IDisposable
{
    [Inject] private UiState Ui { get; set; } = default!;
    [Inject] private IChatService Chat { get; set; } = default!;

    /// <summary>
    /// _manage shows the manage dialog and _editor shows the editor. _editId is the list being
    /// edited, where null means a new list.
    /// </summary>
    private bool _manage, _editor;
    private string? _editId;

    /// <summary>
    /// If the stored id no longer matches any list, this yields null and the panel falls back to
    /// the overview of all lists.
    /// </summary>
    private ChatFolder? Opened => Chat.Lists.FirstOrDefault(l => l.Id == Ui.ListsViewId);

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        var open = Opened;
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "lp");

        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "v-panel-header lp-head");
        if (open is not null) IconButton(b, 4, "back", "Wszystkie listy", () => Show(null));
        b.OpenElement(5, "h1");
        b.AddContent(6, open is null ? "Listy" : (open.Emoji is null ? "" : open.Emoji + " ") + open.Name);
        b.CloseElement();
        if (open is null)
        {
            IconButton(b, 7, "plus", "Nowa lista", () => Edit(null));
            IconButton(b, 8, "settings", "Zarządzaj listami", () => _manage = true);
        }
        else IconButton(b, 9, "edit", "Edytuj listę", () => Edit(open.Id));
        b.CloseElement();

        b.OpenElement(10, "div");
        b.AddAttribute(11, "class", "v-scroll lp-list");
        if (open is null)
        {
            var lists = Ui.OrderLists(Chat.Lists);
            foreach (var l in lists)
            {
                b.OpenElement(12, "button");
                // Keying by list id keeps each button tied to its list when lists are reordered,
                // added or removed.
                b.SetKey(l.Id);
                b.AddAttribute(13, "class", "lp-item");
                b.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Show(l.Id)));
                b.OpenElement(15, "span");
                b.AddAttribute(16, "class", "lp-dot");
                b.AddAttribute(17, "style", "background:" + ListsEditor.ColorOf(l));
                b.CloseElement();
                b.OpenElement(18, "strong");
                b.AddContent(19, (l.Emoji is null ? "" : l.Emoji + " ") + l.Name);
                b.CloseElement();
                b.OpenElement(20, "small");
                b.AddContent(21, ListsManageDialog.CountText(l.ChatIds.Count));
                b.CloseElement();
                b.CloseElement();
            }
            if (lists.Count == 0) Empty(b, 22, "Brak list. Utwórz listę, aby grupować rozmowy.");
        }
        else
        {
            // Chats appear in the order of Chat.Chats, not the order of ChatIds. Ids with no
            // matching chat produce no row, so the count shown in the overview can be larger than
            // the number of rows here.
            var chats = Chat.Chats.Where(c => open.ChatIds.Contains(c.Id)).ToList();
            foreach (var c in chats)
            {
                b.OpenComponent<ChatListItem>(23);
                b.AddComponentParameter(24, "Chat", c);
                b.SetKey(c.Id);
                b.CloseComponent();
            }
            if (chats.Count == 0) Empty(b, 25, "Ta lista jest pusta.");
        }
        b.CloseElement();

        if (_manage)
        {
            b.OpenComponent<ListsManageDialog>(26);
            b.AddComponentParameter(27, "OnClose", EventCallback.Factory.Create(this, () => _manage = false));
            b.CloseComponent();
        }
        if (_editor)
        {
            b.OpenComponent<ListsEditor>(28);
            b.AddComponentParameter(29, "ListId", _editId);
            // The editor reports the saved list id, or null; EditorClosed decides what happens
            // next.
            b.AddComponentParameter(30, "OnClose", EventCallback.Factory.Create<string?>(this, EditorClosed));
            b.CloseComponent();
        }
        b.CloseElement();
    }

    /// <summary>
    /// The region gives the helper its own sequence numbers starting at 0, so calling it from
    /// several places in BuildRenderTree causes no clashes. Only seq places the region within the
    /// parent.
    /// </summary>
    private void IconButton(RenderTreeBuilder b, int seq, string icon, string label, Action onClick)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "button");
        b.AddAttribute(1, "class", "v-icon-btn");
        b.AddAttribute(2, "title", label);
        b.AddAttribute(3, "aria-label", label);
        b.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        b.OpenComponent<Icon>(5);
        b.AddComponentParameter(6, "Name", icon);
        b.AddComponentParameter(7, "Size", 22);
        b.CloseComponent();
        b.CloseElement();
        b.CloseRegion();
    }

    private static void Empty(RenderTreeBuilder b, int seq, string text)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "v-empty");
        b.OpenComponent<Icon>(2);
        b.AddComponentParameter(3, "Name", "folder");
        b.AddComponentParameter(4, "Size", 40);
        b.CloseComponent();
        b.OpenElement(5, "p");
        b.AddContent(6, text);
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Writing the id to UiState and notifying makes every UiState listener re-render, including
    /// this panel through its Changed handler.
    /// </summary>
    private void Show(string? id) { Ui.ListsViewId = id; Ui.Notify(); }
    private void Edit(string? id) { _editId = id; _editor = true; }

    /// <summary>
    /// Closing with an id, for example after saving a new list, opens that list. Closing with null
    /// only hides the editor.
    /// </summary>
    private void EditorClosed(string? id)
    {
        _editor = false;
        if (id is not null) Show(id);
    }

    /// <summary>
    /// OnChanged passes StateHasChanged through InvokeAsync, so events raised off the render thread
    /// still re-render safely.
    /// </summary>
    protected override void OnInitialized() { Chat.Changed += OnChanged; Ui.Changed += OnChanged; }
    private void OnChanged() => InvokeAsync(StateHasChanged);
    public void Dispose() { Chat.Changed -= OnChanged; Ui.Changed -= OnChanged; }
}
