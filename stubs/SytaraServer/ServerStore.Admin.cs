// Stand-in for the Sytara server: the state of calls, administration and integrations (the other half of the store).
using Sytara.Shared;
using Sytara.Shared.Contracts;

namespace SytaraServer;

public sealed partial class ServerStore
{
    public Dictionary<string, CallRecord> Calls { get; } = [];
    public CallSettings CallSettings { get; set; } = new() { MaxParticipants = 8, ChannelCallsEnabled = true, RecordingEnabled = true, ClientRecordingFallback = true };
    public Dictionary<string, int> SessionConnections { get; } = [];
    public HashSet<string> MustChangePassword { get; } = [];
    public List<ApiTokenInfo> ApiTokens { get; } = [];
    public List<WebhookRecord> Webhooks { get; } = [];
    public List<IncomingRecord> Incoming { get; } = [];
    public Dictionary<string, M365TenantFeatures> M365Features { get; } = [];

    public const string WebhooksNotConfigured = "Wysyłka webhooków nie jest skonfigurowana na tym serwerze";

    /// <summary>Lists an outgoing delivery for each active webhook that takes the event; nothing is sent.</summary>
    public void QueueWebhooks(string evt, string? chatId)
    {
        foreach (var w in Webhooks.Where(w => w.Info.IsActive && w.Info.Events.Contains(evt) && (chatId is null || w.Info.ChatIds.Count == 0 || w.Info.ChatIds.Contains(chatId))))
            w.Deliveries.Add(new WebhookDeliveryInfo { Event = evt, Status = "not_sent", Attempts = 0, CreatedAt = DateTimeOffset.UtcNow, Error = WebhooksNotConfigured });
    }

    public CallInfo CallView(CallRecord c) => new()
    {
        Id = c.Id, ChatId = c.ChatId, CallerId = c.CallerId, IsVideo = c.IsVideo, State = c.State, StartedAt = c.StartedAt,
        EndedAt = c.EndedAt, ParticipantIds = [.. c.Live ? c.ParticipantIds : c.ParticipantIds.Union(c.Left)],
    };

    public List<Company> CompanyViews() => Companies.Select(c => new Company
    {
        Id = c.Id, Name = c.Name, Color = c.Color, ShortName = c.ShortName, Domain = c.Domain, EntraTenantId = c.EntraTenantId, IsActive = c.IsActive,
        UserCount = Accounts.Values.Count(a => a.User.CompanyId == c.Id || a.Org.CompanyIds.Contains(c.Id)),
        ChatCount = Chats.Values.Count(r => r.Chat.CompanyId == c.Id),
    }).ToList();
}

public sealed class CallRecord
{
    public required string Id { get; init; }
    public required string ChatId { get; init; }
    public required string CallerId { get; init; }
    public bool IsVideo { get; init; }
    public CallState State { get; set; }
    public DateTimeOffset StartedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? EndedAt { get; set; }
    public List<string> ParticipantIds { get; } = [];
    public HashSet<string> Declined { get; } = [];
    /// <summary>Who left while it went on: an ended call still lists them as having taken part.</summary>
    public HashSet<string> Left { get; } = [];
    public string? RecordingBy { get; set; }
    public DateTimeOffset? RecordingSince { get; set; }
    public bool Live => State is CallState.Ringing or CallState.Active;
}

public sealed class WebhookRecord
{
    public required WebhookInfo Info { get; set; }
    public required string Secret { get; init; }
    public List<WebhookDeliveryInfo> Deliveries { get; } = [];
}

public sealed class IncomingRecord
{
    public required IncomingWebhookInfo Info { get; set; }
    public required string ChatId { get; init; }
    public required string Secret { get; init; }
    public required string CreatedBy { get; init; }
}
