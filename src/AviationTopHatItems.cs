/*
 * Registers a helmet-slot item by cloning a vanilla donor prefab through Jotunn's PrefabManager,
 * rebuilding its model, collider and item data, then adding it and a workbench recipe to
 * ItemManager. Register checks the catalog and refuses duplicates, and Configure builds the model
 * from the bundle prefab that LoadModelSource and ModelProblem accepted, or from a primitive
 * placeholder otherwise. The resulting bounds size the box collider and the item-stand offsets. A
 * handler hooked once on OnItemsRegistered reads the recipe back from ObjectDB through
 * VerifyRecipes, which DescribeStatus reuses for a console report. Static fields keep the bundle,
 * sprite, flags and created objects between calls, and DestroyAllForPluginUnload releases them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ValheimAviation
{
    // The top hat (AviationTopHat) is a helmet-slot armour item cloned from the vanilla
    // leather cap (HelmetLeather). Its model comes from top_hat.assetbundle, or from a
    // plain placeholder when the bundle is missing or its model is unusable. It is
    // crafted at the workbench, level 2. Each registration is read back and logged.
    internal static class AviationTopHatItems
    {
        /// <summary>
        /// Set after a successful registration, or when a prefab with the item's name already
        /// exists, so later Register calls return 0 at once; cleared only on plugin unload.
        /// </summary>
        private static bool s_registered;
        /// <summary>
        /// Icon creates this once and every later call returns it; its texture is destroyed with it
        /// on unload.
        /// </summary>
        private static Sprite s_sprite;
        /// <summary>
        /// Loaded once and reused by later LoadModelSource calls. A rejected model unloads it with
        /// true, and plugin unload unloads it with false.
        /// </summary>
        private static AssetBundle s_bundle;
        /// <summary>
        /// Keeps OnItemsRegisteredVerify subscribed at most once; the unload path unsubscribes and
        /// clears it together.
        /// </summary>
        private static bool s_diagnosticsHooked;

        // Test hook.
        internal static bool DebugForceFallback { get; set; }
        /// <summary>
        /// Configure increments exactly one of these two counters per call, so a test can tell
        /// which model path ran.
        /// </summary>
        internal static int DebugBuiltFromSource;
        internal static int DebugBuiltFallback;
        /// <summary>
        /// Reports only this class's flag, not whether PrefabManager still holds the prefab.
        /// </summary>
        internal static bool DebugRegistered { get { return s_registered; } }
        // Everything this class created, destroyed on a plugin unload.
        private static readonly List<Object> s_owned = new List<Object>();

        /// <summary>
        /// Result of one Configure call: whether the placeholder was used and why, and the model's
        /// box in item-root space.
        /// </summary>
        internal struct BuildReport
        {
            public bool Fallback;
            public string Problem;
            public Vector3 Lo;
            public Vector3 Hi;
            /// <summary>
            /// True only when both corners lie within 0.004 of the catalog's values on every axis
            /// (see Near).
            /// </summary>
            public bool BoundsMatchCatalog;
        }

        // ----- the model prefab ----------------------------------------------------

        internal static GameObject LoadModelSource(string pluginDir, out string label)
        {
            // A null plugin directory becomes empty, so the path is just the file name and
            // resolves against the process's current directory.
            string path = Path.Combine(pluginDir ?? string.Empty, "top_hat.assetbundle");
            if (!File.Exists(path)) { label = "'" + path + "' does not exist"; return null; }
            // Checked before loading, so a bundle loaded by an earlier call is reused instead of
            // being opened a second time.
            if (s_bundle == null) s_bundle = AssetBundle.LoadFromFile(path);
            if (s_bundle == null) { label = "'" + path + "' could not be loaded"; return null; }
            GameObject prefab = s_bundle.LoadAsset<GameObject>("AviationTopHatModel");
            string problem = ModelProblem(prefab);
            // Unload(true) also destroys any assets already taken from the bundle, and clearing
            // the cache makes the next call reload from disk.
            if (problem != null) { label = "the bundle's model was rejected (" + problem + ")"; s_bundle.Unload(true); s_bundle = null; return null; }
            // On success the label is just the file name; each failure label is a reason phrase
            // that Register inserts into its warning.
            label = "top_hat.assetbundle";
            return prefab;
        }

        // Everything the build needs out of the model prefab, checked up front.
        internal static string ModelProblem(GameObject prefab)
        {
            // Checks run in order and the first failure is returned; null means the prefab is
            // usable. BuildFromSource runs the same check again before copying.
            if (prefab == null) return "no prefab 'AviationTopHatModel' inside";
            Transform hat = AviationComponentItems.FindExact(prefab.transform, "TopHat");
            // A null from FindExact is reported as the renderer being missing or ambiguous.
            if (hat == null) return "no renderer named 'TopHat' (or it is ambiguous)";
            MeshFilter filter = hat.GetComponent<MeshFilter>();
            MeshRenderer renderer = hat.GetComponent<MeshRenderer>();
            if (filter == null || filter.sharedMesh == null)
            {
                return "the hat renderer has no mesh";
            }
            // Only the first material slot is checked; later slots may still be null.
            if (renderer == null || renderer.sharedMaterials.Length == 0 || renderer.sharedMaterials[0] == null)
            {
                return "the hat renderer has no material";
            }
            return null;
        }

        // ----- registration --------------------------------------------------------

        internal static int Register(GameObject source, string sourceLabel)
        {
            // The catalog must be internally consistent before anything is built from it.
            string problem = AviationTopHatCatalog.Validate();
            // Returning here happens before any Jotunn call, so nothing is cloned, subscribed or
            // flagged.
            if (problem != null)
            {
                Debug.LogError("AVIATION_TOPHAT: the hat catalog is inconsistent (" + problem + ") - the hat is not registered.");
                return 0;
            }
            // A prefab of this name registered by anything else also blocks registration. Setting
            // the flag makes every later call skip the lookup.
            if (s_registered || PrefabManager.Instance.GetPrefab("AviationTopHat") != null)
            {
                s_registered = true;
                Debug.LogWarning("AVIATION_TOPHAT: 'AviationTopHat' is already registered - not registering it again.");
                return 0;
            }
            GameObject donor = PrefabManager.Instance.GetPrefab("HelmetLeather");
            // Configure reads and overwrites the donor clone's ItemDrop data, so a donor without
            // one is rejected here rather than failing there.
            if (donor == null || donor.GetComponent<ItemDrop>() == null)
            {
                Debug.LogError("AVIATION_TOPHAT: vanilla prefab 'HelmetLeather' (the helmet infrastructure donor) was not found - the hat is not registered.");
                return 0;
            }
            // A missing model is only a warning; Configure then builds the placeholder and records
            // the reason in its report.
            if (source == null)
            {
                Debug.LogWarning("AVIATION_TOPHAT: no hat model is available (" + sourceLabel + ") - the hat uses a plain placeholder model until top_hat.assetbundle is installed.");
            }

            // Subscribing before AddItem means the handler is in place when Jotunn later raises
            // the event for this registration.
            if (!s_diagnosticsHooked)
            {
                s_diagnosticsHooked = true;
                ItemManager.OnItemsRegistered += OnItemsRegisteredVerify;
            }

            // Clone under our own prefab name and register it with its recipe.
            GameObject item = PrefabManager.Instance.CreateClonedPrefab("AviationTopHat", donor);
            // Configure finishes the clone before AddItem, so the registered prefab already
            // carries its final model and data.
            BuildReport report = Configure(item, source);
            ItemManager.Instance.AddItem(new CustomItem(item, true));
            // The recipe names its item, station and requirements as strings; their resolution is
            // what OnItemsRegisteredVerify checks afterwards.
            ItemManager.Instance.AddRecipe(new CustomRecipe(BuildRecipeConfig()));
            s_registered = true;
            // The armour, weight, hair and station literals here repeat the values set in
            // Configure and BuildRecipeConfig rather than reading them back, so a change to one
            // needs the same change here. A requirement with Amount 10 prints as "10x " plus its
            // prefab name.
            Debug.Log(string.Format(
                "AVIATION_TOPHAT: registered '{0}' ('{1}'), recipe {2} level {3}: {4}; armour {5}, weight {6}, helmet slot, hair {7} / beard {8}; model from {9}, bounds {10:F3},{11:F3},{12:F3} .. {13:F3},{14:F3},{15:F3} ({16}).",
                "AviationTopHat", "Barnaby's Top Hat", "piece_workbench", 2,
                string.Join(", ", Enumerable.Select<ComponentRequirement, string>(AviationTopHatCatalog.Requirements, r => r.Amount + "x " + r.Prefab)),
                1f, 0.5f,
                "HiddenHat", "Default",
                report.Fallback ? "PLACEHOLDER (" + report.Problem + ")" : sourceLabel,
                report.Lo.x, report.Lo.y, report.Lo.z, report.Hi.x, report.Hi.y, report.Hi.z,
                report.BoundsMatchCatalog ? "match the catalog" : "DIFFER from the catalog"));
            // Returns the number of items registered: 1 here, 0 on every early exit.
            return 1;
        }

        /// <summary>
        /// Builds the single recipe; VerifyRecipes later compares the resolved recipe against these
        /// same values.
        /// </summary>
        internal static RecipeConfig BuildRecipeConfig()
        {
            // Each requirement gets 0 per level and recover false, which matches the ":0" suffix
            // VerifyRecipes expects.
            return new RecipeConfig
            {
                Name = AviationTopHatCatalog.RecipeName,
                Item = "AviationTopHat",
                Amount = 1,
                Enabled = true,
                CraftingStation = "piece_workbench",
                MinStationLevel = 2,
                Requirements = Enumerable
                    .Select(AviationTopHatCatalog.Requirements, r => new RequirementConfig(r.Prefab, r.Amount, 0, false))
                    .ToArray(),
            };
        }

        // The donor's visuals and colliders are removed, along with a model left by an
        // earlier build, before the hat's own model and collider are added.
        internal static BuildReport Configure(GameObject item, GameObject source)
        {
            var report = new BuildReport();
            // DestroyImmediate removes these at once, so the child scan below and the new model do
            // not share the object with leftovers that a deferred Destroy would keep until frame
            // end.
            foreach (LODGroup lod in item.GetComponents<LODGroup>()) Object.DestroyImmediate(lod);
            // Walks backwards because destroying a child shrinks childCount and shifts the later
            // indices.
            for (int i = item.transform.childCount - 1; i >= 0; i--)
            {
                GameObject child = item.transform.GetChild(i).gameObject;
                // A child is removed whole if a renderer or collider exists anywhere beneath it
                // (inactive ones included) or if it has one of the two names; other children
                // survive.
                if (child.GetComponentInChildren<Renderer>(true) != null || child.GetComponentInChildren<Collider>(true) != null || child.name == "attach" || child.name == "model")
                {
                    Object.DestroyImmediate(child);
                }
            }
            // Only added when the clone lacks them; an added network view is marked persistent.
            if (item.GetComponent<ZNetView>() == null) { var v = item.AddComponent<ZNetView>(); v.m_persistent = true; }
            if (item.GetComponent<Rigidbody>() == null) item.AddComponent<Rigidbody>();

            // Both new objects keep the identity local transform from SetParent(false), so bounds
            // measured in the model's space are also item-root space, which the collider below
            // relies on.
            GameObject attach = new GameObject("attach"); attach.layer = item.layer; attach.transform.SetParent(item.transform, false);
            GameObject model = new GameObject("AviationModel"); model.layer = item.layer; model.transform.SetParent(attach.transform, false);

            // A default Bounds has zero size, and the forced and no-source paths leave it that
            // way; they set only Problem, so the zero-size test below turns Fallback on.
            Bounds bounds = new Bounds();
            if (DebugForceFallback || source == null)
            {
                report.Problem = DebugForceFallback ? "forced" : "no model prefab";
            }
            else
            {
                BuildFromSource(model.transform, source, ref report, out bounds);
            }
            // Catches both the paths that built nothing and a source mesh whose transformed box
            // collapsed to zero size.
            if (!report.Fallback && bounds.size == Vector3.zero) report.Fallback = true;
            if (report.Fallback)
            {
                // A reason already set is kept: a null source stays "no model prefab"; only an
                // unexplained fallback gets the generic text.
                if (report.Problem == null) report.Problem = "the model could not be used";
                bounds = BuildFallback(model.transform);
                DebugBuiltFallback++;
            }
            else
            {
                DebugBuiltFromSource++;
            }
            report.Lo = bounds.min;
            report.Hi = bounds.max;
            // The match is only logged by Register; a mismatch changes nothing in the build.
            report.BoundsMatchCatalog = Near(bounds.min, AviationTopHatCatalog.ModelLo) && Near(bounds.max, AviationTopHatCatalog.ModelHi);

            // A collider no thinner than 5 cm on any axis.
            GameObject collider = new GameObject("AviationCollider") { layer = item.layer };
            collider.transform.SetParent(item.transform, false);
            BoxCollider box = collider.AddComponent<BoxCollider>();
            box.center = bounds.center;
            // Each axis is clamped separately: bounds size (0.3, 0, 0.3) gives a box of (0.3,
            // 0.05, 0.3).
            box.size = new Vector3(Mathf.Max(0.05f, bounds.size.x), Mathf.Max(0.05f, bounds.size.y), Mathf.Max(0.05f, bounds.size.z));

            attach.AddComponent<AviationTopHatVisual>();

            // The settings below replace the donor helmet's values one by one, so any donor field
            // not listed keeps its vanilla value.
            ItemDrop drop = item.GetComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
            s.m_name = "Barnaby's Top Hat";
            s.m_description = "A gentleman never leaves his hat behind. His landing gear, occasionally.";
            s.m_itemType = ItemDrop.ItemData.ItemType.Helmet;
            s.m_weight = 0.5f;
            s.m_scaleWeightByQuality = 0f;
            s.m_maxStackSize = 1;
            s.m_autoStack = false;
            s.m_maxQuality = 1;
            s.m_scaleByQuality = 0f;
            s.m_variants = 0;
            s.m_armor = 1f;
            s.m_armorPerLevel = 0f;
            // Empty lists rather than null, so DescribeStatus can read Count without a check.
            s.m_damageModifiers = new List<HitData.DamageModPair>();
            s.m_movementModifier = 0f;
            s.m_equipStatusEffect = null;
            s.m_setStatusEffect = null;
            s.m_setName = string.Empty;
            s.m_setSize = 0;
            s.m_eitrRegenModifier = 0f;
            s.m_homeItemsStaminaModifier = 0f;
            s.m_heatResistanceModifier = 0f;
            s.m_jumpStaminaModifier = 0f;
            s.m_attackStaminaModifier = 0f;
            s.m_blockStaminaModifier = 0f;
            s.m_dodgeStaminaModifier = 0f;
            s.m_swimStaminaModifier = 0f;
            s.m_sneakStaminaModifier = 0f;
            s.m_runStaminaModifier = 0f;
            // Durability 400 with no per-level gain; the instance durability below starts at the
            // same full value.
            s.m_useDurability = true;
            s.m_maxDurability = 400f;
            s.m_durabilityPerLevel = 0f;
            s.m_canBeReparied = true;
            s.m_destroyBroken = false;
            // Enum.Parse throws ArgumentException if the game's enum lacks the name, which would
            // end Configure after the model and collider were already built.
            s.m_helmetHideHair = (ItemDrop.ItemData.HelmetHairType)Enum.Parse(typeof(ItemDrop.ItemData.HelmetHairType), "HiddenHat");
            s.m_helmetHideBeard = (ItemDrop.ItemData.HelmetHairType)Enum.Parse(typeof(ItemDrop.ItemData.HelmetHairType), "Default");
            s.m_helmetHairSettings = new List<ItemDrop.ItemData.HelmetHairSettings>();
            s.m_helmetBeardSettings = new List<ItemDrop.ItemData.HelmetHairSettings>();
            // Icon caches its sprite, so every build shares one sprite.
            s.m_icons = new[] { Icon() };
            // Offsets come from the same bounds as the collider, so the placeholder and a real
            // model get different stand positions.
            s.m_itemStandOffsets = BuildStandOffsets(bounds.min, bounds.max);
            s.m_questItem = false;
            s.m_value = 0;
            s.m_teleportable = true;
            // Instance data for a fresh drop: one item, quality 1, full durability.
            drop.m_itemData.m_stack = 1;
            drop.m_itemData.m_quality = 1;
            drop.m_itemData.m_variant = 0;
            drop.m_itemData.m_durability = 400f;
            return report;
        }

        /// <summary>
        /// Reads the first three elements of expected; equality within 0.004 is strict, so a
        /// difference of exactly 0.004 fails.
        /// </summary>
        private static bool Near(Vector3 v, float[] expected)
        {
            return Mathf.Abs(v.x - expected[0]) < 0.004f && Mathf.Abs(v.y - expected[1]) < 0.004f && Mathf.Abs(v.z - expected[2]) < 0.004f;
        }

        // ----- stand offsets -------------------------------------------------------

        internal static List<ItemStand.OrientationSettings> BuildStandOffsets(Vector3 lo, Vector3 hi)
        {
            // The catalog works on float arrays; StandOffset returns a position and a rotation
            // array, with true for the horizontal stand and false for the vertical.
            float[] lo3 = { lo.x, lo.y, lo.z };
            float[] hi3 = { hi.x, hi.y, hi.z };
            (float[] hp, float[] hr) = AviationTopHatCatalog.StandOffset(true, lo3, hi3);
            (float[] vp, float[] vr) = AviationTopHatCatalog.StandOffset(false, lo3, hi3);
            return new List<ItemStand.OrientationSettings>
            {
                new ItemStand.OrientationSettings
                {
                    // Scale stays one, so the two entries differ only in position and rotation.
                    m_position = V(hp), m_rotation = V(hr), m_scale = Vector3.one,
                    m_orientations = ItemStand.Orientation.Horisontal,
                },
                new ItemStand.OrientationSettings
                {
                    m_position = V(vp), m_rotation = V(vr), m_scale = Vector3.one,
                    m_orientations = ItemStand.Orientation.Vertical,
                },
            };
        }

        /// <summary>
        /// Uses the first three elements only.
        /// </summary>
        private static Vector3 V(float[] a) { return new Vector3(a[0], a[1], a[2]); }

        // ----- model construction --------------------------------------------------

        private static void BuildFromSource(Transform modelRoot, GameObject source, ref BuildReport report, out Bounds bounds)
        {
            // Zero-size bounds on rejection, which Configure's zero-size test would also treat as
            // a fallback.
            bounds = new Bounds();
            string problem = ModelProblem(source);
            if (problem != null)
            {
                // A rejected model is reported as a fallback, never thrown.
                report.Fallback = true;
                report.Problem = problem;
                return;
            }
            // ModelProblem has just passed, so the transform, filter and renderer below are
            // non-null.
            Transform t = AviationComponentItems.FindExact(source.transform, "TopHat");
            MeshFilter filter = t.GetComponent<MeshFilter>();
            MeshRenderer renderer = t.GetComponent<MeshRenderer>();

            // Keep the mesh's own placement relative to the prefab root: copy its filter
            // and renderer onto a new object with the same local transform.
            Matrix4x4 local = source.transform.worldToLocalMatrix * t.localToWorldMatrix;
            GameObject hat = new GameObject("TopHat") { layer = modelRoot.gameObject.layer };
            hat.transform.SetParent(modelRoot, false);
            // Column 3 of the matrix is its translation; a hierarchy with non-uniform scale under
            // rotation cannot be reproduced exactly by position, rotation and lossyScale.
            hat.transform.localPosition = local.GetColumn(3);
            hat.transform.localRotation = local.rotation;
            hat.transform.localScale = local.lossyScale;
            // Mesh and materials are assigned by reference to the bundle's assets, not copied.
            hat.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
            MeshRenderer r = hat.AddComponent<MeshRenderer>();
            r.sharedMaterials = renderer.sharedMaterials;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            r.receiveShadows = true;

            // Bounds in the model root's space, corner by corner (the mesh box is
            // axis-aligned in its own space, not in ours).
            Bounds meshBounds = filter.sharedMesh.bounds;
            bool seeded = false;
            // The three loops set sx, sy and sz to -1 and +1, giving the 8 corners. With extents
            // (0.1, 0.1, 0.1) and a 45-degree turn about y, x and z each span about plus or minus
            // 0.141 instead of 0.1.
            for (int sx = -1; sx <= 1; sx += 2)
            {
                for (int sy = -1; sy <= 1; sy += 2)
                {
                    for (int sz = -1; sz <= 1; sz += 2)
                    {
                        Vector3 p = local.MultiplyPoint3x4(meshBounds.center + Vector3.Scale(meshBounds.extents, new Vector3(sx, sy, sz)));
                        // Seeding with the first corner keeps the origin out; encapsulating into
                        // the default Bounds would include (0,0,0).
                        if (!seeded) { bounds = new Bounds(p, Vector3.zero); seeded = true; } else { bounds.Encapsulate(p); }
                    }
                }
            }
        }

        // Placeholder when the bundle is missing or its model is unusable: a dark
        // brim and crown; the returned bounds are the catalog's model bounds.
        private static Bounds BuildFallback(Transform modelRoot)
        {
            // The returned box is the catalog's values, not measured from the cylinders built
            // here.
            float[] lo = AviationTopHatCatalog.ModelLo;
            float[] hi = AviationTopHatCatalog.ModelHi;
            float brim_y = 0.034f;
            float crown_top = 0.28911f;
            Material shared = null;

            // A local function that captures shared, so the first piece creates the material and
            // the second reuses it within one call.
            GameObject Piece(string name, Vector3 centre, Vector3 diameterXZ_thicknessY)
            {
                GameObject p = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                // The primitive's own collider is removed; the item keeps only the box collider
                // that Configure adds.
                Collider c = p.GetComponent<Collider>(); if (c != null) Object.DestroyImmediate(c);
                p.name = name; p.layer = modelRoot.gameObject.layer;
                p.transform.SetParent(modelRoot, false);
                p.transform.localPosition = centre;
                // Unity's cylinder primitive is 1 unit wide and 2 units tall, so x and z scale
                // give the diameter and half the y value gives the thickness.
                p.transform.localScale = new Vector3(diameterXZ_thicknessY.x, diameterXZ_thicknessY.y * 0.5f, diameterXZ_thicknessY.z);
                MeshRenderer r = p.GetComponent<MeshRenderer>();
                if (shared == null)
                {
                    // Cloned from the primitive's default material and added to s_owned, so unload
                    // destroys it; each fallback build creates a new one.
                    shared = new Material(r.sharedMaterial) { name = "AviationTopHatFallback" };
                    // The colour is applied only when the shader exposes _Color.
                    if (shared.HasProperty("_Color")) shared.SetColor("_Color", new Color(0.13f, 0.13f, 0.145f));
                    s_owned.Add(shared);
                }
                r.sharedMaterial = shared;
                return p;
            }
            float brim_thickness = 0.006f;
            // Brim diameters are twice the catalog half-axes, with the 0.006 thickness centred on
            // brim_y.
            Piece("FallbackBrim", new Vector3(0f, brim_y, 0f), new Vector3(AviationTopHatCatalog.BrimHalfAxesXZ[0] * 2, brim_thickness, AviationTopHatCatalog.BrimHalfAxesXZ[1] * 2));
            // 0.28911 - 0.034 = 0.25511 tall, centred at 0.034 + 0.127555 = 0.161555, so the crown
            // spans exactly from brim_y to crown_top.
            float crown_height = crown_top - brim_y;
            Piece("FallbackCrown", new Vector3(0f, brim_y + crown_height * 0.5f, 0f), new Vector3(0.236f, crown_height, 0.276f));
            // Centre is the midpoint of lo and hi, and size is hi minus lo, per axis.
            return new Bounds(new Vector3((lo[0] + hi[0]) * 0.5f, (lo[1] + hi[1]) * 0.5f, (lo[2] + hi[2]) * 0.5f), new Vector3(hi[0] - lo[0], hi[1] - lo[1], hi[2] - lo[2]));
        }

        // ----- icon ----------------------------------------------------------------

        internal static Sprite Icon()
        {
            // Cached, so only the first call reads the resource or logs.
            if (s_sprite != null) return s_sprite;
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(AviationTopHatCatalog.IconResource))
                {
                    if (stream != null)
                    {
                        // Loops because Read may return fewer bytes than asked; an early end of
                        // stream leaves the rest of the buffer zero and is left to the decoder.
                        byte[] bytes = new byte[stream.Length];
                        int read = 0;
                        while (read < bytes.Length) { int n = stream.Read(bytes, read, bytes.Length - read); if (n <= 0) break; read += n; }
                        // The 2x2 size is a start value; a successful PNG load gives the texture
                        // the image's own dimensions.
                        Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "AviationTopHat", hideFlags = HideFlags.HideAndDontSave };
                        texture.wrapMode = TextureWrapMode.Clamp;
                        texture.filterMode = FilterMode.Bilinear;
                        // When decoding fails the texture is destroyed and s_sprite stays null,
                        // which leads to the placeholder below.
                        if (AviationComponentIcons.LoadPng(texture, bytes))
                        {
                            s_sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
                        }
                        else Object.Destroy(texture);
                    }
                }
            }
            catch (Exception exception)
            {
                // After an exception s_sprite is still null, so the missing-icon warning below is
                // logged as well.
                Debug.LogWarning("AVIATION_TOPHAT: the icon could not be loaded (" + exception.Message + ") - using a flat placeholder icon.");
            }
            if (s_sprite == null)
            {
                // Also reached when the resource exists but fails to decode, although the message
                // says it is missing.
                Debug.LogWarning("AVIATION_TOPHAT: embedded icon '" + AviationTopHatCatalog.IconResource + "' is missing - using a flat placeholder icon.");
                // A flat 64x64 fill, with the same pivot and 100 pixels per unit as the loaded
                // icon.
                Texture2D t = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "AviationTopHat_fallback", hideFlags = HideFlags.HideAndDontSave };
                Color[] pixels = new Color[64 * 64];
                for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color(0.16f, 0.16f, 0.18f, 1f);
                t.SetPixels(pixels);
                t.Apply();
                s_sprite = Sprite.Create(t, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 100f);
            }
            // Both the loaded and the placeholder sprite get the same name.
            s_sprite.name = "AviationTopHat";
            return s_sprite;
        }

        // Pure core of the recipe read-back, kept separate from the ObjectDB lookup
        // so it can be tested without one.
        internal static List<string> VerifyRecipes(IEnumerable<Recipe> recipes)
        {
            var problems = new List<string>();
            string id = "AviationTopHat";
            // Matches by the item prefab's name; null recipes and recipes without an item are
            // skipped.
            var produces = recipes.Where(r => r != null && r.m_item != null && r.m_item.gameObject.name == id).ToList();
            // Zero or duplicate matches are reported by count alone and stop the remaining checks.
            if (produces.Count != 1) { problems.Add(id + ": " + produces.Count + " recipes produce it (expected exactly 1)"); return problems; }
            Recipe recipe = produces[0];
            // A null station means the station name never resolved, so the recipe is not tied to
            // any station.
            if (recipe.m_craftingStation == null) problems.Add(id + ": m_craftingStation is NULL - the recipe is not station-gated (reference unresolved)");
            else if (recipe.m_craftingStation.gameObject.name != "piece_workbench") problems.Add(id + ": resolved station '" + recipe.m_craftingStation.gameObject.name + "' but 'piece_workbench' was intended");
            if (recipe.m_minStationLevel != 2) problems.Add(id + ": min station level " + recipe.m_minStationLevel + ", expected " + 2);
            if (recipe.m_amount != 1) problems.Add(id + ": crafts " + recipe.m_amount + ", expected " + 1);
            if (!recipe.m_enabled) problems.Add(id + ": the recipe is disabled");

            // Each requirement becomes "name:amount:perLevel", such as "X:10:0". A null list
            // counts as empty, and sorting both sides makes order irrelevant while duplicates
            // still count.
            var has = (from r in recipe.m_resources ?? new Piece.Requirement[0] select (r.m_resItem != null ? r.m_resItem.gameObject.name : "NULL") + ":" + r.m_amount + ":" + r.m_amountPerLevel).ToList();
            var wanted = (from r in AviationTopHatCatalog.Requirements select r.Prefab + ":" + r.Amount + ":0").ToList();
            if (!has.OrderBy(x => x).SequenceEqual(wanted.OrderBy(x => x)))
                problems.Add(id + ": requirements [" + string.Join(", ", has) + "] differ from [" + string.Join(", ", wanted) + "]");

            ItemDrop.ItemData.SharedData s = recipe.m_item.m_itemData.m_shared;
            if (s.m_itemType != ItemDrop.ItemData.ItemType.Helmet) problems.Add(id + ": item type " + s.m_itemType + ", expected Helmet");
            if (s.m_maxQuality != 1) problems.Add(id + ": max quality " + s.m_maxQuality + " (no upgrade levels)");
            return problems;
        }

        // Runs after the items and recipes are registered, so this pass logs rather
        // than assumes.
        private static void OnItemsRegisteredVerify()
        {
            try
            {
                // Without an ObjectDB there is nothing to read, so it returns without logging.
                if (ObjectDB.instance == null) return;
                List<string> problems = VerifyRecipes(ObjectDB.instance.m_recipes);
                // The prefab lookup is separate from the recipe checks, so an item missing from
                // ObjectDB is reported even when its recipe passes.
                if (ObjectDB.instance.GetItemPrefab("AviationTopHat") == null) problems.Add("AviationTopHat: the item prefab is not in the ObjectDB");
                if (problems.Count == 0)
                {
                    // The success text is fixed and not built from the catalog, so it must be
                    // edited by hand if the recipe changes.
                    Debug.Log("AVIATION_TOPHAT_RECIPE: resolved and verified - AviationTopHat -> piece_workbench L2, 10x LeatherScraps. Station gating is the game's: the no-cost cheat / AllRecipesUnlocked list every recipe at any station.");
                }
                else foreach (string p in problems) Debug.LogWarning("AVIATION_TOPHAT_RECIPE: " + p);
            }
            catch (Exception exception) { Debug.LogWarning("AVIATION_TOPHAT_RECIPE: verification threw: " + exception.Message); }
        }

        // ----- status --------------------------------------------------------------

        internal static List<string> DescribeStatus()
        {
            var lines = new List<string>();
            // Returns a single explanatory line when no world is loaded.
            if (ObjectDB.instance == null) { lines.Add("ObjectDB is not ready (load a world first)."); return lines; }
            GameObject prefab = ObjectDB.instance.GetItemPrefab("AviationTopHat");
            if (prefab == null)
            {
                lines.Add("AviationTopHat: NOT registered (see the AVIATION_TOPHAT lines in the log).");
                return lines;
            }
            // The prefab registered above always had an ItemDrop from its donor; its shared data
            // is read directly.
            ItemDrop.ItemData.SharedData s = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            lines.Add(string.Format("{0}: '{1}' type {2}, armour {3}, weight {4}, movement modifier {5}, set '{6}', equip effect {7}, resistances {8}, hair hide {9}, beard hide {10}, durability {11}, max quality {12}",
                "AviationTopHat", s.m_name, s.m_itemType, s.m_armor, s.m_weight, s.m_movementModifier, s.m_setName,
                s.m_equipStatusEffect != null ? s.m_equipStatusEffect.name : "none", s.m_damageModifiers.Count, s.m_helmetHideHair, s.m_helmetHideBeard, s.m_maxDurability, s.m_maxQuality));
            foreach (string problem in VerifyRecipes(ObjectDB.instance.m_recipes)) lines.Add("PROBLEM: " + problem);
            // Takes the first match; duplicate recipes have already been flagged by VerifyRecipes
            // above.
            Recipe recipe = ObjectDB.instance.m_recipes.FirstOrDefault(x => x != null && x.m_item != null && x.m_item.gameObject.name == "AviationTopHat");
            if (recipe != null) lines.Add("recipe: station " + (recipe.m_craftingStation != null ? recipe.m_craftingStation.gameObject.name + " (" + recipe.m_craftingStation.m_name + ")" : "NONE (craftable anywhere!)") + " min level " + recipe.m_minStationLevel + ", crafts " + recipe.m_amount + ", requires " + string.Join(", ", recipe.m_resources.Select(x => x.m_amount + "x " + x.m_resItem.gameObject.name)));
            // The material comes from another class; a null shows the bundle's placeholder text.
            Material material = AviationTopHatMaterials.DebugOwned;
            lines.Add("material: " + (material != null ? "owned native-leather clone '" + material.name + "' (shader " + material.shader.name + ")" : "not resolved yet (the bundle's placeholder is used until the donor is available)"));
            Player player = Player.m_localPlayer;
            if (player != null)
            {
                Inventory inventory = player.GetInventory();
                // Equipped items are matched by display name, not by prefab, so any other item
                // with the same m_name also counts.
                ItemDrop.ItemData worn = inventory.GetEquippedItems().FirstOrDefault(i => i.m_shared.m_name == s.m_name);
                lines.Add("local player: carries " + inventory.CountItems(s.m_name) + ", " + (worn != null ? "WEARING it (durability " + worn.m_durability.ToString("F0") + ")" : "not wearing it"));
            }
            return lines;
        }

        /// <summary>
        /// Every status line goes to the Unity log and, when a console context exists, to the
        /// console as well.
        /// </summary>
        internal static void ReportStatus(Terminal.ConsoleEventArgs args)
        {
            foreach (string line in DescribeStatus())
            {
                Debug.Log("AVIATION_TOPHAT_STATUS: " + line);
                if (args != null) args.Context?.AddString(line);
            }
        }

        internal static void DestroyAllForPluginUnload()
        {
            // Destroys every created object this class recorded, then empties the list.
            foreach (Object o in s_owned) Kill(o);
            s_owned.Clear();
            AviationTopHatMaterials.DestroyOwned();
            // The texture is destroyed before the sprite that references it, and the cache is
            // cleared so Icon rebuilds on the next call.
            if (s_sprite != null) { Kill(s_sprite.texture); Kill(s_sprite); s_sprite = null; }
            // Unload(false) frees the bundle while keeping the assets already loaded from it.
            if (s_bundle != null) { s_bundle.Unload(false); s_bundle = null; }
            if (s_diagnosticsHooked)
            {
                s_diagnosticsHooked = false;
                ItemManager.OnItemsRegistered -= OnItemsRegisteredVerify;
            }
            // Only this flag is reset; Register still refuses while PrefabManager holds the
            // prefab.
            s_registered = false;
        }

        private static void Kill(Object o)
        {
            if (o == null) return;
            // Destroy is deferred to the end of the frame in play mode; outside play mode only
            // DestroyImmediate is allowed.
            if (Application.isPlaying) Object.Destroy(o); else Object.DestroyImmediate(o);
        }
    }
}
