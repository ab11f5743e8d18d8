/*
 * Renders the search panel for a query in three groups: chats whose title or group member names
 * match, active people who have no direct chat yet, and message hits loaded from the chat service.
 * The chat and people groups are recomputed from the service's in-memory lists on every render.
 * Message hits are loaded in Search, which OnParametersSet starts when the trimmed query changes
 * and is at least two characters long. Each new query cancels the previous token, so a stale
 * search stops at its next cancellation check. Changed events from the service trigger a rerender
 * until Dispose unsubscribes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Sytara.Shared;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

/// <summary>Globalne wyszukiwanie w szufladzie: najpierw czaty, potem ludzie (kontakty bez czatu), na końcu wiadomości po treści. Jeden rząd = awatar + tytuł z podświetleniem + podpis (stanowisko · dział albo fragment wiadomości).</summary>
public class GlobalSearch : ComponentBase, IDisposable
{
    /// <summary>
    /// Added as a bare attribute to most rendered elements so the component's isolated stylesheet
    /// matches them; the literal markup strings repeat the same value inline.
    /// </summary>
    const string Scope = "b-985ok452z9";

    [Inject] UiState Ui { get; set; } = default!;
    [Inject] IChatService Svc { get; set; } = default!;

    [Parameter, EditorRequired] public string Query { get; set; } = "";
    [Parameter] public EventCallback OnPicked { get; set; }

    /// <summary>
    /// Replaces the default empty-state text; it is set only when a search fails with a message
    /// containing one specific phrase.
    /// </summary>
    string? _hint;
    bool _loading;
    CancellationTokenSource? _cts;
    /// <summary>
    /// The last trimmed query acted on, so parameter sets that arrive with the same text do not
    /// restart the search.
    /// </summary>
    string _lastQ = "";
    List<SearchHit> _hits = [];

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "gs");
        b.AddAttribute(2, Scope);

        // ChatHits and Contacts are recomputed on every access, so one render evaluates each of
        // them several times.
        if (ChatHits.Count > 0)
        {
            b.AddMarkupContent(3, "<div class=\"v-section-label gs-label\" b-985ok452z9>Czaty</div>");
            foreach (var chat in ChatHits)
            {
                b.OpenComponent<ChatListItem>(4);
                b.AddComponentParameter(5, "Chat", chat);
                b.AddComponentParameter(6, "Highlight", Q);
                // Keying by chat id keeps each ChatListItem tied to its chat when the match order
                // changes between renders.
                b.SetKey(chat.Id);
                b.CloseComponent();
            }
        }

        if (Contacts.Count > 0)
        {
            b.AddMarkupContent(7, "<div class=\"v-section-label gs-label\" b-985ok452z9>Kontakty</div>");
            foreach (var u in Contacts)
            {
                b.OpenElement(8, "button");
                b.AddAttribute(9, "class", "gs-row");
                // Each foreach iteration has its own u, so every button opens the contact of its
                // own row.
                b.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenContact(u)));
                b.AddAttribute(11, Scope);
                b.OpenComponent<Avatar>(12);
                b.AddComponentParameter(13, "User", u);
                b.AddComponentParameter(14, "Size", 44);
                b.AddComponentParameter(15, "ShowPresence", true);
                b.CloseComponent();
                b.AddMarkupContent(16, " ");
                b.OpenElement(17, "span");
                b.AddAttribute(18, "class", "gs-main");
                b.AddAttribute(19, Scope);
                b.OpenElement(20, "span");
                b.AddAttribute(21, "class", "gs-title");
                b.AddAttribute(22, Scope);
                b.AddContent(23, Hl(u.DisplayName));
                b.CloseElement();
                b.AddMarkupContent(24, " ");
                b.OpenElement(25, "span");
                b.AddAttribute(26, "class", "gs-sub");
                b.AddAttribute(27, Scope);
                // Empty parts are dropped before joining; "Engineer" with a null department gives
                // "Engineer", and two empty parts give an empty subtitle.
                b.AddContent(28, string.Join(" · ", new[] { u.JobTitle, u.Department }.Where(s => !string.IsNullOrEmpty(s))));
                b.CloseElement();
                b.CloseElement();
                b.CloseElement();
            }
        }

        // Skeleton rows appear only when nothing is shown yet; since _hits is not cleared when a
        // new search starts, earlier results stay visible while it runs.
        if (_loading && _hits.Count == 0)
        {
            b.AddMarkupContent(29, "<div class=\"v-section-label gs-label\" b-985ok452z9>Wiadomości</div>");
            for (var n = 0; n < 3; n++)
                b.AddMarkupContent(30, "<div class=\"gs-skel\" b-985ok452z9><i class=\"a\" b-985ok452z9></i><span b-985ok452z9><i class=\"b\" b-985ok452z9></i><i class=\"c\" b-985ok452z9></i></span></div>");
        }
        else if (_hits.Count > 0)
        {
            b.OpenElement(31, "div");
            b.AddAttribute(32, "class", "v-section-label gs-label");
            b.AddAttribute(33, Scope);
            b.AddMarkupContent(34, "Wiadomości · ");
            // The count covers every hit, including any that the loop below skips because its chat
            // is unknown.
            b.AddContent(35, _hits.Count);
            b.CloseElement();
            foreach (var h in _hits)
            {
                var chat = Svc.GetChat(h.ChatId);
                if (chat is null) continue;
                var sender = h.SenderId == null ? null : Svc.GetUser(h.SenderId);

                b.OpenElement(36, "button");
                b.AddAttribute(37, "class", "gs-row");
                b.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenHit(h)));
                b.AddAttribute(39, Scope);
                b.SetKey(h.MessageId);
                b.OpenComponent<Avatar>(40);
                b.AddComponentParameter(41, "Chat", chat);
                b.AddComponentParameter(42, "Size", 44);
                b.CloseComponent();
                b.AddMarkupContent(43, " ");
                b.OpenElement(44, "span");
                b.AddAttribute(45, "class", "gs-main");
                b.AddAttribute(46, Scope);
                b.OpenElement(47, "span");
                b.AddAttribute(48, "class", "gs-top");
                b.AddAttribute(49, Scope);
                b.OpenElement(50, "span");
                b.AddAttribute(51, "class", "gs-title");
                b.AddAttribute(52, Scope);
                b.AddContent(53, chat.Title);
                b.CloseElement();
                b.OpenElement(54, "span");
                b.AddAttribute(55, "class", "gs-time");
                b.AddAttribute(56, Scope);
                b.AddContent(57, Format.ChatTime(h.SentAt));
                b.CloseElement();
                b.CloseElement();
                b.AddMarkupContent(58, " ");
                b.OpenElement(59, "span");
                b.AddAttribute(60, "class", "gs-snip");
                b.AddAttribute(61, Scope);
                // The sender prefix appears only in non-direct chats with a known sender: the
                // current user is shown as "Ty" and others by the first word of their name, so
                // "Anna Nowak" becomes "Anna".
                if (sender is not null && chat.Kind != ChatKind.Direct)
                {
                    b.OpenElement(62, "b");
                    b.AddAttribute(63, Scope);
                    b.AddContent(64, sender.Id == Svc.CurrentUser?.Id ? "Ty" : sender.DisplayName.Split(' ')[0]);
                    b.AddContent(65, ": ");
                    b.CloseElement();
                }
                b.AddContent(66, Hl(h.Snippet));
                b.CloseElement();
                b.CloseElement();
                b.CloseElement();
            }
        }

        // Shown only after loading ends; a query under two characters never loads, so it reaches
        // this directly when no chat or person matches.
        if (!_loading && ChatHits.Count == 0 && Contacts.Count == 0 && _hits.Count == 0)
        {
            b.OpenElement(67, "div");
            b.AddAttribute(68, "class", "v-empty");
            b.AddAttribute(69, Scope);
            b.OpenComponent<Icon>(70);
            b.AddComponentParameter(71, "Name", "search");
            b.AddComponentParameter(72, "Size", 36);
            b.CloseComponent();
            b.OpenElement(73, "p");
            b.AddAttribute(74, Scope);
            b.AddContent(75, _hint ?? "Brak wyników dla „" + Q + "”");
            b.CloseElement();
            b.CloseElement();
        }

        b.CloseElement();
    }

    string Q => Query.Trim();

    /// <summary>
    /// Titles that start with Q sort first, because descending order on a bool puts true before
    /// false; the sort is stable, so the service order is kept otherwise, and at most 12 chats are
    /// kept.
    /// </summary>
    IReadOnlyList<Chat> ChatHits => Svc.Chats
        .Where(c => c.Title.Contains(Q, StringComparison.OrdinalIgnoreCase)
                 || (c.Kind != ChatKind.Direct && c.MemberIds.Any(id => Svc.GetUser(id)?.DisplayName.Contains(Q, StringComparison.OrdinalIgnoreCase) == true)))
        .OrderByDescending(c => c.Title.StartsWith(Q, StringComparison.OrdinalIgnoreCase))
        .Take(12)
        .ToList();

    // ludzie: dopasowani po nazwie/dziale/stanowisku, bez bieżącego użytkownika; kto już ma czat
    // bezpośredni – jest wśród czatów; kto jest deaktywowany – nie pasuje w ogóle
    IReadOnlyList<SytaraUser> Contacts => Svc.Users
        .Where(u => u.Id != Svc.CurrentUser?.Id && u.IsActive
                 && !Svc.Chats.Any(c => c.Kind == ChatKind.Direct && c.PeerId == u.Id)
                 && (u.DisplayName.Contains(Q, StringComparison.OrdinalIgnoreCase)
                     || (u.Department?.Contains(Q, StringComparison.OrdinalIgnoreCase) ?? false)
                     || (u.JobTitle?.Contains(Q, StringComparison.OrdinalIgnoreCase) ?? false)))
        .Take(10)
        .ToList();

    /// <summary>
    /// Refresh goes through InvokeAsync because the event may be raised outside the renderer's
    /// synchronization context.
    /// </summary>
    protected override void OnInitialized() => Svc.Changed += Refresh;

    void Refresh() => InvokeAsync(StateHasChanged);

    protected override void OnParametersSet()
    {
        // The comparison uses the trimmed text, so adding a trailing space does not restart the
        // search.
        if (Q == _lastQ) return;
        _lastQ = Q;
        _cts?.Cancel();
        // With fewer than two characters, e.g. "a", the old hits are cleared and no message search
        // runs.
        if (Q.Length < 2) { _hits = []; _loading = false; return; }
        // The local copy lets Search keep this token even after a later query replaces _cts.
        var cts = _cts = new CancellationTokenSource();
        _loading = true;
        _ = Search(Q, cts.Token);
    }

    async Task Search(string q, CancellationToken ct)
    {
        try
        {
            // If cancelled during the delay, this throws TaskCanceledException, which is caught
            // below, leaving _loading to the newer search.
            await Task.Delay(280, ct);   // debounce: nie wysyłam zapytania przy każdej literze
            _hint = null;
            // The token is not passed to this call, so cancellation is checked again once it
            // returns.
            var hits = await Svc.SearchMessagesAsync(q, take: 60);
            if (ct.IsCancellationRequested) return;
            // This fallback scans every loaded message except deleted and system ones, newest
            // first, up to 60, and uses the full text as the snippet.
            if (hits.Count == 0)
            {
                // serwer nic nie znalazł – przeszukuję wiadomości już wczytane lokalnie
                hits = Svc.Chats
                    .SelectMany(c => Svc.GetMessages(c.Id))
                    .Where(m => !m.Deleted && m.Kind != MessageKind.System && m.Text.Contains(q, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(m => m.SentAt)
                    .Take(60)
                    .Select(m => new SearchHit { ChatId = m.ChatId, MessageId = m.Id, SentAt = m.SentAt, SenderId = m.SenderId, Snippet = m.Text })
                    .ToList();
            }
            _hits = hits.ToList();
        }
        catch (TaskCanceledException) { return; }
        catch (Exception ex)
        {
            _hits = [];
            // Any other failure clears the hint, so the generic no-results text is shown.
            _hint = ex.Message.Contains("Zbyt ogólne") ? "Zbyt ogólne zapytanie – doprecyzuj, np. dodaj drugie słowo." : null;
        }
        _loading = false;
        // Search finishes outside the normal render cycle, so the rerender is requested through
        // InvokeAsync.
        await InvokeAsync(StateHasChanged);
    }

    async Task OpenContact(SytaraUser u)
    {
        var chat = Svc.OpenDirect(u.Id);
        Ui.OpenChat(chat.Id);
        // In both click handlers, OnPicked is raised only after the chat has been opened through
        // UiState.
        await OnPicked.InvokeAsync();
    }

    async Task OpenHit(SearchHit h)
    {
        ChatNav.JumpTo(h.ChatId, h.MessageId);
        Ui.OpenChat(h.ChatId);
        await OnPicked.InvokeAsync();
    }

    /// <summary>
    /// Wraps each case-insensitive occurrence of Q in a mark element while keeping the text's own
    /// casing; "Anna Nowak" with Q "NOW" renders "Anna ", then "Now" marked, then "ak".
    /// </summary>
    RenderFragment Hl(string text) => b =>
    {
        var q = Q;
        // Without this guard, IndexOf with an empty query would match at the same index every time
        // and the loop would never end.
        if (q.Length == 0) { b.AddContent(0, text); return; }
        var i = 0;
        while (true)
        {
            var at = text.IndexOf(q, i, StringComparison.OrdinalIgnoreCase);
            if (at < 0) { b.AddContent(1, text[i..]); return; }
            b.AddContent(2, text[i..at]);
            b.OpenElement(3, "mark"); b.AddContent(4, text.Substring(at, q.Length)); b.CloseElement();
            // Searching resumes after the whole match, so matches never overlap; "aaa" with "aa"
            // gives one marked "aa" and then "a".
            i = at + q.Length;
        }
    };

    public void Dispose()
    {
        // Cancelling lets a pending search stop at its next check, and unsubscribing stops Changed
        // from reaching this disposed component.
        _cts?.Cancel();
        Svc.Changed -= Refresh;
    }
}
