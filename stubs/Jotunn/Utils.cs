// Stand-in for the Jotunn modding library (not available here): the Jotunn.Utils namespace (callers import it; no member of it is called).
namespace Jotunn.Utils
{
    internal static class UtilsNamespace { }
}
