/*
 * Checks the everyday chat jobs of ApiChatService against a StandIn. Each test adds a second user
 * to the store, signs in the admin and usually that user, opens a direct chat or a group, then
 * acts through one client and polls the other with StandIn.Until until the change arrives. Direct
 * returns only after the server's chat id has replaced the temporary one.
 */
using Sytara.Shared;

namespace Sytara.Tests.Server;

/// <summary>Jobs of ApiChatService against the server stand-in.</summary>
public sealed class ServerJobsTests
{
    [Fact]
    public async Task Sync_brings_chats_and_messages_sent_while_away()
    {
        await using var s = await StandIn.StartAsync();
        var bob = s.AddUser("600100300", "Bartek");
        var anna = await s.SignInAsync(StandIn.AdminPhone);
        var chat = await Direct(anna, bob.Id);
        await anna.SendTextAsync(chat.Id, "Zadzwoń jutro");

        // The second user signs in only after the message was sent, so the chat, its title (the
        // admin's display name), the message and the unread count of 1 must all come with sign-in,
        // with no polling.
        var later = await s.SignInAsync("600100300");
        var mine = Assert.Single(later.Chats);
        Assert.Equal("Anna Admin", mine.Title);
        Assert.Equal("Zadzwoń jutro", Assert.Single(later.GetMessages(mine.Id)).Text);
        Assert.Equal(1, mine.Unread);
    }

    [Fact]
    public async Task Message_is_received_edited_reacted_to_and_deleted()
    {
        await using var s = await StandIn.StartAsync();
        var bobId = s.AddUser("600100300", "Bartek").Id;
        var anna = await s.SignInAsync(StandIn.AdminPhone);
        var bob = await s.SignInAsync("600100300");
        var chat = await Direct(anna, bobId);

        await anna.SendTextAsync(chat.Id, "Cześć");
        await StandIn.Until(() => bob.GetMessages(chat.Id).Any(m => m.Text == "Cześć"));
        // The id is read from the receiver's copy and then used on both clients, so both must hold
        // the same server id.
        var id = bob.GetMessages(chat.Id).Single().Id;

        // EditMessage, ToggleReaction and DeleteMessage are not awaited, so every step waits on
        // the other client for its effect.
        anna.EditMessage(chat.Id, id, "Cześć!");
        await StandIn.Until(() => bob.GetMessage(chat.Id, id) is { Edited: true, Text: "Cześć!" });
        bob.ToggleReaction(chat.Id, id, "👍");
        // The reaction must show on the sender's side with the reacting user's id as its only
        // user.
        await StandIn.Until(() => anna.GetMessage(chat.Id, id)?.Reactions.SingleOrDefault()?.UserIds.SequenceEqual([bobId]) == true);
        anna.DeleteMessage(chat.Id, id);
        // A deleted message stays in the list, marked Deleted and with its Text emptied.
        await StandIn.Until(() => bob.GetMessage(chat.Id, id) is { Deleted: true, Text: "" });
    }

    [Fact]
    public async Task Group_reaches_its_members()
    {
        await using var s = await StandIn.StartAsync();
        var bobId = s.AddUser("600100300", "Bartek").Id;
        var anna = await s.SignInAsync(StandIn.AdminPhone);
        var bob = await s.SignInAsync("600100300");

        // CreateGroup is not awaited; the member finds the group by title, and the creator must be
        // its single admin.
        anna.CreateGroup("Zespół", [bobId]);
        await StandIn.Until(() => bob.Chats.Any(c => c.Title == "Zespół"));
        var group = bob.Chats.Single(c => c.Title == "Zespół");
        Assert.Equal(ChatKind.Group, group.Kind);
        Assert.Equal([anna.CurrentUser.Id], group.AdminIds);
        // The creator's list is checked for the same id the member got, so both hold the server's
        // group.
        await StandIn.Until(() => anna.Chats.Any(c => c.Id == group.Id));
    }

    [Fact]
    public async Task Uploaded_file_arrives()
    {
        await using var s = await StandIn.StartAsync();
        var bobId = s.AddUser("600100300", "Bartek").Id;
        var anna = await s.SignInAsync(StandIn.AdminPhone);
        var bob = await s.SignInAsync("600100300");
        var chat = await Direct(anna, bobId);
        byte[] bytes = [1, 2, 3, 4, 5];

        // Five bytes are sent in a MemoryFile; only the attachment's file name is checked on
        // arrival, not its content.
        await anna.SendFileAsync(chat.Id, new MemoryFile("raport.pdf", "application/pdf", bytes), MessageKind.File);
        await StandIn.Until(() => bob.GetMessages(chat.Id).Any(m => m.Attachment is not null));
        var att = bob.GetMessages(chat.Id).Single().Attachment!;
        Assert.Equal("raport.pdf", att.FileName);
    }

    /// <summary>The direct chat once the server has answered for the temporary one.</summary>
    static async Task<Chat> Direct(Sytara.UI.Services.ApiChatService api, string userId)
    {
        api.OpenDirect(userId);
        // Until fails the test if the server's id hasn't arrived within its polling limit.
        await StandIn.Until(() => api.Chats.Any(c => c.PeerId == userId && !c.Id.StartsWith("tmp-")));
        return api.Chats.Single(c => c.PeerId == userId);
    }
}
