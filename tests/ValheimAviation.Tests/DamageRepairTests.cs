/*
 * Covers the aircraft's health in booted sessions: impact and creature damage, and destruction at
 * zero health, which releases the pilot, drops the build receipt and leaves timed debris. It also
 * covers salvage of a receipt restored from the world's save file, and the hammer repair with its
 * costs. Each test turns damage on through AviationConfig.DebugDamageEnabledOverride and sets it
 * back to null in a finally block, so later tests see the config's own value. Aircraft are reached
 * through AviationController.LiveInstances, and results are read from marker lines in the session
 * output.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace ValheimAviation.Tests
{
    /// <summary>
    /// Damage, destruction with salvage and debris, and the hammer repair. Damage is off by default, so each
    /// test turns it on through the config's own override and restores it.
    /// </summary>
    [Collection("Boot")]
    public class DamageRepairTests
    {
        /// <summary>
        /// The aircraft id written into the prepared save file, and looked for again in the restore
        /// and salvage messages.
        /// </summary>
        private const string SavedId = "0123456789abcdef0123456789abcdef";

        /// <summary>
        /// Counts the active transforms whose names start with the breakup chunk prefix. Unity's
        /// FindObjectsOfType skips inactive objects.
        /// </summary>
        private static int DebrisChunks()
        {
            return Object.FindObjectsOfType<Transform>().Count(t => t.name.StartsWith(AviationBreakup.ChunkNamePrefix));
        }

        [Fact]
        public void AHardLandingAfterTheSpawnGraceAndACreatureHitTakeHealthWithTheHitEffectAndItsClip()
        {
            AviationConfig.DebugDamageEnabledOverride = true;
            try
            {
                using (HostSession session = HostSession.Start())
                {
                    session.Run("devcommands", "aviation_spawn");
                    // Single also checks that exactly one aircraft is live.
                    AviationController aircraft = AviationController.LiveInstances.Single();

                    // A 5 m drop inside the new aircraft's spawn grace costs nothing.
                    aircraft.transform.position += Vector3.up * 5f;
                    Assert.DoesNotContain("AVIATION_DAMAGE:", session.Run("wait 4"));
                    // A new aircraft starts at 100 health.
                    Assert.Equal(100f, aircraft.Health);

                    // After it, a 2 m drop is a hard landing.
                    aircraft.transform.position += Vector3.up * 2f;
                    Assert.Contains("AVIATION_DAMAGE: aircraftDamaged - impact:normalClosingSpeedMps=", session.Run("wait 2"));
                    float landed = aircraft.Health;
                    // A 2 m drop must cost something, but it must not cost more than half of the
                    // health.
                    Assert.InRange(landed, 50f, 95f);

                    HostSession.CreatureHit(aircraft, 20f);
                    Assert.Contains("AVIATION_DAMAGE: aircraftDamaged - attack:EnemyHit applied=20.0", session.Output);
                    // The hit applies its full 20 with no reduction, so the health drops by
                    // exactly that much from the value after landing.
                    Assert.Equal(landed - 20f, aircraft.Health, 3);
                    // The hit effect at the struck point, with its clip sounding.
                    Assert.Contains(Object.FindObjectsOfType<ParticleSystem>(), p => p.name == "vfx_HitSparks (aviation native effect)" && p.isPlaying);
                    Assert.Contains(Object.FindObjectsOfType<AudioSource>(), a => a.name == "sfx_wood_hit (aviation native effect)" && a.clip != null && a.isPlaying);
                }
            }
            finally
            {
                // Null hands the setting back to the config file.
                AviationConfig.DebugDamageEnabledOverride = null;
            }
        }

        // Built with the hammer (its receipt is the cost paid), started and boarded, then struck to zero.
        [Fact]
        public void AtZeroHealthTheBuiltAircraftStopsReleasesThePilotDropsItsReceiptAndBreaksIntoDebrisThatPasses()
        {
            AviationConfig.DebugDamageEnabledOverride = true;
            try
            {
                using (HostSession session = HostSession.Start())
                {
                    // A workbench is needed nearby for the hammer build.
                    GameWorld.SpawnOnGround("piece_workbench", 0f, 3f);
                    // These materials and components are the build cost, and the same amounts come
                    // back later as the salvage receipt.
                    session.Run("give AviationEngineItem 1", "give AviationFuelTankItem 1", "give AviationPropellerItem 1", "give RoundLog 6", "give FineWood 20",
                        "give DeerHide 5", "give LeatherScraps 30", "give Resin 20", "give BronzeNails 20", "give Hammer 1", "equip Hammer", "wait 1",
                        "move 0 32 -1", "look 0 32 -5.5", "wheel 8", "build AviationAircraft_Biplane", "wait 3");
                    AviationController aircraft = AviationController.LiveInstances.Single();
                    // The world's save file for aircraft sits under the host's root in the
                    // persistence folder. The built aircraft must be recorded there.
                    string sidecar = Path.Combine(session.Boot.BepInExRoot, "ValheimAviation", "persistence", "world-1234567890.json");
                    Assert.Contains(aircraft.PersistentId, File.ReadAllText(sidecar));
                    // The engine is started first and the seat is boarded after it, so the
                    // destruction happens with the engine running and a pilot aboard.
                    Assert.Contains("AVIATION_ENGINE_STATE: engineRunning", session.Run("move 1.5 32 -6", "look EngineInteractionPoint", "interact EngineInteractionPoint",
                        "look Seat", "interact Seat", "wait 3"));
                    Assert.True(Player.m_localPlayer.IsAttached());

                    // 300 exceeds the full health of 100, so one hit takes the aircraft to zero.
                    HostSession.CreatureHit(aircraft, 300f);
                    Assert.Contains("AVIATION_DESTRUCTION: aircraft 'AviationConceptD(Clone)' destroyed at zero health (source=attack:EnemyHit).", session.Output);
                    Assert.Contains("AVIATION_ENGINE_STATE: aircraftDestroyed", session.Output);
                    Assert.Contains("AVIATION_DESTRUCTION: pilot release Released", session.Output);
                    Assert.False(Player.m_localPlayer.IsAttached());
                    // The pilot steps out beside the wreck; staying put is only the fallback.
                    Assert.StartsWith("checked-candidate", AviationPatches.LastDestructionExitKind);
                    // Nine drops: the three components and the six material lines of the receipt.
                    Assert.Contains("AVIATION_SALVAGE: aircraft " + aircraft.PersistentId + " destroyed (attack:EnemyHit): returned 9 item drop(s)", session.Output);
                    // The names have "(Clone)" stripped and are sorted ordinally, so the order is
                    // fixed whatever order the drops spawned in.
                    Assert.Equal(new[] { "AviationEngineItem x1", "AviationFuelTankItem x1", "AviationPropellerItem x1", "BronzeNails x20", "DeerHide x5", "FineWood x20",
                        "LeatherScraps x30", "Resin x20", "RoundLog x6" },
                        Object.FindObjectsOfType<ItemDrop>().Select(d => d.name.Replace("(Clone)", "") + " x" + d.m_itemData.m_stack).OrderBy(n => n, System.StringComparer.Ordinal));
                    // Filed and retired: neither the aircraft nor a pending salvage stays in the world's save.
                    Assert.DoesNotContain(aircraft.PersistentId, File.ReadAllText(sidecar));

                    // The breakup is reported only after a further short wait, and by then the
                    // aircraft object itself is gone.
                    Match breakup = Regex.Match(session.Run("wait 0.1"), @"AVIATION_BREAKUP: 'AviationConceptD\(Clone\)' broke into (\d+) chunks");
                    Assert.True(breakup.Success);
                    // Unity's == null is true for a destroyed object, even though the C# reference
                    // remains.
                    Assert.True(aircraft == null);
                    int chunks = int.Parse(breakup.Groups[1].Value);
                    Assert.InRange(chunks, 1, 48);
                    Assert.Equal(chunks, DebrisChunks());
                    // The debris is still there after 14.5 s but gone after 6 s more, so its
                    // lifetime ends between the two checks.
                    session.Run("wait 14.5");
                    Assert.Equal(chunks, DebrisChunks());
                    session.Run("wait 6");
                    Assert.Equal(0, DebrisChunks());
                }
            }
            finally
            {
                AviationConfig.DebugDamageEnabledOverride = null;
            }
        }

        // Restored from the world's save with a receipt line larger than a stack: it comes back in stack-sized drops,
        // and the propeller keeps its colour.
        [Fact]
        public void ASavedReceiptLineLargerThanAStackIsReturnedInStackSizedDrops()
        {
            // The save file is written before the session starts, so the aircraft is restored from
            // it at boot.
            string root = HostSession.NewRoot();
            string sidecar = Path.Combine(root, "ValheimAviation", "persistence", "world-1234567890.json");
            Directory.CreateDirectory(Path.GetDirectoryName(sidecar));
            // The receipt holds a propeller with variant 3 and a FineWood line of 70, which is
            // more than one stack.
            File.WriteAllText(sidecar, "{\"schemaVersion\": 1, \"mod\": \"ValheimAviation\", \"worldUid\": \"1234567890\", \"savedUtc\": \"2026-01-01T00:00:00Z\", \"aircraft\": [{"
                + "\"id\": \"" + SavedId + "\", \"x\": 0, \"y\": 32.35, \"z\": 8, \"qx\": 0, \"qy\": 0, \"qz\": 0, \"qw\": 1, \"health\": 100, \"fuelUnits\": 0,"
                + " \"floodedFraction\": 0, \"engineDrowned\": false, \"ignitionOff\": false, \"propellerVariant\": 3, \"variantUnreadable\": false,"
                + " \"receipt\": [{\"prefab\": \"AviationPropellerItem\", \"amount\": 1, \"variant\": 3}, {\"prefab\": \"FineWood\", \"amount\": 70, \"variant\": 0}]}]}");
            AviationConfig.DebugDamageEnabledOverride = true;
            try
            {
                using (HostSession session = HostSession.Start(root))
                {
                    Assert.Contains("AVIATION_PERSISTENCE: restored aircraft " + SavedId, session.Run("wait 3"));
                    HostSession.CreatureHit(AviationController.LiveInstances.Single(), 300f);
                    // Three drops: the propeller, reported as Black for variant 3, and the 70
                    // FineWood split across two drops.
                    Assert.Contains("AVIATION_SALVAGE: aircraft " + SavedId + " destroyed (attack:EnemyHit): returned 3 item drop(s): 1x AviationPropellerItem (Black), 70x FineWood.", session.Output);
                    ItemDrop[] drops = Object.FindObjectsOfType<ItemDrop>();
                    // The two FineWood stacks are 50 and 20, sorted here so their spawn order does
                    // not matter.
                    Assert.Equal(new[] { 20, 50 }, drops.Where(d => d.name == "FineWood(Clone)").Select(d => d.m_itemData.m_stack).OrderBy(n => n));
                    Assert.Equal(AviationPropellerStyles.Black, drops.Single(d => d.name == "AviationPropellerItem(Clone)").m_itemData.m_variant);
                }
            }
            finally
            {
                AviationConfig.DebugDamageEnabledOverride = null;
                HostSession.DeleteRoot(root);
            }
        }

        [Fact]
        public void TheHammerShowsTheHealthBarAndRepairsADamagedAircraftAtItsCost()
        {
            AviationConfig.DebugDamageEnabledOverride = true;
            try
            {
                using (HostSession session = HostSession.Start())
                {
                    // The wait of 4 s passes the spawn grace. The hammer is given but not yet
                    // equipped, and the player looks at the fuel tank part of the frame.
                    session.Run("devcommands", "aviation_spawn", "wait 4", "give Hammer 1", "move 2.5 32 5.5", "look Frame_FuelTank_Copper");
                    AviationController aircraft = AviationController.LiveInstances.Single();
                    HostSession.CreatureHit(aircraft, 30f);
                    // No health bar is shown while the hammer is not equipped.
                    Assert.DoesNotContain("HUD health bar:", session.Run("wait 0.1"));
                    // 100 − 30 = 70, shown once the hammer is in hand.
                    Assert.Contains("HUD health bar: 70%", session.Run("equip Hammer", "wait 0.1"));

                    Player player = Player.m_localPlayer;
                    ItemDrop.ItemData hammer = player.GetRightItem();
                    float stamina = player.GetStamina();
                    float durability = hammer.m_durability;
                    string repaired = session.Run("repair", "wait 0.1");
                    Assert.Contains("MESSAGE: Aircraft repaired", repaired);
                    Assert.Contains("HUD health bar: 100%", repaired);
                    Assert.Equal(100f, aircraft.Health);
                    // One repair costs exactly the hammer's attack stamina and its per-use
                    // durability drain.
                    Assert.Equal(stamina - hammer.m_shared.m_attack.m_attackStamina, player.GetStamina(), 3);
                    Assert.Equal(durability - hammer.m_shared.m_useDurabilityDrain, hammer.m_durability, 3);
                }
            }
            finally
            {
                AviationConfig.DebugDamageEnabledOverride = null;
            }
        }

        [Fact]
        public void TheHammerRefusesAnUndamagedAndADestroyedAircraft()
        {
            AviationConfig.DebugDamageEnabledOverride = true;
            try
            {
                using (HostSession session = HostSession.Start())
                {
                    // Unlike the repair test, the hammer is equipped before the player looks at
                    // the aircraft, and no damage has been done yet.
                    session.Run("devcommands", "aviation_spawn", "wait 4", "give Hammer 1", "equip Hammer", "move 2.5 32 5.5", "look Frame_FuelTank_Copper");
                    AviationController aircraft = AviationController.LiveInstances.Single();
                    Player player = Player.m_localPlayer;
                    float stamina = player.GetStamina();
                    // A refusal at full health.
                    Assert.Contains("MESSAGE: Aircraft does not need repair", session.Run("repair"));

                    // Struck to zero, the wreck stands until the frame ends; neither refusal costs stamina.
                    HostSession.CreatureHit(aircraft, 300f);
                    Assert.Contains("MESSAGE: Aircraft is beyond repair.", session.Run("repair"));
                    // Neither refusal spends stamina.
                    Assert.Equal(stamina, player.GetStamina());
                }
            }
            finally
            {
                AviationConfig.DebugDamageEnabledOverride = null;
            }
        }
    }
}
