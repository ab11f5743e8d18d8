/*
 * Hosts the whole chat client as one hand-built render tree. Until first-render setup finishes it
 * shows a boot loader. After that it shows an access-blocked or login screen, or, once signed in,
 * the shell: nav rail, left column, main thread and an optional info aside. After the first render
 * it loads preferences, initializes the chat and push services, restores the saved view and joins
 * any pending group link; later signed-in renders save the view instead. Change events from the
 * chat service, UI state, contact navigation and preferences reach OnChanged or OnFontPref, which
 * marshal onto the renderer with InvokeAsync, and Dispose detaches the same handlers. Theme,
 * wallpaper and font scale go to JavaScript only when they differ from the value last sent.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using Sytara.UI.Services;
using Sytara.Shared.Contracts;

namespace Sytara.UI.Components;

public class SytaraApp : ComponentBase, IDisposable
{
    /// <summary>
    /// Services supplied by dependency injection; they are assigned before OnInitialized runs, so
    /// the null! initializers never remain in use.
    /// </summary>
    [Inject] private AccountManager      Accounts { get; set; } = null!;
    [Inject] private UserPrefs     Prefs { get; set; } = null!;
    [Inject] private IPushService        Push  { get; set; } = null!;
    [Inject] private IJSRuntime          JS    { get; set; } = null!;
    [Inject] private UiState             Ui    { get; set; } = null!;
    [Inject] private IChatService        Chat  { get; set; } = null!;

    /// <summary>
    /// Created in OnInitialized because it needs the injected JS runtime, which is not yet set when
    /// field initializers run.
    /// </summary>
    private ViewPersistence _view = null!;
    /// <summary>
    /// Active chat id seen by the previous change event; comparing against it is how OnChanged
    /// detects a chat switch.
    /// </summary>
    private string? _lastChat;
    /// <summary>
    /// Stays false until the first-render setup in OnAfterRenderAsync ends, so BuildRenderTree
    /// shows only BootLoader until then.
    /// </summary>
    private bool _booted;

    // The chats column swaps between the list and the message thread instead
    // of splitting the screen; which surface shows is derived from state
    // rather than toggled in code.
    private string LeftKey
        => $"{Ui.Section}-{Ui.LeftPanel}";

    /// <summary>
    /// Sequence numbers are fixed literals per call site, which Blazor's diffing relies on;
    /// children repeated under one number in a loop are told apart with SetKey.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // While the session is being established the user sees a simple loading
        // screen instead of a flash of the login page.
        if (!_booted)
        {
            builder.OpenComponent<BootLoader>(0);
            builder.CloseComponent();
            return;
        }

        // Not signed in: the login screen takes over the whole app. Once
        // sign-in succeeds this same component re-renders the shell.
        if (!Chat.IsSignedIn)
        {
            // Before sign-in, AccessBlockedScreen decides for itself whether it covers the whole
            // window; otherwise the login screen shows.
            if (AccessBlockedScreen.ShowsFullScreen(Chat, Accounts))
            {
                builder.OpenComponent<AccessBlockedScreen>(1);
                builder.CloseComponent();
                return;
            }
            builder.OpenComponent<LoginScreen>(2);
            builder.CloseComponent();
            return;
        }

        // True only for Chats, Channels, Activity or Lists with a chat open; it picks the m-chat
        // class, and every other case, such as Contacts, Calls or Admin, gets m-list.
        var mobChat = (Ui.Section == NavSection.Chats || Ui.Section == NavSection.Channels || Ui.Section == NavSection.Activity || Ui.Section == NavSection.Lists) && Ui.ActiveChatId != null;
        // A contact profile opened through ContactNav claims the info column in any section except
        // Admin and, below, takes precedence over the chat info panel.
        var hasContact = ContactNav.UserId != null && Ui.Section != NavSection.Admin;
        // Without a contact, the aside needs both the info flag and an open chat. Example:
        // InfoPanelOpen true with no active chat gives hasInfo false, so there is neither an aside
        // nor the with-info class.
        var hasInfo = hasContact || (Ui.InfoPanelOpen && Ui.ActiveChatId != null && Ui.Section != NavSection.Admin);

        builder.OpenElement(3, "div");
        // Empty slots leave extra spaces. A plain list view gives "sytara-app  m-list ", which
        // browsers read as two classes.
        builder.AddAttribute(4, "class", $"sytara-app {(hasInfo ? "with-info" : "")} {(mobChat ? "m-chat" : "m-list")} {(Ui.Section == NavSection.Admin ? "admin" : "")}");

        // With several organizations, a compact profile-completion dialog is rendered for the
        // primary service and one for each secondary service, each labelled with its account's org
        // name. The single-service case uses the dialog's own defaults.
        if (Chat is MultiOrgChatService multi)
        {
            builder.OpenComponent<ProfileCompletionDialog>(6);
            builder.AddComponentParameter(7, "Service", multi.Primary);
            builder.AddComponentParameter(8, "Compact", true);
            builder.AddComponentParameter(9, "OrgName", Accounts.Primary.OrgName);
            builder.CloseComponent();
            foreach (var kv in multi.SecondaryServices)
            {
                builder.OpenComponent<ProfileCompletionDialog>(10);
                builder.AddComponentParameter(11, "Service", kv.Value);
                builder.AddComponentParameter(12, "Compact", true);
                // FirstOrDefault with ?. yields a null org name when no account has this key.
                builder.AddComponentParameter(13, "OrgName", Accounts.Accounts.FirstOrDefault(a => a.Key == kv.Key)?.OrgName);
                // All secondary dialogs share sequence 10, so keying on the dictionary key keeps
                // each dialog instance tied to its own service across re-renders.
                builder.SetKey(kv.Key);
                builder.CloseComponent();
            }
        }
        else
        {
            builder.OpenComponent<ProfileCompletionDialog>(14);
            builder.CloseComponent();
        }

        builder.OpenComponent<AccessBlockedScreen>(15);
        builder.CloseComponent();
        builder.OpenComponent<NotificationPrompt>(17);
        builder.CloseComponent();

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "col-rail");
        builder.OpenComponent<NavRail>(22);
        builder.CloseComponent();
        builder.CloseElement();

        // Admin replaces the left, main and info columns with a single admin column.
        if (Ui.Section == NavSection.Admin)
        {
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "col-admin");
            builder.OpenComponent<AdminPanel>(26);
            builder.CloseComponent();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "col-left");
            // Example: Section Chats with LeftPanel NewChat gives "Chats-NewChat"; moving to
            // Archived gives "Chats-Archived". Because the key changes, the column and its panel
            // are discarded and rebuilt rather than diffed in place.
            builder.SetKey(LeftKey);
            // Sections with their own panel ignore LeftPanel. Chats and any unlisted section fall
            // through to the LeftPanel switch, whose default is the chat list.
            switch (Ui.Section)
            {
                case NavSection.Channels:
                    builder.OpenComponent<ChannelsPanel>(30);
                    builder.CloseComponent();
                    break;
                case NavSection.Lists:
                    builder.OpenComponent<ListsPanel>(31);
                    builder.CloseComponent();
                    break;
                case NavSection.Contacts:
                    builder.OpenComponent<ContactsPanel>(32);
                    builder.CloseComponent();
                    break;
                case NavSection.Activity:
                    builder.OpenComponent<ActivityPanel>(33);
                    builder.CloseComponent();
                    break;
                case NavSection.Calls:
                    builder.OpenComponent<CallsPanel>(34);
                    builder.CloseComponent();
                    break;
                case NavSection.Settings:
                    builder.OpenComponent<SettingsPanel>(35);
                    builder.CloseComponent();
                    break;
                default:
                    switch (Ui.LeftPanel)
                    {
                        case LeftPanel.NewChat:
                            builder.OpenComponent<NewChatPanel>(36);
                            builder.CloseComponent();
                            break;
                        case LeftPanel.NewGroup:
                            builder.OpenComponent<NewGroupPanel>(37);
                            builder.CloseComponent();
                            break;
                        case LeftPanel.Profile:
                            builder.OpenComponent<ProfilePanel>(38);
                            builder.CloseComponent();
                            break;
                        case LeftPanel.Settings:
                            builder.OpenComponent<SettingsPanel>(39);
                            builder.CloseComponent();
                            break;
                        case LeftPanel.Archived:
                            builder.OpenComponent<ArchivedPanel>(40);
                            builder.CloseComponent();
                            break;
                        case LeftPanel.Starred:
                            builder.OpenComponent<StarredPanel>(41);
                            builder.CloseComponent();
                            break;
                        default:
                            builder.OpenComponent<ChatList>(42);
                            builder.CloseComponent();
                            break;
                    }
                    break;
            }
            builder.CloseElement();

            builder.OpenElement(44, "main");
            builder.AddAttribute(45, "class", "col-main");
            // Keyed on the chat id, so opening another chat builds a fresh ChatView instead of
            // handing the old one a new ChatId.
            if (Ui.ActiveChatId != null)
            {
                builder.OpenComponent<ChatView>(47);
                builder.AddComponentParameter(48, "ChatId", Ui.ActiveChatId);
                builder.SetKey(Ui.ActiveChatId);
                builder.CloseComponent();
            }
            else
            {
                builder.OpenComponent<WelcomePane>(49);
                builder.CloseComponent();
            }
            builder.CloseElement();

            if (hasInfo)
            {
                builder.OpenElement(50, "aside");
                builder.AddAttribute(51, "class", "col-info");
                if (hasContact)
                {
                    builder.OpenComponent<ContactInfoPanel>(53);
                    builder.AddComponentParameter(54, "UserId", ContactNav.UserId);
                    builder.AddComponentParameter(55, "FromChatId", ContactNav.FromChatId);
                    // The callback is bound to this component, so after ContactNav.Close runs
                    // Blazor re-renders this component.
                    builder.AddComponentParameter(56, "OnClose", EventCallback.Factory.Create(this, ContactNav.Close));
                    // Keyed on the user id, so showing a different contact recreates the panel.
                    builder.SetKey(ContactNav.UserId);
                    builder.CloseComponent();
                }
                else
                {
                    builder.OpenComponent<ChatInfoPanel>(57);
                    builder.AddComponentParameter(58, "ChatId", Ui.ActiveChatId);
                    builder.CloseComponent();
                }
                builder.CloseElement();
            }
        }
        builder.CloseElement();

        // Rendered after the app div closes, in every signed-in section including Admin.
        builder.OpenComponent<CallLayer>(60);
        builder.CloseComponent();
    }

    /// <summary>
    /// Handlers attached here are removed in Dispose; each subscription must have a matching
    /// unsubscription there.
    /// </summary>
    protected override void OnInitialized()
    {
        _view = new ViewPersistence(JS);
        Chat.Changed += OnChanged;
        Ui.Changed += OnChanged;
        ContactNav.Changed += OnChanged;
        Prefs.Changed += OnFontPref;
    }

    /// <summary>
    /// Events may arrive off the renderer's context, so the work runs through InvokeAsync. When the
    /// active chat changes while a contact panel opened from another chat is showing, it closes
    /// that panel and returns without calling StateHasChanged in that pass. Example: a contact
    /// opened from chat A, then chat B opened, moves _lastChat from A to B; FromChatId A differs
    /// from B, so Close runs. Because _lastChat is updated first, later events in chat B don't
    /// repeat the check.
    /// </summary>
    private void OnChanged()
        => InvokeAsync(() => {
            if (_lastChat != Ui.ActiveChatId) {
                _lastChat = Ui.ActiveChatId;
                // When the user switches to a different chat, close the contact
                // panel so it doesn't get stuck showing a stale profile.
                if (ContactNav.UserId != null && ContactNav.FromChatId != null && ContactNav.FromChatId != Ui.ActiveChatId) {
                    ContactNav.Close();
                    return;
                }
            }
            StateHasChanged();
        });


    /// <summary>
    /// Last theme and font values sent to JavaScript. A null _appliedDark means no theme has been
    /// sent yet.
    /// </summary>
    private bool? _appliedDark;
    private double? _appliedFont;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Load the saved preferences first of all, so the login card is
        // already painted with them rather than as a bare screen while the
        // rest restores.
        if (firstRender)
        {
            try { await Prefs.LoadAsync(); } catch { }
            try { await Chat.InitializeAsync(); }
            catch (Exception ex) { Console.WriteLine("[SYTARA] Init: " + ex.Message); }
            // Preference-load failures are swallowed and init failures are logged, so _booted
            // becomes true in every case and the boot loader always gives way. The re-render is
            // requested before push setup, so the screen does not wait on it.
            _booted = true;
            StateHasChanged();
            try { await Push.InitializeAsync(); }
            catch (Exception ex) { Console.WriteLine("[SYTARA] Push: " + ex.Message); }
        }

        // The first signed-in render restores the saved view and joins any pending link. Every
        // later signed-in render saves the current view instead. Signing in after boot also
        // triggers the restore, on the first render that finds a session.
        if (_booted && Chat.IsSignedIn)
        {
            if (!_view.Restored)
            {
                // Put back the thread, folder and panel from last time,
                // then join the link a visitor came in on.
                await _view.RestoreAsync(Ui, Chat);
                await JoinPendingAsync();
            }
            else
            {
                await _view.SaveAsync(Ui);
            }
        }
        await ApplyFontScaleAsync();
        // The pattern fails while nothing has been sent yet. The theme is therefore sent on the
        // first pass and again whenever Ui.DarkMode changes.
        if (_appliedDark is not bool applied || applied != Ui.DarkMode)
        {
            _appliedDark = Ui.DarkMode;
            try { await JS.InvokeVoidAsync("sytara.setTheme", Ui.DarkMode); } catch { }
        }
    }

    // Joining a group from a link clicked outside the app ends up here:
    // the link is remembered while there is no session to join with, and
    // becomes membership — and the group opens — the moment one exists.
    private async Task JoinPendingAsync()
    {
        // The link is static on ViewPersistence and is cleared before the join is attempted, so a
        // failed or refused join is not retried.
        var link = ViewPersistence.PendingJoinLink;
        if (link is null)
            return;
        ViewPersistence.PendingJoinLink = null;
        try
        {
            // Only status "joined" with a non-empty chat id switches to Chats and opens the group.
            // Any other outcome leaves the restored view as it is.
            var result = (await Chat.JoinGroupByLinkAsync(link)).Result;
            if (result is not null
                && result.Status == "joined"
                && !string.IsNullOrEmpty(result.ChatId))
            {
                Ui.ShowSection(NavSection.Chats);
                Ui.OpenChat(result.ChatId);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("[SYTARA] Join: " + ex.Message);
        }
    }

    // The chat background and the text size come from the saved preferences
    // rather than being applied wherever those are opened, so every way of
    // reaching them looks the same.
    private string? _appliedWall;

    // Re-applied whenever the preferences change.
    private void OnFontPref()
    => InvokeAsync(ApplyFontScaleAsync);

    /// <summary>
    /// Also applies the wallpaper, with a null preference sent as "default". Each value goes to
    /// JavaScript only when it differs from the last one sent, so calling this after every render
    /// makes no JS call once the values are settled.
    /// </summary>
    private async Task ApplyFontScaleAsync()
    {
        var wall = Prefs.Data.Wallpaper ?? "default";
        if (_appliedWall != wall)
        {
            _appliedWall = wall;
            try { await JS.InvokeVoidAsync("sytara.setWallpaper", wall); } catch { }
        }

        var scale = Prefs.Data.FontScale;
        if (_appliedFont == scale)
            return;
        _appliedFont = scale;
        try { await JS.InvokeVoidAsync("sytara.setFontScale", scale); } catch { }
    }

    /// <summary>
    /// Detaches the four handlers added in OnInitialized, so those event sources no longer
    /// reference or call this component after disposal.
    /// </summary>
    public void Dispose()
    {
        Chat.Changed -= OnChanged;
        Ui.Changed -= OnChanged;
        ContactNav.Changed -= OnChanged;
        Prefs.Changed -= OnFontPref;
    }
}
