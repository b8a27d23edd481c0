// Stand-in for the Jotunn modding library (not available here): the Jotunn.Extensions namespace (callers import it; no member of it is called).
namespace Jotunn.Extensions
{
    internal static class ExtensionsNamespace { }
}
