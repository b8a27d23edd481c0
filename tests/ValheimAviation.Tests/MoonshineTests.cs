/*
 * Drives a hosted session through console-style commands to play the moonshine chain end to end.
 * It checks the local player's inventory, the message and hover text the commands print, and the
 * still's networked phase. Each test starts its own session, and StillOverFire places a workbench,
 * a fire pit and, aimed at that fire, the still. Carried sums stacks by drop-prefab name, and
 * StillZdo reads the one loaded still's ZDO. There avi_still_phase is 1 while distilling, 2 once a
 * can is waiting and 0 again after collecting.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace ValheimAviation.Tests
{
    /// <summary>The moonshine chain: brew the mash, ferment it, build the Copper Still, distil a jerrycan.</summary>
    [Collection("Boot")]
    public class MoonshineTests
    {
        // A workbench, a fire pit and the still built over the fire.
        private static readonly string[] StillOverFire =
        {
            "give Hammer 1", "equip Hammer", "give Wood 15", "give Copper 30", "give Iron 5", "give FineWood 15", "give Resin 10",
            "wait 1", "look -2 32 2", "build piece_workbench", "look 2 32 3", "build fire_pit", "look fire_pit", "build AviationCopperStill",
        };

        private static Inventory Inventory => Player.m_localPlayer.GetInventory();

        /// <summary>
        /// Sums the stack sizes of every item whose drop prefab has that name; items without a drop
        /// prefab are skipped, and 0 means none is carried.
        /// </summary>
        private static int Carried(string prefab)
        {
            return Inventory.GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);
        }

        private static ZDO StillZdo()
        {
            // Single() throws unless exactly one still is in All, so a test must have placed
            // exactly one.
            return AviationCopperStillProduction.All.Single().GetComponent<ZNetView>().GetZDO();
        }

        [Fact]
        public void BrewsTheMashAtTheCauldronFromAnyTenAndRefusesFewer()
        {
            using (HostSession session = HostSession.Start())
            {
                // Nine fruits and vegetables are given, one short of the ten the recipe needs.
                session.Run("give Hammer 1", "equip Hammer", "give Wood 10", "give Tin 10", "wait 1", "look -2 32 2", "build piece_workbench",
                    "look 2 32 2", "build piece_cauldron", "give Raspberry 6", "give Carrot 3", "wait 1");

                string refused = session.Run("craft AviationMoonshineMash");
                Assert.Contains("MESSAGE: Missing requirements", refused);
                Assert.Equal(0, Carried("AviationMoonshineMash"));
                // The refused craft consumed nothing.
                Assert.Equal(6, Carried("Raspberry"));
                Assert.Equal(3, Carried("Carrot"));

                // Two turnips bring the total to eleven. The craft takes all 6 raspberries, all 3
                // carrots and 1 turnip, leaving one turnip, so any mix that adds up to ten is
                // accepted.
                string made = session.Run("give Turnip 2", "wait 1", "craft AviationMoonshineMash");
                Assert.Contains("MESSAGE: Added Moonshine Mash", made);
                Assert.Equal(1, Carried("AviationMoonshineMash"));
                Assert.Equal(0, Carried("Raspberry") + Carried("Carrot"));
                Assert.Equal(1, Carried("Turnip"));
            }
        }

        [Fact]
        public void TheFermenterTurnsTheMashAfterOneDay()
        {
            using (HostSession session = HostSession.Start())
            {
                session.Run("devcommands", "give Hammer 1", "equip Hammer", "give Wood 10", "give FineWood 30", "give Resin 10", "wait 1",
                    "look -2 32 2", "build piece_workbench", "look 2 32 2", "build fermenter", "give AviationMoonshineMash 1");

                Assert.Contains("MESSAGE: Added Moonshine Mash", session.Run("use AviationMoonshineMash on fermenter"));
                // A day is 1800 s; the barrel's own time is 2400 s.
                Assert.Contains("HOVER: Fermenter ( Fermenting )", session.Run("skiptime 1790", "wait 1", "hover fermenter"));
                // The 1790 s and 1810 s checks bracket the 1800 s mark, so the conversion uses the
                // day and not the barrel's longer time.
                Assert.Contains("HOVER: Fermenter ( Ready )", session.Run("skiptime 20", "wait 1", "hover fermenter"));

                // The first interact empties the fermenter and the second picks up the fermented
                // mash it dropped.
                session.Run("interact fermenter", "wait 1", "interact AviationMoonshineMashFermented");
                Assert.Equal(1, Carried("AviationMoonshineMashFermented"));
                Assert.Equal(0, Carried("AviationMoonshineMash"));
            }
        }

        [Fact]
        public void TheStillDistilsTheFermentedMashOverAFireIntoAFullJerrycan()
        {
            using (HostSession session = HostSession.Start())
            {
                session.Run(StillOverFire);
                // Building the still used up all the copper, iron, fine wood and resin given.
                Assert.Equal(0, Carried("Copper") + Carried("Iron") + Carried("FineWood") + Carried("Resin"));

                // Loading is by item use on the lid; the 5 s wait lets the still enter phase 1 and
                // start its steam.
                string loaded = session.Run("give AviationMoonshineMashFermented 1", "use AviationMoonshineMashFermented on Interact_Lid", "wait 5");
                Assert.Contains("MESSAGE: Fermented mash loaded. Keep a fire burning under the still.", loaded);
                Assert.Equal(0, Carried("AviationMoonshineMashFermented"));
                Assert.Equal(1, StillZdo().GetInt("avi_still_phase"));
                // The steam is found by exact child name under the still and must be playing while
                // it distils.
                ParticleSystem[] steam = AviationComponentItems.FindExact(AviationCopperStillProduction.All.Single().transform, "Marker_CondenserSteam")
                    .GetComponentsInChildren<ParticleSystem>();
                Assert.Contains(steam, p => p.isPlaying);

                // The 5 s already waited plus 176 s passes the 180 s of heat, and the finish is
                // reported in the output.
                Assert.Contains("finished after 180 s of active heat", session.Run("wait 176"));
                Assert.Equal(2, StillZdo().GetInt("avi_still_phase"));
                // Collecting returns the phase to 0 and gives a jerrycan that reads full.
                Assert.Contains("MESSAGE: Collected a Moonshine Jerrycan.", session.Run("interact Interact_Outlet"));
                Assert.Equal(0, StillZdo().GetInt("avi_still_phase"));
                Assert.Equal(1, Carried("AviationMoonshineJerrycan"));
                Assert.Contains("Contents: 100%", session.Run("tooltip AviationMoonshineJerrycan"));
            }
        }

        [Fact]
        public void TheStillRefusesWrongItemsABusyOrUnfinishedBatchAndAFullInventoryAndReturnsItsCanWhenRemoved()
        {
            using (HostSession session = HostSession.Start())
            {
                session.Run(StillOverFire);
                session.Run("give AviationMoonshineMash 1", "give AviationMoonshineMashFermented 2");

                // Before anything is loaded, an idle still has nothing to collect, and unfermented
                // mash or an unrelated item is refused and kept.
                Assert.Contains("MESSAGE: Nothing to collect.", session.Run("interact Interact_Outlet"));
                Assert.Contains("MESSAGE: The mash must be fermented first.", session.Run("use AviationMoonshineMash on Interact_Lid"));
                Assert.Contains("MESSAGE: That does not belong in the still.", session.Run("use Hammer on Interact_Lid"));
                Assert.Equal(1, Carried("AviationMoonshineMash"));
                session.Run("use AviationMoonshineMashFermented on Interact_Lid");
                // A second load while running is refused, so one of the two fermented mashes is
                // still carried.
                Assert.Contains("MESSAGE: The still is already running.", session.Run("use AviationMoonshineMashFermented on Interact_Lid"));
                Assert.Equal(1, Carried("AviationMoonshineMashFermented"));
                Assert.Contains("MESSAGE: Not ready yet.", session.Run("interact Interact_Outlet"));

                // 181 s passes the 180 s heat time, so the batch is finished and waiting.
                session.Run("wait 181");
                // 32 stacks of 50 coal fill the inventory, so collecting fails and the can stays
                // in the still at phase 2.
                session.Run(Enumerable.Repeat("give Coal 50", 32).ToArray());
                Assert.Contains("MESSAGE: Inventory full", session.Run("interact Interact_Outlet"));
                Assert.Equal(0, Carried("AviationMoonshineJerrycan"));
                Assert.Equal(2, StillZdo().GetInt("avi_still_phase"));

                // Removing the still returns the waiting can exactly once as a dropped item, and
                // its custom data still reads 100%.
                string removed = session.Run("remove AviationCopperStill", "wait 1");
                Assert.Single(System.Text.RegularExpressions.Regex.Matches(removed, "returned: JerrycanFull"));
                ItemDrop can = Object.FindObjectsOfType<ItemDrop>().Single(d => d.name.StartsWith("AviationMoonshineJerrycan"));
                Assert.Equal("Contents: 100%", StillFuelCan.TooltipLine(StillFuelCan.Read(can.m_itemData.m_customData)));
            }
        }

        [Fact]
        public void TheCanSetCommandSetsTheCarriedCanAndRefusesWithoutAValueOrACan()
        {
            using (HostSession session = HostSession.Start())
            {
                // With dev commands on but no can carried, the command refuses.
                Assert.Contains("You carry no Moonshine Jerrycan.", session.Run("devcommands", "aviation_can_set 40"));
                session.Run("give AviationMoonshineJerrycan 1");

                Assert.Contains("Jerrycan content set: Contents: 40%", session.Run("aviation_can_set 40"));
                Assert.Contains("Contents: 40%", session.Run("tooltip AviationMoonshineJerrycan"));
                // A missing or non-numeric value prints the usage line and leaves the can at 40%.
                Assert.Contains("Usage: aviation_can_set <percent 0-100>", session.Run("aviation_can_set"));
                Assert.Contains("Usage: aviation_can_set <percent 0-100>", session.Run("aviation_can_set half"));
                Assert.Contains("Contents: 40%", session.Run("tooltip AviationMoonshineJerrycan"));
                // Out of range is clamped into 0-100, as the command's code says.
                Assert.Contains("Jerrycan content set: Contents: 100%", session.Run("aviation_can_set 150"));
            }
        }

        [Fact]
        public void TheMashAndStillCommandsPrintTheirReports()
        {
            using (HostSession session = HostSession.Start())
            {
                string mash = session.Run("give Raspberry 4", "aviation_mash");
                // Four raspberries of the ten needed leave the automatic plan incomplete.
                Assert.Contains("hooks applied: True; automatic plan for the local player: incomplete, carrying 4 of 10 (4 Raspberries)", mash);
                Assert.Contains("recipe: 'Recipe_AviationMoonshineMash' -> AviationMoonshineMash x1, station piece_cauldron ($piece_cauldron) level 1", mash);
                Assert.Contains("fermenter conversion: present on 'fermenter'", mash);
                Assert.Contains("timing: one in-game day = 1800 world seconds", mash);

                string still = session.Run("aviation_still");
                Assert.Contains("Registered: True (model: copper_still.assetbundle)", still);
                Assert.Contains("cost [30x Copper (recovered on removal), 5x Iron (recovered on removal), 15x FineWood (recovered on removal), 10x Resin (recovered on removal)]", still);
                Assert.Contains("In the Hammer's piece table: True", still);
                // No still is placed in this session, so the report finds none loaded.
                Assert.Contains("No placed Copper Still is loaded.", still);
            }
        }
    }
}
