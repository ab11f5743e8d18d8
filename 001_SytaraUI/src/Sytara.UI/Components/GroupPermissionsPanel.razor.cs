/*
 * Renders a modal for a group's member and admin permissions, in one of two modes picked by
 * whether ChatId is set. With a chat, the toggles start from the chat's stored permissions and
 * each change is saved through IChatService at once. The service's Changed event then re-reads
 * that state and refreshes the join-request queue. Without a chat, the component edits a private
 * copy of Value and reports every change through ValueChanged. Link and request actions call the
 * service and report their outcome in a status toast held in _msg, and the handler subscribed in
 * OnInitializedAsync is removed again in Dispose.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Sytara.Shared;
using Sytara.Shared.Contracts;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

/// <summary>Panel <b>Uprawnienia grupy</b> – okno modalne.
///
/// Tryb <b>grupowy</b> (<see cref="ChatId"/>): lokalny stan bierze z czatu
/// i odświeża go przy każdej zmianie, a przełączenie zapisuje się od razu
/// przez <c>SetGroupPermissionsAsync</c>. Tryb <b>formatki</b> (tworzenie
/// grupy): brak <c>ChatId</c>, stan jest formularzowy i wraca przez
/// <see cref="ValueChanged"/>. Link zaproszenia i kolejka próśb dotyczą tylko
/// czatu istniejącego.</summary>
public class GroupPermissionsPanel : ComponentBase, IDisposable
{
    [Parameter] public string?                                  ChatId        { get; set; }
    [Parameter] public GroupPermissions?                        Value         { get; set; }
    [Parameter] public EventCallback<GroupPermissions>          ValueChanged  { get; set; }
    [Parameter] public EventCallback                            OnClose       { get; set; }

    [Inject] private IJSRuntime         Js   { get; set; } = default!;
    [Inject] private NavigationManager  Nav  { get; set; } = default!;
    [Inject] private IChatService       Chat { get; set; } = default!;

    /// <summary>
    /// Scope attribute added to every element the builder opens. Markup strings below write the
    /// same attribute inline because raw markup content gets no attributes from the builder.
    /// </summary>
    const string Scope = "b-tlkfhlz7bp";

    /// <summary>
    /// Working copy shown by the toggles. In chat mode it is overwritten from the chat on every
    /// Changed event and after a failed save, so local edits last only until the service reports
    /// back.
    /// </summary>
    GroupPermissions _perms = new();
    /// <summary>
    /// Pending join requests, loaded only for an existing chat whose current user can manage it;
    /// otherwise the list stays empty.
    /// </summary>
    List<JoinRequestInfo> _requests = [];

    /// <summary>
    /// Looked up on each access rather than cached, so every render and refresh sees the service's
    /// current chat object. It is null in form mode or when the service has no such chat.
    /// </summary>
    Chat? ChatObj      => ChatId is null ? null : Chat.GetChat(ChatId);
    /// <summary>Admin czatu albo tworzenie grupy (brak <c>ChatId</c>).</summary>
    bool CanManage     => ChatId is null || Chat.IsChatAdmin(ChatId);
    /// <summary>Link zaproszenia: wymaga roli z prawem zapraszania; admin zawsze,
    /// a członek – gdy czat na to pozwala (MembersCanInviteLink).</summary>
    bool CanLink       => RolePermissions.CanInvite(Chat.CurrentUser?.Role ?? UserRole.User)
        && (CanManage || ChatObj is { Kind: not ChatKind.Direct } c && c.MembersCanInviteLink);

    protected override async Task OnInitializedAsync()
    {
        // Subscribing before the awaited fetch means changes that arrive during that fetch still
        // trigger Refresh.
        Chat.Changed += Refresh;
        // Form mode clones Value, or a fresh default, so toggling never mutates the instance the
        // parent passed in; changes reach the parent only through ValueChanged.
        _perms = ChatObj is { } c ? GroupPermissions.From(c) : Clone(Value ?? new());
        if (ChatId is not null && CanManage)
        {
            _requests = (await Chat.GetJoinRequestsAsync(ChatId)).ToList();
        }
    }

    /// <summary>
    /// Handles the service's Changed event, which may fire outside the renderer's context, so the
    /// work is marshalled through InvokeAsync and the returned task is discarded.
    /// </summary>
    void Refresh() => _ = InvokeAsync(async () =>
    {
        if (ChatObj is { } c) _perms = GroupPermissions.From(c);
        // Requests are refetched only when the service's pending count differs from the local list
        // length. For example, 2 local against 3 pending triggers a fetch, while equal counts keep
        // the current list.
        if (ChatId is not null && CanManage && Chat.PendingJoinRequests(ChatId) != _requests.Count)
        {
            _requests = (await Chat.GetJoinRequestsAsync(ChatId)).ToList();
        }
        StateHasChanged();
    });

    /// <summary>
    /// Removes the handler added in OnInitializedAsync so the service stops calling Refresh on a
    /// disposed component.
    /// </summary>
    public void Dispose() => Chat.Changed -= Refresh;

    Task Close() => OnClose.InvokeAsync();

    /// <summary>
    /// Copies each of the five flags into a new instance, so the object handed to ValueChanged and
    /// the working copy never share state.
    /// </summary>
    static GroupPermissions Clone(GroupPermissions p) => new()
    {
        MembersCanEditSettings = p.MembersCanEditSettings,
        MembersCanSend         = p.MembersCanSend,
        MembersCanAddOthers    = p.MembersCanAddOthers,
        MembersCanInviteLink   = p.MembersCanInviteLink,
        ApproveNewMembers      = p.ApproveNewMembers,
    };

    /// <summary>
    /// Emits an Icon component using three sequence numbers, seq through seq+2. Callers leave that
    /// gap: a call at 19 uses 19 to 21, and the header text follows at 23.
    /// </summary>
    static void AddIcon(RenderTreeBuilder b, int seq, string name, int size)
    {
        b.OpenComponent<Icon>(seq);
        b.AddComponentParameter(seq + 1, "Name", name);
        b.AddComponentParameter(seq + 2, "Size", size);
        b.CloseComponent();
    }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "v-modal-backdrop");
        // Clicking the backdrop closes the panel. The dialog below stops click propagation so that
        // clicks inside it never reach this handler.
        b.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        b.AddAttribute(3, Scope);

        b.OpenElement(4, "div");
        b.AddAttribute(5, "class", "v-modal gp");
        b.AddAttribute(6, "role", "dialog");
        b.AddAttribute(7, "aria-label", "Uprawnienia grupy");
        b.AddEventStopPropagationAttribute(8, "onclick", true);
        b.AddAttribute(9, Scope);

        b.OpenElement(10, "header");
        b.AddAttribute(11, "class", "gp-head");
        b.AddAttribute(12, Scope);
        b.OpenElement(13, "button");
        b.AddAttribute(14, "class", "v-icon-btn");
        b.AddAttribute(15, "title", "Zamknij");
        b.AddAttribute(16, "aria-label", "Zamknij");
        b.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        b.AddAttribute(18, Scope);
        AddIcon(b, 19, "close", 20);
        b.CloseElement();
        b.AddMarkupContent(23, "<h3 b-tlkfhlz7bp>Uprawnienia grupy</h3>");
        b.CloseElement();

        b.OpenElement(25, "div");
        b.AddAttribute(26, "class", "gp-body v-scroll");
        b.AddAttribute(27, Scope);

        // Non-admins of an existing chat see this note and locked toggles; in form mode CanManage
        // is always true.
        if (!CanManage)
            b.AddMarkupContent(28, "<p class=\"gp-note\" b-tlkfhlz7bp>Uprawnienia grupy zmieniają tylko administratorzy.</p>");

        b.AddMarkupContent(29, "<div class=\"gp-label\" b-tlkfhlz7bp>Uprawnienia członków</div>");
        b.AddMarkupContent(30, "<div class=\"gp-sub\" b-tlkfhlz7bp>Członkowie mogą:</div>");
        // Each toggle is its own RenderFragment, so its internal sequence numbers live in a
        // separate region and repeat safely across all five toggles.
        b.AddContent(31, Toggle("Edytuj ustawienia grupy",
            "Nazwa, ikona, opis, czas znikających wiadomości oraz przypinanie wiadomości.",
            _perms.MembersCanEditSettings, v => _perms.MembersCanEditSettings = v));
        b.AddContent(33, Toggle("Wysyłanie nowych wiadomości",
            "Wyłączone – wiadomości wysyłają tylko administratorzy (ogłoszenia).",
            _perms.MembersCanSend, v => _perms.MembersCanSend = v));
        b.AddContent(35, Toggle("Dodawanie innych członków", null,
            _perms.MembersCanAddOthers, v => _perms.MembersCanAddOthers = v));
        b.AddContent(37, Toggle("Zaproś za pomocą linku",
            "Członkowie mogą udostępniać link zaproszenia do grupy.",
            _perms.MembersCanInviteLink, v => _perms.MembersCanInviteLink = v));

        b.AddMarkupContent(39, "<div class=\"gp-label\" b-tlkfhlz7bp>Uprawnienia administratorów</div>");
        b.AddContent(40, Toggle("Zatwierdzanie nowych członków",
            "Gdy włączone, administratorzy muszą zatwierdzić osoby dołączające przez link.",
            _perms.ApproveNewMembers, v => _perms.ApproveNewMembers = v));

        // Hidden in form mode because there is no chat yet to create a link for.
        if (ChatId is not null && CanLink)
        {
            b.AddMarkupContent(41, "<div class=\"gp-label\" b-tlkfhlz7bp>Link zaproszenia</div>");
            // Before a link exists only the create button shows; once one exists, copy, reset and
            // revoke replace it.
            if (_link is null)
            {
                b.OpenElement(42, "button");
                b.AddAttribute(43, "class", "gp-row-btn");
                b.AddAttribute(44, "disabled", _busy);
                b.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateLink));
                b.AddAttribute(46, Scope);
                AddIcon(b, 47, "link", 18);
                b.AddMarkupContent(50, "<span b-tlkfhlz7bp>Utwórz link zaproszenia</span>");
                b.CloseElement();
            }
            else
            {
                b.OpenElement(51, "div");
                b.AddAttribute(52, "class", "gp-link");
                b.AddAttribute(53, Scope);
                AddIcon(b, 54, "link", 16);
                b.OpenElement(57, "span");
                b.AddAttribute(58, "class", "gp-link-url");
                b.AddAttribute(59, Scope);
                b.AddContent(60, _link);
                b.CloseElement();
                b.CloseElement();

                b.OpenElement(62, "div");
                b.AddAttribute(63, "class", "gp-link-actions");
                b.AddAttribute(64, Scope);

                b.OpenElement(65, "button");
                b.AddAttribute(66, "class", "v-btn v-btn-ghost");
                b.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Copy));
                b.AddAttribute(68, Scope);
                AddIcon(b, 69, "copy", 16);
                b.AddContent(72, " Kopiuj");
                b.CloseElement();

                b.OpenElement(74, "button");
                b.AddAttribute(75, "class", "v-btn v-btn-ghost");
                b.AddAttribute(76, "disabled", _busy);
                // Reset passes true to request a replacement token, while revoke below passes
                // false and clears the link when no token comes back.
                b.AddAttribute(77, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Revoke(true)));
                b.AddAttribute(78, Scope);
                b.AddContent(79, "Zresetuj");
                b.CloseElement();

                b.OpenElement(81, "button");
                b.AddAttribute(82, "class", "v-btn v-btn-ghost danger");
                b.AddAttribute(83, "disabled", _busy);
                b.AddAttribute(84, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Revoke(false)));
                b.AddAttribute(85, Scope);
                b.AddMarkupContent(86, "Unieważnij");
                b.CloseElement();

                b.CloseElement();
            }
        }

        // The queue stays visible while approval is on, and also when approval is off but requests
        // remain, so leftover requests can still be resolved.
        if (ChatId is not null && CanManage && (_perms.ApproveNewMembers || _requests.Count > 0))
        {
            b.OpenElement(87, "div");
            b.AddAttribute(88, "class", "gp-label");
            b.AddAttribute(89, Scope);
            b.AddMarkupContent(90, "Oczekujące prośby (");
            b.AddContent(91, _requests.Count);
            b.AddContent(92, ")");
            b.CloseElement();

            if (_requests.Count == 0)
                b.AddMarkupContent(93, "<div class=\"gp-sub\" b-tlkfhlz7bp>Brak oczekujących próśb.</div>");

            b.OpenElement(94, "ul");
            b.AddAttribute(95, "class", "gp-reqs");
            b.AddAttribute(96, Scope);
            foreach (var r in _requests)
            {
                var u = Chat.GetUser(r.UserId);
                b.OpenElement(97, "li");
                b.AddAttribute(98, "class", "gp-req");
                b.AddAttribute(99, Scope);
                // Keying rows by request id lets the diff drop the exact row that Resolve removed
                // instead of shifting the other rows.
                b.SetKey(r.Id);
                if (u is not null)
                {
                    b.OpenComponent<Avatar>(100);
                    b.AddComponentParameter(101, "User", u);
                    b.AddComponentParameter(102, "Size", 36);
                    b.CloseComponent();
                }

                b.OpenElement(103, "span");
                b.AddAttribute(104, "class", "gp-req-txt");
                b.AddAttribute(105, Scope);
                b.OpenElement(106, "span");
                b.AddAttribute(107, "class", "gp-req-name");
                b.AddAttribute(108, Scope);
                // Falls back to the raw user id when the service does not know the user; in that
                // case no avatar is rendered either.
                b.AddContent(109, u?.DisplayName ?? r.UserId);
                b.CloseElement();
                b.OpenElement(110, "small");
                b.AddAttribute(111, Scope);
                b.AddContent(112, r.At.ToLocalTime().ToString("dd.MM HH:mm"));
                b.CloseElement();
                b.CloseElement();

                b.OpenElement(114, "button");
                b.AddAttribute(115, "class", "v-icon-btn");
                b.AddAttribute(116, "title", "Odrzuć");
                b.AddAttribute(117, "aria-label", "Odrzuć");
                b.AddAttribute(118, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Resolve(r, false)));
                b.AddAttribute(119, Scope);
                AddIcon(b, 120, "close", 18);
                b.CloseElement();

                b.OpenElement(124, "button");
                b.AddAttribute(125, "class", "v-icon-btn gp-ok");
                b.AddAttribute(126, "title", "Zatwierdź");
                b.AddAttribute(127, "aria-label", "Zatwierdź");
                b.AddAttribute(128, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Resolve(r, true)));
                b.AddAttribute(129, Scope);
                AddIcon(b, 130, "check", 18);
                b.CloseElement();

                b.CloseElement();
            }
            b.CloseElement();
        }

        // Shows the last outcome message from a save, link or request action. It stays until
        // another action replaces it.
        if (_msg is not null)
        {
            b.OpenElement(133, "div");
            b.AddAttribute(134, "class", "gp-toast");
            b.AddAttribute(135, "role", "status");
            b.AddAttribute(136, Scope);
            b.AddContent(137, _msg);
            b.CloseElement();
        }

        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>Przełącznik w stylu klasycznym (<c>.switch</c>). Gdy użytkownik
    /// nie jest adminem, pole jest nieaktywne (członek widzi stan, nie zmienia).</summary>
    RenderFragment Toggle(string title, string? sub, bool on, Action<bool> set) => b =>
    {
        b.OpenElement(138, "label");
        // Non-managers get the locked class. The input itself is disabled below, both for
        // non-managers and while a save or link call is in flight.
        b.AddAttribute(139, "class", "gp-toggle " + (CanManage ? "" : "locked"));
        b.AddAttribute(140, Scope);
        b.OpenElement(141, "span");
        b.AddAttribute(142, "class", "gp-toggle-txt");
        b.AddAttribute(143, Scope);
        b.OpenElement(144, "span");
        b.AddAttribute(145, Scope);
        b.AddContent(146, title);
        b.CloseElement();
        if (sub is not null)
        {
            b.OpenElement(147, "small");
            b.AddAttribute(148, Scope);
            b.AddContent(149, sub);
            b.CloseElement();
        }
        b.CloseElement();
        b.OpenElement(151, "input");
        b.AddAttribute(152, "type", "checkbox");
        b.AddAttribute(153, "class", "switch");
        b.AddAttribute(154, "checked", on);
        b.AddAttribute(155, "disabled", !CanManage || _busy);
        // A checkbox change event carries a bool value, which is passed to Change together with
        // the setter for this flag.
        b.AddAttribute(156, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            (ChangeEventArgs e) => Change(set, (bool)e.Value!)));
        b.AddAttribute(157, Scope);
        b.CloseElement();
        b.CloseElement();
    };

    /// <summary>
    /// Applies the flag first. In form mode it then sends a clone to the parent; in chat mode it
    /// saves the whole set and treats a non-null result as an error message.
    /// </summary>
    async Task Change(Action<bool> set, bool v)
    {
        set(v);
        if (ChatId is null) { await ValueChanged.InvokeAsync(Clone(_perms)); return; }
        // Disables all toggles during the save, so a second change cannot start before the first
        // one finishes.
        _busy = true;
        _msg = await Chat.SetGroupPermissionsAsync(ChatId, _perms);
        _busy = false;
        // On failure the working copy is rebuilt from the chat, undoing the local flip, while the
        // returned message still shows as a toast.
        if (_msg is not null && ChatObj is { } c) _perms = GroupPermissions.From(c);
    }

    // -----------------------------------------------------------------
    // Link zaproszenia
    // -----------------------------------------------------------------

    // Bieżący link (token → pełny adres).
    string? _link;
    /// <summary>
    /// Set around awaited service calls and bound to the disabled state of the toggles and the link
    /// buttons.
    /// </summary>
    bool    _busy;
    string? _msg;

    /// <summary>Adres zaproszenia. Link niesie adres serwera, na którym jesteś
    /// zalogowany.</summary>
    string Url(string token)
    {
        // multi-org: link ma adres serwera czatu; gdy go brak, zostaje aktywny.
        var baseUrl = (Chat as MultiOrgChatService)?.ServiceForChat(ChatId)?.BaseUrl
                      ?? Chat.ServiceForAccount(null)?.BaseUrl;
        // The base address comes from the chat's own service when Chat is a MultiOrgChatService,
        // otherwise from the account-level service. It may be null and is passed to
        // PublicLinks.Join as it is, together with the navigation manager.
        return PublicLinks.Join(Nav, baseUrl, token);
    }

    async Task CreateLink()
    {
        _busy = true;
        var tok = await Chat.GetGroupInviteLinkAsync(ChatId!);
        _busy = false;
        // A null token means creation failed, so the message is shown and the create button stays
        // in place.
        if (tok is null) _msg = "Nie udało się utworzyć linku.";
        else _link = Url(tok);
    }

    async Task Revoke(bool renew)
    {
        _busy = true;
        var tok = await Chat.RevokeGroupInviteLinkAsync(ChatId!, renew);
        _busy = false;
        // A returned token replaces the shown address, while a null token clears _link and brings
        // the create button back.
        _link = tok is null ? null : Url(tok);
        // The message depends only on renew, not on whether a token came back.
        _msg = renew ? "Utworzono nowy link – poprzedni przestał działać." : "Link został unieważniony.";
    }

    async Task Copy()
    {
        // Writes the link through the browser clipboard API. Any exception from that call shows
        // the manual-copy hint instead.
        try { await Js.InvokeVoidAsync("navigator.clipboard.writeText", _link); _msg = "Skopiowano link."; }
        catch { _msg = "Nie udało się skopiować – zaznacz link ręcznie."; }
    }

    // -----------------------------------------------------------------
    // Kolejka próśb
    // -----------------------------------------------------------------

    async Task Resolve(JoinRequestInfo r, bool approve)
    {
        // The server call completes before the local list changes. Removing the item keeps the
        // local count in step with the pending count that Refresh compares against.
        await Chat.ResolveJoinRequestAsync(ChatId!, r.Id, approve);
        _requests.Remove(r);
        _msg = approve ? "Zatwierdzono." : "Odrzucono.";
    }
}
