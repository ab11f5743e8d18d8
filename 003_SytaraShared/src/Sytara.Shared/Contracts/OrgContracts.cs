/*
 * Holds organization details that a client can show before sign-in, with fallbacks for name and
 * color.
 */
namespace Sytara.Shared.Contracts;

/// Login-page branding.
/// Public, non-secret data.
public sealed class OrgInfo {
    public string Name { get; init; } = "SYTARA";
    public string? ShortName { get; init; }
    public string? LogoUrl { get; init; }
    public string Color { get; init; } = "#0B192C";
    /// <summary>
    /// AuthProviders starts as an empty list, so an instance built without it enumerates nothing.
    /// </summary>
    public List<string> AuthProviders { get; init; } = [];
    public string? ServerUrl { get; init; }
    public string? ServerVersion { get; init; }
    public int CompanyCount { get; init; }
}
