/*
 * Renders the welcome screen: a logo, a heading, a lead sentence, three shortcut tiles and a
 * footer. All navigation goes through the injected UiState. The "Czaty 1:1" and "Grupy i zespoły"
 * tiles call Open, which switches to the chat section and then opens the new-chat or new-group
 * left panel. The channels tile only changes the section. The footer embeds AppFooterLinks with
 * its links and version turned off, followed by a short privacy line.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Sytara.UI.Services;

namespace Sytara.UI.Components;

/// <summary>
/// Ekran powitalny: logo, krótki opis i kafelki. Dwa pierwsze otwierają w sekcji czatów panel tworzenia
/// nowej rozmowy albo nowej grupy, trzeci przechodzi do listy kanałów.
/// </summary>
public class WelcomePane : ComponentBase
{
    /// <summary>
    /// Scope attribute that is added to every element opened here and is also written inline in
    /// each markup string, so scoped CSS rules match both. If it changes, every literal copy must
    /// change with it.
    /// </summary>
    private const string Scope = "b-y558j4l7x1";

    /// <summary>
    /// Shared UI navigation state, the only service this pane uses to act on clicks.
    /// </summary>
    [Inject] private UiState Ui { get; set; } = default!;

    /// <summary>
    /// Builds the tree by hand. Each sequence number is a fixed constant, so the renderer can diff
    /// the output between renders. New nodes need fresh numbers, not reused ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "welcome");
        builder.AddAttribute(2, "aria-label", "Ekran powitalny");
        builder.AddAttribute(3, Scope);
        // Static markup with no handlers is emitted as raw HTML. That is why it carries the scope
        // attribute as literal text instead of through AddAttribute.
        builder.AddMarkupContent(4, "<div class=\"glow\" aria-hidden=\"true\" b-y558j4l7x1></div>\n    ");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "content");
        builder.AddAttribute(7, Scope);
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "logo");
        builder.AddAttribute(10, Scope);
        builder.OpenComponent<SytaraLogo>(11);
        builder.AddComponentParameter(12, "Size", 96);
        builder.AddComponentParameter(13, "ShowWordmark", true);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(14, "\n        ");
        builder.AddMarkupContent(15, "<h1 b-y558j4l7x1>Komunikacja firmy w jednym miejscu</h1>\n        ");
        builder.AddMarkupContent(16, "<p class=\"lead\" b-y558j4l7x1>Wybierz rozmowę z listy albo rozpocznij nową – z zespołem, działem lub całą firmą.</p>\n\n        ");

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "hints");
        builder.AddAttribute(19, Scope);

        builder.OpenElement(20, "button");
        builder.AddAttribute(21, "class", "hint");
        builder.AddAttribute(22, "title", "Nowa rozmowa");
        // The lambda passes LeftPanel.NewChat, so this click goes to the chat section with the
        // new-conversation panel open.
        builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open(LeftPanel.NewChat)));
        builder.AddAttribute(24, Scope);
        builder.OpenElement(25, "span");
        builder.AddAttribute(26, "class", "hi");
        builder.AddAttribute(27, Scope);
        builder.OpenComponent<Icon>(28);
        builder.AddComponentParameter(29, "Name", "chat");
        builder.AddComponentParameter(30, "Size", 20);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(31, "\n                ");
        builder.AddMarkupContent(32, "<span b-y558j4l7x1><b b-y558j4l7x1>Czaty 1:1</b><small b-y558j4l7x1>Szybkie rozmowy ze współpracownikami</small></span>");
        builder.CloseElement();
        builder.AddMarkupContent(33, "\n            ");

        builder.OpenElement(34, "button");
        builder.AddAttribute(35, "class", "hint");
        builder.AddAttribute(36, "title", "Nowa grupa");
        // Same route as the first tile, but with the new-group panel.
        builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open(LeftPanel.NewGroup)));
        builder.AddAttribute(38, Scope);
        builder.OpenElement(39, "span");
        builder.AddAttribute(40, "class", "hi");
        builder.AddAttribute(41, Scope);
        builder.OpenComponent<Icon>(42);
        builder.AddComponentParameter(43, "Name", "users");
        builder.AddComponentParameter(44, "Size", 20);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(45, "\n                ");
        builder.AddMarkupContent(46, "<span b-y558j4l7x1><b b-y558j4l7x1>Grupy i zespoły</b><small b-y558j4l7x1>Projekty, działy, wspólne pliki</small></span>");
        builder.CloseElement();
        builder.AddMarkupContent(47, "\n            ");

        builder.OpenElement(48, "button");
        builder.AddAttribute(49, "class", "hint");
        builder.AddAttribute(50, "title", "Kanały");
        // Unlike the other two tiles, this one calls UiState directly with the channels section
        // and does not open any left panel.
        builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Ui.ShowSection(NavSection.Channels)));
        builder.AddAttribute(52, Scope);
        builder.OpenElement(53, "span");
        builder.AddAttribute(54, "class", "hi");
        builder.AddAttribute(55, Scope);
        builder.OpenComponent<Icon>(56);
        builder.AddComponentParameter(57, "Name", "channel");
        builder.AddComponentParameter(58, "Size", 20);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(59, "\n                ");
        builder.AddMarkupContent(60, "<span b-y558j4l7x1><b b-y558j4l7x1>Kanały firmowe</b><small b-y558j4l7x1>Ogłoszenia dla całej organizacji</small></span>");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(61, "\n    ");

        builder.OpenElement(62, "footer");
        builder.AddAttribute(63, "class", "foot");
        // The inline style stacks the footer content in a centred column below the tiles, 36px
        // down, with 12px gaps.
        builder.AddAttribute(64, "style", "position:relative;bottom:auto;margin-top:36px;display:flex;flex-direction:column;align-items:center;gap:12px;");
        builder.AddAttribute(65, Scope);
        builder.OpenComponent<AppFooterLinks>(66);
        // Both flags are false, so only the rest of AppFooterLinks' output appears here.
        builder.AddComponentParameter(67, "ShowLinks", false);
        builder.AddComponentParameter(68, "ShowVersion", false);
        builder.CloseComponent();
        builder.AddMarkupContent(69, "\n        ");
        builder.AddMarkupContent(70, "<span b-y558j4l7x1>🔒 Twoje rozmowy zostają w firmie</span>");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Shared by the two chat tiles. It selects the chat section first and then the requested left
    /// panel, so the panel opens within the chat section.
    /// </summary>
    private void Open(LeftPanel p)
    {
        Ui.ShowSection(NavSection.Chats);
        Ui.ShowLeft(p);
    }
}
