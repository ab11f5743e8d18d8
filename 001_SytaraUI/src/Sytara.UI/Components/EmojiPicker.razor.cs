/*
 * Renders an emoji picker with one tab button per category, a label naming the selected category,
 * and a grid of that category's emoji buttons. Clicking a tab only stores that category in _cat,
 * and because the handler is created with this as receiver, the component re-renders and swaps the
 * grid. Clicking an emoji passes its string to OnPick and changes no state.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Sytara.UI.Components;

public class EmojiPicker : ComponentBase
{
    /// <summary>
    /// Added as a valueless attribute to every rendered element, so styles keyed on the same
    /// attribute apply throughout the picker.
    /// </summary>
    private const string Scope = "b-jfndwsrlna";

    [Parameter] public EventCallback<string> OnPick { get; set; }

    // Kategoryzowane emoji.
    private static readonly Cat[] Cats =
    {
        new("Buźki", "😀", Split("😀 😃 😄 😁 😆 😅 😂 🤣 😊 😇 🙂 😉 😌 😍 🥰 😘 😋 😛 😜 🤪 🤓 😎 🥳 " +
                              "😏 😒 😞 😔 😟 😕 🙁 😣 😫 😩 🥺 😢 😭 😤 😠 😡 🤯 😳 🥵 🥶 😱 😨 😰 " +
                              "🤗 🤔 🤭 🤫 😶 😐 😑 😬 🙄 😯 😮 😲 🥱 😴 🤤 😷 🤒")),
        new("Gesty", "👍", Split("👍 👎 👌 ✌️ 🤞 🤟 🤘 👋 🤚 ✋ 🖐️ 👏 🙌 👐 🤲 🤝 🙏 💪 👊 ✊ 👉 👈 👆 👇 ☝️ ✍️")),
        new("Serca", "❤️", Split("❤️ 🧡 💛 💚 💙 💜 🖤 🤍 🤎 💔 💕 💞 💓 💗 💖 💘 💝 ✨ 🔥 ⭐")),
        new("Praca", "💼", Split("💼 📁 📂 📅 📆 📊 📈 📉 📋 📌 📎 🖇️ ✏️ 📝 💻 🖥️ ⌨️ 🖱️ 📱 ☎️ 📞 📧 ✉️ 📦 🗂️ 🔒 🔑 💡 ⏰ ⏳")),
        new("Symbole", "✅", Split("✅ ☑️ ✔️ ❌ ❗ ❓ ⚠️ 🚫 💯 🔔 🔕 ➕ ➖ ⏩ 🔄 🆗 🆕 🎯 🏆 🎉 🎊 🚀 ☕ 🍕")),
    };

    private sealed record Cat(string Name, string Icon, string[] Items);

    /// <summary>
    /// Starts on the first category; tabs compare against this field to mark the active one.
    /// </summary>
    private Cat _cat = Cats[0];
    /// <summary>
    /// Splits on single spaces and drops empty entries, so doubled or trailing spaces add no blank
    /// buttons; "👍 👎" gives two items, and "✌️" stays whole because it contains no space.
    /// </summary>
    private static string[] Split(string s) => s.Split(' ', StringSplitOptions.RemoveEmptyEntries);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ep");
        builder.AddAttribute(2, "role", "dialog");
        builder.AddAttribute(3, "aria-label", "Wybierz emoji");
        builder.AddAttribute(4, Scope);

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "ep-tabs");
        builder.AddAttribute(7, Scope);
        // Sequence numbers 8 to 14 repeat for each tab, so the diff matches buttons by position
        // among equal sequence numbers.
        foreach (var cat in Cats)
        {
            builder.OpenElement(8, "button");
            // Inactive tabs get a trailing space, as in "ep-tab ", while the selected tab gets
            // "ep-tab active".
            builder.AddAttribute(9, "class", "ep-tab " + (cat == _cat ? "active" : ""));
            builder.AddAttribute(10, "title", cat.Name);
            builder.AddAttribute(11, "aria-label", cat.Name);
            // Each foreach iteration has its own cat variable, so every tab selects its own
            // category.
            builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _cat = cat; }));
            builder.AddAttribute(13, Scope);
            builder.AddContent(14, cat.Icon);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(15, "\n    ");

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "ep-label");
        builder.AddAttribute(18, Scope);
        builder.AddContent(19, _cat.Name);
        builder.CloseElement();
        builder.AddMarkupContent(20, "\n    ");

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "ep-grid v-scroll");
        builder.AddAttribute(23, Scope);
        foreach (var emoji in _cat.Items)
        {
            builder.OpenElement(24, "button");
            builder.AddAttribute(25, "class", "ep-e");
            builder.AddAttribute(26, "title", emoji);
            builder.AddAttribute(27, "aria-label", emoji);
            // If OnPick has no delegate, InvokeAsync does nothing and the click still re-renders.
            builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnPick.InvokeAsync(emoji)));
            builder.AddAttribute(29, Scope);
            builder.AddContent(30, emoji);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }
}
