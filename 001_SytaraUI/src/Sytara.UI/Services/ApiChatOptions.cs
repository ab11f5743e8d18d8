/*
 * Settings for the chat API base address and the token storage key.
 */
namespace Sytara.UI.Services;

public sealed class ApiChatOptions
{
    public string BaseUrl { get; set; } = "http://localhost:5181";
    public string TokenStorageKey { get; set; } = "sytara.token";
}
