/*
 * Entry point of the aircraft plugin. Awake binds config, applies the Harmony patches and wires
 * the assembly and persistence callbacks, but defers everything that needs game prefabs to five
 * OnVanillaPrefabsAvailable handlers; each handler unsubscribes itself on entry, so it runs at
 * most once. LoadAircraftPrefab loads the main bundle and its audio, checks and prepares the
 * aircraft prefab, registers it with the fuel, component and assembly items, and then registers
 * the console commands. The _spawnedAircraft list is shared by spawning, assembly, restore,
 * removal, repair and status, and is pruned of destroyed objects before each use. OnDestroy
 * unsubscribes, tears down the runtimes, unpatches and unloads both bundles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using ValheimAviation.BlackBox;

namespace ValheimAviation
{
    /// <summary>
    /// BepInDependency on Jotunn makes BepInEx load Jotunn before this plugin, because
    /// PrefabManager, ItemManager and the CustomPrefab/CustomItem types come from it.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public class ValheimAviationPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id in Awake, so UnpatchSelf in OnDestroy removes only
        /// the patches made under this id.
        /// </summary>
        public const string PluginGuid = "com.dalsato.valheimaviation";
        public const string PluginName = "Valheim Aviation";
        public const string PluginVersion = "0.2.1";

        /// <summary>
        /// Resolved relative to the folder that holds the plugin DLL (Info.Location), not the
        /// game's working directory.
        /// </summary>
        private const string AssetBundleFileName = "aircraft.assetbundle";
        /// <summary>
        /// The same asset name is looked up in the main bundle and in the preview bundle, so both
        /// bundles must expose the aircraft under this name.
        /// </summary>
        private const string AircraftPrefabName = "AviationConceptD";
        /// <summary>
        /// Spawn target offset along the player's forward vector; a player at (0, 30, 0) facing +Z
        /// gives a target of (0, 30, 8).
        /// </summary>
        private const float SpawnForwardDistance = 8f;
        /// <summary>
        /// Passed to AviationSpawnPlacement.TryPlace and echoed in the spawn log.
        /// </summary>
        private const float SpawnGroundClearance = 0.35f;

        /// <summary>
        /// Kept loaded for the plugin's lifetime because the prefab and the audio clips come from
        /// it; OnDestroy clears the audio statics before unloading it.
        /// </summary>
        private AssetBundle _assetBundle;
        /// <summary>
        /// Loaded lazily by SelectPreviewPrefab or by RegisterComponentItems, whichever runs first;
        /// the latter reuses it when already set.
        /// </summary>
        private AssetBundle _previewBundle;
        /// <summary>Path of the bundle that supplied 'AviationConceptD' (null = none loaded).</summary>
        public static string LastLoadedBundlePath { get; private set; }
        private const string PreviewBundleFileName = "aircraft_material_preview.assetbundle";
        /// <summary>
        /// Stays null until LoadAircraftPrefab succeeds and is reset to null when the prefab has no
        /// Rigidbody; SpawnAircraft refuses to run while it is null. It may be replaced by the
        /// preview prefab, and the persistence PrefabProvider lambda reads it at call time rather
        /// than capturing it once.
        /// </summary>
        private GameObject _aircraftPrefab;
        /// <summary>
        /// Counts successful spawns only; removal never decrements it, so the numbers in the spawn
        /// log keep increasing.
        /// </summary>
        private int _spawnCount;
        private Harmony _harmony;
        /// <summary>
        /// Holds aircraft from aviation_spawn, from hammer assembly and from persistence restore.
        /// Destroyed Unity objects compare equal to null, so each user prunes with RemoveAll(a
        /// =&gt; a == null) before reading it; the last entry is the one aviation_remove targets.
        /// </summary>
        private readonly List<GameObject> _spawnedAircraft = new List<GameObject>();

        /// <summary>Maximum range (metres) of the dev-only `aviation_repair` command.</summary>
        private const float RepairMaxDistanceMeters = 10f;

        /// <summary>Temporary vanilla item prefab the aviation fuel clones its visual/art from.</summary>
        private const string FuelSourceVanillaPrefabName = "Resin";
        /// <summary>Count the dev-only `aviation_fuel_give` command grants (small, testable count).</summary>
        private const int FuelGiveCount = 5;

        /// <summary>
        /// Everything here runs before any world exists; work that needs vanilla prefabs (ships,
        /// Resin, stations) waits for OnVanillaPrefabsAvailable.
        /// </summary>
        private void Awake()
        {
            Logger.LogInfo($"{PluginName} v{PluginVersion} ({PluginGuid}) loaded.");
            // Bound before any handler runs, so LoadAircraftPrefab sees the configured
            // Preview.NativeMaterialPreview value.
            AviationConfig.Bind(Config);
            Logger.LogInfo($"AVIATION_PHYSICS_ENV gravity={Physics.gravity} fixedStep={Time.fixedDeltaTime} solver={Physics.defaultSolverIterations}/{Physics.defaultSolverVelocityIterations}");
            _harmony = new Harmony(PluginGuid);
            // The placement hooks are applied here, and RegisterAssemblyPieces later checks
            // AviationAssemblyPatches.Ready; a failed hook disables only the build pieces.
            AviationPatches.Apply(_harmony);
            AviationAssemblyPatches.Apply(_harmony);
            AviationMoonshineJerrycan.ApplyHook(_harmony);
            AviationMoonshineMashRuntime.Apply(_harmony);
            AviationCraftDefaults.Apply(_harmony);
            // Track every aircraft that completes assembly.
            AviationAssemblyRuntime.OnAssembled = assembled =>
            {
                // Prunes destroyed entries before appending, so the list does not grow with dead
                // references across many assemblies.
                _spawnedAircraft.RemoveAll(a => a == null);
                _spawnedAircraft.Add(assembled);
            };
            // Removed again through AviationInput.Uninstall in OnDestroy.
            AviationInput.Install(_harmony);
            // Event handlers run in subscription order, so the aircraft prefab, fuel item,
            // component items and assembly piece are set up before the mash, top hat, jerrycan and
            // still. Each handler removes itself first, so a second firing of the event does
            // nothing.
            PrefabManager.OnVanillaPrefabsAvailable += LoadAircraftPrefab;
            PrefabManager.OnVanillaPrefabsAvailable += RegisterMoonshineMash;
            PrefabManager.OnVanillaPrefabsAvailable += RegisterTopHat;
            PrefabManager.OnVanillaPrefabsAvailable += RegisterMoonshineJerrycan;
            PrefabManager.OnVanillaPrefabsAvailable += RegisterCopperStill;
            // Save/restore: restored aircraft are tracked like spawned ones.
            AviationPersistenceRuntime.PrefabProvider = () => _aircraftPrefab;
            // Restored aircraft join the same list as spawned ones, so aviation_remove,
            // aviation_status and aviation_repair treat them alike.
            AviationPersistenceRuntime.OnRestored = restored =>
            {
                _spawnedAircraft.RemoveAll(a => a == null);
                _spawnedAircraft.Add(restored);
            };
            // Both persistence hooks are assigned before Install is called.
            AviationPersistenceRuntime.Install();
        }

        /// <summary>
        /// Runs every frame on unscaled time, so persistence timing does not change with the game's
        /// time scale or pause.
        /// </summary>
        private void Update()
        {
            // AviationPersistenceRuntime.Tick first, then AviationBreakup.Tick (damage feedback).
            AviationPersistenceRuntime.Tick(Time.unscaledTimeAsDouble);
            AviationBreakup.Tick();
        }

        /// <summary>
        /// Removing a handler that already unsubscribed itself has no effect, so all five removals
        /// are harmless after a normal load.
        /// </summary>
        private void OnDestroy()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= LoadAircraftPrefab;
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterTopHat;
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterCopperStill;
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterMoonshineJerrycan;
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterMoonshineMash;
            // Comes before Uninstall of persistence and before the Harmony unpatch, so the mash
            // sessions are torn down while the patches are still in place.
            AviationMoonshineMashRuntime.DestroyAllForPluginUnload(); // cooking sessions + placed mashes (messages, children)
            AviationPersistenceRuntime.Uninstall();
            // The true argument extends cleanup to aircraft that were never added to the tracking
            // list.
            AviationBreakup.DestroyAll(true); // shards/smoke/shader instances we spawned, incl. unregistered aircraft
            AviationInput.Uninstall();
            // Null-conditional because Awake may have thrown before the Harmony instance was
            // created.
            _harmony?.UnpatchSelf();
            // The engine and damage clips came from the main bundle, so they are cleared only when
            // that bundle was loaded, and before it is unloaded.
            if (_assetBundle != null)
            {
                AviationEngineAudio.Start = null;
                AviationEngineAudio.High = null;
                AviationEngineAudio.Medium = null;
                AviationEngineAudio.Idle = null;
                AviationDamageAudio.Clear();
                // Unload(false) releases the bundle file but leaves assets already loaded from it
                // in memory.
                _assetBundle.Unload(false);
                _assetBundle = null;
            }
            // Returns the camera to its normal state in case the plugin unloads while a pilot is
            // seated.
            AviationPatches.ForceRestoreCameraOnUnload();
            // Close any still-open flight recorder.
            FlightRecorderRegistry.CloseAllForUnload();
            AviationWaterEffects.DestroyAllActiveInstancesForPluginUnload();
            AviationNativeEffects.DestroyAllForPluginUnload(); // muzzle flashes, turbulence
            AviationRefuelSession.CancelAll("pluginUnload");
            AviationCanPourSession.CancelAll("pluginUnload"); // can pour: progress bar, resources, tag, sound
            AviationLiveryAppearance.DestroyAllForPluginUnload();
            AviationNativeMaterialPreview.DestroyAllForPluginUnload();
            AviationAssemblyPieces.DestroyAllForPluginUnload();
            AviationRequirementsHud.DestroyAllForPluginUnload();
            // Cleared so the assembly runtime no longer calls back into this plugin instance's
            // list after unload.
            AviationAssemblyRuntime.OnAssembled = null;
            AviationComponentItems.DestroyAllForPluginUnload();
            AviationTopHatItems.DestroyAllForPluginUnload();
            AviationCopperStillPiece.DestroyAllForPluginUnload();
            AviationMoonshineJerrycan.DestroyAllForPluginUnload();
            // The preview bundle is unloaded only after the component items (which may use its
            // meshes) and the material preview instances are destroyed above.
            if (_previewBundle != null) { _previewBundle.Unload(false); _previewBundle = null; }
            AviationRefuelSound.DestroyAllForPluginUnload();
        }

        /// <summary>
        /// Opt-in visual-identity hook: when 'Preview.NativeMaterialPreview' is on, swap the
        /// spawned prefab to the separate preview bundle. The preview bundle is rejected safely
        /// (accepted prefab kept) if it is absent or malformed.
        /// </summary>
        private GameObject SelectPreviewPrefab(string pluginDir, GameObject accepted)
        {
            // Expected in the same folder as the main bundle; a missing file keeps the accepted
            // prefab without loading anything.
            var previewPath = Path.Combine(pluginDir, PreviewBundleFileName);
            if (!File.Exists(previewPath))
            {
                Logger.LogWarning($"AVIATION_MATERIAL_PREVIEW: Preview.NativeMaterialPreview is on but '{previewPath}' does not exist - using the accepted aircraft.");
                return accepted;
            }
            // Stored in the field so the bundle stays loaded while its prefab is in use and is
            // unloaded in OnDestroy.
            _previewBundle = AssetBundle.LoadFromFile(previewPath);
            if (_previewBundle == null)
            {
                Logger.LogWarning($"AVIATION_MATERIAL_PREVIEW: '{previewPath}' could not be loaded - using the accepted aircraft.");
                return accepted;
            }
            // Each check runs only if the earlier ones passed, so the first missing part sets the
            // reject reason. The seat and exit checks match the ones LoadAircraftPrefab enforces
            // with an exception, so an accepted candidate will not fail there.
            var candidate = _previewBundle.LoadAsset<GameObject>(AircraftPrefabName);
            string reject = null;
            if (candidate == null) reject = $"no prefab '{AircraftPrefabName}' inside";
            else if (candidate.GetComponent<Rigidbody>() == null) reject = "the prefab has no Rigidbody";
            else if (candidate.transform.Find("Seat") == null || candidate.transform.Find("Seat").Find("ExitCandidate_Left") == null) reject = "the seat/exit markers are missing";
            else if (candidate.transform.Find("MaterialPreviewMarker") == null) reject = "the MaterialPreviewMarker is missing";
            if (reject != null)
            {
                Logger.LogWarning($"AVIATION_MATERIAL_PREVIEW: preview bundle rejected ({reject}) - using the accepted aircraft.");
                // Unload(true) also destroys the candidate loaded from this bundle; the accepted
                // prefab comes from the main bundle and is unaffected. The field is cleared, so
                // RegisterComponentItems loads the file again if it needs the models.
                _previewBundle.Unload(true);
                _previewBundle = null;
                return accepted;
            }
            Logger.LogInfo($"AVIATION_MATERIAL_PREVIEW: preview aircraft prefab ACTIVE from '{previewPath}' (native game materials are cloned onto the mapped parts when the first aircraft spawns).");
            return candidate;
        }

        /// <summary>
        /// Registers Zenveno's Top Hat item and its read-only diagnostic command. A failure is
        /// logged and leaves the aircraft unaffected.
        /// </summary>
        private void RegisterTopHat()
        {
            // Unsubscribing before the try means a failure below still leaves the handler removed,
            // so it is never retried.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterTopHat;
            try
            {
                // Info.Location is the plugin DLL's path; the empty-string fallback makes the
                // model lookup use a relative path.
                var dir = Path.GetDirectoryName(Info.Location) ?? string.Empty;
                // A null model does not stop registration; the log marks the result as a
                // placeholder instead.
                var model = AviationTopHatItems.LoadModelSource(dir, out var modelDetail);
                var hatCount = AviationTopHatItems.Register(model, modelDetail);
                Logger.LogInfo($"AVIATION_TOPHAT: {hatCount}/1 hat registered (model: {(model != null ? modelDetail : "PLACEHOLDER - " + modelDetail)}).");
                // Constructing the command registers it with the game's terminal; the instance is
                // not kept. It is registered only if item registration above did not throw.
                new Terminal.ConsoleCommand("aviation_tophat",
                    "Zenveno's Top Hat diagnostic (docs/TOP_HAT.md): prints the RESOLVED recipe (station prefab, level, "
                    + "requirement), the item's stats (armour, weight, no movement change, hair / beard handling), the "
                    + "material in use and whether you are wearing it. Not a cheat; changes nothing.",
                    (ctx) => AviationTopHatItems.ReportStatus(ctx),
                    isCheat: false, isNetwork: false, onlyServer: false, isSecret: false, allowInDevBuild: false);
            }
            catch (Exception ex)
            {
                Logger.LogError($"AVIATION_TOPHAT: registering the top hat failed (the aircraft is unaffected): {ex}");
            }
        }

        private void RegisterMoonshineMash()
        {
            // Self-removal comes first, as in the other handlers, so a throw cannot cause a second
            // attempt.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterMoonshineMash;
            try
            {
                var mashCount = AviationMoonshineMashRuntime.Register();
                Logger.LogInfo($"AVIATION_MASH: {mashCount} part(s) registered.");
                // The recipe is resolved once all items are registered.
                ItemManager.OnItemsRegistered += AviationMoonshineMashRuntime.ResolveRecipe;
                // The recipe is resolved later through ItemManager.OnItemsRegistered, so this
                // diagnostic can run before that happens.
                new Terminal.ConsoleCommand("aviation_mash",
                    "Moonshine Mash diagnostic (docs/MOONSHINE_PRODUCTION.md): prints the resolved recipe (station prefab and level, output, that the automatic plan supplies the requirements), the eligible fruit / vegetables, whether the fermenter conversion is present and the one-day timing the game reports.",
                    (ctx) => AviationMoonshineMashRuntime.ReportStatus(ctx),
                    isCheat: false, isNetwork: false, onlyServer: false, isSecret: false, allowInDevBuild: false);
            }
            catch (Exception ex)
            {
                Logger.LogError($"AVIATION_MASH: registering the Moonshine Mash failed (the aircraft is unaffected): {ex}");
            }
        }

        /// <summary>
        /// Registers the "Moonshine Jerrycan" fuel container item and the developer cheat that sets
        /// the fuel content of a carried can.
        /// </summary>
        private void RegisterMoonshineJerrycan()
        {
            // Same run-once pattern as the other OnVanillaPrefabsAvailable handlers.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterMoonshineJerrycan;
            try
            {
                var canCount = AviationMoonshineJerrycan.Register();
                // HookApplied reports whether ApplyHook in Awake patched the tooltip; a missing
                // hook is logged but does not stop registration.
                Logger.LogInfo($"AVIATION_STILL: {canCount}/1 jerrycan item registered (tooltip hook {(AviationMoonshineJerrycan.HookApplied ? "applied" : "NOT applied")}).");
                // isCheat: true, so this command is available only when the game's cheat commands
                // are enabled, unlike the read-only diagnostics.
                new Terminal.ConsoleCommand("aviation_can_set",
                    "Developer cheat (docs/COPPER_STILL.md): aviation_can_set <percent 0-100> sets the stored fuel content of the first Moonshine Jerrycan you carry, to test that a PARTIAL can survives inventory, drop, storage, logout and login. Cans are otherwise produced only by the Copper Still.",
                    (ctx) => AviationMoonshineJerrycan.SetCarriedCanPercent(ctx),
                    isCheat: true, isNetwork: false, onlyServer: false, isSecret: false, allowInDevBuild: false);
            }
            catch (Exception ex)
            {
                Logger.LogError($"AVIATION_STILL: registering the jerrycan failed (the aircraft is unaffected): {ex}");
            }
        }

        private void RegisterCopperStill()
        {
            // Self-removal comes first, so a compatibility failure below is not retried when the
            // event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterCopperStill;
            try
            {
                // RegisterAssemblyPieces runs the same evaluation; an incompatible result returns
                // here before the still's model, piece or diagnostic command exist.
                AviationJotunnCompat.Evaluate();
                AviationJotunnCompat.LogOutcome();
                if (!AviationJotunnCompat.Compatible)
                {
                    Logger.LogError("AVIATION_STILL: Jotunn is not compatible with this game version - the Copper Still piece is NOT registered.");
                    return;
                }
                // Model source from the plugin folder; a null model is logged as NONE.
                var dir = Path.GetDirectoryName(Info.Location) ?? string.Empty;
                // modelSource may be null; Register is still called and the log reports the model
                // as NONE.
                GameObject modelSource = AviationCopperStillPiece.LoadModelSource(dir, out var modelDetail);
                int pieceCount = AviationCopperStillPiece.Register(modelSource, modelDetail);
                Logger.LogInfo($"AVIATION_STILL: {pieceCount}/1 build piece registered (model: {(modelSource != null ? modelDetail : "NONE - " + modelDetail)}).");
                // Read-only operator diagnostic.
                new Terminal.ConsoleCommand("aviation_still",
                    "Copper Still diagnostic (docs/COPPER_STILL.md): prints the RESOLVED piece (hammer table, category, station, cost with recover flags, icon), its components and colliders, the material clones and how many stills are placed. Read-only; not a cheat; it does not distil, consume or place anything.",
                    (ctx) => AviationCopperStillPiece.ReportStatus(ctx),
                    isCheat: false, isNetwork: false, onlyServer: false, isSecret: false, allowInDevBuild: false);
            }
            catch (Exception ex)
            {
                Logger.LogError($"AVIATION_STILL: registering the Copper Still failed (the aircraft is unaffected): {ex}");
            }
        }

        /// <summary>
        /// Registers the craftable aircraft component items. Their models come from the active
        /// aircraft prefab when it carries the preview marker, else from the preview bundle when it
        /// is deployed, else from the active aircraft prefab as a logged placeholder.
        /// </summary>
        private void RegisterComponentItems(string pluginDir)
        {
            // Called from LoadAircraftPrefab only after the prefab has passed the Rigidbody and
            // seat checks, so _aircraftPrefab is non-null on entry.
            try
            {
                // The active prefab is the fallback mesh source; the branches below only replace
                // it with a marked preview prefab.
                GameObject modelSource = _aircraftPrefab;
                string detail = "the active aircraft prefab (accepted placeholder model)";
                // True when SelectPreviewPrefab already swapped in the preview prefab, so no
                // second bundle lookup is needed.
                if (modelSource != null && modelSource.transform.Find("MaterialPreviewMarker") != null)
                {
                    // The active aircraft prefab already is the preview prefab.
                    detail = "the accepted preview aircraft prefab";
                }
                else
                {
                    // The preview bundle serves the models regardless of the 'Preview.NativeMaterialPreview'
                    // switch; it is loaded on demand and kept until unload.
                    var previewPath = Path.Combine(pluginDir, PreviewBundleFileName);
                    if (File.Exists(previewPath))
                    {
                        // Reuses the bundle SelectPreviewPrefab loaded; after a rejection that
                        // field is null and the file is loaded again here.
                        if (_previewBundle == null) _previewBundle = AssetBundle.LoadFromFile(previewPath);
                        var candidate = _previewBundle != null ? _previewBundle.LoadAsset<GameObject>(AircraftPrefabName) : null;
                        // Only a prefab that carries MaterialPreviewMarker is taken as the mesh
                        // source; any other result keeps the active-prefab fallback and logs why.
                        if (candidate != null && candidate.transform.Find("MaterialPreviewMarker") != null)
                        {
                            // Mesh source only; the spawned aircraft prefab is not changed here.
                            modelSource = candidate;
                            detail = "the accepted preview aircraft prefab (mesh source only; the aircraft itself is unchanged)";
                        }
                        else
                        {
                            Logger.LogWarning($"AVIATION_COMPONENTS: the preview bundle could not provide the accepted models - using {detail}.");
                        }
                    }
                    else
                    {
                        Logger.LogWarning($"AVIATION_COMPONENTS: '{previewPath}' does not exist - the component items use {detail}.");
                    }
                }
                // The chosen source and its description go to Register together, so its logs state
                // which model was used.
                var registered = AviationComponentItems.Register(modelSource, detail);
                // The first count is what this call registered; the second pair compares the total
                // registered with the catalog size.
                Logger.LogInfo($"AVIATION_COMPONENTS: {registered} component item(s) registered ({AviationComponentItems.DebugRegisteredCount}/{AviationComponentCatalog.All.Length} known).");
            }
            catch (Exception ex)
            {
                Logger.LogError($"AVIATION_COMPONENTS: registering the component items failed (the aircraft is unaffected): {ex}");
            }
        }

        /// <summary>
        /// Registers the hammer aircraft assembly build piece, only when Jotunn is compatible and all
        /// placement hooks are applied. Every failure logs and registers nothing; the aviation_spawn
        /// path is unaffected either way.
        /// </summary>
        private void RegisterAssemblyPieces()
        {
            // Exceptions are logged and swallowed, so a failure here does not stop
            // LoadAircraftPrefab from registering the console commands that follow.
            try
            {
                // Runs the same evaluation as RegisterCopperStill; whichever handler runs first
                // also logs the outcome, and so does the second.
                AviationJotunnCompat.Evaluate();
                AviationJotunnCompat.LogOutcome();
                if (!AviationJotunnCompat.Compatible)
                {
                    // LogOutcome above already logged the observable reason.
                    return;
                }
                // The placement hooks are applied in Awake; if any is missing, do not enable the pieces.
                if (!AviationAssemblyPatches.Ready)
                {
                    // Failed lists the names of the hooks that did not apply in Awake, so the log
                    // shows which placement patches are missing.
                    Logger.LogError($"AVIATION_ASSEMBLY: the placement hooks are not all applied ({string.Join(", ", AviationAssemblyPatches.Failed)} failed) - the aircraft build pieces are NOT registered.");
                    return;
                }
                // Receives the active prefab, which may be the preview prefab when the preview
                // swap was accepted.
                var count = AviationAssemblyPieces.Register(_aircraftPrefab);
                Logger.LogInfo($"AVIATION_ASSEMBLY: {count}/1 aircraft build piece (Biplane) registered.");
            }
            catch (Exception ex)
            {
                Logger.LogError($"AVIATION_ASSEMBLY: registering the aircraft build pieces failed (the aircraft is unaffected): {ex}");
            }
        }

        private void LoadAircraftPrefab()
        {
            // Self-removal first; any later early return or throw leaves the handler removed for
            // the rest of the session.
            PrefabManager.OnVanillaPrefabsAvailable -= LoadAircraftPrefab;
            // Prepare and log the vanilla ships' water-impact effects.
            foreach (var sourcePrefabName in new[] { "Karve", "Raft", "VikingShip" })
            {
                // The three vanilla ships are only sources of water-impact effects; a missing
                // prefab, a non-ship or an empty effect list is skipped.
                var sourcePrefab = PrefabManager.Instance.GetPrefab(sourcePrefabName);
                var ship = sourcePrefab != null ? sourcePrefab.GetComponent<Ship>() : null;
                if (ship?.m_waterImpactEffect?.m_effectPrefabs == null) continue;
                    // Prepares the ship's effect for AviationWaterEffects and logs the returned
                    // result.
                    Logger.LogInfo($"AVIATION_WATER_PREPARED {sourcePrefabName}: {AviationWaterEffects.PrepareVanillaWaterEffect(ship.m_waterImpactEffect)}");
                foreach (var data in ship.m_waterImpactEffect.m_effectPrefabs)
                {
                    if (data?.m_prefab == null) continue;
                    // Logs each effect prefab's component types, inactive children included;
                    // components whose script cannot be resolved come back null and are shown as
                    // "missing", and Distinct collapses repeats.
                    Logger.LogInfo($"AVIATION_WATER_ASSET {sourcePrefabName}/{data.m_prefab.name}: {string.Join(",", data.m_prefab.GetComponentsInChildren<Component>(true).Select(c => c == null ? "missing" : c.GetType().FullName).Distinct())}");
                }
            }
            var dir = Path.GetDirectoryName(Info.Location) ?? string.Empty;
            var bundlePath = Path.Combine(dir, AssetBundleFileName);
            // Returning here skips every later step, so neither the prefab nor any of the aviation
            // console commands are registered.
            if (!File.Exists(bundlePath))
            {
                Logger.LogError($"Aircraft asset bundle not found at '{bundlePath}'. Deploy it next to {Path.GetFileName(Info.Location)} (see docs/BUILD.md). The aviation_spawn command will not be registered.");
                return;
            }
            _assetBundle = AssetBundle.LoadFromFile(bundlePath);
            if (_assetBundle == null)
            {
                Logger.LogError($"Failed to load asset bundle at '{bundlePath}' - file may be corrupt or built for a different Unity version.");
                return;
            }
            // Set as soon as the bundle loads, before the prefab lookup, so it is non-null even
            // when the prefab turns out to be missing.
            LastLoadedBundlePath = bundlePath;
            _aircraftPrefab = _assetBundle.LoadAsset<GameObject>(AircraftPrefabName);
            // Each clip is loaded by its asset name; a name absent from the bundle leaves that
            // slot null, which the log below reports as false.
            AviationEngineAudio.Idle = _assetBundle.LoadAsset<AudioClip>("ENG_Crude_Idle_LOOP_01");
            AviationEngineAudio.Medium = _assetBundle.LoadAsset<AudioClip>("ENG_Crude_Med_LOOP_01");
            AviationEngineAudio.High = _assetBundle.LoadAsset<AudioClip>("ENG_Crude_High_LOOP_01");
            AviationEngineAudio.Start = _assetBundle.LoadAsset<AudioClip>("ENG_Crude_Start_ONESHOT_01");
            Logger.LogInfo($"AVIATION_ENGINE_AUDIO_LOADED: idle={AviationEngineAudio.Idle != null} medium={AviationEngineAudio.Medium != null} high={AviationEngineAudio.High != null} start={AviationEngineAudio.Start != null}");
            // Slot i of each clip array takes the clip whose name sits at index i of the matching
            // name array; missing names leave null slots.
            for (int i = 0; i < AviationDamageAudio.Light.Length; i++) AviationDamageAudio.Light[i] = _assetBundle.LoadAsset<AudioClip>(AviationDamageAudio.LightClipNames[i]);
            for (int i = 0; i < AviationDamageAudio.Heavy.Length; i++) AviationDamageAudio.Heavy[i] = _assetBundle.LoadAsset<AudioClip>(AviationDamageAudio.HeavyClipNames[i]);
            for (int i = 0; i < AviationFuelAudio.Clips.Length; i++) AviationFuelAudio.Clips[i] = _assetBundle.LoadAsset<AudioClip>(AviationFuelAudio.ClipNames[i]);
            for (int i = 0; i < AviationFuelAudio.StageClips.Length; i++) AviationFuelAudio.StageClips[i] = _assetBundle.LoadAsset<AudioClip>(AviationFuelAudio.StageClipNames[i]);
            // The counts log only non-null clips against the array length, such as 3/4 when one
            // stage clip is absent.
            Logger.LogInfo($"AVIATION_FUEL_AUDIO_STAGES: {AviationFuelAudio.StageClips.Count(c => c != null)}/{AviationFuelAudio.StageClips.Length} dedicated stage clips (missing ones use the temporary FUEL_Fill_01/02/03/03 fallbacks)");
            Logger.LogInfo($"AVIATION_FUEL_AUDIO_LOADED: {AviationFuelAudio.Clips.Count(c => c != null)}/{AviationFuelAudio.Clips.Length} custom refuel clips (missing ones are skipped; none loaded = native fermenter fallback)");
            Logger.LogInfo($"AVIATION_DAMAGE_AUDIO_LOADED: light={AviationDamageAudio.Light.Count(c => c != null)}/{AviationDamageAudio.Light.Length} heavy={AviationDamageAudio.Heavy.Count(c => c != null)}/{AviationDamageAudio.Heavy.Length} (missing clips remain silent - see assets/audio/damage/README.md)");
            // Audio is loaded before this check, so the clips are kept even when the prefab is
            // missing.
            if (_aircraftPrefab == null)
            {
                Logger.LogError($"Prefab '{AircraftPrefabName}' not found inside '{bundlePath}'. Check AviationBuildPipeline's PrefabPath/BundleName.");
                return;
            }
            // Clearing the prefab makes SpawnAircraft report "not loaded" instead of instantiating
            // a non-physical object.
            if (_aircraftPrefab.GetComponent<Rigidbody>() == null)
            {
                Logger.LogError($"Prefab '{AircraftPrefabName}' has no Rigidbody - rebuild the bundle (AviationBuildPipeline.BuildAircraftBundle). Refusing to register spawn command against a non-physical prefab.");
                _aircraftPrefab = null;
                return;
            }
            // Opt-in visual-identity preview: with 'Preview.NativeMaterialPreview' on, swap the spawned
            // prefab to the separate preview bundle. The accepted bundle remains the default and the
            // swap is rejected safely (fallback kept).
            if (AviationConfig.NativeMaterialPreview)
                _aircraftPrefab = SelectPreviewPrefab(dir, _aircraftPrefab);
            // Fail before registration so a stale/incomplete bundle cannot expose a broken spawn command.
            var seat = _aircraftPrefab.transform.Find("Seat");
            // The throw leaves this event handler, so the prefab, items, assembly piece and all
            // console commands after it are not registered.
            if (seat == null || seat.Find("ExitCandidate_Left") == null) throw new InvalidOperationException("Aircraft seat/exit markers missing; rebuild the bundle.");
            // Reuses a Chair already on the seat or adds one, then overwrites its settings, so
            // both kinds of bundle end up with the same seat.
            var chair = seat.GetComponent<Chair>() ?? seat.gameObject.AddComponent<Chair>();
            chair.m_name = "Aircraft Seat";
            chair.m_useDistance = 3f;
            // The seat transform itself is the attach point, so the pilot follows the aircraft's
            // movement.
            chair.m_attachPoint = seat;
            chair.m_inShip = true;
            // The exit marker's world position is converted into the seat's local space, so
            // dismounting places the player at the left exit wherever the aircraft stands.
            chair.m_detachOffset = seat.InverseTransformPoint(seat.Find("ExitCandidate_Left").position);
            Logger.LogInfo("AVIATION_SEAT_READY: runtime Chair configured.");
            // Registered after the optional preview swap, so Jotunn registers whichever prefab is
            // active.
            var customPrefab = new CustomPrefab(_aircraftPrefab, fixReference: false);
            PrefabManager.Instance.AddPrefab(customPrefab);
            // Order matters: the component items need the final prefab and the assembly piece
            // needs both it and the applied hooks. RegisterFuelItem has no try of its own, while
            // the other two log and swallow their failures.
            RegisterFuelItem();
            RegisterComponentItems(dir);
            RegisterAssemblyPieces();

            // The spawn command calls into Player.m_localPlayer at run time, so it can be
            // registered here before any world is loaded.
            new Terminal.ConsoleCommand(
                "aviation_spawn",
                "Spawn one aviation test aircraft a few metres in front of the player, on the ground, and let it settle under gravity.",
                (ctx) => SpawnAircraft(Player.m_localPlayer),
                isCheat: true,
                isNetwork: false,
                onlyServer: false,
                isSecret: false,
                allowInDevBuild: false);

            // Targets the last entry of the tracking list, which may be an assembled or restored
            // aircraft as well as a spawned one.
            new Terminal.ConsoleCommand(
                "aviation_remove",
                "Development-only: removes the most recently spawned aviation test aircraft. Safely un-seats its pilot first if occupied.",
                (ctx) => RemoveLastAircraft(),
                isCheat: true,
                isNetwork: false,
                onlyServer: false,
                isSecret: false,
                allowInDevBuild: false);

            new Terminal.ConsoleCommand(
                "aviation_status",
                "Development-only: reports physics/seat diagnostics for every spawned aviation test aircraft.",
                (ctx) => ReportStatus(),
                isCheat: true,
                isNetwork: false,
                onlyServer: false,
                isSecret: false,
                allowInDevBuild: false);

            // Can only grant if RegisterFuelItem succeeded; GiveFuelItem logs an error otherwise.
            new Terminal.ConsoleCommand(
                "aviation_fuel_give",
                $"Development-only (fuel task, docs/tasks/CLAUDE_FUEL_REFUELLING.md): grants a small count of the placeholder Strong Spirits fuel item to the local player's inventory. No crafting recipe is registered - this is the only way to obtain it right now.",
                (ctx) => GiveFuelItem(Player.m_localPlayer),
                isCheat: true,
                isNetwork: false,
                onlyServer: false,
                isSecret: false,
                allowInDevBuild: false);

            // Read-only component recipe diagnostic.
            new Terminal.ConsoleCommand(
                "aviation_components",
                "Craftable aircraft components diagnostic (docs/CRAFTABLE_COMPONENTS.md): prints the RESOLVED recipes (station prefab, minimum level, requirements), any problem, the cheat states that bypass station rules (no-cost, AllRecipesUnlocked) and whether the native rules list each recipe at your current station. Not a cheat; changes nothing.",
                (ctx) => AviationComponentItems.ReportStatus(ctx),
                isCheat: false,
                isNetwork: false,
                onlyServer: false,
                isSecret: false,
                allowInDevBuild: false);

            // Read-only hammer-assembly diagnostic.
            new Terminal.ConsoleCommand(
                "aviation_assembly",
                "Hammer aircraft assembly diagnostic (docs/HAMMER_AIRCRAFT_ASSEMBLY.md): prints the placement hooks, the five RESOLVED build pieces (requirements, station, table, ghost inertness), the persistence scope and what each propeller colour would consume from your inventory. Not a cheat; changes nothing.",
                (ctx) => AviationAssemblyDiagnostics.Report(ctx),
                isCheat: false,
                isNetwork: false,
                onlyServer: false,
                isSecret: false,
                allowInDevBuild: false);

            // Range is limited by RepairMaxDistanceMeters and only tracked aircraft are
            // considered.
            new Terminal.ConsoleCommand(
                "aviation_repair",
                $"Development-only (damage task, docs/tasks/CLAUDE_AIRCRAFT_DAMAGE.md): fully restores the nearest spawned aircraft's structural health within range. Native hammer repair is not safely feasible for this local non-ZNetView aircraft (see RegisterFuelItem-adjacent comments/handover for the decompiled WearNTear evidence) - this is the only repair route in this slice. Never refuels, never clears a drowned engine, never starts the engine.",
                (ctx) => RepairNearestAircraft(Player.m_localPlayer),
                isCheat: true,
                isNetwork: false,
                onlyServer: false,
                isSecret: false,
                allowInDevBuild: false);

            Logger.LogInfo($"Registered prefab '{AircraftPrefabName}' from '{bundlePath}' and the aviation_spawn / aviation_remove / aviation_status / aviation_fuel_give / aviation_repair / aviation_components console commands.");
        }

        /// <summary>
        /// Dev-only aircraft-damage repair. Finds the nearest tracked aircraft within
        /// <see cref="RepairMaxDistanceMeters"/> and calls AviationController.Repair. Does NOT touch
        /// fuel, the drowned-engine flag or engine state. A destroyed or zero-health aircraft is
        /// reported as not repairable.
        /// </summary>
        public void RepairNearestAircraft(Player player)
        {
            // Run from the console with Player.m_localPlayer, which is null outside a game
            // session.
            if (player == null) { Logger.LogError("No local player - cannot repair (run this from an active game session)."); return; }
            // Pruning first means the distance loop never touches a destroyed object.
            _spawnedAircraft.RemoveAll(a => a == null);
            // Linear scan for the closest aircraft; with tracked aircraft at 12 m and 4 m, the 4 m
            // one is chosen and then passes the 10 m limit.
            GameObject nearest = null; float nearestDist = float.MaxValue;
            foreach (var a in _spawnedAircraft)
            {
                float d = Vector3.Distance(player.transform.position, a.transform.position);
                if (d < nearestDist) { nearestDist = d; nearest = a; }
            }
            // nearest is null only when the list is empty; otherwise the closest aircraft is
            // rejected if it lies beyond 10 m.
            if (nearest == null || nearestDist > RepairMaxDistanceMeters)
            {
                Logger.LogError($"AVIATION_REPAIR: no spawned aircraft within {RepairMaxDistanceMeters:F0}m to repair.");
                return;
            }
            var controller = nearest.GetComponent<AviationController>();
            if (controller == null) { Logger.LogError("AVIATION_REPAIR: nearest aircraft has no AviationController - cannot repair."); return; }
            // Health is read before Repair, so an aircraft already at zero health is reported as
            // unrepairable whatever Repair does to it.
            var healthBefore = controller.Health;
            controller.Repair();
            if (controller.IsDestroyed || healthBefore <= 0f)
            {
                Logger.LogError($"AVIATION_REPAIR: '{nearest.name}' is destroyed/at zero health and cannot be repaired.");
                return;
            }
            Logger.LogInfo($"AVIATION_REPAIR: repaired '{nearest.name}' ({nearestDist:F1}m away). Fuel/drowned-engine state untouched; engine not started.");
        }

        /// <summary>
        /// Registers the placeholder low-value fuel item once, at vanilla-prefabs-available time.
        /// Cloned from a temporary vanilla item prefab and renamed. No recipe, no station wiring -
        /// dev-only grant via aviation_fuel_give.
        /// </summary>
        private void RegisterFuelItem()
        {
            // Resin only provides the visual and item data to clone; a missing vanilla prefab
            // leaves the fuel item unregistered and logged.
            var sourcePrefab = PrefabManager.Instance.GetPrefab(FuelSourceVanillaPrefabName);
            if (sourcePrefab == null) { Logger.LogError($"AVIATION_FUEL: vanilla prefab '{FuelSourceVanillaPrefabName}' not found - Strong Spirits not registered. aviation_fuel_give will have nothing to grant."); return; }
            // GiveFuelItem finds the item by this clone name, so both use FuelItemPrefabName.
            var clone = PrefabManager.Instance.CreateClonedPrefab(AviationController.FuelItemPrefabName, sourcePrefab);
            var itemDrop = clone.GetComponent<ItemDrop>();
            // Both the ItemDrop and its shared data are needed before renaming; the clone is
            // abandoned otherwise.
            if (itemDrop == null || itemDrop.m_itemData?.m_shared == null)
            {
                Logger.LogError("AVIATION_FUEL: cloned 'Resin' has no ItemDrop/SharedData - Strong Spirits not registered.");
                return;
            }
            // Only the display name and description change; the other shared stats stay those of
            // the cloned item.
            itemDrop.m_itemData.m_shared.m_name = AviationController.FuelItemName;
            itemDrop.m_itemData.m_shared.m_description = "Placeholder aircraft fuel (temporary vanilla Resin visual/art - not final). Development-only: granted via aviation_fuel_give, no crafting recipe yet.";
            var customItem = new CustomItem(clone, fixReference: true);
            ItemManager.Instance.AddItem(customItem);
            Logger.LogInfo("AVIATION_FUEL: registered 'AviationStrongSpirits' ('Strong Spirits') cloned from vanilla 'Resin'. No recipe registered.");
        }

        /// <summary>
        /// Dev-only grant: adds FuelGiveCount of the placeholder Strong Spirits fuel item to the
        /// local player's inventory.
        /// </summary>
        public void GiveFuelItem(Player player)
        {
            // Null outside a game session, because the caller passes Player.m_localPlayer.
            if (player == null) { Logger.LogError("No local player - cannot grant fuel item (run this from an active game session)."); return; }
            // Looked up by prefab name, so this succeeds only after RegisterFuelItem added the
            // clone.
            var prefab = PrefabManager.Instance.GetPrefab(AviationController.FuelItemPrefabName);
            if (prefab == null) { Logger.LogError("AVIATION_FUEL: 'AviationStrongSpirits' is not registered - check the earlier AVIATION_FUEL registration error."); return; }
            var inventory = player.GetInventory();
            // AddItem returns false when the inventory cannot take the stack, which selects the
            // "no room" log.
            var added = inventory.AddItem(prefab, FuelGiveCount);
            Logger.LogInfo(added ? $"AVIATION_FUEL: granted {FuelGiveCount}x {AviationController.FuelItemName} to the local player." : "AVIATION_FUEL: inventory has no room for the fuel item.");
        }

        public void SpawnAircraft(Player player)
        {
            // Checked first, so a failed bundle load is reported before the player and world
            // checks.
            if (_aircraftPrefab == null) { Logger.LogError("Aircraft prefab is not loaded - cannot spawn. Check the earlier asset-bundle error."); return; }
            if (player == null) { Logger.LogError("No local player - cannot spawn (run this from an active game session)."); return; }
            // GetSolidHeight in the ground query needs ZoneSystem, which exists only once a world
            // is loaded.
            if (ZoneSystem.instance == null) { Logger.LogError("ZoneSystem is not ready - cannot find ground to spawn on yet. Try again once the world has finished loading."); return; }
            var forward = player.transform.forward;
            var spawnTarget = player.transform.position + forward * SpawnForwardDistance;
            // Adapts ZoneSystem.GetSolidHeight to the placement delegate, discarding its extra out
            // values and keeping only the ground height.
            var groundQuery = new AviationSpawnPlacement.GroundHeightQuery((Vector3 sampleAboveXZ, out float groundY) => ZoneSystem.instance.GetSolidHeight(sampleAboveXZ, out groundY, out _, out _));
            // Faces the aircraft the same way as the player, using world up so the player's pitch
            // does not tilt it.
            var spawnRotation = Quaternion.LookRotation(forward, Vector3.up);
            // Instantiated 200 m above the target (a target at y = 30 gives y = 230) before
            // TryPlace moves it to a ground-supported position.
            var spawnPosition = new Vector3(spawnTarget.x, spawnTarget.y + 200f, spawnTarget.z);
            var go = Instantiate(_aircraftPrefab, spawnPosition, spawnRotation);
            // A new persistent id is taken for every attempt; it is passed to RegisterNew only if
            // placement succeeds.
            var persistentId = AviationPersistenceRuntime.NewAircraftId();
            // Assembled before the collider check and placement, so a failed spawn is destroyed
            // after assembly.
            var controller = AviationAircraftFactory.Assemble(go, persistentId);
            // Trigger colliders are ignored and inactive children are included; without any solid
            // collider there is no lowest point for clearance.
            var nonTriggerColliders = go.GetComponentsInChildren<Collider>(true).Where(c => !c.isTrigger).ToArray();
            if (nonTriggerColliders.Length == 0)
            {
                Logger.LogError("Spawned aircraft has no non-trigger colliders - cannot compute ground clearance. Removing it.");
                UnityEngine.Object.Destroy(go);
                return;
            }
            // On success the aircraft has been moved to a clear candidate; every attempt is kept
            // in Attempts for the diagnostic log below.
            var placement = AviationSpawnPlacement.TryPlace(go, spawnTarget, groundQuery, SpawnGroundClearance, 5);
            Logger.LogInfo($"AVIATION_SPAWN_DIAGNOSTIC: {placement.Attempts.Count} candidate(s) tried - " + string.Join(" | ", placement.Attempts));
            if (!placement.Success)
            {
                Logger.LogError($"Could not find a clear, ground-supported spawn near {spawnTarget} - aircraft not spawned ({placement.FailureReason}). Try facing a more open, flatter area.");
                UnityEngine.Object.Destroy(go);
                return;
            }
            // Added only after placement succeeds, so rejected spawns never forward collisions.
            AviationAircraftFactory.AttachCollisionForwarder(go);
            _spawnedAircraft.RemoveAll(a => a == null);
            _spawnedAircraft.Add(go);
            _spawnCount++;
            // Registered with persistence last, after the aircraft is placed and tracked.
            AviationPersistenceRuntime.RegisterNew(controller);
            Logger.LogInfo($"Spawned aviation test aircraft #{_spawnCount} at {go.transform.position} " +
                $"(lowest-point clearance={SpawnGroundClearance:F2}m). Settling under gravity - see aviation_status.");
        }

        public void RemoveLastAircraft()
        {
            // Pruning first ensures the chosen target is a live object.
            _spawnedAircraft.RemoveAll(a => a == null);
            if (_spawnedAircraft.Count == 0) { Logger.LogInfo("No spawned aviation test aircraft to remove."); return; }
            // The most recently added entry, whether it came from a spawn, an assembly or a
            // restore.
            var target = _spawnedAircraft[_spawnedAircraft.Count - 1];
            var localPlayer = Player.m_localPlayer;
            if (localPlayer != null)
            {
                var attachPoint = localPlayer.GetAttachPoint();
                // The player counts as seated in the target when the Rigidbody above their attach
                // point belongs to its root object.
                var attachBody = attachPoint != null ? attachPoint.GetComponentInParent<Rigidbody>() : null;
                if (attachBody != null && attachBody.gameObject == target)
                {
                    // Dismounts before destroying; if the player is still attached afterwards, no
                    // exit was possible and removal is cancelled.
                    localPlayer.AttachStop();
                    if (localPlayer.GetAttachPoint() != null) { Logger.LogInfo("Removal blocked: no safe pilot exit. Aircraft retained."); return; }
                }
            }
            // PersistentId is null when the object has no AviationController, and that null is
            // passed on as is.
            AviationPersistenceRuntime.RecordRemoval(target.GetComponent<AviationController>()?.PersistentId, "aviation_remove");
            _spawnedAircraft.Remove(target);
            // Destroy takes effect at the end of the frame, so target.name can still be read in
            // the log below.
            UnityEngine.Object.Destroy(target);
            Logger.LogInfo($"Removed aviation test aircraft '{target.name}'. {_spawnedAircraft.Count} remaining.");
        }

        public void ReportStatus()
        {
            // Pruning first keeps the indices in the log contiguous over live aircraft.
            _spawnedAircraft.RemoveAll(a => a == null);
            if (_spawnedAircraft.Count == 0) { Logger.LogInfo("AVIATION_STATUS: no spawned aviation test aircraft."); return; }
            for (int i = 0; i < _spawnedAircraft.Count; i++)
            {
                var go = _spawnedAircraft[i];
                var body = go.GetComponent<Rigidbody>();
                var seatTransform = go.transform.Find("Seat");
                // Seat occupancy is false when the Seat child or its Chair is absent.
                var seat = seatTransform != null ? seatTransform.GetComponent<Chair>() : null;
                var seatOccupied = seat != null && seat.IsInUse();
                var controller = go.GetComponent<AviationController>();
                // Each flight value falls back to "n/a" when the aircraft has no
                // AviationController.
                var grounded = controller != null ? controller.IsGrounded().ToString() : "n/a";
                var throttle = controller != null ? $"{controller.Throttle01 * 100f:F0}%" : "n/a";
                var airspeed = controller != null ? $"{controller.LastAirspeedMps:F2}m/s" : "n/a";
                var aoa = controller != null ? $"{controller.LastAngleOfAttackDeg:F1}deg" : "n/a";
                var groundContactFraction = controller != null ? $"{controller.LastGroundContactFraction:F2}" : "n/a";
                // Position, sleep state and speeds come from the Rigidbody directly, so they are
                // reported even without a controller.
                Logger.LogInfo($"AVIATION_STATUS [{i}] {go.name}: pos={body.position} sleeping={body.IsSleeping()} " +
                    $"speed={body.linearVelocity.magnitude:F3}m/s angularSpeed={body.angularVelocity.magnitude:F3}rad/s " +
                    $"seatOccupied={seatOccupied} grounded={grounded} throttle={throttle} " +
                    $"airspeed={airspeed} aoa={aoa} groundContactFraction={groundContactFraction}");
            }
        }
    }
}
