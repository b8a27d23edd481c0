/*
 * Crafts the aircraft components in a booted session with real crafting stations built around the
 * player. It checks the minimum station levels, the refusal when materials are missing, and the
 * propeller style chosen at crafting time. The whole scenario is driven through console commands,
 * and the inventory is read back directly.
 */
using System.Linq;
using Xunit;

namespace ValheimAviation.Tests
{
    [Collection("Boot")]
    public class ComponentCraftTests
    {
        /// <summary>
        /// Adds up the stacks of every inventory item whose drop prefab has this name. Items
        /// without a drop prefab are skipped.
        /// </summary>
        private static int Count(string prefab)
        {
            return Player.m_localPlayer.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);
        }

        // The engine and tank at a forge of level 3, the propeller at a workbench of level 4 (Unpainted unless
        // another style is picked); a forge one level short does not offer the engine, and missing iron refuses it.
        [Fact]
        public void ComponentsAreCraftedAtTheirStationLevelsAndRefusedBelowOrWithoutMaterials()
        {
            using (HostSession session = HostSession.Start())
            {
                // A workbench with three extensions gives level 4 for the propeller, while the
                // forge with one extension is only level 2, as the output below confirms.
                GameWorld.SpawnOnGround("piece_workbench", 0f, 3f);
                GameWorld.SpawnOnGround("piece_workbench_ext1", -2f, 3f);
                GameWorld.SpawnOnGround("piece_workbench_ext2", -2f, 2f);
                GameWorld.SpawnOnGround("piece_workbench_ext3", -1f, 5f);
                GameWorld.SpawnOnGround("forge", 3f, 3f);
                GameWorld.SpawnOnGround("forge_ext1", 4f, 3f);
                // The amounts given are exactly what the successful crafts use, since the final
                // check expects every material to be used up. The 22 Iron covers one engine (20)
                // but not a second.
                string low = session.Run("give Iron 22", "give Tin 4", "give ElderBark 2", "give Copper 5", "give FineWood 10", "give RoundLog 4",
                    "move 2 32 2", "wait 1", "interact forge", "aviation_components", "craft AviationEngineItem");
                Assert.Contains("your station: $piece_forge level 2", low);
                Assert.Contains("AviationEngineItem 'Aircraft Engine': station forge ($piece_forge) min level 3, crafts 1, requires 20x Iron, 3x Tin, 2x ElderBark; listed at your station by the native rules: False", low);
                Assert.Contains("the crafting panel does not list 'AviationEngineItem'", low);
                Assert.DoesNotContain("PROBLEM", low);

                // A second forge extension raises the forge to level 3, so the engine is now
                // listed.
                GameWorld.SpawnOnGround("forge_ext2", 4f, 2f);
                // The second engine craft is refused for lack of Iron. The trailing 4 on the last
                // propeller craft picks a style, which is expected back as White.
                string crafted = session.Run("wait 1", "interact forge", "aviation_components", "craft AviationEngineItem", "craft AviationEngineItem",
                    "craft AviationFuelTankItem", "craft AviationPropellerItem", "craft AviationPropellerItem 4");
                Assert.Contains("AviationFuelTankItem 'Aircraft Fuel Tank': station forge ($piece_forge) min level 3, crafts 1, requires 5x Copper, 1x Tin; listed at your station by the native rules: True", crafted);
                Assert.Contains("MESSAGE: Added Aircraft Engine", crafted);
                Assert.Contains("MESSAGE: Missing requirements", crafted);
                Assert.Contains("MESSAGE: Added Aircraft Fuel Tank", crafted);
                // Only one engine exists even though the craft was attempted twice.
                Assert.Equal(1, Count("AviationEngineItem"));
                Assert.Equal(1, Count("AviationFuelTankItem"));
                // The propellers are expected in inventory order: first the default Unpainted,
                // then the chosen White.
                Assert.Equal(new[] { AviationPropellerStyles.Unpainted, AviationPropellerStyles.White },
                    Player.m_localPlayer.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == "AviationPropellerItem").Select(i => i.m_variant));
                Assert.Equal(0, Count("Iron") + Count("Tin") + Count("ElderBark") + Count("Copper") + Count("FineWood") + Count("RoundLog"));
            }
        }
    }
}
