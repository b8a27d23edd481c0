/*
 * Checks building the Biplane with the hammer in a hosted session, and the assembly planner that
 * decides what a build takes. The session tests place a workbench, hand over the cost with give
 * commands, aim the placement and build. They then compare the inventory, the messages and the
 * live aircraft. The last test calls the planner directly with a hand-made item list.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace ValheimAviation.Tests
{
    [Collection("Boot")]
    public class BiplaneBuildTests
    {
        /// <summary>
        /// The cost without bronze nails and hammer, so the refused-build test can leave the nails
        /// out.
        /// </summary>
        private static readonly string[] Cost =
        {
            "give AviationEngineItem 1", "give AviationFuelTankItem 1", "give AviationPropellerItem 1", "give RoundLog 6", "give FineWood 20",
            "give DeerHide 5", "give LeatherScraps 30", "give Resin 20",
        };

        private static string[] Inventory()
        {
            // Each stack as prefab name, count and variant, for example "Hammer x1 v0", so both
            // amounts and propeller style are compared.
            return Player.m_localPlayer.GetInventory().GetAllItems().Select(i => i.m_dropPrefab.name + " x" + i.m_stack + " v" + i.m_variant).ToArray();
        }

        // Near a workbench, with the hammer and the whole cost carried: the Biplane is built from the aimed spot
        // (turned with the wheel so that it clears the player), takes every requirement, and is then tracked
        // like a spawned aircraft.
        [Fact]
        public void TheHammerBuildsTheBiplaneFromTheCarriedCostAndTracksIt()
        {
            using (HostSession session = HostSession.Start())
            {
                GameWorld.SpawnOnGround("piece_workbench", 0f, 3f);
                session.Run(Cost.Concat(new[] { "give BronzeNails 20", "give Hammer 1", "equip Hammer" }).ToArray());
                // Marks the one propeller Black, which the build message and the aircraft should
                // both carry.
                Player.m_localPlayer.GetInventory().GetAllItems().Single(i => i.m_dropPrefab.name == "AviationPropellerItem").m_variant = AviationPropellerStyles.Black;
                string before = session.Run("wait 1", "aviation_assembly");
                // Before building, the assembly report lists its hooks, the visible cost, and the
                // full consumption including the hidden requirements, along with the carried
                // propeller styles.
                Assert.Contains("Hooks: all 4 applied", before);
                Assert.Contains("cost [1x AviationEngineItem, 1x AviationFuelTankItem, 1x AviationPropellerItem, 6x RoundLog, 20x FineWood]", before);
                Assert.Contains("affordable - would consume 1x Aircraft Engine, 1x Aircraft Fuel Tank, 1x Aircraft Propeller, 6x Core wood, 20x Fine wood, "
                    + "5x Deer hide, 30x Leather scraps, 20x Resin, 20x Bronze nails; propellers carried: Black", before);

                // Status, repair, save and a second report run right after the build, to show the
                // built aircraft is tracked like a spawned one.
                string built = session.Run("devcommands", "move 0 32 -1", "look 0 32 -5.5", "wheel 8", "build AviationAircraft_Biplane",
                    "aviation_status", "aviation_repair", "save", "aviation_assembly");
                Assert.Contains("AVIATION_ASSEMBLY: assembled aircraft", built);
                Assert.Contains("MESSAGE: Biplane built (Black propeller tips).", built);
                // Only the hammer remains, so every requirement was taken.
                Assert.Equal(new[] { "Hammer x1 v0" }, Inventory());
                AviationController aircraft = AviationController.LiveInstances.Single();
                Assert.Equal(AviationPropellerStyles.Black, aircraft.PropellerVariant);
                Assert.Contains("AVIATION_STATUS [0] AviationConceptD(Clone)", built);
                Assert.Contains("AVIATION_REPAIR: repaired 'AviationConceptD(Clone)'", built);
                // The report lists the aircraft's id with its style.
                Assert.Contains("Live aircraft: 1 [" + aircraft.PersistentId + ":Black", built);
                string saved = File.ReadAllText(Path.Combine(session.Boot.BepInExRoot, "ValheimAviation", "persistence", "world-1234567890.json"));
                Assert.Contains(aircraft.PersistentId, saved);
            }
        }

        // A missing hidden requirement is refused by the game's check with the shortage named (the build panel
        // lists it too); an aircraft with no room is refused by the assembly; neither takes anything.
        [Fact]
        public void ARefusedBuildNamesWhatIsMissingAndUsesNothing()
        {
            using (HostSession session = HostSession.Start())
            {
                GameWorld.SpawnOnGround("piece_workbench", 0f, 3f);
                session.Run(Cost.Concat(new[] { "give Hammer 1", "equip Hammer", "wait 1", "move 0 32 -1", "look 0 32 -5.5" }).ToArray());
                string[] carried = Inventory();

                // The bronze nails were never given, so the game's own requirement check refuses
                // and names the shortage.
                string missing = session.Run("wheel 8", "build AviationAircraft_Biplane");
                Assert.Contains("MESSAGE: Missing: Bronze nails 0/20", missing);
                Assert.Contains("HUD build: Biplane: Aircraft Engine 1/1, Aircraft Fuel Tank 1/1, Aircraft Propeller 1/1, Core wood 6/6, Fine wood 20/20, "
                    + "Deer hide 5/5, Leather scraps 30/30, Resin 20/20, Bronze nails 0/20", missing);
                // The inventory is compared with the snapshot taken before the attempt.
                Assert.Equal(carried, Inventory());

                // Unturned, the aircraft's tail would stand where the player stands.
                string noRoom = session.Run("give BronzeNails 20", "wheel -8", "build AviationAircraft_Biplane");
                Assert.Contains("MESSAGE: There is no room for an aircraft here (it needs open, solid ground). Nothing was used.", noRoom);
                // Nothing was used: the same stacks, plus the 20 nails just given.
                Assert.Equal(carried.Append("BronzeNails x20 v0"), Inventory());
                Assert.Empty(AviationController.LiveInstances);
            }
        }

        // The propeller line takes one propeller, the one picked, and the aircraft takes its colour; other lines take
        // from their stacks in order; a short line fails the whole plan with no takes.
        [Fact]
        public void ThePlanTakesThePickedPropellerAndFailsWholeWhenShort()
        {
            // Identity mappers; the lines resolve with no problem reported.
            List<AssemblyLine> lines = AviationAssemblyPlanner.ResolveLines(p => p, p => p, out string problem);
            Assert.Null(problem);
            var red = new AssemblyItem("red", "AviationPropellerItem", 1, AviationPropellerStyles.Red);
            var white = new AssemblyItem("white", "AviationPropellerItem", 1, AviationPropellerStyles.White);
            var items = new List<AssemblyItem>
            {
                new AssemblyItem("engine", "AviationEngineItem", 1), new AssemblyItem("tank", "AviationFuelTankItem", 1), red, white,
                new AssemblyItem("logs", "RoundLog", 6), new AssemblyItem("fine12", "FineWood", 12), new AssemblyItem("fine50", "FineWood", 50),
                new AssemblyItem("hide", "DeerHide", 5), new AssemblyItem("scraps", "LeatherScraps", 30), new AssemblyItem("resin", "Resin", 20),
                new AssemblyItem("nails", "BronzeNails", 20),
            };

            // The picker n => n - 1 leads to white, the second of the two propellers; FineWood
            // draws 12 from the first stack and the remaining 8 of its 20 from the second.
            AssemblyPlan plan = AviationAssemblyPlanner.Plan(items, lines, true, true, n => n - 1);
            Assert.True(plan.Ok);
            Assert.Equal("white", plan.ChosenPropeller);
            Assert.Equal(AviationPropellerStyles.White, plan.AircraftVariant);
            Assert.Equal(new[] { "engine 1", "tank 1", "white 1", "logs 6", "fine12 12", "fine50 8", "hide 5", "scraps 30", "resin 20", "nails 20" },
                plan.Takes.Select(t => t.Handle + " " + t.Amount));

            // Removing the tank leaves its line short, which fails the whole plan.
            items.RemoveAll(i => i.Key == "AviationFuelTankItem");
            AssemblyPlan shortPlan = AviationAssemblyPlanner.Plan(items, lines, true, true, n => n - 1);
            Assert.False(shortPlan.Ok);
            Assert.Equal(AssemblyFailure.Missing, shortPlan.Failure);
            // A failed plan takes nothing and picks no propeller.
            Assert.Empty(shortPlan.Takes);
            Assert.Null(shortPlan.ChosenPropeller);
            Assert.Equal("Missing: AviationFuelTankItem 0/1", shortPlan.Message);
        }
    }
}
