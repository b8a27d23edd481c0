using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ValheimAviation
{
    // The craftable aircraft components of AviationComponentCatalog. Each is a clone of the
    // vanilla Resin item (the item infrastructure donor) carrying copies of its parts from the
    // aircraft model, scaled to the item size, with its recipe at its station. Everything made
    // here is destroyed on a plugin unload.
    internal static class AviationComponentItems
    {
        internal const string DonorPrefab = "Resin";

        // Prefab names this plugin registered, or found already registered (a plugin reload).
        private static readonly HashSet<string> s_registered = new HashSet<string>();
        private static readonly Dictionary<string, Sprite> s_sprites = new Dictionary<string, Sprite>();
        private static readonly List<Object> s_owned = new List<Object>();

        internal static int DebugRegisteredCount => s_registered.Count;

        /// <summary>
        /// The one object named exactly <paramref name="name"/> under root (root and inactive
        /// objects included), or null when there is none or more than one: an ambiguous name is
        /// never resolved to an arbitrary copy.
        /// </summary>
        internal static Transform FindExact(Transform root, string name)
        {
            if (root == null) return null;
            Transform found = null;
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                if (t.name != name) continue;
                if (found != null) return null;
                found = t;
            }
            return found;
        }

        // ----- registration --------------------------------------------------------

        /// <summary>
        /// Registers the components not registered yet; returns how many this call registered.
        /// modelSource is the aircraft prefab the part meshes are copied from.
        /// </summary>
        internal static int Register(GameObject modelSource, string detail)
        {
            string problem = AviationComponentCatalog.Validate();
            if (problem != null)
            {
                Debug.LogError("AVIATION_COMPONENTS: the component catalog is inconsistent (" + problem + ") - no component item is registered.");
                return 0;
            }
            GameObject donor = PrefabManager.Instance.GetPrefab(DonorPrefab);
            if (donor == null || donor.GetComponent<ItemDrop>() == null)
            {
                Debug.LogError("AVIATION_COMPONENTS: vanilla prefab '" + DonorPrefab + "' (the item infrastructure donor) was not found - no component item is registered.");
                return 0;
            }

            AviationComponentRegistration.Plan plan = AviationComponentRegistration.Build(
                s_registered,
                name => PrefabManager.Instance.GetPrefab(name) != null,
                name => ItemManager.Instance.GetRecipe(name) != null);
            foreach (string skipped in plan.SkippedItems)
            {
                s_registered.Add(skipped);
                Debug.LogWarning("AVIATION_COMPONENTS: '" + skipped + "' is already registered - not registering it again.");
            }

            int count = 0;
            foreach (ComponentDefinition def in plan.Items)
            {
                GameObject item = PrefabManager.Instance.CreateClonedPrefab(def.PrefabName, donor);
                // The clone is fully configured before Jotunn receives it.
                string model = Configure(item, def, modelSource, detail);
                ItemManager.Instance.AddItem(new CustomItem(item, true));
                bool withRecipe = plan.Recipes.Contains(AviationComponentRegistration.RecipeName(def));
                if (withRecipe) ItemManager.Instance.AddRecipe(new CustomRecipe(BuildRecipeConfig(def)));
                s_registered.Add(def.PrefabName);
                count++;
                Debug.Log("AVIATION_COMPONENTS: registered '" + def.PrefabName + "' ('" + def.DisplayName + "'), "
                    + (withRecipe
                        ? "recipe " + def.Station + " level " + def.MinStationLevel + ": " + string.Join(", ", def.Requirements.Select(r => r.Amount + "x " + r.Prefab))
                        : "its recipe '" + AviationComponentRegistration.RecipeName(def) + "' already exists")
                    + "; weight " + def.Weight + ", " + def.Variants + " variant(s); model " + model + ".");
            }
            return count;
        }

        internal static RecipeConfig BuildRecipeConfig(ComponentDefinition def)
        {
            return new RecipeConfig
            {
                Name = AviationComponentRegistration.RecipeName(def),
                Item = def.PrefabName,
                Amount = def.OutputAmount,
                Enabled = true,
                CraftingStation = def.Station,
                MinStationLevel = def.MinStationLevel,
                Requirements = def.Requirements
                    .Select(r => new RequirementConfig(r.Prefab, r.Amount, 0, false))
                    .ToArray(),
            };
        }

        // The donor's visuals and colliders go, then the component's model, collider, item data,
        // icons and stand poses come in. Returns a label of where the model came from.
        private static string Configure(GameObject item, ComponentDefinition def, GameObject source, string sourceLabel)
        {
            foreach (LODGroup lod in item.GetComponents<LODGroup>()) Object.DestroyImmediate(lod);
            // Backwards, because DestroyImmediate detaches at once and shifts the later indices.
            for (int i = item.transform.childCount - 1; i >= 0; i--)
            {
                GameObject child = item.transform.GetChild(i).gameObject;
                if (child.GetComponentInChildren<Renderer>(true) != null || child.GetComponentInChildren<Collider>(true) != null || child.name == "attach" || child.name == "model")
                {
                    Object.DestroyImmediate(child);
                }
            }
            // A persistent ZNetView keeps a dropped component in the world save; the Rigidbody lets
            // it fall and rest.
            if (item.GetComponent<ZNetView>() == null) { var v = item.AddComponent<ZNetView>(); v.m_persistent = true; }
            if (item.GetComponent<Rigidbody>() == null) item.AddComponent<Rigidbody>();

            GameObject attach = new GameObject("attach") { layer = item.layer };
            attach.transform.SetParent(item.transform, false);
            GameObject model = new GameObject("AviationModel") { layer = item.layer };
            model.transform.SetParent(attach.transform, false);

            Vector3 size;
            string label = BuildModel(model.transform, def, source, sourceLabel, out size);

            // The visual reads Kind in Awake, so it is added while the model is inactive and
            // wakes only after Kind is set.
            model.SetActive(false);
            model.AddComponent<AviationComponentVisual>().Kind = def.Kind;
            model.SetActive(true);

            // The model is centred on the item's origin, so the collider is too; no axis thinner
            // than 5 cm.
            GameObject collider = new GameObject("AviationCollider") { layer = item.layer };
            collider.transform.SetParent(item.transform, false);
            BoxCollider box = collider.AddComponent<BoxCollider>();
            box.center = Vector3.zero;
            box.size = new Vector3(Mathf.Max(0.05f, size.x), Mathf.Max(0.05f, size.y), Mathf.Max(0.05f, size.z));

            ItemDrop drop = item.GetComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
            s.m_name = def.DisplayName;
            s.m_description = def.Description;
            s.m_itemType = ItemDrop.ItemData.ItemType.Misc;
            s.m_weight = def.Weight;
            s.m_maxStackSize = def.MaxStack;
            s.m_maxQuality = def.MaxQuality;
            s.m_variants = def.Variants;
            // One icon per variant, in the variant order (the propeller's tip styles).
            s.m_icons = def.IconNames.Select(icon => AviationComponentIcons.Get(icon, def.Kind)).ToArray();
            s.m_itemStandOffsets = BuildStandOffsets(def, size * 0.5f);
            drop.m_itemData.m_stack = 1;
            drop.m_itemData.m_quality = 1;
            drop.m_itemData.m_variant = 0;
            return label;
        }

        // Copies the definition's parts from the source under modelRoot, keeping their placement
        // relative to the source root, then scales and centres them so the longest axis is
        // TargetLongestMeters. size is the finished box.
        private static string BuildModel(Transform modelRoot, ComponentDefinition def, GameObject source, string sourceLabel, out Vector3 size)
        {
            var parts = new List<Transform>();
            var missing = new List<string>();
            Bounds bounds = new Bounds();
            bool first = true;
            foreach (string name in def.SourceParts)
            {
                Transform t = source != null ? FindExact(source.transform, name) : null;
                MeshFilter filter = t != null ? t.GetComponent<MeshFilter>() : null;
                MeshRenderer renderer = t != null ? t.GetComponent<MeshRenderer>() : null;
                if (filter == null || filter.sharedMesh == null || renderer == null)
                {
                    missing.Add(name);
                    continue;
                }
                Matrix4x4 local = source.transform.worldToLocalMatrix * t.localToWorldMatrix;
                GameObject part = new GameObject(name) { layer = modelRoot.gameObject.layer };
                part.transform.SetParent(modelRoot, false);
                part.transform.localPosition = local.GetColumn(3);
                part.transform.localRotation = local.rotation;
                part.transform.localScale = local.lossyScale;
                part.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                part.AddComponent<MeshRenderer>().sharedMaterials = renderer.sharedMaterials;
                parts.Add(part.transform);

                // The mesh box is axis-aligned in the mesh's own space, not in ours, so the box is
                // grown corner by corner; the first corner seeds it.
                Bounds mb = filter.sharedMesh.bounds;
                for (int c = 0; c < 8; c++)
                {
                    Vector3 corner = mb.center + Vector3.Scale(mb.extents, new Vector3((c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1, (c & 4) == 0 ? -1 : 1));
                    Vector3 p = local.MultiplyPoint3x4(corner);
                    if (first) { bounds = new Bounds(p, Vector3.zero); first = false; }
                    else bounds.Encapsulate(p);
                }
            }

            if (parts.Count == 0)
            {
                size = BuildPlaceholder(modelRoot, def);
                return "PLACEHOLDER (" + (source == null ? "no model source" : "none of its parts on " + sourceLabel) + ")";
            }

            float longest = Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z));
            // Without a measurable box the catalog's own proportion is used.
            float factor = longest > 0f ? def.TargetLongestMeters / longest : 1f / AviationComponentScale.FallbackFactor(def);
            foreach (Transform part in parts)
            {
                part.localPosition = (part.localPosition - bounds.center) * factor;
                part.localScale = part.localScale * factor;
            }
            size = bounds.size * factor;
            return sourceLabel + (missing.Count > 0 ? " (MISSING parts: " + string.Join(", ", missing) + ")" : "")
                + string.Format(", scaled x{0:F3} to {1:F3} x {2:F3} x {3:F3} m", factor, size.x, size.y, size.z);
        }

        // A plain box of the item's length when the source carries none of the parts.
        private static Vector3 BuildPlaceholder(Transform modelRoot, ComponentDefinition def)
        {
            GameObject box = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // Only AviationCollider collides.
            Collider c = box.GetComponent<Collider>(); if (c != null) Object.DestroyImmediate(c);
            box.name = def.PrefabName + "_Placeholder";
            box.layer = modelRoot.gameObject.layer;
            box.transform.SetParent(modelRoot, false);
            Vector3 size = new Vector3(def.TargetLongestMeters, def.TargetLongestMeters * 0.5f, def.TargetLongestMeters * 0.5f);
            box.transform.localScale = size;
            return size;
        }

        internal static List<ItemStand.OrientationSettings> BuildStandOffsets(ComponentDefinition def, Vector3 halfExtents)
        {
            float[] half = { halfExtents.x, halfExtents.y, halfExtents.z };
            // The Horisontal stand is the table, the Vertical one the wall.
            (float[] hp, float[] hr) = AviationComponentLayout.StandOffset(false, half, def.HorizontalStandEuler);
            (float[] vp, float[] vr) = AviationComponentLayout.StandOffset(true, half, def.VerticalStandEuler, def.WallClearanceMeters);
            return new List<ItemStand.OrientationSettings>
            {
                new ItemStand.OrientationSettings
                {
                    m_position = V(hp), m_rotation = V(hr), m_scale = Vector3.one * AviationComponentScale.Stand,
                    m_orientations = ItemStand.Orientation.Horisontal,
                },
                new ItemStand.OrientationSettings
                {
                    m_position = V(vp), m_rotation = V(vr), m_scale = Vector3.one * AviationComponentScale.Stand,
                    m_orientations = ItemStand.Orientation.Vertical,
                },
            };
        }

        private static Vector3 V(float[] a) { return new Vector3(a[0], a[1], a[2]); }

        // ----- owned objects -------------------------------------------------------

        internal static bool TryGetSprite(string icon, out Sprite sprite)
        {
            return s_sprites.TryGetValue(icon, out sprite) && sprite != null;
        }

        internal static void TrackSprite(string icon, Sprite sprite)
        {
            s_sprites[icon] = sprite;
        }

        internal static void TrackOwned(Object owned)
        {
            if (owned != null) s_owned.Add(owned);
        }

        // ----- status --------------------------------------------------------------

        // Pure core of the recipe read-back: what differs from the catalog.
        internal static List<string> VerifyRecipe(ComponentDefinition def, Recipe recipe)
        {
            var problems = new List<string>();
            string id = def.PrefabName;
            if (recipe.m_craftingStation == null) problems.Add(id + ": m_craftingStation is NULL - the recipe is not station-gated (reference unresolved)");
            else if (recipe.m_craftingStation.gameObject.name != def.Station) problems.Add(id + ": resolved station '" + recipe.m_craftingStation.gameObject.name + "' but '" + def.Station + "' was intended");
            if (recipe.m_minStationLevel != def.MinStationLevel) problems.Add(id + ": min station level " + recipe.m_minStationLevel + ", expected " + def.MinStationLevel);
            if (recipe.m_amount != def.OutputAmount) problems.Add(id + ": crafts " + recipe.m_amount + ", expected " + def.OutputAmount);
            if (!recipe.m_enabled) problems.Add(id + ": the recipe is disabled");
            // Encoded as "prefab:amount:perLevel"; sorting makes the order irrelevant.
            var has = (recipe.m_resources ?? new Piece.Requirement[0]).Select(r => (r.m_resItem != null ? r.m_resItem.gameObject.name : "NULL") + ":" + r.m_amount + ":" + r.m_amountPerLevel).ToList();
            var wanted = def.Requirements.Select(r => r.Prefab + ":" + r.Amount + ":0").ToList();
            if (!has.OrderBy(x => x).SequenceEqual(wanted.OrderBy(x => x)))
                problems.Add(id + ": requirements [" + string.Join(", ", has) + "] differ from [" + string.Join(", ", wanted) + "]");
            return problems;
        }

        internal static List<string> DescribeStatus()
        {
            var lines = new List<string>();
            if (ObjectDB.instance == null) { lines.Add("ObjectDB is not ready (load a world first)."); return lines; }
            Player player = Player.m_localPlayer;
            CraftingStation here = player != null ? player.GetCurrentCraftingStation() : null;
            lines.Add("Cheats that list every recipe at any station: no-cost " + (player != null && player.NoCostCheat())
                + ", AllRecipesUnlocked " + (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.AllRecipesUnlocked))
                + "; your station: " + (here != null ? here.m_name + " level " + here.GetLevel() : "none"));
            foreach (ComponentDefinition def in AviationComponentCatalog.All)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(def.PrefabName);
                if (prefab == null)
                {
                    lines.Add(def.PrefabName + ": NOT registered (see the AVIATION_COMPONENTS lines in the log).");
                    continue;
                }
                // Recipes are matched by the item they make, like the game lists them.
                List<Recipe> recipes = ObjectDB.instance.m_recipes.Where(r => r != null && r.m_item != null && r.m_item.gameObject.name == def.PrefabName).ToList();
                if (recipes.Count != 1)
                {
                    lines.Add("PROBLEM: " + def.PrefabName + ": " + recipes.Count + " recipes produce it (expected exactly 1)");
                    continue;
                }
                Recipe recipe = recipes[0];
                // The native station rule: the recipe's station by name, at its level or higher.
                bool listedHere = recipe.m_craftingStation == null
                    || (here != null && here.m_name == recipe.m_craftingStation.m_name && here.GetLevel() >= recipe.m_minStationLevel);
                lines.Add(def.PrefabName + " '" + prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name + "': station "
                    + (recipe.m_craftingStation != null ? recipe.m_craftingStation.gameObject.name + " (" + recipe.m_craftingStation.m_name + ")" : "NONE (craftable anywhere!)")
                    + " min level " + recipe.m_minStationLevel + ", crafts " + recipe.m_amount + ", requires "
                    + string.Join(", ", (recipe.m_resources ?? new Piece.Requirement[0]).Select(r => r.m_amount + "x " + (r.m_resItem != null ? r.m_resItem.gameObject.name : "UNRESOLVED")))
                    + "; listed at your station by the native rules: " + listedHere);
                foreach (string problem in VerifyRecipe(def, recipe)) lines.Add("PROBLEM: " + problem);
            }
            return lines;
        }

        internal static void ReportStatus(Terminal.ConsoleEventArgs args)
        {
            foreach (string line in DescribeStatus())
            {
                // Always logged, and echoed to the console when there is one.
                Debug.Log("AVIATION_COMPONENTS_STATUS: " + line);
                args?.Context?.AddString(line);
            }
        }

        internal static void DestroyAllForPluginUnload()
        {
            foreach (Object o in s_owned) Kill(o);
            s_owned.Clear();
            // The style cache points at materials destroyed above, so it is dropped too.
            AviationComponentVisual.DestroyStyleMaterials();
            foreach (Sprite sprite in s_sprites.Values)
            {
                if (sprite == null) continue;
                Kill(sprite.texture);
                Kill(sprite);
            }
            s_sprites.Clear();
            // A prefab still in PrefabManager is refused by the next Register anyway.
            s_registered.Clear();
        }

        private static void Kill(Object o)
        {
            if (o == null) return;
            // Object.Destroy is not allowed outside play mode, so DestroyImmediate is used there.
            if (Application.isPlaying) Object.Destroy(o); else Object.DestroyImmediate(o);
        }
    }
}
