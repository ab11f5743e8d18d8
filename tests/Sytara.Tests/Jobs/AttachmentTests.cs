/*
 * Exercises attachments in the demo app. It uploads, opens and downloads a document, and browses
 * images in the lightbox and the chat's media gallery. It also forwards an image found in the
 * all-chats gallery, sends a mixed album captioned with the composer text, records a voice message
 * and sends a contact card. Each test acts through MockApp's tap and type helpers, then compares
 * the chat service's stored messages with the rendered markup or the recorded JS module calls.
 */
using System.Reflection;
using Bunit;
using Sytara.Shared;
using Sytara.UI.Components;

namespace Sytara.Tests.Jobs;

public class AttachmentTests : MockApp
{
    [Fact]
    public async Task Job11_SendADocumentBrowseImagesAndTheGallery()
    {
        // Setting up the module lets the test read the calls made into it later, such as the
        // viewer's download.
        var docs = JSInterop.SetupModule("./_content/Sytara.UI/sytara-docs.js");
        var app = await OpenChatAsync("c-prod");
        // The first InputFile found inside the composer receives the upload, the way the user
        // choosing plan.txt would.
        app.FindComponent<Composer>().FindComponents<Microsoft.AspNetCore.Components.Forms.InputFile>()[0]
            .UploadFiles(InputFileContent.CreateFromText("Plan zmiany", "plan.txt"));
        // Sending completes later, so the test waits until the last stored message carries the
        // file name before reading it.
        app.WaitForAssertion(() => Assert.Equal("plan.txt", Chat.GetMessages("c-prod").Last().Attachment?.FileName), Wait);
        var doc = Chat.GetMessages("c-prod").Last();
        Assert.Equal(MessageKind.File, doc.Kind);
        app.WaitForAssertion(() => Assert.Contains("plan.txt", app.Find($"#msg-{doc.Id}").TextContent), Wait);
        await Tap(app.Find($"#msg-{doc.Id} .fm-view"));
        await Tap(app.WaitForElement(".dv-btn[aria-label=Pobierz]", Wait));
        // The download must go through the docs module with the attachment URL as first argument.
        // Single also checks it ran once.
        Assert.Equal(doc.Attachment!.Url, docs.Invocations["download"].Single().Arguments[0]);
        await Tap(app.Find(".dv-btn[aria-label=Zamknij]"));
        // An audio attachment is sent straight through the service, so the lightbox check below
        // can show that audio stays out of the thumbnail strip.
        await Chat.SendAttachmentAsync("c-prod", new Attachment { FileName = "notatka.webm", ContentType = "audio/webm", Url = "blob:notatka" }, MessageKind.Audio);

        // Image messages are taken in stored order. The lightbox must open on the first and step
        // to the second, so the chat needs at least two.
        var images = Chat.GetMessages("c-prod").Where(m => m.Kind == MessageKind.Image).ToList();
        // Tapping the first media tile in the chat view opens the lightbox, which must show
        // images[0].
        await Tap(app.FindAll(".cv .mm")[0]);
        app.WaitForAssertion(() => Assert.Equal(images[0].Attachment!.Url, app.Find(".lb .lb-img").GetAttribute("src")), Wait);
        Assert.DoesNotContain(app.FindAll(".lb .lb-th"), e => e.GetAttribute("title") == "notatka.webm");   // photos and videos only
        await Tap(app.Find(".lb button[aria-label='Następne']"));
        app.WaitForAssertion(() => Assert.Equal(images[1].Attachment!.Url, app.Find(".lb .lb-img").GetAttribute("src")), Wait);
        await Tap(app.Find(".lb button[aria-label=Zamknij]"));
        app.WaitForAssertion(() => Assert.Empty(app.FindAll(".lb")), Wait);

        await Tap(app.Find(".cv-who"));
        await ClickOn(app, ".info-panel button", "Multimedia, linki i dokumenty");
        // The gallery must show one cell per image message; the audio file sent above adds no
        // cell.
        app.WaitForAssertion(() => Assert.Equal(images.Count, app.FindAll(".mg .mg-cell").Count), Wait);
    }

    [Fact]
    public async Task Job11_AllChatsGalleryShowsAnotherChatsImageThatForwards()
    {
        // Starts in a chat other than the image's source chat, so the image can only be reached
        // through the all-chats view.
        var app = await OpenChatAsync("c-magda");
        await Tap(app.Find(".cv-who"));
        await ClickOn(app, ".col-info button", "Multimedia, linki i dokumenty");
        await ClickOn(app, ".mg button", "ze wszystkich czatów");
        var img = Chat.GetMessages("c-tomek").First(m => m.Kind == MessageKind.Image);
        // The cell is matched by a title that starts with the file name, because the title may
        // hold more text after it.
        await Tap(app.WaitForElement($".amp .mg-cell[title^='{img.Attachment!.FileName}']", Wait));
        await Tap(app.WaitForElement(".lb button[aria-label=Przekaż]", Wait));
        await ClickOn(app, ".fd .fd-item", "Zespół IT");
        await ClickOn(app, ".fd .fd-foot button", "Przekaż");
        // The target chat's last message must hold an attachment equal to the source image's.
        Assert.Equal(img.Attachment, Chat.GetMessages("c-it").Last().Attachment);
    }

    [Fact]
    public async Task Job11_SendAnAlbumWithAVideoCaptionedWithTheComposerText()
    {
        var app = await OpenChatAsync("c-prod");
        // Text typed before the media dialog opens must become the album caption.
        await Type(app.Find(".cp-input"), "Hala 3");
        await Tap(app.Find("button[aria-label='Załącz plik']"));
        await ClickOn(app, ".cp-att", "Zdjęcia i filmy");
        var dialog = app.FindComponent<MediaSendDialog>();
        // Builds a picked item with fixed size and dimensions. The key is also the name and the
        // blob URL suffix, e.g. Pick("v") gives blob:v.
        MediaPick Pick(string k, string type = "image/jpeg") => new() { Key = k, Name = k, Type = type, Url = "blob:" + k, Size = 900, Width = 800, Height = 600 };
        await dialog.InvokeAsync(() => dialog.Instance.OnMediaAdded([Pick("a"), Pick("b"), Pick("v", "video/mp4"), Pick("c"), Pick("d")]));   // as sytara-media.js hands them back
        app.WaitForAssertion(() => Assert.Equal("Hala 3", app.Find(".msd-cap").GetAttribute("value")), Wait);
        await Tap(app.Find(".msd-send"));

        // The album is the last five messages in the chat, in the order the items were picked.
        var album = Chat.GetMessages("c-prod").TakeLast(5).ToList();
        Assert.Equal(["blob:a", "blob:b", "blob:v", "blob:c", "blob:d"], album.Select(m => m.Attachment!.Url));
        Assert.Equal(MessageKind.Video, album[2].Kind);
        // All five messages share one album id, and that id starts with al-.
        Assert.StartsWith("al-", Assert.Single(album.Select(m => m.AlbumId).Distinct()));
        // The caption is carried by the last item, album[4].
        Assert.Equal("Hala 3", album[4].Text);
        app.WaitForElement($"#msg-{album[4].Id} .ma", Wait);
    }

    [Fact]
    public async Task Job12_RecordSendAndPlayAVoiceMessage()
    {
        var voice = JSInterop.SetupModule("./_content/Sytara.UI/sytara-voice.js");
        // VoiceRec is a non-public type nested in Composer, so the recording result is built by
        // reflection.
        var recType = typeof(Composer).GetNestedType("VoiceRec", BindingFlags.NonPublic)!;
        var rec = Activator.CreateInstance(recType)!;
        // Sets Key, Url, Type and Duration. Duration 4 is what the sent attachment must later
        // report.
        foreach (var (name, value) in new (string, object)[] { ("Key", "r1"), ("Url", "blob:r1"), ("Type", "audio/webm"), ("Duration", 4) })
            recType.GetProperty(name)!.SetValue(rec, value);
        // Setup<T> is generic in its result type, and T here is the non-public VoiceRec. The
        // method is therefore closed over recType by reflection to plan the stop call.
        var stop = typeof(BunitJSInteropSetupExtensions).GetMethod("Setup", [typeof(BunitJSInterop), typeof(string), typeof(object[])])!
            .MakeGenericMethod(recType).Invoke(null, [voice, "stop", Array.Empty<object>()])!;
        // SetResult makes the planned stop call return the recording built above.
        stop.GetType().GetMethod("SetResult")!.Invoke(stop, [rec]);

        var app = await OpenChatAsync("c-kasia");
        await Tap(app.Find("button[aria-label='Nagraj wiadomość głosową']"));
        await Tap(app.WaitForElement("button[aria-label='Wyślij nagranie']", Wait));
        var sent = Chat.GetMessages("c-kasia").Last();
        // The sent voice message must keep the recording's URL and its 4 seconds as
        // DurationSeconds.
        Assert.Equal((MessageKind.Voice, "blob:r1", 4), (sent.Kind, sent.Attachment!.Url, sent.Attachment.DurationSeconds));

        await Tap(app.WaitForElement($"#msg-{sent.Id} .vm-play", Wait));
        // Playback goes through the voice module's toggle call.
        Assert.Contains(voice.Invocations, i => i.Identifier == "toggle");
    }

    [Fact]
    public async Task Job13_ContactCardGoesAsTextInTheDemo()
    {
        var app = await OpenChatAsync("c-tomek");
        await Tap(app.Find("button[aria-label='Załącz plik']"));
        await ClickOn(app, ".cp-att", "Kontakt");
        await Type(app.WaitForElement(".cp-contacts input", Wait), "Ewa");
        await ClickOn(app, ".cp-contact", "Ewa Woźniak");
        var sent = Chat.GetMessages("c-tomek").Last();
        // In the demo a contact goes as plain text: a heading line with the name, then the details
        // after a line break.
        Assert.StartsWith("👤 Kontakt: Ewa Woźniak\n", sent.Text);
        // The phone number must appear in the rendered row, not only in the stored text.
        app.WaitForAssertion(() => Assert.Contains("+48609012345", app.Find($"#msg-{sent.Id}").TextContent), Wait);
    }
}
