// Stand-in for the game (not available here): the stand-in-only world builder. GameWorld.Create makes what the game
// would have loaded — the session (ZNet with a world uid), the prefab tables (ZNetScene, ObjectDB) with the game's
// prefabs that the plug-in looks up, flat land around the origin with a shore and sea beyond (a TerrainCollider
// with a Heightmap, a WaterVolume), weather, the HUD, crafting panel, console and camera, the input layer, and
// the local Player with an inventory. GameWorld.Destroy tears it down again.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;

/// <summary>Stand-in only: builds and tears down the game world.</summary>
public static class GameWorld
{
    /// <summary>Stand-in only: the shape of the world GameWorld.Create makes.</summary>
    public class WorldOptions
    {
        public string WorldName = "StandInWorld";
        public long WorldUid = 1234567890L;
        /// <summary>Height of the flat land (the water surface is at WaterLevel).</summary>
        public float LandHeight = 32f;
        public float WaterLevel = 30f;
        public float SeaFloor = 20f;
        /// <summary>Land is flat within this distance of the origin, then slopes to the sea floor over ShoreWidth.</summary>
        public float ShoreDistance = 200f;
        public float ShoreWidth = 40f;
        /// <summary>Where the player starts (x, z; y is put on the ground).</summary>
        public Vector3 PlayerStart = Vector3.zero;
    }

    public static WorldOptions Options { get; private set; }

    /// <summary>The live root holding the world's managers, terrain, water, camera and screens.</summary>
    public static GameObject Root { get; private set; }

    /// <summary>The inactive root holding the prefabs (never awake, as prefabs are not in a scene).</summary>
    public static GameObject PrefabRoot { get; private set; }

    public static bool Exists => Root != null;

    /// <summary>The world's ground height: flat land around the origin, a shore slope, then the sea floor.</summary>
    public static float TerrainHeightAt(float x, float z)
    {
        WorldOptions o = Options ?? new WorldOptions();
        float r = Mathf.Sqrt(x * x + z * z);
        if (r <= o.ShoreDistance)
        {
            return o.LandHeight;
        }
        float t = Mathf.Clamp01((r - o.ShoreDistance) / Mathf.Max(0.01f, o.ShoreWidth));
        return Mathf.Lerp(o.LandHeight, o.SeaFloor, t);
    }

    /// <summary>Makes the world and returns the local player.</summary>
    public static Player Create(WorldOptions options = null)
    {
        if (Root != null)
        {
            Destroy();
        }
        Options = options ?? new WorldOptions();
        Game.m_worldLevel = 0;
        Game.Unpause();

        PrefabRoot = new GameObject("_GamePrefabs");
        PrefabRoot.SetActive(false);
        Root = new GameObject("_GameWorld");

        ZNet.World = new World(Options.WorldName, Options.WorldUid);
        ZNet.IsSinglePlayer = true;
        Root.AddComponent<ZNet>();
        Root.AddComponent<Game>();
        ZoneSystem zones = Root.AddComponent<ZoneSystem>();
        zones.m_waterLevel = Options.WaterLevel;
        zones.TerrainHeight = TerrainHeightAt;
        Root.AddComponent<EnvMan>();
        AudioMan audio = Root.AddComponent<AudioMan>();
        audio.m_masterMixer = new AudioMixer("MasterMixer", "SFX", "Music", "Ambient", "GUI");
        ObjectDB db = Root.AddComponent<ObjectDB>();
        ZNetScene scene = Root.AddComponent<ZNetScene>();
        GameWorldPrefabs.Build(db, scene);
        db.UpdateRegisters();
        scene.RebuildNamedPrefabs();

        BuildTerrainAndWater();

        Root.AddComponent<Menu>();
        Root.AddComponent<StoreGui>();
        Root.AddComponent<TextInput>();
        Root.AddComponent<Minimap>();
        Root.AddComponent<MessageHud>();
        Child(Root, "Console").AddComponent<Console>();
        Child(Root, "Chat").AddComponent<Chat>();
        GameWorldScreens.BuildHud(Root);
        GameWorldScreens.BuildInventoryGui(Root);
        ZInput.Initialize();

        GameObject camera = Child(Root, "Main Camera");
        camera.tag = "MainCamera";
        camera.AddComponent<Camera>();
        camera.AddComponent<GameCamera>();

        Vector3 start = Options.PlayerStart;
        start.y = TerrainHeightAt(start.x, start.z);
        GameObject playerObject = UnityEngine.Object.Instantiate(scene.GetPrefab("Player"), start, Quaternion.identity);
        Player player = playerObject.GetComponent<Player>();
        Player.m_localPlayer = player;
        ZNet.instance.SetReferencePosition(start);
        camera.transform.position = start + new Vector3(0f, 2f, -4f);
        Debug.Log("GAME_WORLD: created world '" + Options.WorldName + "' (uid " + Options.WorldUid + ") with " + scene.m_prefabs.Count
            + " prefabs, " + db.m_items.Count + " items; player at " + start);
        return player;
    }

    /// <summary>Removes the world: its managers, prefabs, every networked object and the player.</summary>
    public static void Destroy()
    {
        foreach (ZNetView view in UnityEngine.Object.FindObjectsOfType<ZNetView>())
        {
            if (view != null)
            {
                UnityEngine.Object.DestroyImmediate(view.gameObject);
            }
        }
        if (Player.m_localPlayer != null)
        {
            UnityEngine.Object.DestroyImmediate(Player.m_localPlayer.gameObject);
        }
        Player.m_localPlayer = null;
        if (Root != null)
        {
            UnityEngine.Object.DestroyImmediate(Root);
        }
        if (PrefabRoot != null)
        {
            UnityEngine.Object.DestroyImmediate(PrefabRoot);
        }
        Root = null;
        PrefabRoot = null;
        ZNet.World = null;
        ZInput.Shutdown();
        Terminal.ResetCommands();
        Game.Unpause();
        Options = null;
    }

    /// <summary>Places a copy of a game prefab in the world (as the spawn command does).</summary>
    public static GameObject Spawn(string prefabName, Vector3 position, Quaternion rotation)
    {
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
        if (prefab == null)
        {
            return null;
        }
        GameObject go = UnityEngine.Object.Instantiate(prefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop != null)
        {
            drop.m_itemData.m_dropPrefab = prefab;
        }
        return go;
    }

    /// <summary>Places a prefab standing on the ground at (x, z).</summary>
    public static GameObject SpawnOnGround(string prefabName, float x, float z, float yaw = 0f)
    {
        return Spawn(prefabName, new Vector3(x, TerrainHeightAt(x, z), z), Quaternion.Euler(0f, yaw, 0f));
    }

    private static void BuildTerrainAndWater()
    {
        GameObject terrain = Child(Root, "Terrain");
        terrain.layer = LayerMask.NameToLayer("terrain");
        TerrainCollider ground = terrain.AddComponent<TerrainCollider>();
        ground.HeightAt = TerrainHeightAt;
        terrain.AddComponent<Heightmap>();

        // One sea volume under the whole map: from the sea floor up to the water surface. The land
        // stands above it, so it only matters where the ground dips below the water.
        GameObject water = Child(Root, "WaterVolume");
        water.layer = LayerMask.NameToLayer("WaterVolume");
        BoxCollider box = water.AddComponent<BoxCollider>();
        box.isTrigger = true;
        float depth = Mathf.Max(1f, Options.WaterLevel - Options.SeaFloor);
        box.center = new Vector3(0f, Options.SeaFloor + depth / 2f, 0f);
        box.size = new Vector3(8192f, depth, 8192f);
        water.AddComponent<WaterVolume>();
    }

    internal static GameObject Child(GameObject parent, string name)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go;
    }
}
