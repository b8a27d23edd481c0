/*
 * Registers a non-stackable fuel-can item by cloning the vanilla Resin prefab. It then replaces
 * that clone's model and item data, and builds the can's look from three procedural meshes.
 * NewFullCan makes a full can by writing StillFuelCan content into the item's custom data, and
 * DropFullCan and DropFermentedBucket spawn items in the world. A Harmony postfix adds the content
 * line to tooltips, and a console command rewrites a carried can's content. The meshes,
 * placeholder materials and icon objects created here go into s_owned, so
 * DestroyAllForPluginUnload can free them and reset registration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimAviation
{
    /// <summary>
    /// The portable moonshine fuel container. It is produced only by the Copper Still
    /// (there is no crafting recipe) and carries its fuel content as per-item custom
    /// data. The model is a tin body, a handle on top and a screw cap, built as
    /// procedural preview-part meshes.
    /// </summary>
    internal static class AviationMoonshineJerrycan
    {
        /// <summary>
        /// Cached icon sprite. Icon() builds it once, and the unload teardown sets it back to null
        /// so the next Icon() call rebuilds it.
        /// </summary>
        private static UnityEngine.Sprite s_icon;
        /// <summary>
        /// True once Register has run or has found the prefab already present. It makes later
        /// Register calls no-ops until DestroyAllForPluginUnload clears it.
        /// </summary>
        private static bool s_registered;

        // Procedural meshes: one tin body, one handle on top, one separate screw cap.
        internal const string BodyName = "Jerrycan_Body";
        /// <summary>
        /// The part names are used twice: BuildModel names the child objects with them, and
        /// CanParts lists them with their material roles. Both must stay in step.
        /// </summary>
        internal const string HandleName = "Jerrycan_Handle";
        internal const string CapName = "Jerrycan_Cap";

        /// <summary>
        /// Maps each mesh part to a paint role: Tin for the body, Iron for the handle and cap.
        /// AviationJerrycanVisual passes this table to AviationNativeMaterialPreview.ApplyToParts.
        /// </summary>
        internal static readonly PreviewPartSpec[] CanParts =
        {
            new PreviewPartSpec { Path = BodyName, Slots = new[] { PreviewRole.Tin } },
            new PreviewPartSpec { Path = HandleName, Slots = new[] { PreviewRole.Iron } },
            new PreviewPartSpec { Path = CapName, Slots = new[] { PreviewRole.Iron } },
        };

        /// <summary>
        /// Read-only view of s_registered for diagnostics.
        /// </summary>
        internal static bool DebugRegistered => s_registered;

        /// <summary>
        /// Plugin-owned objects (meshes, materials, textures, sprites) destroyed on unload.
        /// </summary>
        private static readonly System.Collections.Generic.List<UnityEngine.Object> s_owned =
            new System.Collections.Generic.List<UnityEngine.Object>();

        /// <summary>
        /// Registers the container as a clone of the vanilla Resin prefab.
        /// </summary>
        internal static int Register()
        {
            // Registration is skipped when this class already registered the item or when Jotunn
            // already knows a prefab by this name. Creating a second clone under the same name is
            // therefore avoided.
            if (s_registered || PrefabManager.Instance.GetPrefab("AviationMoonshineJerrycan") != null)
            {
                // The flag is set even when another path created the prefab, so later calls take
                // this branch at once.
                s_registered = true;
                UnityEngine.Debug.LogWarning("AVIATION_STILL: 'AviationMoonshineJerrycan' is already registered - not registering it again.");
                return 0;
            }

            // Resin is only the donor of the ItemDrop infrastructure. Without an ItemDrop
            // component, ConfigureItem could not set the item data, so registration stops and
            // returns 0.
            GameObject resin = PrefabManager.Instance.GetPrefab("Resin");
            if (resin == null || resin.GetComponent<ItemDrop>() == null)
            {
                UnityEngine.Debug.LogError("AVIATION_STILL: vanilla prefab 'Resin' (the item infrastructure donor) was not found - the jerrycan is not registered.");
                return 0;
            }

            // Fully configure the clone before registration.
            GameObject item = PrefabManager.Instance.CreateClonedPrefab("AviationMoonshineJerrycan", resin);
            // The clone is fully configured before AddItem, so the registered prefab already
            // carries the new model, data and icon.
            ConfigureItem(item);
            // No recipe is given. The item therefore exists in ObjectDB but can only appear
            // through NewFullCan or DropFullCan.
            ItemManager.Instance.AddItem(new CustomItem(item, fixReference: true)); // no recipe: produced only by the Still

            // The return value counts newly registered items: 1 here, 0 on every early exit.
            s_registered = true;
            UnityEngine.Debug.Log(string.Format(
                "AVIATION_STILL: registered the item '{0}' ('{1}'): non-stackable, produced only by the Copper Still, content = one tank ({2:F1} units) as per-item metadata, no recipe.",
                "AviationMoonshineJerrycan", "Moonshine Jerrycan", AviationConfig.FuelCapacityUnits));
            return 1;
        }

        /// <summary>
        /// Replaces the Resin clone's donor data with the jerrycan's own: name, weight,
        /// stacking off, the model, a collider, an icon and a ZNetView.
        /// </summary>
        internal static void ConfigureItem(GameObject item)
        {
            // Strip the donor's LOD groups and every child that carries renderers,
            // colliders or the donor's model/attach nodes.
            foreach (LODGroup lod in item.GetComponents<LODGroup>())
            {
                // DestroyImmediate removes the donor parts now, not at frame end. This matters
                // because the child scan below and the new children added afterwards must not see
                // them.
                UnityEngine.Object.DestroyImmediate(lod);
            }
            // The loop runs backwards because destroying a child shifts the indices of the
            // children after it.
            for (int i = item.transform.childCount - 1; i >= 0; i--)
            {
                GameObject child = item.transform.GetChild(i).gameObject;
                // A child is removed if it, or anything under it, has a renderer or a collider, or
                // if it is the donor's "model" or "attach" node. Other children stay.
                if (child.GetComponentInChildren<Renderer>(true) != null ||
                    child.GetComponentInChildren<Collider>(true) != null ||
                    child.name == "model" || child.name == "attach")
                {
                    UnityEngine.Object.DestroyImmediate(child);
                }
            }

            // A ZNetView and a Rigidbody are added only when the clone lacks them, so donor
            // components that exist are kept.
            if (item.GetComponent<ZNetView>() == null)
            {
                ZNetView znv = item.AddComponent<ZNetView>();
                // The added net view is marked persistent, so dropped cans are saved with the
                // world.
                znv.m_persistent = true;
            }
            if (item.GetComponent<Rigidbody>() == null)
            {
                item.AddComponent<Rigidbody>();
            }

            // Resulting hierarchy: item → attach → AviationModel → the three parts, with the
            // collider on a separate child of the item root. Each new object takes the item's
            // layer.
            GameObject attach = new GameObject("attach") { layer = item.layer };
            attach.transform.SetParent(item.transform, false);

            GameObject model = new GameObject("AviationModel") { layer = item.layer };
            model.transform.SetParent(attach.transform, false);
            // BuildModel creates the three mesh parts under AviationModel, each with a "Preview_"
            // placeholder material.
            BuildModel(model.transform);

            // Box collider on its own child of the item root, sized to the can body.
            GameObject collRoot = new GameObject("AviationCollider") { layer = item.layer };
            collRoot.transform.SetParent(item.transform, false);
            BoxCollider coll = collRoot.AddComponent<BoxCollider>();
            // The collider's base sits at the item origin, matching the mesh origin at the body's
            // bottom centre, and it rises 0.354 m.
            float height = 0.354f;
            coll.center = new Vector3(0f, height * 0.5f, 0f);
            // Width and depth equal the body footprint: 2 × 0.13 = 0.26 m and 2 × 0.06 = 0.12 m.
            coll.size = new Vector3(0.26f, height, 0.12f);

            // Runtime native paint of the preview parts.
            attach.AddComponent<AviationJerrycanVisual>();

            // ItemDrop is known to exist here, because Register checked the donor for it before
            // cloning.
            ItemDrop drop = item.GetComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            shared.m_name = "Moonshine Jerrycan";
            shared.m_description = "A tin jerrycan of strong moonshine fuel. Hold E at an aircraft's fuel cap to pour it into the tank; stop at any time and the rest stays in the can.";
            shared.m_itemType = ItemDrop.ItemData.ItemType.Misc;
            shared.m_weight = 4f;
            // Stacking would merge cans with different custom data, so every can stays a single
            // item with its own content.
            shared.m_maxStackSize = 1; // never stacks: each can carries its own content
            shared.m_maxQuality = 1;
            shared.m_scaleByQuality = 0f;
            shared.m_variants = 0;
            shared.m_questItem = false;
            shared.m_value = 0;
            shared.m_teleportable = true;
            // Icon() returns the cached sprite or builds it on first use, so every call shares one
            // sprite.
            shared.m_icons = new[] { Icon() };
            shared.m_food = 0f;
            shared.m_foodStamina = 0f;
            shared.m_foodEitr = 0f;
            shared.m_foodBurnTime = 0f;
            shared.m_consumeStatusEffect = null; // not edible/drinkable

            // These are the prefab's template values; NewFullCan sets the same fields again on
            // each clone.
            drop.m_itemData.m_stack = 1;
            drop.m_itemData.m_quality = 1;
            drop.m_itemData.m_variant = 0;
            // The template has empty custom data. A can without written content then reads as
            // unknown through StillFuelCan.Read.
            drop.m_itemData.m_customData.Clear(); // the template carries no content
        }

        /// <summary>
        /// Returns a new, full jerrycan item with its content written into the
        /// instance's custom data, or null when the item is not registered.
        /// </summary>
        internal static ItemDrop.ItemData NewFullCan()
        {
            // Returns null until ObjectDB exists and contains the registered prefab, for example
            // before a world is loaded.
            GameObject prefab = ObjectDB.instance != null
                ? ObjectDB.instance.GetItemPrefab("AviationMoonshineJerrycan")
                : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                return null;
            }
            // The template data is cloned so that writing content affects only this new instance.
            ItemDrop.ItemData data = drop.m_itemData.Clone();
            data.m_dropPrefab = prefab;
            data.m_stack = 1;
            data.m_quality = 1;
            data.m_variant = 0;
            // The item is stamped with the current world level in the same way as the fermented
            // bucket below.
            data.m_worldLevel = (byte)Game.m_worldLevel;
            data.m_customData.Clear();
            // The content is one full tank at the configured capacity, stored as custom-data
            // entries by StillFuelCan.
            StillFuelCan.Write(data.m_customData, StillFuelCan.NewFull(AviationConfig.FuelCapacityUnits));
            return data;
        }

        /// <summary>
        /// Drops a full moonshine can at the given position.
        /// </summary>
        internal static void DropFullCan(Vector3 at)
        {
            var full = NewFullCan();
            if (full != null)
            {
                // A can is dropped with a stack of 1 and no rotation. If registration is missing,
                // the can is lost and only an error is logged.
                ItemDrop.DropItem(full, 1, at, Quaternion.identity);
            }
            else
            {
                UnityEngine.Debug.LogError("AVIATION_STILL: the jerrycan item is not registered - the finished can could not be returned.");
            }
        }

        /// <summary>
        /// Drops a fermented mash bucket at the given position.
        /// </summary>
        internal static void DropFermentedBucket(Vector3 at)
        {
            // This follows the same lookup pattern as NewFullCan, but for the fermented mash
            // bucket item. That item is registered elsewhere and is only looked up here.
            GameObject prefab = ObjectDB.instance != null
                ? ObjectDB.instance.GetItemPrefab("AviationMoonshineMashFermented")
                : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                UnityEngine.Debug.LogError("AVIATION_STILL: the fermented mash bucket is not registered - the loaded bucket could not be returned.");
                return;
            }
            // The template data is cloned; its custom data is left as the prefab defines it.
            ItemDrop.ItemData data = drop.m_itemData.Clone();
            data.m_dropPrefab = prefab;
            data.m_stack = 1;
            data.m_quality = 1;
            data.m_worldLevel = (byte)Game.m_worldLevel;
            ItemDrop.DropItem(data, 1, at, Quaternion.identity);
        }

        /// <summary>
        /// Reports whether ApplyHook patched the tooltip successfully.
        /// </summary>
        internal static bool HookApplied => s_hookApplied;
        private static bool s_hookApplied;

        /// <summary>
        /// Patches the item tooltip so jerrycans show their content line below the
        /// vanilla text. A failure is logged and leaves the can working without it.
        /// </summary>
        internal static void ApplyHook(HarmonyLib.Harmony harmony)
        {
            try
            {
                // The exact six-parameter GetTooltip overload is resolved by reflection. A
                // signature change then shows up as a null here and not as a patch on the wrong
                // method.
                System.Reflection.MethodInfo getTooltip = HarmonyLib.AccessTools.Method(
                    typeof(ItemDrop.ItemData), "GetTooltip",
                    new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) });
                if (getTooltip == null)
                {
                    // Throwing sends a missing method to the same catch, logging and false flag as
                    // any patch failure.
                    throw new MissingMethodException("ItemDrop.ItemData.GetTooltip");
                }
                // TooltipPostfix runs after every GetTooltip call, not only for jerrycans, so it
                // filters the item itself.
                harmony.Patch(getTooltip, postfix: new HarmonyLib.HarmonyMethod(typeof(AviationMoonshineJerrycan), nameof(TooltipPostfix)));
                s_hookApplied = true;
            }
            catch (Exception ex)
            {
                s_hookApplied = false;
                UnityEngine.Debug.LogError("AVIATION_STILL: patching the item tooltip failed (" + ex.Message + ") - the jerrycan works but its tooltip shows no content percentage.");
            }
        }

        /// <summary>
        /// Harmony fills __result with the original tooltip; the ref parameter lets the postfix
        /// replace it.
        /// </summary>
        private static void TooltipPostfix(ItemDrop.ItemData item, ref string __result)
        {
            try
            {
                // An item counts as a can by its drop-prefab name or its shared display name.
                // Other items, or data without shared data, leave the tooltip unchanged.
                if (item == null || item.m_shared == null ||
                    !StillFuelCan.IsCan(item.m_dropPrefab != null ? item.m_dropPrefab.name : null, item.m_shared.m_name))
                {
                    return;
                }
                // The content line is appended after a blank line; a null original tooltip is
                // treated as empty.
                __result = (__result ?? string.Empty) + "\n\n" + StillFuelCan.TooltipLine(StillFuelCan.Read(item.m_customData));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Developer console command: sets the content percentage of the first carried
        /// moonshine can and reports the result to the log and the console.
        /// </summary>
        internal static void SetCarriedCanPercent(Terminal.ConsoleEventArgs args)
        {
            // Every failure path writes a message to the console context, if one is present, and
            // returns without changing anything.
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                args?.Context?.AddString("No local player.");
                return;
            }
            float percent;
            // args[0] is the command itself, so the percent is args[1]. It is parsed with the
            // invariant culture, so "12.5" works regardless of system locale.
            if (args == null || args.Length < 2 || !float.TryParse(args[1], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out percent))
            {
                args?.Context?.AddString("Usage: aviation_can_set <percent 0-100> (sets the first Moonshine Jerrycan you carry; developer cheat for testing the stored content)");
                return;
            }
            // Takes the first can found in the inventory's item order. Further cans are untouched.
            ItemDrop.ItemData carried = player.GetInventory().GetAllItems()
                .FirstOrDefault(i => i.m_shared != null && StillFuelCan.IsCan(i.m_dropPrefab != null ? i.m_dropPrefab.name : null, i.m_shared.m_name));
            if (carried == null)
            {
                args.Context?.AddString("You carry no Moonshine Jerrycan.");
                return;
            }
            StillFuelCan.Content prior = StillFuelCan.Read(carried.m_customData);
            // A can with known content keeps its own capacity; otherwise the configured tank size
            // is used. For example, a capacity of 40 with the argument 25 gives 40 × 25 / 100 = 10
            // units.
            double capacity = prior.Known ? prior.Capacity : AviationConfig.FuelCapacityUnits;
            // The percent is clamped to 0–100 first, so an argument of 150 fills the can exactly
            // to capacity and −5 empties it.
            StillFuelCan.Write(carried.m_customData, new StillFuelCan.Content
            {
                Known = true,
                Capacity = capacity,
                Units = capacity * Mathf.Clamp(percent, 0f, 100f) / 100d,
            });
            // The content is read back from custom data, so the message shows what was actually
            // stored.
            string message = "Jerrycan content set: " + StillFuelCan.TooltipLine(StillFuelCan.Read(carried.m_customData));
            UnityEngine.Debug.Log("AVIATION_STILL_CAN: " + message);
            args.Context?.AddString(message);
        }

        /// <summary>
        /// Builds the inventory icon once. It first tries the embedded PNG resource and falls back
        /// to a flat grey square.
        /// </summary>
        private static Sprite Icon()
        {
            if (s_icon != null)
            {
                return s_icon;
            }
            try
            {
                using (var stream = System.Reflection.Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("ValheimAviation.Jerrycan.AviationMoonshineJerrycan.png"))
                {
                    if (stream != null)
                    {
                        // A single Read may return fewer bytes than asked, so the loop repeats
                        // until the buffer is full or the stream ends.
                        byte[] data = new byte[stream.Length];
                        int total = 0;
                        while (total < data.Length)
                        {
                            int read = stream.Read(data, total, data.Length - total);
                            if (read <= 0)
                            {
                                break;
                            }
                            total += read;
                        }
                        // The 2×2 size is only a starting size; a successful PNG load resizes the
                        // texture to the image's dimensions.
                        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                        {
                            name = "AviationJerrycan_Icon",
                            hideFlags = HideFlags.HideAndDontSave,
                        };
                        tex.wrapMode = TextureWrapMode.Clamp;
                        tex.filterMode = FilterMode.Bilinear;
                        // On success, the sprite covers the whole loaded texture, with its pivot
                        // at the centre and 100 pixels per unit.
                        if (AviationComponentIcons.LoadPng(tex, data))
                        {
                            s_icon = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
                            s_icon.name = tex.name;
                            s_icon.hideFlags = HideFlags.HideAndDontSave;
                            s_owned.Add(tex);
                            s_owned.Add(s_icon);
                        }
                        else
                        {
                            // A texture that failed to decode is destroyed at once and never added
                            // to s_owned.
                            UnityEngine.Object.Destroy(tex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("AVIATION_STILL: the jerrycan icon could not be loaded (" + ex.Message + ").");
            }
            // This branch covers a missing resource, a decode failure and an exception alike.
            if (s_icon == null)
            {
                UnityEngine.Debug.LogWarning("AVIATION_STILL: the embedded icon 'ValheimAviation.Jerrycan.AviationMoonshineJerrycan.png' is missing - using a flat placeholder icon.");
                // The fallback is a 64×64 opaque grey texture, so the item always has an icon.
                var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false)
                {
                    name = "AviationJerrycan_IconFallback",
                    hideFlags = HideFlags.HideAndDontSave,
                };
                var colors = new Color[64 * 64];
                for (int i = 0; i < colors.Length; i++)
                {
                    colors[i] = new Color(0.62f, 0.64f, 0.66f, 1f);
                }
                tex.SetPixels(colors);
                tex.Apply();
                s_icon = Sprite.Create(tex, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 100f);
                s_icon.name = tex.name;
                s_icon.hideFlags = HideFlags.HideAndDontSave;
                s_owned.Add(tex);
                s_owned.Add(s_icon);
            }
            return s_icon;
        }

        // ------------------------------------------------------------------
        // Preview model
        // ------------------------------------------------------------------

        /// <summary>
        /// Plugin-created placeholder material: Standard shader with only the category
        /// color set.
        /// </summary>
        private static Material Placeholder(string role, Color colour)
        {
            // If the Standard shader cannot be found, Sprites/Default is used.
            Shader shader = Shader.Find("Standard") ?? Shader.Find("Sprites/Default");
            var material = new Material(shader)
            {
                name = "Preview_" + role,
                hideFlags = HideFlags.HideAndDontSave,
            };
            // The colour is set only if the chosen shader exposes _Color.
            if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", colour);
            }
            // Each call makes a new material, so the handle and the cap get separate Iron
            // materials. Both are owned for teardown.
            s_owned.Add(material);
            return material;
        }

        /// <summary>
        /// Creates one child with a mesh and a renderer on the parent's layer. The mesh goes into
        /// s_owned; the material was added by Placeholder.
        /// </summary>
        private static GameObject Part(Transform parent, string name, Mesh mesh, Material material)
        {
            var part = new GameObject(name) { layer = parent.gameObject.layer };
            part.transform.SetParent(parent, false);
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            part.AddComponent<MeshRenderer>().sharedMaterial = material;
            s_owned.Add(mesh);
            return part;
        }

        /// <summary>
        /// The "Preview_" prefix from Placeholder is what AviationJerrycanVisual looks for when
        /// deciding whether to keep repainting.
        /// </summary>
        internal static void BuildModel(Transform root)
        {
            Part(root, BodyName, BuildBody(), Placeholder("Tin", new Color(0.62f, 0.64f, 0.67f)));
            Part(root, HandleName, BuildHandle(), Placeholder("Iron", new Color(0.12f, 0.12f, 0.13f)));
            Part(root, CapName, BuildCap(), Placeholder("Iron", new Color(0.12f, 0.12f, 0.13f)));
        }

        /// <summary>
        /// The normals are computed from the triangles. Vertices shared between faces get averaged,
        /// smooth normals, while separate vertices keep a hard edge.
        /// </summary>
        private static Mesh Finish(string name, List<Vector3> v, List<Vector2> uv, List<int> t)
        {
            var mesh = new Mesh { name = name };
            mesh.SetVertices(v);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(t, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// The body is a prism 0.32 m tall over an octagon: a 0.26 × 0.12 m rectangle with its
        /// corners cut back 0.018 m. It has its own side faces plus top and bottom fans.
        /// </summary>
        private static Mesh BuildBody()
        {
            float hw = 0.13f, hd = 0.06f, r = 0.018f, height = 0.32f;
            var corners = new[]
            {
                new Vector2(-hw + r, -hd), new Vector2(hw - r, -hd), new Vector2(hw, -hd + r), new Vector2(hw, hd - r),
                new Vector2(hw - r, hd), new Vector2(-hw + r, hd), new Vector2(-hw, hd - r), new Vector2(-hw, -hd + r),
            };
            var v = new List<Vector3>();
            var uv = new List<Vector2>();
            var t = new List<int>();
            // Each of the 8 outline edges gets four vertices of its own. The sides therefore shade
            // flat with hard edges: 32 vertices and 16 triangles.
            for (int i = 0; i < corners.Length; i++)
            {
                Vector2 a = corners[i];
                Vector2 b = corners[(i + 1) % corners.Length];
                int q = v.Count;
                v.Add(new Vector3(a.x, 0f, a.y));
                v.Add(new Vector3(b.x, 0f, b.y));
                v.Add(new Vector3(b.x, height, b.y));
                v.Add(new Vector3(a.x, height, a.y));
                uv.Add(new Vector2(0f, 0f)); uv.Add(new Vector2(1f, 0f)); uv.Add(new Vector2(1f, 1f)); uv.Add(new Vector2(0f, 1f));
                // The index order q, q+3, q+1 / q+1, q+3, q+2 splits the quad along its diagonal
                // from the bottom-right vertex to the top-left one.
                t.AddRange(new[] { q, q + 3, q + 1, q + 1, q + 3, q + 2 });
            }
            // The top and bottom caps each add a centre vertex and a ring of 8, so the body totals
            // 32 + 2 × 9 = 50 vertices.
            foreach (bool top in new[] { true, false })
            {
                int centre = v.Count;
                v.Add(new Vector3(0f, top ? height : 0f, 0f));
                uv.Add(new Vector2(0.5f, 0.5f));
                int ring = v.Count;
                for (int i = 0; i < corners.Length; i++)
                {
                    v.Add(new Vector3(corners[i].x, top ? height : 0f, corners[i].y));
                    // The cap UVs map the footprint onto 0–1. For example, the corner x = 0.13
                    // gives u = 0.5 + 0.13 / 0.26 = 1.
                    uv.Add(new Vector2(0.5f + corners[i].x / (2f * hw), 0.5f + corners[i].y / (2f * hd)));
                }
                for (int i = 0; i < corners.Length; i++)
                {
                    int a = ring + i, b = ring + (i + 1) % corners.Length;
                    // The two caps use opposite winding, so the top fan faces up and the bottom
                    // fan faces down.
                    if (top)
                    {
                        t.AddRange(new[] { centre, b, a });
                    }
                    else
                    {
                        t.AddRange(new[] { centre, a, b });
                    }
                }
            }
            return Finish("AviationJerrycanBody", v, uv, t);
        }

        private static Mesh BuildHandle()
        {
            // Handle: a square-section arc swept over the body top.
            // Body origin = bottom centre; top = 0.32 m.
            var v = new List<Vector3>();
            var uv = new List<Vector2>();
            var t = new List<int>();
            // The arc's ends lie at x = 0 and x = -0.11, and it peaks 0.06 above topY. topY sits 4
            // mm below the body top so the open tube ends are buried. sectionHalfWidth is the
            // half-width of the 0.016 m square section.
            float cx = -0.055f, sweep = 0.055f, arcRise = 0.06f, sectionHalfWidth = 0.008f, topY = 0.32f - 0.004f;
            // 17 sections at angles 0…π sweep the arc. At angle 0 the centre is x = −0.055 + 0.055
            // = 0, at π it is −0.11, and the peak at π/2 is topY + 0.06.
            for (int i = 0; i <= 16; i++)
            {
                float ang = Mathf.PI * i / 16f;
                Vector3 c = new Vector3(cx + Mathf.Cos(ang) * sweep, topY + Mathf.Sin(ang) * arcRise, 0f);
                // For an ellipse (sweep·cos, arcRise·sin) the normal is (arcRise·cos, sweep·sin).
                // This keeps the section square to the curve.
                Vector3 radial = new Vector3(Mathf.Cos(ang) * arcRise, Mathf.Sin(ang) * sweep, 0f).normalized;
                Vector3 side = Vector3.forward;
                // These four corners are ±0.008 along radial and along z, giving the 0.016 m
                // square section.
                v.Add(c + radial * sectionHalfWidth + side * sectionHalfWidth);
                v.Add(c + radial * sectionHalfWidth - side * sectionHalfWidth);
                v.Add(c - radial * sectionHalfWidth - side * sectionHalfWidth);
                v.Add(c - radial * sectionHalfWidth + side * sectionHalfWidth);
                // The u coordinate follows the arc and v goes around the section in steps of 0.25.
                for (int j = 0; j < 4; j++)
                {
                    uv.Add(new Vector2(i / 16f, j * 0.25f));
                }
            }
            // 16 segments × 4 faces × 2 triangles = 128 triangles over 68 vertices. The tube ends
            // are left open.
            for (int i = 0; i < 16; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    int a = i * 4 + j, b = i * 4 + (j + 1) % 4, a2 = a + 4, b2 = b + 4;
                    // (j + 1) % 4 wraps the fourth face back to the first corner, and the +4
                    // offsets point to the same corners on the next section.
                    t.AddRange(new[] { a, a2, b, b, a2, b2 });
                }
            }
            return Finish("AviationJerrycanHandle", v, uv, t);
        }

        /// <summary>
        /// The cap is two stacked 14-sided cylinders: a collar from 0.316 to 0.326 m and a knob
        /// from 0.326 to 0.36 m.
        /// </summary>
        private static Mesh BuildCap()
        {
            // Screw cap: a wide collar with a narrower knob on top, seated on the body top.
            var v = new List<Vector3>();
            var uv = new List<Vector2>();
            var t = new List<int>();
            // The cap's centre is offset 0.075 m along x, on the opposite side of the body from
            // the handle.
            float cx = 0.075f;
            // The cap sits on the same seat height as the handle's topY, 4 mm below the body top,
            // so its underside is hidden inside the body.
            float seat = 0.316f;
            // The local function appends to the shared v, uv and t lists, with indices offset by
            // baseIdx. This lets both cylinders share one mesh.
            void Cylinder(float r, float ya, float yb)
            {
                int baseIdx = v.Count;
                // Each ring has 15 vertices for 14 segments. The last vertex repeats the first
                // position so the u coordinate can run from 0 to 1 without wrapping.
                for (int k = 0; k < 2; k++)
                {
                    for (int j = 0; j <= 14; j++)
                    {
                        float a = j / 14f * Mathf.PI * 2f;
                        v.Add(new Vector3(cx + Mathf.Cos(a) * r, k == 0 ? ya : yb, Mathf.Sin(a) * r));
                        uv.Add(new Vector2(j / 14f, k));
                    }
                }
                // The upper ring starts 15 vertices after the lower one.
                int ring = 15;
                for (int j = 0; j < 14; j++)
                {
                    int a = baseIdx + j;
                    t.AddRange(new[] { a, a + ring, a + 1, a + 1, a + ring, a + ring + 1 });
                }
                // Only the top is closed, with a fan around a centre vertex at yb. The bottom
                // stays open because it sits inside the body.
                int c = v.Count;
                v.Add(new Vector3(cx, yb, 0f));
                uv.Add(new Vector2(0.5f, 0.5f));
                for (int j = 0; j < 14; j++)
                {
                    t.AddRange(new[] { c, baseIdx + ring + j + 1, baseIdx + ring + j });
                }
            }

            float collarR = 0.0351f;
            float collarHeight = 0.01f, knobHeight = 0.034f;
            // The collar's radius of 0.0351 m is wider than the knob's 0.026 m, which forms the
            // visible step.
            Cylinder(collarR, seat, seat + collarHeight);
            Cylinder(0.026f, seat + collarHeight, seat + collarHeight + knobHeight);
            return Finish("AviationJerrycanCap", v, uv, t);
        }

        /// <summary>
        /// Plugin-owned unload teardown.
        /// </summary>
        internal static void DestroyAllForPluginUnload()
        {
            // Entries already destroyed compare equal to null in Unity and are skipped.
            foreach (UnityEngine.Object owned in s_owned)
            {
                if (owned != null)
                {
                    // In play mode, Destroy is used. Outside play mode Destroy is not allowed, so
                    // DestroyImmediate is used there.
                    if (UnityEngine.Application.isPlaying)
                    {
                        UnityEngine.Object.Destroy(owned);
                    }
                    else
                    {
                        UnityEngine.Object.DestroyImmediate(owned);
                    }
                }
            }
            s_owned.Clear();
            // Clearing the icon and the flag lets a later Register rebuild everything from
            // scratch.
            s_icon = null;
            s_registered = false;
        }
    }

    /// <summary>
    /// Runtime native paint for the jerrycan meshes: applies the native preview
    /// materials to the parts and retries while placeholder materials remain.
    /// </summary>
    internal sealed class AviationJerrycanVisual : MonoBehaviour
    {
        /// <summary>
        /// Counts repaint attempts made by Retry; Awake's first attempt is not counted.
        /// </summary>
        private int _tries;

        /// <summary>
        /// The first repaint happens as soon as the model is instantiated.
        /// </summary>
        private void Awake()
        {
            Apply();
        }

        /// <summary>
        /// Retry runs 0.5 s after Start and then every 2 s. Attempts 1–30 fall at 0.5, 2.5, … 58.5
        /// s, and the call at 60.5 s cancels the repeat.
        /// </summary>
        private void Start()
        {
            // Retry a few times while placeholder materials remain.
            InvokeRepeating(nameof(Retry), 0.5f, 2f);
        }

        /// <summary>
        /// Scans every MeshRenderer under this object, inactive ones included, for a material that
        /// still carries Placeholder's "Preview_" name.
        /// </summary>
        private bool PlaceholdersRemain()
        {
            foreach (MeshRenderer renderer in GetComponentsInChildren<MeshRenderer>(true))
            {
                foreach (Material material in renderer.sharedMaterials)
                {
                    // An ordinal comparison is used, so the match is exact and independent of
                    // culture.
                    if (material != null && material.name.StartsWith("Preview_", StringComparison.Ordinal))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// This passes this component's transform (the attach node) and the CanParts role table to
        /// the shared painter.
        /// </summary>
        private void Apply()
        {
            AviationNativeMaterialPreview.ApplyToParts(transform, AviationMoonshineJerrycan.CanParts);
        }

        private void Retry()
        {
            // The repeat stops as soon as no placeholder remains or after 30 counted attempts,
            // whichever comes first.
            if (_tries >= 30 || !PlaceholdersRemain())
            {
                CancelInvoke(nameof(Retry));
                return;
            }
            _tries++;
            Apply();
        }
    }
}
