/*
 * Boots a game host session and checks the top hat item from recipe to equipment. Crafting is
 * refused at a plain workbench and refused while materials are short, and consumes ten leather
 * scraps once the bench is upgraded. A second test reads back the same facts through the
 * aviation_tophat console command. Neither model asset is present, so both tests run with the
 * fallback crown model. The Boot collection keeps these host-booting tests from running in
 * parallel with others in that collection.
 */
using System.Linq;
using Xunit;

namespace ValheimAviation.Tests
{
    /// <summary>The top hat: crafted at a level-2 workbench from leather scraps and worn in the helmet slot.</summary>
    [Collection("Boot")]
    public class TopHatTests
    {
        [Fact]
        public void TheHatIsCraftedAtALevelTwoWorkbenchFromTenScrapsAndWornAsAHelmet()
        {
            // Each test boots its own host, and disposing it tears the session down at the end of
            // the block.
            using (HostSession session = HostSession.Start())
            {
                Assert.Contains("AVIATION_TOPHAT: no hat model is available", session.Output);
                Assert.Contains("model from PLACEHOLDER (no model prefab)", session.Output);
                // Fifteen wood builds a bare workbench in view, with five scraps in the pack. At
                // this bench the recipe is not offered at all.
                session.Run("give Hammer 1", "equip Hammer", "give Wood 15", "give LeatherScraps 5", "wait 1", "look -2 32 2", "build piece_workbench", "wait 1");
                Assert.Contains("recipe not known here", session.Run("craft AviationTopHat"));

                // Building the extension beside the bench raises its level. The recipe is now
                // known, but five scraps fall short of the ten required.
                session.Run("look 0 32 3", "build piece_workbench_ext1", "wait 1");
                Inventory inventory = Player.m_localPlayer.GetInventory();
                Assert.Contains("MESSAGE: Missing requirements", session.Run("craft AviationTopHat"));
                // A refused craft consumes nothing, so all five scraps remain.
                Assert.Equal(5, inventory.CountItems("$item_leatherscraps"));

                // Five more scraps make the required ten. After the craft the count drops to 0, so
                // exactly ten were consumed.
                Assert.Contains("MESSAGE: Added Barnaby's Top Hat", session.Run("give LeatherScraps 5", "wait 1", "craft AviationTopHat"));
                Assert.Equal(0, inventory.CountItems("$item_leatherscraps"));
                Assert.Contains("equipped AviationTopHat", session.Run("equip AviationTopHat"));
                // Single fails the test unless exactly one equipped item came from the hat prefab.
                ItemDrop.ItemData hat = inventory.GetEquippedItems().Single(i => i.m_dropPrefab.name == "AviationTopHat");
                Assert.Equal(ItemDrop.ItemData.ItemType.Helmet, hat.m_shared.m_itemType);
                Assert.Equal(1f, hat.m_shared.m_armor);
                // The hat hides hair but leaves the beard shown.
                Assert.Equal(ItemDrop.ItemData.HelmetHairType.HiddenHat, hat.m_shared.m_helmetHideHair);
                Assert.Equal(ItemDrop.ItemData.HelmetHairType.Default, hat.m_shared.m_helmetHideBeard);
                Assert.NotNull(hat.m_dropPrefab.transform.Find("attach/AviationModel/FallbackCrown"));
            }
        }

        [Fact]
        public void TheHatCommandReportsRecipeStatsMaterialAndWhetherItIsWorn()
        {
            using (HostSession session = HostSession.Start())
            {
                // The hat is given and worn first so that the report's local-player line has
                // something to describe.
                string report = session.Run("give AviationTopHat 1", "equip AviationTopHat", "aviation_tophat");
                Assert.Contains("AviationTopHat: 'Barnaby's Top Hat' type Helmet, armour 1, weight 0.5", report);
                Assert.Contains("hair hide HiddenHat, beard hide Default, durability 400, max quality 1", report);
                Assert.Contains("recipe: station piece_workbench ($piece_workbench) min level 2, crafts 1, requires 10x LeatherScraps", report);
                // No material has been resolved at this point, and the report says so rather than
                // failing.
                Assert.Contains("material: not resolved yet", report);
                Assert.Contains("local player: carries 1, WEARING it (durability 400)", report);
                // The command marks any inconsistency it finds with PROBLEM:, so a clean report
                // has none.
                Assert.DoesNotContain("PROBLEM:", report);
            }
        }
    }
}
