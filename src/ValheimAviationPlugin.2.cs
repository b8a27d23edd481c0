/*
 * Entry point of the BepInEx plugin. Awake binds the config, applies the Harmony patches and input
 * hooks, wires the persistence runtime to the prefab field and the spawn list, and subscribes to
 * Jotunn's vanilla-prefabs event. When that event fires, LoadAircraftPrefab runs once. It logs the
 * vanilla ship water effects, loads the asset bundle and its audio clips into static holders,
 * validates the aircraft prefab and configures its seat, then registers the prefab, the fuel item
 * and five cheat console commands. _spawnedAircraft is shared by spawn, remove, repair, status and
 * persistence restore, and each of them prunes destroyed entries first. OnDestroy unhooks
 * everything and clears the same statics.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace ValheimAviation
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    public class ValheimAviationPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id, so UnpatchSelf in OnDestroy removes only the
        /// patches made under this id.
        /// </summary>
        public const string PluginGuid = "com.dalsato.valheimaviation";
        public const string PluginName = "Valheim Aviation";
        public const string PluginVersion = "0.1.2";

        /// <summary>
        /// Resolved against the directory of the plugin assembly, not the game's working directory.
        /// </summary>
        private const string AssetBundleFileName = "aircraft.assetbundle";
        private const string AircraftPrefabName = "AviationConceptD";

        // Spawn forward of the player, then lower onto the nearest real ground
        // hit below that point.
        private const float SpawnForwardDistance = 8f;
        /// <summary>
        /// Passed to AviationSpawnPlacement.TryPlace as the clearance, and reported in the spawn
        /// log as the lowest-point clearance.
        /// </summary>
        private const float SpawnGroundClearance = 0.35f;

        /// <summary>
        /// Kept for the plugin's lifetime so the loaded assets can be released together in
        /// OnDestroy.
        /// </summary>
        private AssetBundle _assetBundle;
        /// <summary>
        /// Stays null until loading succeeds, and is set back to null if the prefab has no
        /// Rigidbody. SpawnAircraft and the persistence PrefabProvider both see that null.
        /// </summary>
        private GameObject _aircraftPrefab;
        /// <summary>
        /// Holds aircraft from aviation_spawn and from persistence restores. Destroyed aircraft
        /// compare equal to null under Unity's == operator, which is why every user calls
        /// RemoveAll(a =&gt; a == null) before reading it.
        /// </summary>
        private readonly System.Collections.Generic.List<GameObject> _spawnedAircraft = new System.Collections.Generic.List<GameObject>();
        /// <summary>
        /// Counts successful spawns for log numbering only. It is never decremented on removal and
        /// never counts restored aircraft.
        /// </summary>
        private int _spawnCount;
        private Harmony _harmony;

        /// <summary>
        /// Pure-static seam for an in-process integration test to load a
        /// disposable copy of the committed aircraft.assetbundle and report
        /// pass/fail without going through the real LoadAircraftPrefab path
        /// (which registers permanent prefabs/console commands). Production
        /// gameplay code never reads this.
        /// </summary>
        public static string LastLoadedBundlePath { get; private set; }

        private void Awake()
        {
            Logger.LogInfo($"{PluginName} v{PluginVersion} ({PluginGuid}) loaded.");
            AviationConfig.Bind(Config);
            Logger.LogInfo($"AVIATION_PHYSICS_ENV gravity={UnityEngine.Physics.gravity} fixedStep={UnityEngine.Time.fixedDeltaTime} solver={UnityEngine.Physics.defaultSolverIterations}/{UnityEngine.Physics.defaultSolverVelocityIterations}");
            _harmony = new Harmony(PluginGuid);
            AviationPatches.Apply(_harmony);
            AviationInput.Install(_harmony);
            // LoadAircraftPrefab unsubscribes itself as its first step, so it runs at most once
            // even if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable += LoadAircraftPrefab;
            // The lambda reads the field each time it is invoked, so the provider returns null
            // until the bundle has loaded and a valid prefab has been kept.
            ValheimAviation.AviationPersistenceRuntime.PrefabProvider = () => _aircraftPrefab;
            // Restored aircraft join the same list as spawned ones, so aviation_remove,
            // aviation_repair and aviation_status treat them alike.
            ValheimAviation.AviationPersistenceRuntime.OnRestored = restored =>
            {
                _spawnedAircraft.RemoveAll(a => a == null);
                _spawnedAircraft.Add(restored);
            };
            ValheimAviation.AviationPersistenceRuntime.Install();
        }

        private void Update()
        {
            // Uses unscaled time, which keeps advancing independently of Time.timeScale.
            ValheimAviation.AviationPersistenceRuntime.Tick(Time.unscaledTimeAsDouble);
            ValheimAviation.AviationBreakup.Tick();
        }

        private void OnDestroy()
        {
            // Covers the case where vanilla prefabs never became available, so the handler is
            // still subscribed at unload.
            PrefabManager.OnVanillaPrefabsAvailable -= LoadAircraftPrefab;
            ValheimAviation.AviationPersistenceRuntime.Uninstall();
            ValheimAviation.AviationBreakup.DestroyAll(destroySpawnedPrefabs: true);
            ValheimAviation.AviationInput.Uninstall();
            _harmony?.UnpatchSelf();

            // The static audio holders are cleared only when a bundle was loaded, because only
            // then were they assigned from it.
            if (_assetBundle != null)
            {
                AviationEngineAudio.Start = null;
                AviationEngineAudio.High = null;
                AviationEngineAudio.Medium = null;
                AviationEngineAudio.Idle = null;
                AviationDamageAudio.Clear();
                // With false, the bundle's data is released while assets already loaded from it
                // stay in memory.
                _assetBundle.Unload(false);
                _assetBundle = null;
            }

            AviationPatches.ForceRestoreCameraOnUnload();
            ValheimAviation.BlackBox.FlightRecorderRegistry.CloseAllForUnload();
            AviationWaterEffects.DestroyAllActiveInstancesForPluginUnload();
            AviationNativeEffects.DestroyAllForPluginUnload();
            AviationRefuelSession.CancelAll("pluginUnload");
            AviationRefuelSound.DestroyAllForPluginUnload();
        }

        private void LoadAircraftPrefab()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= LoadAircraftPrefab;

            // For each vanilla ship prefab that has a water impact effect list, the effect is
            // prepared through AviationWaterEffects and the result is logged. Sources that are
            // missing or have no list are skipped without error.
            foreach (string sourceName in new[] { "Karve", "Raft", "VikingShip" })
            {
                GameObject source = PrefabManager.Instance.GetPrefab(sourceName);
                Ship ship = source != null ? source.GetComponent<Ship>() : null;
                if (ship?.m_waterImpactEffect?.m_effectPrefabs != null)
                {
                    Logger.LogInfo("AVIATION_WATER_PREPARED " + sourceName + ": " + AviationWaterEffects.PrepareVanillaWaterEffect(ship.m_waterImpactEffect));
                    foreach (EffectList.EffectData data in ship.m_waterImpactEffect.m_effectPrefabs)
                    {
                        if (data?.m_prefab != null)
                        {
                            // Lists the distinct component type names under each effect prefab,
                            // including inactive children. Null components, as left by missing
                            // scripts, appear as "missing".
                            Logger.LogInfo("AVIATION_WATER_ASSET " + sourceName + "/" + data.m_prefab.name + ": " +
                                string.Join(",", data.m_prefab.GetComponentsInChildren<Component>(true).Select(c => c == null ? "missing" : c.GetType().FullName).Distinct()));
                        }
                    }
                }
            }

            // GetDirectoryName can return null. With string.Empty, Path.Combine yields just the
            // file name, which then resolves relative to the process working directory.
            string bundlePath = System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(Info.Location) ?? string.Empty,
                AssetBundleFileName);

            // On a missing bundle, nothing below runs: no prefab, no audio, no fuel item and none
            // of the console commands.
            if (!System.IO.File.Exists(bundlePath))
            {
                Logger.LogError($"Aircraft asset bundle not found at '{bundlePath}'. " +
                                $"Deploy it next to {System.IO.Path.GetFileName(Info.Location)} " +
                                $"(see docs/BUILD.md). The aviation_spawn command will not be registered.");
                return;
            }

            // LoadFromFile returns null rather than throwing when the file cannot be loaded as a
            // bundle.
            _assetBundle = AssetBundle.LoadFromFile(bundlePath);
            if (_assetBundle == null)
            {
                Logger.LogError($"Failed to load asset bundle at '{bundlePath}' - " +
                                $"file may be corrupt or built for a different Unity version.");
                return;
            }
            // Set as soon as the bundle itself loads, even if the prefab checks below later fail.
            LastLoadedBundlePath = bundlePath;

            // LoadAsset returns null for a missing name. The audio clips are loaded before the
            // prefab null check, so they are available even when the prefab is absent.
            _aircraftPrefab = _assetBundle.LoadAsset<GameObject>(AircraftPrefabName);
            AviationEngineAudio.Idle = _assetBundle.LoadAsset<AudioClip>("ENG_Crude_Idle_LOOP_01");
            AviationEngineAudio.Medium = _assetBundle.LoadAsset<AudioClip>("ENG_Crude_Med_LOOP_01");
            AviationEngineAudio.High = _assetBundle.LoadAsset<AudioClip>("ENG_Crude_High_LOOP_01");
            AviationEngineAudio.Start = _assetBundle.LoadAsset<AudioClip>("ENG_Crude_Start_ONESHOT_01");
            Logger.LogInfo($"AVIATION_ENGINE_AUDIO_LOADED: idle={AviationEngineAudio.Idle != null} medium={AviationEngineAudio.Medium != null} high={AviationEngineAudio.High != null} start={AviationEngineAudio.Start != null}");
            // The clip arrays are pre-sized by their owning classes, and each index i is filled
            // from the name at the same index. Every names array therefore needs at least as many
            // entries as its clip array, and a missing asset leaves a null slot.
            for (int i = 0; i < AviationDamageAudio.Light.Length; i++)
                AviationDamageAudio.Light[i] = _assetBundle.LoadAsset<AudioClip>(AviationDamageAudio.LightClipNames[i]);
            for (int i = 0; i < AviationDamageAudio.Heavy.Length; i++)
                AviationDamageAudio.Heavy[i] = _assetBundle.LoadAsset<AudioClip>(AviationDamageAudio.HeavyClipNames[i]);
            for (int i = 0; i < AviationFuelAudio.Clips.Length; i++)
                AviationFuelAudio.Clips[i] = _assetBundle.LoadAsset<AudioClip>(AviationFuelAudio.ClipNames[i]);
            for (int i = 0; i < AviationFuelAudio.StageClips.Length; i++)
                AviationFuelAudio.StageClips[i] = _assetBundle.LoadAsset<AudioClip>(AviationFuelAudio.StageClipNames[i]);
            // Counts the non-null slots, e.g. 3/4 when one stage clip name was not found in the
            // bundle.
            Logger.LogInfo($"AVIATION_FUEL_AUDIO_STAGES: {AviationFuelAudio.StageClips.Count(c => c != null)}/{AviationFuelAudio.StageClips.Length} dedicated stage clips (missing ones use the temporary FUEL_Fill_01/02/03/03 fallbacks)");
            Logger.LogInfo($"AVIATION_FUEL_AUDIO_LOADED: {AviationFuelAudio.Clips.Count(c => c != null)}/{AviationFuelAudio.Clips.Length} custom refuel clips (missing ones are skipped; none loaded = native fermenter fallback)");
            Logger.LogInfo($"AVIATION_DAMAGE_AUDIO_LOADED: light={AviationDamageAudio.Light.Count(c => c != null)}/{AviationDamageAudio.Light.Length} heavy={AviationDamageAudio.Heavy.Count(c => c != null)}/{AviationDamageAudio.Heavy.Length} (missing clips remain silent - see assets/audio/damage/README.md)");

            if (_aircraftPrefab == null)
            {
                Logger.LogError($"Prefab '{AircraftPrefabName}' not found inside '{bundlePath}'. " +
                                $"Check AviationBuildPipeline's PrefabPath/BundleName.");
                return;
            }

            // Validate the required physics component directly on the asset-bundle
            // prefab, BEFORE any runtime instancing/registration happens.
            if (_aircraftPrefab.GetComponent<Rigidbody>() == null)
            {
                // Checked only on the prefab's root object. ReportStatus later reads the root
                // Rigidbody of each instance without a null check.
                Logger.LogError($"Prefab '{AircraftPrefabName}' has no Rigidbody - rebuild the bundle " +
                                $"(AviationBuildPipeline.BuildAircraftBundle). Refusing to register spawn command against a non-physical prefab.");
                // Nulling the prefab makes SpawnAircraft refuse to spawn and makes the persistence
                // provider see no prefab.
                _aircraftPrefab = null;
                return;
            }

            // Transform.Find with a plain name searches only direct children, so Seat must be an
            // immediate child of the prefab root and ExitCandidate_Left an immediate child of
            // Seat.
            Transform seatTransform = _aircraftPrefab.transform.Find("Seat");
            if (seatTransform == null ||
                seatTransform.Find("ExitCandidate_Left") == null)
            {
                // Unlike the logged failures above, this throws out of the event handler. The
                // handler has already unsubscribed, so it will not retry, and nothing after this
                // point is registered.
                throw new InvalidOperationException("Aircraft seat/exit markers missing; rebuild the bundle.");
            }
            // Reuses a Chair already on the seat or adds one. Either way the change is made to the
            // prefab asset, so every instance created later inherits these settings.
            Chair seat = ((Component)seatTransform).GetComponent<Chair>()
                         ?? ((Component)seatTransform).gameObject.AddComponent<Chair>();
            seat.m_name = "Aircraft Seat";
            seat.m_useDistance = 3f;
            seat.m_attachPoint = seatTransform;
            seat.m_inShip = true;
            // Stores the left exit marker's position in the seat's local space as the Chair's
            // detach offset.
            seat.m_detachOffset = seatTransform.InverseTransformPoint(
                seatTransform.Find("ExitCandidate_Left").position);
            Logger.LogInfo("AVIATION_SEAT_READY: runtime Chair configured.");

            CustomPrefab customPrefab = new CustomPrefab(_aircraftPrefab, fixReference: false);
            PrefabManager.Instance.AddPrefab(customPrefab);

            // Runs only after the aircraft prefab passed every check, so a bundle or prefab
            // failure also leaves the fuel item unregistered.
            RegisterFuelItem();

            // Each command ignores its arguments and is registered as a cheat command.
            // Player.m_localPlayer is read when the command runs, not at registration.
            new Terminal.ConsoleCommand("aviation_spawn",
                "Spawn one aviation test aircraft a few metres in front of the player, on the ground, and let it settle under gravity.",
                _ => SpawnAircraft(Player.m_localPlayer), isCheat: true);

            new Terminal.ConsoleCommand("aviation_remove",
                "Development-only: removes the most recently spawned aviation test aircraft. Safely un-seats its pilot first if occupied.",
                _ => RemoveLastAircraft(), isCheat: true);

            new Terminal.ConsoleCommand("aviation_status",
                "Development-only: reports physics/seat diagnostics for every spawned aviation test aircraft.",
                _ => ReportStatus(), isCheat: true);

            new Terminal.ConsoleCommand("aviation_fuel_give",
                "Development-only (fuel task, docs/tasks/CLAUDE_FUEL_REFUELLING.md): grants a small count of the placeholder Strong Spirits fuel item to the local player's inventory. No crafting recipe is registered - this is the only way to obtain it right now.",
                _ => GiveFuelItem(Player.m_localPlayer), isCheat: true);

            new Terminal.ConsoleCommand("aviation_repair",
                "Development-only (damage task, docs/tasks/CLAUDE_AIRCRAFT_DAMAGE.md): fully restores the nearest spawned aircraft's structural health within range. Native hammer repair is not safely feasible for this local non-ZNetView aircraft (see RegisterFuelItem-adjacent comments/handover for the decompiled WearNTear evidence) - this is the only repair route in this slice. Never refuels, never clears a drowned engine, never starts the engine.",
                _ => RepairNearestAircraft(Player.m_localPlayer), isCheat: true);

            Logger.LogInfo($"Registered prefab '{AircraftPrefabName}' from '{bundlePath}' and the aviation_spawn / aviation_remove / aviation_status / aviation_fuel_give / aviation_repair console commands.");
        }

        /// <summary>
        /// Inclusive limit: an aircraft exactly 10 m away still qualifies, because the check below
        /// uses &gt; rather than &gt;=.
        /// </summary>
        private const float RepairMaxDistanceMeters = 10f;

        /// <summary>
        /// Fully restores the nearest spawned aircraft within RepairMaxDistanceMeters's
        /// structural health. Deliberately does NOT refuel, clear a drowned
        /// engine, or alter fuel state in any way - see docs/tasks/
        /// CLAUDE_AIRCRAFT_DAMAGE.md. Also public so an in-process integration
        /// test can invoke it directly without depending on console scope.
        /// </summary>
        public void RepairNearestAircraft(Player player)
        {
            if (player == null)
            {
                Logger.LogError("No local player - cannot repair (run this from an active game session).");
                return;
            }

            // Pruning first guarantees that candidate.transform never touches a destroyed aircraft
            // in the loop.
            _spawnedAircraft.RemoveAll(a => a == null);

            GameObject nearest = null;
            float nearestDistance = float.MaxValue;
            // A linear scan for the closest aircraft to the player. On equal distances, the
            // earlier list entry wins.
            foreach (GameObject candidate in _spawnedAircraft)
            {
                float distance = Vector3.Distance(player.transform.position, candidate.transform.position);
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearest = candidate;
                }
            }

            // nearest is still null when the list is empty, because nearestDistance stays at
            // float.MaxValue.
            if (nearest == null || nearestDistance > RepairMaxDistanceMeters)
            {
                Logger.LogError($"AVIATION_REPAIR: no spawned aircraft within {RepairMaxDistanceMeters:F0}m to repair.");
                return;
            }

            AviationController controller = nearest.GetComponent<AviationController>();
            if (controller == null)
            {
                Logger.LogError($"AVIATION_REPAIR: nearest aircraft has no AviationController - cannot repair.");
                return;
            }

            // Health is read before Repair runs, and Repair is called before the destroyed check.
            // The error branch therefore reports the case where the aircraft was destroyed after
            // the call or had zero health before it, e.g. healthBefore 0.
            float healthBefore = controller.Health;
            controller.Repair();
            if (controller.IsDestroyed || healthBefore <= 0f)
            {
                Logger.LogError($"AVIATION_REPAIR: '{nearest.name}' is destroyed/at zero health and cannot be repaired.");
                return;
            }

            Logger.LogInfo($"AVIATION_REPAIR: repaired '{nearest.name}' ({nearestDistance:F1}m away). Fuel/drowned-engine state untouched; engine not started.");
        }

        // Development placeholder (docs/tasks/CLAUDE_FUEL_REFUELLING.md) - Strong
        // Spirits is cloned from a vanilla "Resin" item purely so an item with a
        // real sprite/icon exists to grant and pick up. This is NOT final art.
        // Deliberately no crafting recipe - granting is development-only via
        // aviation_fuel_give.
        private const string FuelSourceVanillaPrefabName = "Resin";
        private const int FuelGiveCount = 5;

        /// <summary>
        /// Registers a copy of the vanilla Resin item under the name AviationStrongSpirits.
        /// GiveFuelItem looks the item up by that exact name.
        /// </summary>
        private void RegisterFuelItem()
        {
            GameObject resinPrefab = PrefabManager.Instance.GetPrefab(FuelSourceVanillaPrefabName);
            if (resinPrefab == null)
            {
                Logger.LogError($"AVIATION_FUEL: vanilla prefab '{FuelSourceVanillaPrefabName}' not found - Strong Spirits not registered. aviation_fuel_give will have nothing to grant.");
                return;
            }

            // The new item's display name and description are written on the clone's shared item
            // data before it is handed to ItemManager.
            GameObject clone = PrefabManager.Instance.CreateClonedPrefab("AviationStrongSpirits", resinPrefab);
            ItemDrop itemDrop = clone.GetComponent<ItemDrop>();
            if (itemDrop == null || itemDrop.m_itemData?.m_shared == null)
            {
                Logger.LogError($"AVIATION_FUEL: cloned '{FuelSourceVanillaPrefabName}' has no ItemDrop/SharedData - Strong Spirits not registered.");
                return;
            }

            itemDrop.m_itemData.m_shared.m_name = "Strong Spirits";
            itemDrop.m_itemData.m_shared.m_description = "Placeholder aircraft fuel (temporary vanilla Resin visual/art - not final). Development-only: granted via aviation_fuel_give, no crafting recipe yet.";

            CustomItem customItem = new CustomItem(clone, fixReference: true);
            ItemManager.Instance.AddItem(customItem);

            Logger.LogInfo($"AVIATION_FUEL: registered 'AviationStrongSpirits' ('Strong Spirits') cloned from vanilla '{FuelSourceVanillaPrefabName}'. No recipe registered.");
        }

        /// <summary>
        /// Also public so an in-process integration test can invoke it directly.
        /// </summary>
        public void GiveFuelItem(Player player)
        {
            if (player == null)
            {
                Logger.LogError("No local player - cannot grant fuel item (run this from an active game session).");
                return;
            }

            GameObject prefab = PrefabManager.Instance.GetPrefab("AviationStrongSpirits");
            if (prefab == null)
            {
                Logger.LogError("AVIATION_FUEL: 'AviationStrongSpirits' is not registered - check the earlier AVIATION_FUEL registration error.");
                return;
            }

            // AddItem returns false when the inventory cannot take the stack, and both outcomes
            // are logged. Nothing is retried.
            bool added = player.GetInventory().AddItem(prefab, FuelGiveCount);
            Logger.LogInfo(added
                ? $"AVIATION_FUEL: granted {FuelGiveCount}x Strong Spirits to the local player."
                : "AVIATION_FUEL: inventory has no room for the fuel item.");
        }

        /// <summary>
        /// Also public so an in-process integration test can invoke it directly
        /// without depending on ConsoleCommand scope behavior.
        /// </summary>
        public void SpawnAircraft(Player player)
        {
            if (_aircraftPrefab == null)
            {
                Logger.LogError("Aircraft prefab is not loaded - cannot spawn. Check the earlier asset-bundle error.");
                return;
            }

            if (player == null)
            {
                Logger.LogError("No local player - cannot spawn (run this from an active game session).");
                return;
            }

            if (ZoneSystem.instance == null)
            {
                // Extremely unlikely while a command is executing, but never a
                // silent NullReferenceException - say what's missing.
                Logger.LogError("ZoneSystem is not ready - cannot find ground to spawn on yet. Try again once the world has finished loading.");
                return;
            }

            Vector3 forward = player.transform.forward;
            Vector3 target = player.transform.position + forward * SpawnForwardDistance;
            // Adapts ZoneSystem.GetSolidHeight to the placement code's query signature, discarding
            // its two extra out values.
            AviationSpawnPlacement.GroundHeightQuery queryGround =
                (Vector3 sampleAboveXZ, out float groundY) => ZoneSystem.instance.GetSolidHeight(sampleAboveXZ, out groundY, out _, out _);
            // The aircraft faces the player's facing direction, with world up as the up hint.
            Quaternion spawnRotation = Quaternion.LookRotation(forward, Vector3.up);

            // The instance is first created 200 m above the target point.
            // AviationSpawnPlacement.TryPlace receives the instance together with the target.
            Vector3 spawnPosition = target + new Vector3(0f, 200f, 0f);
            GameObject aircraft = UnityEngine.Object.Instantiate(_aircraftPrefab, spawnPosition, spawnRotation);

            // Assembly and the new persistent id happen before the collider and placement checks.
            // An aircraft destroyed below has therefore drawn an id but never reaches RegisterNew.
            AviationController controller = AviationAircraftFactory.Assemble(aircraft, ValheimAviation.AviationPersistenceRuntime.NewAircraftId());

            // Every non-trigger collider in the whole hierarchy - robust against
            // the aircraft's internal structure changing.
            Collider[] colliders = aircraft.GetComponentsInChildren<Collider>(true)
                .Where(c => !c.isTrigger)
                .ToArray();

            // With no solid colliders the instance is destroyed at once, before it is added to the
            // list or registered for persistence.
            if (colliders.Length == 0)
            {
                Logger.LogError("Spawned aircraft has no non-trigger colliders - cannot compute ground clearance. Removing it.");
                UnityEngine.Object.Destroy(aircraft);
                return;
            }

            // Tries at most five candidate positions, and every attempt is logged whether
            // placement succeeds or fails.
            var diagnostic = AviationSpawnPlacement.TryPlace(
                aircraft, target, queryGround, SpawnGroundClearance, attemptLimit: 5);
            Logger.LogInfo($"AVIATION_SPAWN_DIAGNOSTIC: {diagnostic.Attempts.Count} candidate(s) tried - " +
                string.Join(" | ", diagnostic.Attempts));
            if (!diagnostic.Success)
            {
                Logger.LogError($"Could not find a clear, ground-supported spawn near {target} - aircraft not spawned ({diagnostic.FailureReason}). Try facing a more open, flatter area.");
                UnityEngine.Object.Destroy(aircraft);
                return;
            }
            // The collider forwarder is created here, only once the aircraft
            // has been placed successfully.
            AviationAircraftFactory.AttachCollisionForwarder(aircraft);
            // The aircraft joins the list and then the persistence runtime only after placement
            // succeeded, so failed spawns leave no trace in either.
            _spawnedAircraft.RemoveAll(a => a == null);
            _spawnedAircraft.Add(aircraft);
            _spawnCount++;
            ValheimAviation.AviationPersistenceRuntime.RegisterNew(controller);
            Logger.LogInfo($"Spawned aviation test aircraft #{_spawnCount} at {aircraft.transform.position} " +
                           $"(lowest-point clearance={SpawnGroundClearance:F2}m). Settling under gravity - see aviation_status.");
        }

        /// <summary>
        /// Development-only: un-seats and removes the most recently spawned
        /// aircraft. Detaching the pilot first avoids leaving the local player
        /// still anchored to a destroyed attach point. Public for in-process
        /// integration testing.
        /// </summary>
        public void RemoveLastAircraft()
        {
            // After pruning, the last entry is the most recently added aircraft, which may be a
            // restored one rather than a spawned one.
            _spawnedAircraft.RemoveAll(a => a == null);
            if (_spawnedAircraft.Count == 0)
            {
                Logger.LogInfo("No spawned aviation test aircraft to remove.");
                return;
            }

            GameObject aircraft = _spawnedAircraft[_spawnedAircraft.Count - 1];

            Player player = Player.m_localPlayer;
            if (player != null)
            {
                // The pilot counts as seated in this aircraft when the nearest Rigidbody above the
                // attach point is on the aircraft's root object, which is where the prefab's
                // Rigidbody was validated.
                Transform attachPoint = player.GetAttachPoint();
                // Only un-seat the player if the attach point belongs to the
                // aircraft being removed.
                Rigidbody attachBody = attachPoint != null ? attachPoint.GetComponentInParent<Rigidbody>() : null;
                if (attachBody != null && attachBody.gameObject == aircraft)
                {
                    // Re-reads the attach point after AttachStop. If the player is still attached,
                    // the method returns before anything is recorded or destroyed.
                    player.AttachStop();
                    if (player.GetAttachPoint() != null)
                    {
                        Logger.LogInfo("Removal blocked: no safe pilot exit. Aircraft retained.");
                        return;
                    }
                }
            }

            // Removal is recorded before destruction. If the aircraft has no controller, a null id
            // is passed.
            ValheimAviation.AviationPersistenceRuntime.RecordRemoval(aircraft.GetComponent<AviationController>()?.PersistentId, "aviation_remove");
            _spawnedAircraft.Remove(aircraft);
            UnityEngine.Object.Destroy(aircraft);
            // Object.Destroy takes effect later in the frame, so aircraft.name can still be read
            // here.
            Logger.LogInfo($"Removed aviation test aircraft '{aircraft.name}'. {_spawnedAircraft.Count} remaining.");
        }

        /// <summary>
        /// Development-only overview of every spawned aviation test aircraft
        /// this session - lets maintainers check "did it fall through the
        /// floor?" / "are multiple different setups spawned at once?" and
        /// compare them visually in-game without removing any. Also public
        /// for in-process integration testing.
        /// </summary>
        public void ReportStatus()
        {
            _spawnedAircraft.RemoveAll(a => a == null);

            if (_spawnedAircraft.Count == 0)
            {
                Logger.LogInfo("AVIATION_STATUS: no spawned aviation test aircraft.");
                return;
            }

            // Every list entry is reported by its index, and each field falls back to "n/a" when
            // the aircraft has no AviationController.
            for (int i = 0; i < _spawnedAircraft.Count; i++)
            {
                GameObject aircraft = _spawnedAircraft[i];
                Rigidbody body = aircraft.GetComponent<Rigidbody>();
                Transform seatTransform = aircraft.transform.Find("Seat");
                Chair seat = seatTransform != null ? seatTransform.GetComponent<Chair>() : null;
                bool occupied = seat != null && seat.IsInUse();
                var ctl = aircraft.GetComponent<AviationController>();
                string grounded = ctl != null ? ctl.IsGrounded().ToString() : "n/a";
                // Throttle01 is scaled to a percentage, e.g. 0.5 prints as "50%".
                string throttle = ctl != null ? $"{ctl.Throttle01 * 100f:F0}%" : "n/a";
                string airspeed = ctl != null ? $"{ctl.LastAirspeedMps:F2}m/s" : "n/a";
                string aoa = ctl != null ? $"{ctl.LastAngleOfAttackDeg:F1}deg" : "n/a";
                string gcf = ctl != null ? $"{ctl.LastGroundContactFraction:F2}" : "n/a";

                Logger.LogInfo($"AVIATION_STATUS [{i}] {aircraft.name}: pos={body.position} sleeping={body.IsSleeping()} " +
                               $"speed={body.linearVelocity.magnitude:F3}m/s angularSpeed={body.angularVelocity.magnitude:F3}rad/s " +
                               $"seatOccupied={occupied} grounded={grounded} throttle={throttle} airspeed={airspeed} aoa={aoa} groundContactFraction={gcf}");
            }
        }
    }
}
