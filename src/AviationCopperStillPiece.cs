/*
 * Loads the still model from an asset bundle in the plugin folder, checks it against the still
 * catalog, clones it through Jotunn and wires it as a hammer build piece with Piece, ZNetView,
 * WearNTear, visual and interaction components. Register is the entry point. It takes the model
 * from LoadModelSource and gives up if the catalog is inconsistent, the model is missing or the
 * piece already exists; otherwise it calls ConfigurePiece and hands a CustomPiece built from
 * BuildPieceConfig to the PieceManager. When Jotunn later signals that pieces are registered,
 * VerifyAfterRegistration runs once and logs what VerifyResolved finds. Static fields keep the
 * bundle, icon sprite and registered prefab between calls. DescribeStatus reads that state for a
 * console report, and DestroyAllForPluginUnload releases it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace ValheimAviation
{
    /// <summary>
    /// The Copper Still as a <b>native Valheim hammer piece</b>.
    ///
    /// The model is loaded from <c>copper_still.assetbundle</c> in the plugin folder. Without that
    /// bundle, or when its model does not match the catalog, the piece is not registered.
    ///
    /// The prefab is a clone of the bundle's model. Every Rigidbody is removed and a persistent
    /// ZNetView is attached. WearNTear gets explicit values, and its effects are borrowed from
    /// <c>piece_cauldron</c>. The hammer category, recipe and resources are set explicitly. The build
    /// station is the REAL <c>piece_workbench</c> prefab. Once registration has run, a verification
    /// pass reads the resolved piece fields back and reports the effective values.
    /// </summary>
    internal static class AviationCopperStillPiece
    {
        /// <summary>
        /// Set after a successful AddPiece and also when an existing registration is found, so
        /// later Register calls pass it to ShouldRegister and do not register again.
        /// </summary>
        static bool s_registered;
        static Sprite s_sprite;
        /// <summary>
        /// Kept loaded so later LoadModelSource calls reuse it instead of reading the file again;
        /// it goes back to null when its model is rejected or the plugin unloads.
        /// </summary>
        static AssetBundle s_bundle;
        static GameObject s_piece;
        static string s_modelLabel; // where the model came from
        /// <summary>
        /// Destroyed and cleared by DestroyAllForPluginUnload.
        /// </summary>
        static readonly List<UnityEngine.Object> s_owned = new List<UnityEngine.Object>();

        internal static bool DebugRegistered => s_registered;
        internal static GameObject DebugPiece => s_piece;
        /// <summary>
        /// Clears only the flag and the prefab reference; the bundle, sprite and model label stay
        /// as they are.
        /// </summary>
        internal static void DebugReset() { s_registered = false; s_piece = null; }

        // ---- model source --------------------------------------------------

        /// <summary>The model source for the still piece: the <c>copper_still.assetbundle</c> in the
        /// plugin folder when it is present and holds the catalogued model, otherwise <c>null</c>
        /// with <paramref name="label"/> naming the reason.</summary>
        internal static GameObject LoadModelSource(string pluginDir, out string label)
        {
            // A null folder becomes an empty string, so Path.Combine yields just the file name,
            // resolved relative to the working directory.
            string bundlePath = Path.Combine(pluginDir ?? string.Empty, "copper_still.assetbundle");
            if (!File.Exists(bundlePath)) { label = "'" + bundlePath + "' does not exist"; return null; }
            // The bundle is loaded only once; as long as it stays loaded, a later call with
            // another folder still reads the first bundle.
            if (s_bundle == null) s_bundle = AssetBundle.LoadFromFile(bundlePath);
            if (s_bundle == null) { label = "'" + bundlePath + "' could not be loaded"; return null; }
            // Returns null when the bundle has no such asset; ModelProblem turns that into the
            // rejection reason.
            GameObject prefab = s_bundle.LoadAsset<GameObject>("AviationCopperStillModel");
            string problem = ModelProblem(prefab);
            if (problem != null)
            {
                label = "the bundle's model was rejected (" + problem + ")";
                // Unload(true) also destroys assets already loaded from the bundle, including the
                // rejected prefab, so the next call reads the file afresh.
                s_bundle.Unload(true);
                s_bundle = null;
                return null;
            }
            label = "copper_still.assetbundle";
            return prefab;
        }

        /// <summary>Why a still model prefab is not usable, or <c>null</c> when it matches the
        /// catalog (a missing part, marker or material slot would otherwise silently omit
        /// geometry). Convention: <c>AviationCopperStillModel</c> with the parts and markers of
        /// <see cref="AviationCopperStillCatalog"/>.</summary>
        internal static string ModelProblem(GameObject prefab)
        {
            // Only the first problem found is returned, checked in this order: the prefab, then
            // each part, then each marker, then the placement slab.
            if (prefab == null) return "no prefab 'AviationCopperStillModel' inside";
            foreach (string name in AviationCopperStillCatalog.PartNames)
            {
                // Exact names: a same-named duplicate nested under another part would otherwise be
                // adopted silently.
                Transform part = AviationComponentItems.FindExact(prefab.transform, name);
                if (part == null) return "no part named '" + name + "' (or it is ambiguous)";
                MeshFilter mf = part.GetComponent<MeshFilter>();
                MeshRenderer mr = part.GetComponent<MeshRenderer>();
                // A part must carry both a MeshFilter with a shared mesh and a MeshRenderer;
                // checking only the name would let an empty transform pass.
                if (mf == null || mf.sharedMesh == null) return "part '" + name + "' has no mesh";
                // The renderer's material count must equal the catalog's slot list for that part;
                // for example, a part catalogued with three slots but rendered with two materials
                // is rejected.
                if (mr == null || mr.sharedMaterials.Length != AviationCopperStillCatalog.SlotsOf(name).Length) return "part '" + name + "' has the wrong number of material slots";
            }
            foreach (string marker in AviationCopperStillCatalog.MarkerNames)
                if (AviationComponentItems.FindExact(prefab.transform, marker) == null) return "marker '" + marker + "' is missing";
            Transform placement = AviationComponentItems.FindExact(prefab.transform, "Collider_PlacementBase");
            // The slab must exist and carry a BoxCollider specifically; any other collider type on
            // it is rejected.
            if (placement == null || placement.GetComponent<BoxCollider>() == null) return "the placement-support slab 'Collider_PlacementBase' is missing";
            return null;
        }

        // ---- native hammer piece wiring -----------------------------------

        /// <summary>The piece config: name/description, hammer table, the real
        /// <c>piece_workbench</c> build station (in range at any level), and the cost.</summary>
        internal static PieceConfig BuildPieceConfig(Sprite icon)
        {
            // Each catalog requirement maps to a RequirementConfig with a per-level amount of 0
            // and recovery on, which are the values VerifyResolved later expects.
            return new PieceConfig
            {
                Name = "Copper Still",
                Description = "A beaten-copper still on an iron stand with a wooden condenser barrel and a copper coil. Build it over a campfire. Add one Fermented Moonshine Mash at the lid, keep a fire burning under the vessel for 180 seconds, then collect a Moonshine Jerrycan at the outlet.",
                PieceTable = "Hammer",
                CraftingStation = "piece_workbench", // the REAL crafting station prefab
                Enabled = true,
                AllowedInDungeons = false,
                Icon = icon,
                Requirements = AviationCopperStillCatalog.Requirements.Select(r => new RequirementConfig(r.Prefab, r.Amount, 0, true)).ToArray(),
            };
        }

        /// <summary>Registers the native build piece. <paramref name="source"/> is the bundle's
        /// model.</summary>
        internal static int Register(GameObject source, string sourceLabel)
        {
            // Validation comes first, so nothing is cloned or registered from inconsistent catalog
            // data; 0 means nothing was registered, 1 means one piece was.
            string validation = AviationCopperStillCatalog.Validate();
            if (validation != null) { Debug.LogError("AVIATION_STILL: the still catalog is inconsistent (" + validation + ") - the piece is not registered."); return 0; }
            if (source == null) { Debug.LogError("AVIATION_STILL: no still model is available (" + sourceLabel + ") - the piece is not registered (it never uses a placeholder: install copper_still.assetbundle next to the plugin)."); return 0; }

            const string name = "AviationCopperStill";
            // ShouldRegister receives this class's flag and whether Jotunn already holds a prefab
            // or piece under the name; a false result is treated as already registered.
            if (!AviationCopperStillCatalog.ShouldRegister(s_registered, PrefabManager.Instance.GetPrefab(name) != null, PieceManager.Instance.GetPiece(name) != null))
            {
                s_registered = true; // what is there already is what this plugin would have registered
                Debug.LogWarning("AVIATION_STILL: '" + name + "' is already registered - not registering it again.");
                return 0;
            }

            // The clone becomes the registered prefab, and every later change happens on it rather
            // than on the bundle asset.
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(name, source);
            if (prefab == null) { Debug.LogError("AVIATION_STILL: Jotunn could not clone the model into '" + name + "'."); return 0; }

            Sprite icon = Icon();
            // When piece_cauldron cannot be found, nulls are passed and ConfigurePiece keeps
            // whatever effects the clone already has.
            GameObject cauldron = PrefabManager.Instance.GetPrefab("piece_cauldron");
            string wiring;
            // Runs before the CustomPiece is built, so the Piece component that CustomPiece reads
            // exists on the prefab; the check right after it covers the case where it still does
            // not.
            ConfigurePiece(prefab, cauldron != null ? cauldron.GetComponent<Piece>() : null, cauldron != null ? cauldron.GetComponent<WearNTear>() : null, out wiring);

            CustomPiece piece = new CustomPiece(prefab, false, BuildPieceConfig(icon));
            if (piece.Piece == null) { Debug.LogError("AVIATION_STILL: the configured prefab has no Piece."); return 0; }
            // A refusal leaves s_registered false, so a later Register call may try again.
            if (!PieceManager.Instance.AddPiece(piece)) { Debug.LogWarning("AVIATION_STILL: Jotunn refused the piece '" + name + "'."); return 0; }

            s_registered = true;
            s_piece = prefab;
            s_modelLabel = sourceLabel;
            // Verify once the Hammer assets have been rebuilt (Jotunn signals it AFTER rebuilding the
            // piece table, which is the state that decides visibility).
            PieceManager.OnPiecesRegistered -= VerifyAfterRegistration;
            PieceManager.OnPiecesRegistered += VerifyAfterRegistration;
            Debug.Log("AVIATION_STILL: registered build piece '" + name + "' ('Copper Still') in the Hammer table, category Crafting, station piece_workbench (in range, any level, provisional); cost " + string.Join(", ", AviationCopperStillCatalog.Requirements.Select(r => r.Amount + "x " + r.Prefab)) + "; model from " + sourceLabel + "; " + wiring + ".");
            return 1;
        }

        /// <summary>Normalizes one model clone into a native hammer still piece: rigidbody removal,
        /// Piece/ZNetView/WearNTear wiring (effects borrowed from the donors when present), the
        /// visual component, the still interaction and the piece layer.</summary>
        internal static void ConfigurePiece(GameObject root, Piece effectDonorPiece, WearNTear effectDonorWear, out string report)
        {
            // Rigidbodies are removed immediately, anywhere in the hierarchy including inactive
            // children, so the piece stays static and VerifyResolved's rigidbody check does not
            // find them.
            foreach (Rigidbody rb in root.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(rb);

            // Components the model already carries are reused and overwritten instead of being
            // duplicated.
            Piece piece = root.GetComponent<Piece>() ?? root.AddComponent<Piece>();
            piece.m_enabled = true;
            piece.m_category = Piece.PieceCategory.Crafting;
            piece.m_usage = Piece.UsageTagFlags.Crafting;
            piece.m_noInWater = true;
            piece.m_notOnWood = false;
            piece.m_noClipping = false;
            piece.m_canBeRemoved = true;
            piece.m_canRotate = true;
            piece.m_allowedInDungeons = false;
            piece.m_repairPiece = false;
            piece.m_comfort = 0;
            piece.m_primaryTarget = false;
            piece.m_randomTarget = false;
            // The place effect is borrowed only when the donor has one; otherwise the existing
            // value stays.
            if (effectDonorPiece != null && effectDonorPiece.m_placeEffect != null) piece.m_placeEffect = effectDonorPiece.m_placeEffect;

            ZNetView zn = root.GetComponent<ZNetView>() ?? root.AddComponent<ZNetView>();
            // Persistence is one of the properties VerifyResolved and DescribeStatus check
            // afterwards.
            zn.m_persistent = true;
            zn.m_distant = false;
            zn.m_syncInitialScale = false;

            WearNTear wear = root.GetComponent<WearNTear>() ?? root.AddComponent<WearNTear>();
            // Fixed at 200 health, and this value appears in the report string.
            wear.m_health = 200f;
            wear.m_noRoofWear = true;
            wear.m_noSupportWear = true;
            wear.m_supports = false;
            wear.m_burnable = false;
            wear.m_materialType = WearNTear.MaterialType.Iron;
            // Without a donor, the destroyed, hit and switch effects keep whatever the component
            // held before.
            if (effectDonorWear != null)
            {
                wear.m_destroyedEffect = effectDonorWear.m_destroyedEffect;
                wear.m_hitEffect = effectDonorWear.m_hitEffect;
                wear.m_switchEffect = effectDonorWear.m_switchEffect;
            }

            // Every existing visual component in the hierarchy is destroyed before one is added on
            // the root, so running this again still leaves exactly one.
            foreach (AviationCopperStillVisual v in root.GetComponentsInChildren<AviationCopperStillVisual>(true)) UnityEngine.Object.DestroyImmediate(v);
            root.AddComponent<AviationCopperStillVisual>();
            AviationStillInteraction.Attach(root);

            // NameToLayer returns -1 for an unknown layer; then no object is moved and the report
            // shows 0.
            int pieceLayer = LayerMask.NameToLayer("piece");
            int moved = 0;
            if (pieceLayer >= 0)
            {
                foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                {
                    // Only objects not already on the piece layer are counted, so for a model
                    // already on that layer the count is 0.
                    if (t.gameObject.layer != pieceLayer) { t.gameObject.layer = pieceLayer; moved++; }
                }
            }
            // The counts include inactive children, and they are taken after rigidbody removal and
            // layer moves.
            report = string.Format("{0} colliders, {1} renderers, ZNetView persistent, WearNTear {2:F0} HP, {3} objects moved to the piece layer",
                root.GetComponentsInChildren<Collider>(true).Length, root.GetComponentsInChildren<MeshRenderer>(true).Length, wear.m_health, moved);
        }

        /// <summary>Reads the resolved piece back (the Crafting category and usage, the
        /// <c>piece_workbench</c> station, the catalog's requirements with recovery on removal,
        /// icon, persistence, no rigidbodies, Hammer table membership) and returns the list of
        /// problems (empty = ok).</summary>
        internal static List<string> VerifyResolved(GameObject piecePrefab, PieceTable hammerTable)
        {
            List<string> problems = new List<string>();
            // A null prefab is handled here, so the only problem reported is the missing Piece.
            Piece piece = piecePrefab == null ? null : piecePrefab.GetComponent<Piece>();
            if (piece == null) { problems.Add("no Piece on the prefab"); return problems; }
            if (piece.m_category != Piece.PieceCategory.Crafting) problems.Add("category " + piece.m_category + " (expected Crafting)");
            if (piece.m_usage != Piece.UsageTagFlags.Crafting) problems.Add("usage tag " + piece.m_usage + " (expected Crafting)");
            // The station is matched by GameObject name, not by reference.
            if (piece.m_craftingStation == null || piece.m_craftingStation.gameObject.name != "piece_workbench")
                problems.Add("station " + (piece.m_craftingStation != null ? piece.m_craftingStation.gameObject.name : "NONE") + " (expected piece_workbench)");
            StillRequirement[] expected = AviationCopperStillCatalog.Requirements;
            // On a count mismatch the per-item checks are skipped; otherwise element i is compared
            // with catalog entry i, so the right items in a different order show up as item
            // mismatches.
            if (piece.m_resources == null || piece.m_resources.Length != expected.Length)
            {
                problems.Add("requirement count " + (piece.m_resources != null ? piece.m_resources.Length : 0) + " (expected " + expected.Length + ")");
            }
            else
            {
                for (int i = 0; i < expected.Length; i++)
                {
                    Piece.Requirement r = piece.m_resources[i];
                    // An unresolved item stays null, which is reported as UNRESOLVED and never
                    // matches the expected prefab name.
                    string item = r.m_resItem != null ? r.m_resItem.gameObject.name : null;
                    if (item != expected[i].Prefab) problems.Add("requirement " + (i + 1) + " item " + (item ?? "UNRESOLVED") + " (expected " + expected[i].Prefab + ")");
                    if (r.m_amount != expected[i].Amount) problems.Add("requirement " + expected[i].Prefab + " amount " + r.m_amount + " (expected " + expected[i].Amount + ")");
                    if (r.m_amountPerLevel != 0) problems.Add("requirement " + expected[i].Prefab + " has a per-level amount " + r.m_amountPerLevel);
                    if (!r.m_recover) problems.Add("requirement " + expected[i].Prefab + " recover " + r.m_recover);
                }
            }
            if (piece.m_icon == null) problems.Add("no icon");
            if (!piece.m_enabled) problems.Add("piece disabled");
            ZNetView zn = piecePrefab.GetComponent<ZNetView>();
            if (zn == null || !zn.m_persistent) problems.Add("ZNetView missing or not persistent");
            if (piecePrefab.GetComponentsInChildren<Rigidbody>(true).Length != 0) problems.Add("a Rigidbody exists");
            // A null table skips the membership check rather than counting as a problem.
            if (hammerTable != null && !hammerTable.m_pieces.Contains(piecePrefab)) problems.Add("not in the Hammer's piece table");
            return problems;
        }

        static void VerifyAfterRegistration()
        {
            // The handler unsubscribes itself first, so it runs once per successful Register even
            // if the event fires again.
            PieceManager.OnPiecesRegistered -= VerifyAfterRegistration;
            try
            {
                // Any missing link, such as no ObjectDB, no Hammer prefab or no ItemDrop, gives a
                // null table, and VerifyResolved then skips the table check.
                PieceTable ht = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
                List<string> problems = VerifyResolved(s_piece, ht);
                // The success message is fixed text; only the problem list is built from what was
                // actually checked.
                if (problems.Count == 0) Debug.Log("AVIATION_STILL_VERIFIED: ok - Crafting category, real Workbench, 30 Copper / 5 Iron / 15 Fine Wood / 10 Resin all recovered on removal, in the Hammer table, persistent, static.");
                else Debug.LogError("AVIATION_STILL_VERIFIED: PROBLEMS - " + string.Join("; ", problems));
            }
            catch (Exception ex) { Debug.LogError("AVIATION_STILL_VERIFIED: the verification threw: " + ex.Message); }
        }

        // ---- icon -----------------------------------------------------------

        static Sprite Icon()
        {
            // Only a successful load is cached; after a failure each call tries again and warns
            // again.
            if (s_sprite != null) return s_sprite;
            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                using (Stream s = assembly.GetManifestResourceStream("ValheimAviation.CopperStill.AviationCopperStill.png"))
                {
                    if (s != null)
                    {
                        byte[] bytes = new byte[s.Length];
                        // Stream.Read may return fewer bytes than requested, so it is called in a
                        // loop until the buffer is full or a read returns nothing.
                        int read = 0; while (read < bytes.Length) { int n = s.Read(bytes, read, bytes.Length - read); if (n <= 0) break; read += n; }
                        // HideAndDontSave keeps the texture out of saved scenes and hidden in the
                        // hierarchy.
                        Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                        { name = "AviationCopperStill_Icon", hideFlags = HideFlags.HideAndDontSave };
                        t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Bilinear;
                        // The sprite spans the whole loaded texture with a centered pivot at 100
                        // pixels per unit; if loading fails, the texture is destroyed instead of
                        // leaking.
                        if (AviationComponentIcons.LoadPng(t, bytes)) { s_sprite = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), 100f); s_sprite.name = "AviationCopperStill_Icon"; }
                        else UnityEngine.Object.Destroy(t);
                    }
                }
            }
            catch (Exception ex) { Debug.LogWarning("AVIATION_STILL: the icon could not be loaded (" + ex.Message + ")."); }
            // This warning is also logged after an exception has already been logged in the catch
            // above.
            if (s_sprite == null) Debug.LogWarning("AVIATION_STILL: the embedded icon 'ValheimAviation.CopperStill.AviationCopperStill.png' is missing - the hammer menu shows no icon.");
            return s_sprite;
        }

        // ---- status / teardown ----------------------------------------------

        internal static List<string> DescribeStatus()
        {
            List<string> lines = new List<string>();
            lines.Add("Copper Still: native hammer piece with production (one fermented bucket, 180 s of active heat, one full jerrycan at the outlet). Pouring into an aircraft is the next slice.");
            lines.Add("Registered: " + s_registered + (s_modelLabel != null ? " (model: " + s_modelLabel + ")" : ""));
            // Evaluate is called only when the compatibility check has not run yet; otherwise the
            // stored detail is reused.
            string compat = AviationJotunnCompat.Evaluated ? AviationJotunnCompat.Detail : AviationJotunnCompat.Evaluate().ToString() + ": " + AviationJotunnCompat.Detail;
            lines.Add("Jotunn compatibility: " + compat);
            // Without a registered prefab the report stops here, after the registration and
            // compatibility lines.
            if (s_piece == null) { lines.Add("No still piece prefab (see the AVIATION_STILL lines in the log for why)."); return lines; }
            Piece piece = s_piece.GetComponent<Piece>();
            if (piece != null)
            {
                string reqs = string.Join(", ", piece.m_resources.Select(r => r.m_amount + "x " + (r.m_resItem != null ? r.m_resItem.gameObject.name : "UNRESOLVED") + (r.m_recover ? " (recovered on removal)" : " (NOT recovered)")));
                lines.Add("Piece '" + piece.m_name + "': category " + piece.m_category + ", usage " + piece.m_usage + ", station " + (piece.m_craftingStation != null ? piece.m_craftingStation.gameObject.name : "NONE") + " (any level), cost [" + reqs + "], icon " + (piece.m_icon != null ? piece.m_icon.name : "NONE") + ", removable " + piece.m_canBeRemoved + ", rotatable " + piece.m_canRotate + ", no-clipping " + piece.m_noClipping);
            }
            // Null entries are filtered out because Unity reports components with missing scripts
            // as null; names are listed once each, sorted.
            List<string> comps = s_piece.GetComponentsInChildren<Component>(true).Where(c => c != null).Select(c => c.GetType().Name).Distinct().OrderBy(n => n).ToList();
            lines.Add("Components: " + string.Join(", ", comps));
            // Colliders are counted both in total and excluding triggers, and rigidbodies are
            // counted again here, so any left after configuration would show up.
            lines.Add("Colliders: " + s_piece.GetComponentsInChildren<Collider>(true).Length + " (non-trigger " + s_piece.GetComponentsInChildren<Collider>(true).Count(c => !c.isTrigger) + "), rigidbodies " + s_piece.GetComponentsInChildren<Rigidbody>(true).Length + ", ZNetView persistent " + (s_piece.GetComponent<ZNetView>() != null && s_piece.GetComponent<ZNetView>().m_persistent));
            lines.Add("Materials: " + AviationCopperStillMaterials.DescribeState());
            PieceTable ht = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
            lines.Add("In the Hammer's piece table: " + (ht != null && ht.m_pieces.Contains(s_piece)));
            lines.AddRange(AviationCopperStillProduction.Describe());
            // Only visuals whose GameObject has a valid ZNetView are counted as placed stills.
            lines.Add("Placed stills in this world (loaded): " + UnityEngine.Object.FindObjectsOfType<AviationCopperStillVisual>().Count(v => v != null && v.gameObject.GetComponent<ZNetView>() != null && v.gameObject.GetComponent<ZNetView>().IsValid()));
            return lines;
        }

        internal static void ReportStatus(Terminal.ConsoleEventArgs args)
        {
            // Each line goes to the Unity log and, when a console context is given, to the console
            // too; null arguments only skip the console output.
            foreach (string line in DescribeStatus()) { Debug.Log("AVIATION_STILL_STATUS: " + line); args?.Context?.AddString(line); }
        }

        internal static void DestroyAllForPluginUnload()
        {
            foreach (UnityEngine.Object o in s_owned) Kill(o);
            s_owned.Clear();
            // Material cleanup and the event unsubscription come first, so no verification can run
            // against state that is being torn down.
            AviationCopperStillMaterials.DestroyOwned();
            PieceManager.OnPiecesRegistered -= VerifyAfterRegistration;
            // The texture is destroyed along with the sprite, since Icon created both.
            if (s_sprite != null) { Kill(s_sprite.texture); Kill(s_sprite); s_sprite = null; }
            // Unload(false) releases the bundle but leaves assets already loaded from it alive.
            if (s_bundle != null) { s_bundle.Unload(false); s_bundle = null; }
            // Resetting these lets a later Register start from scratch, as long as the managers no
            // longer hold the piece.
            s_registered = false; s_piece = null; s_modelLabel = null;
        }

        /// <summary>
        /// Outside play mode Unity requires DestroyImmediate; in play mode Destroy takes effect at
        /// the end of the frame.
        /// </summary>
        static void Kill(UnityEngine.Object o) { if (o == null) return; if (Application.isPlaying) UnityEngine.Object.Destroy(o); else UnityEngine.Object.DestroyImmediate(o); }
    }
}
