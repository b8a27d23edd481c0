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
    // The shape of the world Create makes.
    private const string WorldName = "StandInWorld";
    private const long WorldUid = 1234567890L;
    /// <summary>Height of the flat land (the water surface is at WaterLevel).</summary>
    private const float LandHeight = 32f;
    private const float WaterLevel = 30f;
    private const float SeaFloor = 20f;
    /// <summary>Land is flat within this distance of the origin, then slopes to the sea floor over ShoreWidth.</summary>
    private const float ShoreDistance = 200f;
    private const float ShoreWidth = 40f;

    /// <summary>The live root holding the world's managers, terrain, water, camera and screens.</summary>
    public static GameObject Root { get; private set; }

    /// <summary>The inactive root holding the prefabs (never awake, as prefabs are not in a scene).</summary>
    public static GameObject PrefabRoot { get; private set; }

    /// <summary>The world's ground height: flat land around the origin, a shore slope, then the sea floor.</summary>
    public static float TerrainHeightAt(float x, float z)
    {
        float r = Mathf.Sqrt(x * x + z * z);
        if (r <= ShoreDistance)
        {
            return LandHeight;
        }
        float t = Mathf.Clamp01((r - ShoreDistance) / ShoreWidth);
        return Mathf.Lerp(LandHeight, SeaFloor, t);
    }

    /// <summary>Makes the world and returns the local player.</summary>
    public static Player Create()
    {
        if (Root != null)
        {
            Destroy();
        }
        Game.m_worldLevel = 0;

        PrefabRoot = new GameObject("_GamePrefabs");
        PrefabRoot.SetActive(false);
        Root = new GameObject("_GameWorld");

        ZNet.World = new World(WorldUid);
        ZNet.IsSinglePlayer = true;
        Root.AddComponent<ZNet>();
        ZoneSystem zones = Root.AddComponent<ZoneSystem>();
        zones.m_waterLevel = WaterLevel;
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

        // The player starts at the origin, on the ground.
        Vector3 start = new Vector3(0f, TerrainHeightAt(0f, 0f), 0f);
        GameObject playerObject = UnityEngine.Object.Instantiate(scene.GetPrefab("Player"), start, Quaternion.identity);
        Player player = playerObject.GetComponent<Player>();
        Player.m_localPlayer = player;
        ZNet.instance.SetReferencePosition(start);
        camera.transform.position = start + new Vector3(0f, 2f, -4f);
        Debug.Log("GAME_WORLD: created world '" + WorldName + "' (uid " + WorldUid + ") with " + scene.m_prefabs.Count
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
        float depth = WaterLevel - SeaFloor;
        box.center = new Vector3(0f, SeaFloor + depth / 2f, 0f);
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
