// Stand-in for the game (not available here): its types, with the members the plug-in calls.
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned, TrainingDummy, AshlandsMonsters }
}
public class Humanoid : Character { }
public class Player : Humanoid
{
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }
}
public class BaseAI : MonoBehaviour { }
public class MonsterAI : BaseAI { }
public class Inventory { }
public class ItemDrop : MonoBehaviour
{
    public class ItemData { }
}
public class ObjectDB : MonoBehaviour { }
public class ZNetScene : MonoBehaviour { }
public class Recipe : ScriptableObject { }
public class Piece : MonoBehaviour
{
    public class Requirement { }
}
public class PieceTable : MonoBehaviour { }
public class CraftingStation : MonoBehaviour { }
public class WearNTear : MonoBehaviour { }
public class Chair : MonoBehaviour { }
public class Ship : MonoBehaviour { }
public class ShipEffects : MonoBehaviour { }
public class Fermenter : MonoBehaviour
{
    public class ItemConversion { }
}
public class ItemStand : MonoBehaviour
{
    public class OrientationSettings { }
}
public class EffectList { }
public class ZNetView : MonoBehaviour { }
public class ZDO { }
public class ZNet : MonoBehaviour { }
public class Terminal : MonoBehaviour
{
    public class ConsoleEventArgs { }
}
public class Hud : MonoBehaviour { }
public class MessageHud : MonoBehaviour { }
public class InventoryGui : MonoBehaviour { }
public class GameCamera : MonoBehaviour { }
public class ZInput { }
public class Heightmap : MonoBehaviour { }
public class StaticTarget : MonoBehaviour
{
    public virtual bool IsPriorityTarget() { return false; }
    public virtual bool IsRandomTarget() { return false; }
}
public class HitData { }
public interface IDestructible { }
public interface Hoverable { }
public interface Interactable { }
public class ZSyncAnimation : MonoBehaviour { }
public class UITooltip : MonoBehaviour { }
public enum DestructibleType { None = 0, Default = 1, Tree = 2, Character = 4, Everything = 7 }
namespace Valheim.SettingsGui
{
    public class KeyboardMouseSettings : MonoBehaviour { }
}
public class KeySetting { }
