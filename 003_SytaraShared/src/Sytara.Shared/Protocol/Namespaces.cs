// IChatHubServer.cs imports these two namespaces; its types are found through Sytara.Shared.
namespace Sytara.Shared.Models
{
    internal static class ModelsNamespace;
}

namespace Sytara.Shared.Protocol
{
    internal static class ProtocolNamespace;
}
