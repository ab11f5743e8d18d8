/*
 * Holds the results of contact administration: SyncResult tallies one Microsoft synchronization
 * run as counts plus an optional error text, and ContactInfo is one row of the contact list.
 */
namespace Sytara.Shared.Contracts;

/// Wynik jednego zadania synchronizacji z Microsoft.
public sealed record SyncResult(int Added, int Updated, int Deactivated, int Linked, string? Error = null);

/// Kontakt na liście kontaktów – pole Source mówi, skąd pochodzi wpis.
public sealed class ContactInfo {
    /// <summary>
    /// Id and DisplayName are required, so an initializer that omits either fails to compile.
    /// </summary>
    public required string Id { get; init; }
    public required string DisplayName { get; init; }
    public string? Mail { get; init; }
    public string? Upn { get; init; }
    public string? JobTitle { get; init; }
    public string? Department { get; init; }
    public string? MobilePhone { get; init; }
    public string? BusinessPhone { get; init; }
    public string? CompanyId { get; init; }
    public string? CompanyName { get; init; }
    public string? UserId { get; init; }
    public bool IsSytaraUser { get; init; }
    public bool InviteAvailable { get; init; }
    /// <summary>
    /// Source falls back to "sytara" when an initializer leaves it unset.
    /// </summary>
    public string Source { get; init; } = "sytara";
    public string? AvatarColor { get; init; }
    public string? AvatarUrl { get; init; }
}
