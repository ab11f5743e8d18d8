namespace Sytara.UI.Services;

/// <summary>
/// An organization's identity: its name, short name, colour and logo.
/// </summary>
public sealed record OrgIdentity(string Name, string? ShortName, string? Color, string? LogoUrl);
