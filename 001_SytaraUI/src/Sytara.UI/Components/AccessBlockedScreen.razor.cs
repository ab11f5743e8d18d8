/*
 * Shows a notice when an account's session has been blocked, or ended by an administrator, and
 * lets the user log out or dismiss it. The static Blocked method gathers the affected account and
 * service pairs, and the component renders only the first of them. When nobody is signed in it
 * renders a full-page dialog; otherwise it renders a closable banner. Both views call DismissBlock
 * on that pair's service. The component re-renders on Changed events from the chat service and the
 * account manager, subscribing in OnInitialized and unsubscribing in Dispose.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

/// Informacja o zablokowaniu / wylogowaniu konta (czyta <see cref="MultiOrgChatService.BlockedAccounts"/>
/// i <see cref="ApiChatService.BlockInfo"/>). Gdy nikt nie jest zalogowany — ekran na całą stronę;
/// w przeciwnym razie baner z możliwością zamknięcia.
public class AccessBlockedScreen : ComponentBase, IDisposable
{
    /// <summary>
    /// Listened to for account-list changes, and used to remove a non-primary account on logout.
    /// </summary>
    [Inject] private AccountManager Accounts { get; set; } = null!;
    /// <summary>
    /// Its type picks the lookup path in Blocked, and its IsSignedIn picks full screen or banner.
    /// </summary>
    [Inject] private IChatService Chat { get; set; } = null!;

    /// Para (konto, serwis) dla kont, których sesja została zablokowana / wylogowana — w trybie wielu
    /// połączeń zbiera to serwis wielu organizacji; inaczej sprawdzany jest bieżący serwis.
    public static IEnumerable<(OrgAccount Account, ApiChatService Svc)> Blocked(IChatService chat, AccountManager accounts) => chat switch
    {
        MultiOrgChatService multi => multi.BlockedAccounts,
        ApiChatService api when api.BlockInfo is not null => [(accounts.Primary, api)],
        _ => []
    };

    /// Czy wywołująca powinna zliczyć ten komunikat jako ekran robiący zasłonę (tryb pojedynczego konta) —
    /// tryb wielu połączeń pokazuje baner, więc nie zasłania.
    public static bool ShowsFullScreen(IChatService chat, AccountManager accounts) =>
        !chat.IsSignedIn && Blocked(chat, accounts).Any();

    /// <summary>
    /// Sequence numbers are fixed constants so Blazor can diff renders. The full-screen branch uses
    /// 0–49 and the banner uses 50–76, so the two layouts never share a number.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // When nothing is blocked, FirstOrDefault returns a default tuple whose svc is null, and
        // nothing is rendered.
        var (account, svc) = Blocked(Chat, Accounts).FirstOrDefault();
        if (svc is null)
            return;

        // Relies on every pair from Blocked having a non-null BlockInfo; the single-service path
        // in Blocked only yields one when BlockInfo is set.
        var info = svc.BlockInfo!;
        // The org name in the block info wins, and the account's own name is the fallback.
        string orgName = info.OrgName ?? account.OrgName;

        // No session is active, so the notice covers the whole page as an alertdialog; this
        // matches ShowsFullScreen.
        if (!Chat.IsSignedIn)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "abs-screen");
            builder.AddAttribute(2, "role", "alertdialog");
            builder.AddAttribute(3, "aria-labelledby", "abs-title");

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "abs-card v-card");

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "abs-org");
            builder.OpenComponent<OrgBadge>(8);
            builder.AddComponentParameter(9, "Account", account);
            builder.CloseComponent();
            builder.OpenElement(10, "span");
            builder.AddContent(11, orgName);
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(12, "\n");
            builder.OpenElement(13, "span");
            // Gives "abs-ico blocked" for a block and "abs-ico " for a logout, so only blocks get
            // the extra styling.
            builder.AddAttribute(14, "class", "abs-ico " + (info.IsBlocked ? "blocked" : ""));
            builder.OpenComponent<Icon>(15);
            builder.AddComponentParameter(16, "Name", "lock");
            builder.AddComponentParameter(17, "Size", 34);
            builder.CloseComponent();
            builder.CloseElement();

            builder.AddMarkupContent(18, "\n");
            builder.OpenElement(19, "h1");
            builder.AddAttribute(20, "id", "abs-title");
            // IsBlocked separates an account block from an administrator-ended session, and it
            // drives the title, message, icon class and buttons.
            builder.AddContent(21, info.IsBlocked ? "Dostęp zablokowany" : "Wylogowano z tego urządzenia");
            builder.CloseElement();

            builder.AddMarkupContent(22, "\n");
            builder.OpenElement(23, "p");
            builder.AddAttribute(24, "class", "abs-msg");
            // A message from the block info replaces both built-in texts.
            builder.AddContent(25, info.Message ?? (info.IsBlocked
                ? $"Twoje konto w organizacji {orgName} zostało zablokowane."
                : "Administrator zakończył Twoją sesję w SYTARA na tym urządzeniu."));
            builder.CloseElement();

            builder.AddMarkupContent(26, "\n");
            // Example: Contact "IT desk" renders "Skontaktuj się z administratorem: IT desk" with
            // the contact in bold; with no contact the sentence just ends with a period.
            bool hasContact = !string.IsNullOrWhiteSpace(info.Contact);
            builder.OpenElement(27, "p");
            builder.AddAttribute(28, "class", "abs-contact");
            builder.OpenComponent<Icon>(29);
            builder.AddComponentParameter(30, "Name", "shield");
            builder.AddComponentParameter(31, "Size", 16);
            builder.CloseComponent();
            builder.AddMarkupContent(32, " Skontaktuj się z administratorem");
            builder.AddContent(33, hasContact ? ": " : ".");
            if (hasContact)
            {
                builder.OpenElement(34, "b");
                builder.AddContent(35, info.Contact);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.AddMarkupContent(36, "\n");
            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "abs-actions");

            builder.OpenElement(39, "button");
            builder.AddAttribute(40, "class", "v-btn v-btn-ghost");
            // The lambda captures the account and service from this render, so Logout acts on the
            // pair that was shown.
            builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Logout(account, svc)));
            builder.OpenComponent<Icon>(42);
            builder.AddComponentParameter(43, "Name", "logout");
            builder.AddComponentParameter(44, "Size", 18);
            builder.CloseComponent();
            builder.AddContent(45, " Wyloguj");
            builder.CloseElement();

            // The re-login button appears only for an ended session; a blocked account gets only
            // the logout button.
            if (!info.IsBlocked)
            {
                builder.OpenElement(46, "button");
                builder.AddAttribute(47, "class", "v-btn v-btn-primary");
                builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => svc.DismissBlock()));
                builder.AddContent(49, "Zaloguj ponownie");
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        // A session is still active, so the notice is a non-modal banner that can be closed.
        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "abs-banner");
        builder.AddAttribute(52, "role", "alert");

        builder.OpenComponent<OrgBadge>(53);
        builder.AddComponentParameter(54, "Account", account);
        builder.AddComponentParameter(55, "Compact", true);
        builder.CloseComponent();

        builder.AddMarkupContent(56, "\n");
        builder.OpenElement(57, "span");
        builder.AddAttribute(58, "class", "abs-btxt");
        builder.OpenElement(59, "b");
        builder.AddContent(60, info.IsBlocked ? "Dostęp zablokowany" : "Wylogowano");
        builder.CloseElement();
        builder.AddMarkupContent(61, " · ");
        builder.AddContent(62, orgName);
        builder.AddMarkupContent(63, " — ");
        builder.AddContent(64, info.Message ?? (info.IsBlocked
            ? "konto zablokowane przez administratora"
            : "sesja zakończona przez administratora"));
        if (!string.IsNullOrWhiteSpace(info.Contact))
        {
            builder.OpenElement(65, "span");
            builder.AddMarkupContent(66, " · kontakt: ");
            builder.AddContent(67, info.Contact);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(68, "\n");
        builder.OpenElement(69, "button");
        builder.AddAttribute(70, "class", "v-icon-btn");
        builder.AddAttribute(71, "title", "Zamknij");
        builder.AddAttribute(72, "aria-label", "Zamknij komunikat");
        // Closing the banner calls DismissBlock; the account stays in the list.
        builder.AddAttribute(73, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => svc.DismissBlock()));
        builder.OpenComponent<Icon>(74);
        builder.AddComponentParameter(75, "Name", "close");
        builder.AddComponentParameter(76, "Size", 18);
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// Wylogowanie z tego urządzenia: zamyka komunikat i usuwa konto, o ile nie jest główne.
    private async Task Logout(OrgAccount a, ApiChatService svc)
    {
        // The notice is dismissed first. Only a non-primary account is then removed, so the
        // primary account always stays.
        svc.DismissBlock();
        if (!a.IsPrimary)
            await Accounts.RemoveAsync(a.Key);
    }

    protected override void OnInitialized()
    {
        // The handlers are kept subscribed until Dispose removes them.
        Chat.Changed += Refresh;          // odświeża gdy zmienia się stan sesji
        Accounts.Changed += Refresh;      // i gdy zmienia się lista kont
    }

    /// <summary>
    /// Events may arrive off the renderer's synchronization context, so StateHasChanged is
    /// marshalled through InvokeAsync.
    /// </summary>
    private void Refresh() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Unsubscribing stops the services from calling Refresh on a component that has been disposed.
    /// </summary>
    public void Dispose()
    {
        Chat.Changed -= Refresh;
        Accounts.Changed -= Refresh;
    }
}
