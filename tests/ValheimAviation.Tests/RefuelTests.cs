/*
 * Runs a hosted session with the aircraft spawned near the player to test fuelling at its tank.
 * Fuel is forced on through debug overrides, and each test resets them in finally so they cannot
 * leak into other tests in the Boot collection. A Strong Spirits bottle is poured as a timed
 * action and consumed only when the pour completes. A carried Moonshine Jerrycan is poured
 * instead, while use is held or to the end when used on the tank. The last test drives
 * RefuelActionCore directly to pin its phase rules without a session.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace ValheimAviation.Tests
{
    /// <summary>Fuelling a spawned aircraft at its tank: a Strong Spirits bottle, or a Moonshine Jerrycan poured in.</summary>
    [Collection("Boot")]
    public class RefuelTests
    {
        // The aircraft spawns 8 m ahead of the player at (0, 32, 8); this spot is beside its tank, in reach and on
        // open ground (nearer the wing the player would stand on it).
        private static readonly string[] AtTheTank = { "devcommands", "aviation_spawn", "wait 2", "move 1 32 6.6" };

        private static Inventory Inventory => Player.m_localPlayer.GetInventory();

        private static AviationController Aircraft => Object.FindObjectsOfType<AviationController>().Single();

        private static int Carried(string prefab)
        {
            return Inventory.GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);
        }

        private static int Crafting()
        {
            // The pour sets the animator's "crafting" integer to the workbench value and clears it
            // to 0 when done.
            return Player.m_localPlayer.GetComponentInChildren<Animator>(true).GetInteger("crafting");
        }

        private static ItemDrop.ItemData Can()
        {
            // Single() requires exactly one jerrycan to be carried.
            return Inventory.GetAllItems().Single(i => AviationCanPourSession.IsCan(i));
        }

        [Fact]
        public void HoldingUseOnTheTankPoursOneBottleOfSpiritsIn()
        {
            try
            {
                using (HostSession session = HostSession.Start())
                {
                    AviationConfig.DebugFuelEnabledOverride = true;
                    session.Run(AtTheTank);
                    // aviation_fuel_give supplies the spirits; the hover shows the empty tank and
                    // a hold prompt.
                    Assert.Contains("HOVER: Fuel 0% | Hold [", session.Run("aviation_fuel_give", "hover FuelTankInteractionPoint"));

                    // Holding for 1 s only starts the pour, so all 5 bottles are still carried.
                    Assert.Contains("AVIATION_REFUEL: started", session.Run("interact FuelTankInteractionPoint hold 1"));
                    Assert.True(AviationRefuelProgressBar.IsVisible, "the progress bar shows while pouring");
                    Assert.Equal(PlayerRefuelActor.WorkbenchValue(), Crafting());
                    Assert.Equal(5, Carried("AviationStrongSpirits"));

                    // Once begun, the pour is a timed action that runs to its end.
                    string done = session.Run("wait 2.5");
                    // On completion one bottle is used, the tank holds exactly one bottle's worth,
                    // and the bar, animation and sound are each handled once.
                    Assert.Contains("MESSAGE: Fuel added.", done);
                    Assert.Contains("AVIATION_REFUEL: completed", done);
                    Assert.Equal(4, Carried("AviationStrongSpirits"));
                    Assert.Equal(AviationConfig.FuelUnitsPerItem, Aircraft.FuelUnits);
                    Assert.False(AviationRefuelProgressBar.IsVisible);
                    Assert.Equal(0, Crafting());
                    Assert.Equal(1, AviationRefuelSound.DebugCustomPlayCount);
                    Assert.Equal("stage:FUEL_Stage_Quarter", AviationRefuelSound.DebugLastSource);
                }
            }
            finally
            {
                AviationConfig.DebugFuelEnabledOverride = null;
            }
        }

        [Fact]
        public void NoBottleIsUsedWithoutSpiritsWithoutRoomOrWhenThePlayerMoves()
        {
            try
            {
                using (HostSession session = HostSession.Start())
                {
                    AviationConfig.DebugFuelEnabledOverride = true;
                    // Six units per bottle make the second bottle not fit in the tank.
                    AviationConfig.DebugFuelUnitsPerItemOverride = 6f;
                    session.Run(AtTheTank);
                    // Before any spirits are given, the tank refuses.
                    Assert.Contains("MESSAGE: You need Strong Spirits to refuel.", session.Run("interact FuelTankInteractionPoint"));

                    session.Run("aviation_fuel_give");
                    // Moving during the pour cancels it, and the wait past the pour time shows it
                    // never resumes.
                    string moved = session.Run("interact FuelTankInteractionPoint hold 1", "key W down", "wait 0.5", "key W up", "wait 3");
                    Assert.Contains("AVIATION_REFUEL: cancelled (moved) - nothing consumed.", moved);
                    Assert.DoesNotContain("AVIATION_REFUEL: completed", moved);
                    Assert.Equal((5, 0f), (Carried("AviationStrongSpirits"), Aircraft.FuelUnits));

                    // 6 of 10 units in: a second bottle would not fit.
                    session.Run("move 1 32 6.6", "interact FuelTankInteractionPoint hold 3.5");
                    Assert.Equal((4, 6f), (Carried("AviationStrongSpirits"), Aircraft.FuelUnits));
                    // 6 + 6 would exceed the tank, so the pour is refused and nothing is consumed.
                    Assert.Contains("MESSAGE: Not enough room for a full bottle of spirits.", session.Run("wait 1", "interact FuelTankInteractionPoint"));
                    Assert.Equal((4, 6f), (Carried("AviationStrongSpirits"), Aircraft.FuelUnits));
                }
            }
            finally
            {
                AviationConfig.DebugFuelEnabledOverride = null;
                AviationConfig.DebugFuelUnitsPerItemOverride = null;
            }
        }

        [Fact]
        public void ACarriedJerrycanIsPouredInsteadWhileUseIsHeldOrAtOnceWhenUsedOnTheTank()
        {
            try
            {
                using (HostSession session = HostSession.Start())
                {
                    AviationConfig.DebugFuelEnabledOverride = true;
                    session.Run(AtTheTank);
                    // Setting the can to 50% leaves it holding 5 units, half of the 10 a full can
                    // holds below.
                    session.Run("aviation_fuel_give", "give AviationMoonshineJerrycan 1", "aviation_can_set 50");
                    Assert.Contains("</color>] Pour the jerrycan (50% left)", session.Run("hover FuelTankInteractionPoint"));

                    // The pour goes on while the use key is held and stops when it is let go.
                    string held = session.Run("key E down", "wait 2", "key E up", "wait 0.5");
                    // 2 s of holding pours between 1 and 4 units.
                    Assert.Contains("AVIATION_FUEL: jerrycan pour started", held);
                    Assert.Contains("AVIATION_FUEL: jerrycan pour stopped (released)", held);
                    float poured = Aircraft.FuelUnits;
                    Assert.InRange(poured, 1f, 4f);
                    // What left the can reached the tank, to 3 decimal places, and no bottle was
                    // touched.
                    Assert.Equal(5 - poured, StillFuelCan.Read(Can().m_customData).Units, 3);
                    Assert.Equal(5, Carried("AviationStrongSpirits"));

                    // Using the can on the tank pours until it is empty without holding; the can
                    // is then gone, and the tank holds its 5 units.
                    string used = session.Run("use AviationMoonshineJerrycan on FuelTankInteractionPoint", "wait 5");
                    Assert.Contains("AVIATION_FUEL: jerrycan pour finished (canEmpty)", used);
                    Assert.Equal(0, Carried("AviationMoonshineJerrycan"));
                    Assert.Equal(5f, Aircraft.FuelUnits, 3);
                    Assert.Equal(5, Carried("AviationStrongSpirits"));
                    // With the can gone the tank offers the plain interaction again, and the aim is no longer pinned on it.
                    Assert.Contains("</color>] to interact", session.Run("hover FuelTankInteractionPoint"));
                    Assert.Contains("HOVER: Aircraft Seat", session.Run("hover Seat"));
                }
            }
            finally
            {
                AviationConfig.DebugFuelEnabledOverride = null;
            }
        }

        [Fact]
        public void AnEmptyJerrycanOrAFullTankRefusesThePour()
        {
            try
            {
                using (HostSession session = HostSession.Start())
                {
                    AviationConfig.DebugFuelEnabledOverride = true;
                    session.Run(AtTheTank);
                    // A new can holds nothing until the still fills it.
                    Assert.Contains("MESSAGE: The jerrycan is empty.", session.Run("give AviationMoonshineJerrycan 1", "use AviationMoonshineJerrycan on FuelTankInteractionPoint"));
                    Assert.Equal(1, Carried("AviationMoonshineJerrycan"));

                    // A full can fills the tank to FuelCapacityUnits within the 12.5 s wait.
                    session.Run("aviation_can_set 100", "use AviationMoonshineJerrycan on FuelTankInteractionPoint", "wait 12.5");
                    Assert.Equal(AviationConfig.FuelCapacityUnits, Aircraft.FuelUnits, 3);
                    // A second full can is refused at a full tank before any pour starts, and it
                    // keeps its 10 units.
                    string full = session.Run("give AviationMoonshineJerrycan 1", "aviation_can_set 100", "use AviationMoonshineJerrycan on FuelTankInteractionPoint", "wait 1");
                    Assert.Contains("MESSAGE: The tank is already full.", full);
                    Assert.DoesNotContain("jerrycan pour started", full);
                    Assert.Equal(10, StillFuelCan.Read(Can().m_customData).Units, 3);
                }
            }
            finally
            {
                AviationConfig.DebugFuelEnabledOverride = null;
            }
        }

        [Fact]
        public void ARefuelCompletesOnceAndACancelledOneNeverResumes()
        {
            // With a duration of 1, two advances of 0.6 complete the action, and the paused 5 s
            // advance adds nothing.
            var core = new RefuelActionCore();
            Assert.True(core.TryBegin(1f));
            Assert.False(core.TryBegin(1f), "one action at a time");
            Assert.False(core.Advance(0.6f, false));
            Assert.False(core.Advance(5f, true), "a paused action keeps still");
            Assert.True(core.Advance(0.6f, false));
            Assert.Equal(1f, core.Progress01);
            // Advance returns true only on the step that completes; later calls return false.
            Assert.False(core.Advance(0.6f, false));
            Assert.False(core.Cancel("moved"), "a completed action is not cancelled");

            Assert.True(core.TryBegin(1f));
            // An empty reason is recorded as "cancelled", and the cancelled action does not
            // advance.
            Assert.True(core.Cancel(""));
            Assert.Equal("cancelled", core.CancelReason);
            Assert.False(core.Advance(2f, false));
            Assert.Equal(RefuelPhase.Cancelled, core.Phase);
        }
    }
}
