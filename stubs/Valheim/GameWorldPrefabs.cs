// Stand-in for the game (not available here): the game's prefabs that the plug-in looks up by name, made by the
// stand-in world builder with just the components and child paths the plug-in reads (items, build pieces and
// stations, the fermenter, a fire, boats, the cart, the player, a creature, vegetation and effects).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>Stand-in only: makes the prefab table of GameWorld.</summary>
internal static class GameWorldPrefabs
{
    private static ObjectDB s_db;
    private static ZNetScene s_scene;
    private static readonly Dictionary<string, ItemDrop> s_items = new Dictionary<string, ItemDrop>();

    private static int Layer(string name) => Mathf.Max(0, LayerMask.NameToLayer(name));

    internal static void Build(ObjectDB db, ZNetScene scene)
    {
        s_db = db;
        s_scene = scene;
        s_items.Clear();

        // Effects.
        GameObject placeVfx = Vfx("vfx_Place_wood");
        GameObject placeSfx = Sfx("sfx_build_hammer_wood");
        GameObject hitVfx = Vfx("vfx_HitSparks");
        GameObject hitSfx = Sfx("sfx_wood_hit");
        GameObject destroyVfx = Vfx("vfx_destroyed");
        GameObject destroySfx = Sfx("sfx_wood_destroyed");
        GameObject waterImpactSfx = Sfx("sfx_ship_waterimpact");
        GameObject dustVfx = Vfx("vfx_Dust_footstep");
        GameObject addSfx = Sfx("sfx_fermenter_add");
        GameObject tapSfx = Sfx("sfx_fermenter_tap");
        EffectList PlaceEffect() => Effects(placeVfx, placeSfx);
        EffectList HitEffect() => Effects(hitVfx, hitSfx);
        EffectList DestroyEffect() => Effects(destroyVfx, destroySfx);

        // Items.
        Item("Resin", "$item_resin", ItemDrop.ItemData.ItemType.Material, 50, 0.3f);
        Item("Wood", "$item_wood", ItemDrop.ItemData.ItemType.Material, 50, 2f);
        Item("FineWood", "$item_finewood", ItemDrop.ItemData.ItemType.Material, 50, 2f);
        Item("RoundLog", "$item_roundlog", ItemDrop.ItemData.ItemType.Material, 50, 2f);
        Item("ElderBark", "$item_elderbark", ItemDrop.ItemData.ItemType.Material, 50, 2f);
        Item("LeatherScraps", "$item_leatherscraps", ItemDrop.ItemData.ItemType.Material, 50, 0.5f);
        Item("DeerHide", "$item_deerhide", ItemDrop.ItemData.ItemType.Material, 50, 1f, "model", Mat("deerhide", "Custom/Creature", new Color(0.55f, 0.4f, 0.28f), 64));
        Item("BronzeNails", "$item_bronzenails", ItemDrop.ItemData.ItemType.Material, 100, 0.01f);
        Item("Coal", "$item_coal", ItemDrop.ItemData.ItemType.Material, 50, 2f);
        Item("Iron", "$item_iron", ItemDrop.ItemData.ItemType.Material, 30, 12f, "model", Mat("iron", "Standard", new Color(0.45f, 0.45f, 0.47f), 64));
        Material tin = Mat("tinbar", "Standard", new Color(0.765f, 0.765f, 0.765f), 0);
        tin.SetFloat("_Metallic", 1f);
        tin.SetFloat("_Glossiness", 0.5f);
        Item("Tin", "$item_tin", ItemDrop.ItemData.ItemType.Material, 30, 12f, "model", tin);
        Item("Copper", "$item_copper", ItemDrop.ItemData.ItemType.Material, 30, 12f, "model", Mat("copper", "Standard", new Color(0.72f, 0.45f, 0.2f), 64));
        foreach (var food in new[]
                 {
                     ("Raspberry", "$item_raspberries"), ("Blueberries", "$item_blueberries"), ("Cloudberry", "$item_cloudberries"),
                     ("Lingonberry", "$item_lingonberries"), ("Vineberry", "$item_vineberry"), ("Carrot", "$item_carrot"),
                     ("Turnip", "$item_turnip"), ("Poteitr", "$item_poteitr")
                 })
        {
            ItemDrop berry = Item(food.Item1, food.Item2, ItemDrop.ItemData.ItemType.Consumable, 50, 0.1f);
            berry.m_itemData.m_shared.m_food = 10f;
            berry.m_itemData.m_shared.m_foodStamina = 10f;
            berry.m_itemData.m_shared.m_foodBurnTime = 600f;
        }
        ItemDrop helmet = Item("HelmetLeather", "$item_helmet_leather", ItemDrop.ItemData.ItemType.Helmet, 1, 1f,
            "attach/bronzehelmet", Mat("helmet_leather_mat", "Custom/Creature", new Color(0.5f, 0.35f, 0.2f), 128));
        helmet.m_itemData.m_shared.m_armor = 2f;
        helmet.m_itemData.m_shared.m_useDurability = true;
        helmet.m_itemData.m_shared.m_maxDurability = 200f;
        helmet.m_itemData.m_shared.m_helmetHideHair = ItemDrop.ItemData.HelmetHairType.Hidden;
        helmet.m_itemData.m_durability = 200f;
        ItemDrop scythe = Item("Scythe", "$item_scythe", ItemDrop.ItemData.ItemType.TwoHandedWeapon, 1, 3f,
            "attach/handle", Mat("scythe_mat", "Custom/Creature", new Color(0.4f, 0.3f, 0.2f), 64));
        scythe.m_itemData.m_shared.m_useDurability = true;
        scythe.m_itemData.m_shared.m_attack.m_attackAnimation = "swing_sledge";

        // The hammer and its build pieces.
        GameObject tableObject = New("_HammerPieceTable");
        PieceTable hammerTable = tableObject.AddComponent<PieceTable>();
        ItemDrop hammer = Item("Hammer", "$item_hammer", ItemDrop.ItemData.ItemType.Tool, 1, 2f);
        ItemDrop.ItemData.SharedData hammerShared = hammer.m_itemData.m_shared;
        hammerShared.m_buildPieces = hammerTable;
        hammerShared.m_useDurability = true;
        hammerShared.m_maxDurability = 100f;
        hammerShared.m_useDurabilityDrain = 1f;
        hammerShared.m_attack.m_attackAnimation = "swing_hammer";
        hammerShared.m_attack.m_attackStamina = 5f;
        hammer.m_itemData.m_durability = 100f;

        CraftingStation workbench = Station("piece_workbench", "$piece_workbench", 20f, 1, PlaceEffect(), HitEffect(), DestroyEffect(), ("Wood", 10));
        CraftingStation forge = Station("forge", "$piece_forge", 20f, 2, PlaceEffect(), HitEffect(), DestroyEffect(), ("Wood", 4), ("Copper", 6));
        forge.GetComponent<Piece>().m_craftingStation = workbench;
        CraftingStation cauldron = Station("piece_cauldron", "$piece_cauldron", 10f, 3, PlaceEffect(), HitEffect(), DestroyEffect(), ("Tin", 10));
        cauldron.GetComponent<Piece>().m_craftingStation = workbench;
        GameObject steam = Path(cauldron.gameObject, "HaveFire/steam");
        AddParticles(steam);
        for (int i = 1; i <= 3; i++)
        {
            Extension("piece_workbench_ext" + i, "$piece_workbench_ext" + i, workbench, PlaceEffect(), ("Wood", 5));
        }
        for (int i = 1; i <= 2; i++)
        {
            Extension("forge_ext" + i, "$piece_forge_ext" + i, forge, PlaceEffect(), ("Wood", 5), ("Iron", 1));
        }

        GameObject fermenterObject = BuildPiece("fermenter", "$piece_fermenter", Piece.PieceCategory.Crafting, workbench, new Vector3(1.2f, 1.2f, 1.2f),
            Mat("fermenter_mat", "Custom/Piece", new Color(0.45f, 0.3f, 0.2f), 64), PlaceEffect(), HitEffect(), DestroyEffect(), ("FineWood", 30), ("Resin", 10));
        Fermenter fermenter = fermenterObject.AddComponent<Fermenter>();
        fermenter.m_name = "$piece_fermenter";
        fermenter.m_addedEffects = Effects(addSfx);
        fermenter.m_tapEffects = Effects(tapSfx);
        fermenter.m_outputPoint = Path(fermenterObject, "output").transform;
        fermenter.m_outputPoint.localPosition = new Vector3(0f, 0.5f, 1f);

        GameObject fire = BuildPiece("fire_pit", "$piece_fire", Piece.PieceCategory.Misc, null, new Vector3(1.5f, 0.3f, 1.5f),
            Mat("firepit_mat", "Custom/Piece", new Color(0.3f, 0.3f, 0.3f), 64), PlaceEffect(), HitEffect(), DestroyEffect(), ("Wood", 5));
        GameObject fireArea = Path(fire, "FireArea");
        fireArea.layer = Layer("character_trigger");
        fireArea.transform.localPosition = new Vector3(0f, 0.6f, 0f);
        SphereCollider fireTrigger = fireArea.AddComponent<SphereCollider>();
        fireTrigger.isTrigger = true;
        fireTrigger.radius = 1.2f;
        fireArea.AddComponent<EffectArea>().m_type = EffectArea.Type.Burning | EffectArea.Type.Heat | EffectArea.Type.Fire;
        AddParticles(Path(fire, "flames"));

        BuildPiece("wood_floor", "$piece_woodfloor", Piece.PieceCategory.BuildingWorkbench, workbench, new Vector3(2f, 0.2f, 2f),
            Mat("woodfloor", "Custom/Piece", new Color(0.5f, 0.35f, 0.2f), 64), PlaceEffect(), HitEffect(), DestroyEffect(), ("Wood", 2));
        BuildPiece("woodwall", "$piece_woodwall", Piece.PieceCategory.BuildingWorkbench, workbench, new Vector3(2f, 2f, 0.2f),
            Mat("woodwall", "Custom/Piece", new Color(0.5f, 0.35f, 0.2f), 64), PlaceEffect(), HitEffect(), DestroyEffect(), ("Wood", 2));
        GameObject beam = BuildPiece("wood_beam", "$piece_woodbeam", Piece.PieceCategory.BuildingWorkbench, workbench, new Vector3(2f, 0.2f, 0.2f),
            null, PlaceEffect(), HitEffect(), DestroyEffect(), ("Wood", 1));
        Box(beam, "new", new Vector3(0f, 0.1f, 0f), new Vector3(2f, 0.2f, 0.2f), Mat("woodwall", "Custom/Piece", new Color(0.5f, 0.35f, 0.2f), 64), false);
        GameObject copperStack = BuildPiece("bar_copper_stack", "$piece_copperstack", Piece.PieceCategory.Misc, workbench, new Vector3(1f, 0.5f, 1f),
            null, PlaceEffect(), HitEffect(), DestroyEffect(), ("Copper", 50));
        Box(copperStack, "New/pile", new Vector3(0f, 0.25f, 0f), new Vector3(1f, 0.5f, 1f), Mat("copper", "Standard", new Color(0.72f, 0.45f, 0.2f), 64), false);
        GameObject meadCauldron = BuildPiece("piece_MeadCauldron", "$piece_MeadCauldron", Piece.PieceCategory.Crafting, workbench, new Vector3(1.2f, 1f, 1.2f),
            null, PlaceEffect(), HitEffect(), DestroyEffect(), ("Copper", 10));
        Material meadMat = Mat("MeadCauldron_MAT", "Standard", new Color(0.72f, 0.45f, 0.25f), 128);
        meadMat.SetFloat("_Metallic", 1f);
        meadMat.SetFloat("_Glossiness", 0.48f);
        Box(meadCauldron, "new/default", new Vector3(0f, 0.5f, 0f), new Vector3(1.2f, 1f, 1.2f), meadMat, false);
        GameObject ward = BuildPiece("guard_stone", "$piece_guardstone", Piece.PieceCategory.Misc, workbench, new Vector3(0.6f, 1.5f, 0.6f),
            Mat("guardstone", "Custom/Piece", new Color(0.6f, 0.6f, 0.6f), 64), PlaceEffect(), HitEffect(), DestroyEffect(), ("Wood", 5));
        ward.AddComponent<PrivateArea>();
        GameObject stand = BuildPiece("itemstandh", "$piece_itemstand", Piece.PieceCategory.Furniture, workbench, new Vector3(0.6f, 0.1f, 0.6f),
            Mat("itemstand", "Custom/Piece", new Color(0.5f, 0.35f, 0.2f), 64), PlaceEffect(), HitEffect(), DestroyEffect(), ("FineWood", 2));
        ItemStand itemStand = stand.AddComponent<ItemStand>();
        itemStand.m_name = "$piece_itemstand";
        itemStand.m_attachOther = Path(stand, "attach").transform;
        itemStand.m_attachOther.localPosition = new Vector3(0f, 0.2f, 0f);

        GameObject repair = New("piece_repair", "piece");
        Piece repairPiece = repair.AddComponent<Piece>();
        repairPiece.m_name = "$piece_repair";
        repairPiece.m_repairPiece = true;
        repairPiece.m_icon = Icon("piece_repair");
        hammerTable.m_pieces.Add(repair);

        // Boats and the cart.
        Boat("Karve", "$ship_karve", new Vector3(3f, 1.2f, 10f), "vfx_WaterImpact_karve", waterImpactSfx, PlaceEffect(), HitEffect(), DestroyEffect(), true);
        Boat("Raft", "$ship_raft", new Vector3(3f, 0.6f, 4f), "vfx_WaterImpact_raft", waterImpactSfx, PlaceEffect(), HitEffect(), DestroyEffect(), false);
        Boat("VikingShip", "$ship_longship", new Vector3(5f, 2f, 20f), "vfx_WaterImpact_longship", waterImpactSfx, PlaceEffect(), HitEffect(), DestroyEffect(), false);
        GameObject cart = BuildPiece("Cart", "$tool_cart", Piece.PieceCategory.Misc, workbench, new Vector3(2f, 1f, 3f),
            Mat("cart_mat", "Custom/Piece", new Color(0.5f, 0.35f, 0.2f), 64), PlaceEffect(), HitEffect(), DestroyEffect(), ("Wood", 20));
        cart.AddComponent<Rigidbody>().mass = 100f;
        Vagon vagon = cart.AddComponent<Vagon>();
        vagon.m_deepSnowWalkObj = Path(cart, "DeepSnowTracks");
        Box(cart, "load/barrel", new Vector3(0f, 1.2f, 0f), new Vector3(0.8f, 1f, 0.8f), Mat("barrel_iron", "Custom/Piece", new Color(0.55f, 0.3f, 0.2f), 64), false);
        FootStep cartSteps = cart.AddComponent<FootStep>();
        cartSteps.m_effects.Add(new FootStep.StepEffect { m_name = "dust", m_material = FootStep.GroundMaterial.GenericGround, m_effectPrefabs = new[] { dustVfx } });

        // Vegetation and rocks.
        GameObject dandelion = New("Pickable_Dandelion", "piece_nonsolid");
        dandelion.AddComponent<ZNetView>().m_persistent = true;
        SphereCollider flower = dandelion.AddComponent<SphereCollider>();
        flower.radius = 0.3f;
        flower.center = new Vector3(0f, 0.3f, 0f);
        flower.isTrigger = true;
        Pickable pick = dandelion.AddComponent<Pickable>();
        pick.m_overrideName = "Dandelion";
        Register(dandelion);
        Breakable<Destructible>("Bush01", "Default_small", "bush", new Vector3(0f, 0.5f, 0f), new Vector3(1f, 1f, 1f),
            Mat("bush_mat", "Custom/Vegetation", new Color(0.2f, 0.5f, 0.2f), 64), 20f).m_destroyedEffect = Effects(destroyVfx);
        Breakable<TreeBase>("Beech1", "static_solid", "trunk", new Vector3(0f, 4f, 0f), new Vector3(0.6f, 8f, 0.6f),
            Mat("beech_bark", "Custom/Vegetation", new Color(0.5f, 0.45f, 0.4f), 64), 200f).m_hitEffect = Effects(hitVfx);
        Breakable<MineRock>("rock4_forest", "static_solid", "rock", new Vector3(0f, 1f, 0f), new Vector3(3f, 2f, 3f),
            Mat("rock_mat", "Custom/Piece", new Color(0.4f, 0.4f, 0.4f), 64), 500f).m_minToolTier = 2;

        // Characters.
        BuildPlayer(dustVfx);
        BuildCreature("Greydwarf", "$enemy_greydwarf", Character.Faction.ForestMonsters, 40f);

        // The hammer offers every placeable piece made above (the plug-in adds its own).
        foreach (GameObject go in s_scene.m_prefabs)
        {
            Piece piece = go.GetComponent<Piece>();
            // Boats are kept off the hammer here, because of the Ship check below, unlike the
            // game, where the raft, karve and longship are offered as hammer pieces.
            if (piece != null && !hammerTable.m_pieces.Contains(go) && go.GetComponent<Ship>() == null)
            {
                hammerTable.m_pieces.Add(go);
            }
        }
    }

    // Building blocks ----------------------------------------------------------------------------

    private static GameObject New(string name, string layer = "Default")
    {
        GameObject go = new GameObject(name);
        go.layer = Layer(layer);
        go.transform.SetParent(GameWorld.PrefabRoot.transform, false);
        return go;
    }

    private static void Register(GameObject prefab)
    {
        if (!s_scene.m_prefabs.Contains(prefab))
        {
            s_scene.m_prefabs.Add(prefab);
        }
    }

    /// <summary>A registered, persistent world object of one solid box (vegetation, a rock) that breaks when its health runs out.</summary>
    private static T Breakable<T>(string name, string layer, string part, Vector3 center, Vector3 size, Material material, float health)
        where T : WorldDestructible
    {
        GameObject go = New(name, layer);
        go.AddComponent<ZNetView>().m_persistent = true;
        Box(go, part, center, size, material, true);
        T breakable = go.AddComponent<T>();
        breakable.m_health = health;
        Register(go);
        return breakable;
    }

    /// <summary>The child at a path below the root, made (empty) where missing.</summary>
    private static GameObject Path(GameObject root, string path)
    {
        Transform node = root.transform;
        foreach (string part in path.Split('/'))
        {
            Transform next = node.Find(part);
            if (next == null)
            {
                GameObject child = new GameObject(part);
                child.layer = root.layer;
                child.transform.SetParent(node, false);
                next = child.transform;
            }
            node = next;
        }
        return node.gameObject;
    }

    /// <summary>A box model (and optionally its collider) at a path below the root.</summary>
    private static GameObject Box(GameObject root, string path, Vector3 localPosition, Vector3 size, Material material, bool collider)
    {
        int slash = path.LastIndexOf('/');
        GameObject parent = slash >= 0 ? Path(root, path.Substring(0, slash)) : root;
        GameObject box = GameObject.CreatePrimitive(PrimitiveType.Cube);
        box.name = slash >= 0 ? path.Substring(slash + 1) : path;
        box.layer = root.layer;
        box.transform.SetParent(parent.transform, false);
        box.transform.localPosition = localPosition;
        box.transform.localScale = size;
        if (!collider)
        {
            UnityEngine.Object.DestroyImmediate(box.GetComponent<BoxCollider>());
        }
        if (material != null)
        {
            box.GetComponent<MeshRenderer>().sharedMaterial = material;
        }
        return box;
    }

    private static Material Mat(string name, string shader, Color color, int textureSize)
    {
        Material material = new Material(Shader.Find(shader)) { name = name };
        material.SetColor("_Color", color);
        material.SetFloat("_Glossiness", 0.25f);
        material.SetFloat("_Metallic", 0f);
        if (textureSize > 0)
        {
            // No pixels are ever written to these textures, unlike the game's materials, which
            // carry painted diffuse and normal maps.
            material.SetTexture("_MainTex", new Texture2D(textureSize, textureSize, TextureFormat.RGBA32, false) { name = name + "_d" });
            material.SetTexture("_BumpMap", new Texture2D(textureSize, textureSize, TextureFormat.RGBA32, false) { name = name + "_n" });
        }
        return material;
    }

    private static Sprite Icon(string name)
    {
        // The icon texture never has pixels written to it, so every icon is an empty 32 by 32
        // image, unlike the game's drawn item and piece icons.
        Texture2D texture = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = name + "_icon" };
        Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f), 100f);
        sprite.name = name;
        return sprite;
    }

    private static void AddParticles(GameObject go)
    {
        go.AddComponent<ParticleSystem>();
        go.AddComponent<ParticleSystemRenderer>().sharedMaterial = new Material(Shader.Find("Particles/Standard Unlit")) { name = go.name + "_particles" };
    }

    private static GameObject Vfx(string name)
    {
        GameObject go = New(name, "effect");
        AddParticles(go);
        go.AddComponent<TimedDestruction>().m_timeout = 3f;
        Register(go);
        return go;
    }

    private static GameObject Sfx(string name)
    {
        GameObject go = New(name, "effect");
        go.AddComponent<AudioSource>();
        ZSFX sfx = go.AddComponent<ZSFX>();
        // This clip is one second of silence (44100 samples at 44100 Hz, one channel, no sample
        // data set), unlike the game's sound effects, which play recorded audio.
        sfx.m_audioClips = new[] { AudioClip.Create(name, 44100, 1, 44100, false) };
        sfx.m_minPitch = 0.9f;
        sfx.m_maxPitch = 1.1f;
        sfx.m_minVol = 0.8f;
        sfx.m_maxVol = 1f;
        go.AddComponent<TimedDestruction>().m_timeout = 3f;
        Register(go);
        return go;
    }

    private static EffectList Effects(params GameObject[] prefabs)
    {
        return new EffectList { m_effectPrefabs = prefabs.Select(p => new EffectList.EffectData { m_prefab = p }).ToArray() };
    }

    /// <summary>An item prefab: physics body, collider, network view, item data, a model and an icon.</summary>
    private static ItemDrop Item(string name, string token, ItemDrop.ItemData.ItemType type, int maxStack, float weight,
        string modelPath = "model", Material material = null)
    {
        GameObject go = New(name, "item");
        go.AddComponent<Rigidbody>().mass = Mathf.Max(0.1f, weight);
        go.AddComponent<ZNetView>().m_persistent = true;
        GameObject collider = Path(go, "collider");
        BoxCollider box = collider.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, 0.1f, 0f);
        box.size = new Vector3(0.3f, 0.2f, 0.3f);
        Box(go, modelPath, new Vector3(0f, 0.1f, 0f), new Vector3(0.25f, 0.15f, 0.25f),
            material ?? Mat(name.ToLowerInvariant() + "_mat", "Standard", Color.gray, 32), false);
        ItemDrop drop = go.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        shared.m_name = token;
        shared.m_description = token + "_description";
        shared.m_itemType = type;
        shared.m_maxStackSize = maxStack;
        shared.m_weight = weight;
        shared.m_icons = new[] { Icon(name) };
        drop.m_itemData.m_stack = 1;
        s_db.m_items.Add(go);
        Register(go);
        s_items[name] = drop;
        return drop;
    }

    private static Piece.Requirement[] Requirements((string item, int amount)[] costs)
    {
        return costs.Select(c => new Piece.Requirement { m_resItem = s_items[c.item], m_amount = c.amount, m_amountPerLevel = 1, m_recover = true }).ToArray();
    }

    /// <summary>A build piece: network view, piece data, structure health, a box model with its collider.</summary>
    private static GameObject BuildPiece(string name, string token, Piece.PieceCategory category, CraftingStation station, Vector3 size,
        Material material, EffectList place, EffectList hit, EffectList destroyed, params (string item, int amount)[] costs)
    {
        GameObject go = New(name, "piece");
        go.AddComponent<ZNetView>().m_persistent = true;
        if (material != null)
        {
            Box(go, "model", new Vector3(0f, size.y / 2f, 0f), size, material, true);
        }
        else
        {
            BoxCollider box = go.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, size.y / 2f, 0f);
            box.size = size;
        }
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = token;
        piece.m_description = token + "_description";
        piece.m_category = category;
        piece.m_craftingStation = station;
        piece.m_resources = Requirements(costs);
        piece.m_placeEffect = place;
        piece.m_icon = Icon(name);
        WearNTear wear = go.AddComponent<WearNTear>();
        wear.m_health = 400f;
        wear.m_hitEffect = hit;
        wear.m_destroyedEffect = destroyed;
        Register(go);
        return go;
    }

    private static CraftingStation Station(string name, string token, float buildRange, int useAnimation, EffectList place, EffectList hit,
        EffectList destroyed, params (string item, int amount)[] costs)
    {
        GameObject go = BuildPiece(name, token, Piece.PieceCategory.Crafting, null, new Vector3(1.5f, 1f, 1f),
            Mat(name + "_mat", "Custom/Piece", new Color(0.5f, 0.35f, 0.2f), 64), place, hit, destroyed, costs);
        CraftingStation station = go.AddComponent<CraftingStation>();
        station.m_name = token;
        station.m_rangeBuild = buildRange;
        station.m_useAnimation = useAnimation;
        station.m_icon = go.GetComponent<Piece>().m_icon;
        station.m_areaMarker = Path(go, "AreaMarker");
        station.m_areaMarker.SetActive(false);
        return station;
    }

    private static void Extension(string name, string token, CraftingStation station, EffectList place, params (string item, int amount)[] costs)
    {
        GameObject go = BuildPiece(name, token, Piece.PieceCategory.Crafting, station, new Vector3(0.8f, 0.8f, 0.8f),
            Mat(name + "_mat", "Custom/Piece", new Color(0.5f, 0.35f, 0.2f), 32), place, new EffectList(), new EffectList(), costs);
        StationExtension extension = go.AddComponent<StationExtension>();
        extension.m_craftingStation = station;
    }

    private static void Boat(string name, string token, Vector3 size, string impactName, GameObject impactSfx, EffectList place, EffectList hit,
        EffectList destroyed, bool sail)
    {
        GameObject go = New(name, "vehicle");
        go.AddComponent<ZNetView>().m_persistent = true;
        go.AddComponent<Rigidbody>().mass = 1000f;
        Box(go, "ship/hull", new Vector3(0f, size.y / 2f, 0f), size, Mat(name.ToLowerInvariant() + "_hull", "Custom/Piece", new Color(0.45f, 0.3f, 0.2f), 64), true);
        if (sail)
        {
            Box(go, "ship/mast/Karve_Sail/Karve_Sail", new Vector3(0f, 3f, 0f), new Vector3(2.5f, 2.5f, 0.05f),
                Mat("sail_white", "Custom/Vegetation", new Color(0.9f, 0.88f, 0.8f), 128), false);
        }
        // A boat's Piece here gets no resources, category or crafting station, unlike the game,
        // where each boat costs materials to build.
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = token;
        piece.m_placeEffect = place;
        piece.m_icon = Icon(name);
        WearNTear wear = go.AddComponent<WearNTear>();
        wear.m_health = 500f;
        wear.m_hitEffect = hit;
        wear.m_destroyedEffect = destroyed;
        Ship ship = go.AddComponent<Ship>();
        ship.m_waterImpactEffect = Effects(Vfx(impactName), impactSfx);
        ShipEffects effects = go.AddComponent<ShipEffects>();
        effects.m_speedWakeRoot = Path(go, "WakeEffects");
        AddParticles(Path(effects.m_speedWakeRoot, "wake_foam"));
        AddParticles(Path(effects.m_speedWakeRoot, "splash"));
        effects.m_splashEffects = Path(go, "SplashEffects");
        AddParticles(Path(effects.m_splashEffects, "splash"));
        effects.m_wakeSoundRoot = Path(go, "WakeSound");
        AudioSource wakeSound = effects.m_wakeSoundRoot.AddComponent<AudioSource>();
        // The wake and in-water clips are two seconds of silence (88200 samples at 44100 Hz),
        // unlike the game's looping ship sounds.
        wakeSound.clip = AudioClip.Create("sfx_ship_wake", 88200, 1, 44100, false);
        wakeSound.loop = true;
        effects.m_inWaterSoundRoot = Path(go, "InWaterSound");
        AudioSource inWater = effects.m_inWaterSoundRoot.AddComponent<AudioSource>();
        inWater.clip = AudioClip.Create("sfx_ship_inwater", 88200, 1, 44100, false);
        inWater.loop = true;
        Register(go);
    }

    /// <summary>The player: body, capsule, eye, animator, footsteps and the Player component.</summary>
    private static void BuildPlayer(GameObject dustVfx)
    {
        GameObject go = New("Player", "character");
        go.AddComponent<ZNetView>();
        Rigidbody body = go.AddComponent<Rigidbody>();
        body.mass = 50f;
        CapsuleCollider capsule = go.AddComponent<CapsuleCollider>();
        capsule.center = new Vector3(0f, 0.925f, 0f);
        capsule.height = 1.85f;
        capsule.radius = 0.4f;
        capsule.direction = 1;
        GameObject eye = Path(go, "EyePos");
        eye.transform.localPosition = new Vector3(0f, 1.7f, 0f);
        Path(go, "Visual").AddComponent<Animator>();
        go.AddComponent<ZSyncAnimation>();
        FootStep steps = go.AddComponent<FootStep>();
        steps.m_effects.Add(new FootStep.StepEffect { m_name = "dust", m_material = FootStep.GroundMaterial.GenericGround, m_effectPrefabs = new[] { dustVfx } });
        Player player = go.AddComponent<Player>();
        player.m_name = "Player";
        player.m_eye = eye.transform;
        player.m_health = 100f;
        Register(go);
    }

    private static void BuildCreature(string name, string token, Character.Faction faction, float health)
    {
        GameObject go = New(name, "character");
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>().mass = 50f;
        CapsuleCollider capsule = go.AddComponent<CapsuleCollider>();
        capsule.center = new Vector3(0f, 0.9f, 0f);
        capsule.height = 1.8f;
        capsule.radius = 0.4f;
        capsule.direction = 1;
        Path(go, "Visual").AddComponent<Animator>();
        go.AddComponent<ZSyncAnimation>();
        Character character = go.AddComponent<Humanoid>();
        character.m_name = token;
        character.m_faction = faction;
        character.m_health = health;
        character.m_speed = 3f;
        go.AddComponent<MonsterAI>();
        Register(go);
    }
}
