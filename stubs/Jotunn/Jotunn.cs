// Stand-in for the Jotunn modding library (not available here): a small working replacement.
namespace Jotunn
{
    public static class Main { public const string ModGuid = "com.jotunn.jotunn"; }
}
namespace Jotunn.Managers
{
    public class PrefabManager { }
    public class ItemManager { }
    public class PieceManager { }
    public class GUIManager { }
}
namespace Jotunn.Utils
{
    internal static class UtilsNamespace { }
}
namespace Jotunn.Entities
{
    public class CustomItem { }
    public class CustomPiece { }
    public class CustomRecipe { }
    public class CustomPrefab { }
}
namespace Jotunn.Configs
{
    public class ItemConfig { }
    public class RequirementConfig { }
    public class PieceConfig { }
    public class RecipeConfig { }
}
namespace Jotunn.Extensions
{
    internal static class ExtensionsNamespace { }
}
