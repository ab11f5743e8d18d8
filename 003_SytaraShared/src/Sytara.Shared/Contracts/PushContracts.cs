namespace Sytara.Shared.Contracts;

/// <summary>VAPID-публичный ключ для PushManager.subscribe на браузере.</summary>
public sealed record VapidKeyResponse(string PublicKey);

/// <summary>
/// Web Push (VAPID) subscription, выданная браузером после
/// <c>registration.pushManager.subscribe()</c>: endpoint и ключи
/// из <c>PushSubscription.toJSON().keys</c>.
/// </summary>
public sealed record PushSubscribeRequest(string Endpoint, string P256dh, string Auth);

/// <summary>
/// Unsubscribing carries only the endpoint from the earlier PushSubscribeRequest, without its keys.
/// </summary>
public sealed record PushUnsubscribeRequest(string Endpoint);
