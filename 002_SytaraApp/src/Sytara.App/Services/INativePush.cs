/*
 * Declares push registration and unregistration against an API base using a bearer token.
 */
namespace Sytara.App.Services;

public interface INativePush
{
    bool Supported { get; }

    Task<bool> RegisterAsync(string apiBase, string bearer);

    Task UnregisterAsync(string apiBase, string bearer);
}
