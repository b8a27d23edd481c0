/*
 * Checks how an aircraft is dressed: the material on each propeller blade's tip, the livery shells
 * matching the propeller style, and the optional native material preview chosen when the plug-in
 * loads. Tip and shell materials are read from the aircraft's renderers, inactive ones included,
 * and compared with names built from the style. The first test builds a biplane, restarts on the
 * same root, and checks both the restored aircraft and a spawned one. The second runs the host
 * program several times, each on a loader root with its own config file, and reads only the
 * printed output.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace ValheimAviation.Tests
{
    /// <summary>How an aircraft looks: its propeller tip style and the matching livery, and the opt-in native material preview.</summary>
    [Collection("Boot")]
    public class AppearanceTests
    {
        /// <summary>
        /// Console commands handing over the whole biplane cost plus a hammer, which is then
        /// equipped.
        /// </summary>
        private static readonly string[] BiplaneCost =
        {
            "give AviationEngineItem 1", "give AviationFuelTankItem 1", "give AviationPropellerItem 1", "give RoundLog 6", "give FineWood 20",
            "give DeerHide 5", "give LeatherScraps 30", "give Resin 20", "give BronzeNails 20", "give Hammer 1", "equip Hammer",
        };

        // The material in the tip slot of each blade.
        private static string[] Tips(AviationController aircraft)
        {
            // Looks only at blade renderers found by name prefix and reads the material at the tip
            // slot index of each; passing true includes inactive children.
            return aircraft.GetComponentsInChildren<MeshRenderer>(true).Where(r => r.name.StartsWith("Propeller_Blade_", StringComparison.Ordinal))
                .Select(r => r.sharedMaterials[AviationPropellerStyles.TipSlot].name).ToArray();
        }

        // Each livery shell, shown with its materials, or "off".
        private static string[] Shells(AviationController aircraft)
        {
            // A disabled shell shows as its name plus " off", so a test can see that the shell
            // exists but is hidden.
            return aircraft.GetComponentsInChildren<MeshRenderer>(true).Where(r => AviationLiveries.IsLiveryPart(r.name))
                .Select(r => r.name + (r.enabled ? " " + string.Join(",", r.sharedMaterials.Select(m => m.name)) : " off")).ToArray();
        }

        private static string[] Livery(string style)
        {
            // Builds the expected shells for a style; for Blue the first is
            // "LiveryShell_Wing_Upper
            // AviationLivery_Blue_Wing,AviationLivery_Blue_TapeWing,AviationLivery_Blue_Solid",
            // and the tail uses Tail and TapeTail instead.
            string s = "AviationLivery_" + style + "_";
            return new[]
            {
                "LiveryShell_Wing_Upper " + s + "Wing," + s + "TapeWing," + s + "Solid",
                "LiveryShell_Wing_Lower " + s + "Wing," + s + "TapeWing," + s + "Solid",
                "LiveryShell_Tail " + s + "Tail," + s + "TapeTail," + s + "Solid",
            };
        }

        [Fact]
        public void ABiplaneShowsItsPropellerStyleOnTheTipsAndAsItsLiveryAndKeepsItWhenRestored()
        {
            string root = HostSession.NewRoot();
            try
            {
                using (HostSession session = HostSession.Start(root))
                {
                    // A workbench three metres ahead lets the build be placed.
                    GameWorld.SpawnOnGround("piece_workbench", 0f, 3f);
                    session.Run(BiplaneCost);
                    // The carried propeller is set to Blue before building, so the biplane should
                    // take that style.
                    Player.m_localPlayer.GetInventory().GetAllItems().Single(i => i.m_dropPrefab.name == "AviationPropellerItem").m_variant = AviationPropellerStyles.Blue;
                    // The placement is turned with the wheel before building, and the world is
                    // saved so the restart can find the aircraft.
                    string built = session.Run("wait 1", "move 0 32 -1", "look 0 32 -5.5", "wheel 8", "build AviationAircraft_Biplane", "save");
                    Assert.Contains("MESSAGE: Biplane built (Blue propeller tips).", built);
                    AviationController biplane = AviationController.LiveInstances.Single();
                    Assert.Equal(new[] { "AviationComponentTip_Blue", "AviationComponentTip_Blue" }, Tips(biplane));
                    Assert.Equal(Livery("Blue"), Shells(biplane));
                }

                // A second start on the same root restores the biplane from its saved record.
                using (HostSession session = HostSession.Start(root))
                {
                    session.Run("wait 2");
                    AviationController restored = AviationController.LiveInstances.Single();
                    // Style, tips and livery must all come back as Blue after the restore.
                    Assert.Equal(AviationPropellerStyles.Blue, restored.PropellerVariant);
                    Assert.Equal(new[] { "AviationComponentTip_Blue", "AviationComponentTip_Blue" }, Tips(restored));
                    Assert.Equal(Livery("Blue"), Shells(restored));

                    // A spawned aircraft has no propeller item: it takes style 0, the model's own (red) tip, and its livery.
                    session.Run("devcommands", "aviation_spawn", "wait 1");
                    AviationController spawned = AviationController.LiveInstances.Single(a => a != restored);
                    Assert.Equal(new[] { "Aircraft_PropellerTipRed", "Aircraft_PropellerTipRed" }, Tips(spawned));
                    Assert.Equal(Livery("Red"), Shells(spawned));

                    // A style this build cannot show leaves the shells off.
                    spawned.ApplyPropellerVariant(7);
                    // Style 7 cannot be shown, so the livery becomes Unpainted and every shell
                    // reports off.
                    Assert.Equal(AviationLiveries.Unpainted, spawned.LiveryVariant);
                    Assert.All(Shells(spawned), s => Assert.EndsWith(" off", s));
                }
            }
            finally
            {
                HostSession.DeleteRoot(root);
            }
        }

        // The preview is chosen when the plug-in loads, so each case is a fresh start of the host program, each on
        // its own loader folder with the config file of the case.
        [Fact]
        public void TheNativeMaterialPreviewIsOffByDefaultAndWhenOnDressesThePreviewAircraftOrKeepsTheAcceptedOne()
        {
            string root = HostSession.NewRoot();
            // The parent of the root, under which the roots for the other cases are made side by
            // side.
            string folder = Path.GetDirectoryName(root);
            string[] spawn = { "devcommands", "aviation_spawn", "wait 1" };
            try
            {
                // First run with the config as written by default; the preview must leave no trace
                // in the output.
                string off = HostSession.RunProcess(root, spawn);
                Assert.Contains("Spawned aviation test aircraft #1", off);
                Assert.DoesNotContain("AVIATION_MATERIAL_PREVIEW", off);

                // The first run leaves the plug-in's config file, whose preview entry must read
                // false.
                string config = File.ReadAllText(Path.Combine(root, "config", ValheimAviationPlugin.PluginGuid + ".cfg"));
                Assert.Matches(new Regex(@"^NativeMaterialPreview = false\s*$", RegexOptions.Multiline), config);
                // Turns the preview on, and sets the wheel diagnostic from 0 to 2, in the text
                // used for the other cases.
                config = Regex.Replace(config, @"^NativeMaterialPreview = false", "NativeMaterialPreview = true", RegexOptions.Multiline);
                config = Regex.Replace(config, @"^WheelDiagnostic = 0", "WheelDiagnostic = 2", RegexOptions.Multiline);
                // Makes a sibling loader root under the shared parent and writes the edited config
                // into it.
                string RootWith(string name)
                {
                    string other = Path.Combine(folder, name, "BepInEx");
                    Directory.CreateDirectory(Path.Combine(other, "config"));
                    File.WriteAllText(Path.Combine(other, "config", ValheimAviationPlugin.PluginGuid + ".cfg"), config);
                    return other;
                }

                string on = HostSession.RunProcess(RootWith("on"), spawn);
                // The clone line that follows must repeat its count through the backreference \1,
                // as in "14 of 14"; searching only after the spawn command's echo shows that the
                // apply comes once an aircraft appears.
                Assert.Contains("AVIATION_MATERIAL_PREVIEW: preview aircraft prefab ACTIVE", on);
                // The game's materials are cloned when the first aircraft appears.
                Assert.Matches(new Regex(@"AVIATION_MATERIAL_PREVIEW: donors settled; first complete apply - (\d+) of \1 mapped renderers use native clones"),
                    on.Substring(on.IndexOf("> aviation_spawn", StringComparison.Ordinal)));
                // With WheelDiagnostic at 2, the diagnostic line appears as well.
                Assert.Contains("AVIATION_MATERIAL_PREVIEW: DEVELOPER DIAGNOSTIC Preview.WheelDiagnostic=2 (timber textures on the rigid Standard shader", on);
                Assert.Contains("Spawned aviation test aircraft #1", on);

                // The same program and plug-in, from a folder without the preview bundle.
                string bare = Path.Combine(folder, "host");
                Directory.CreateDirectory(bare);
                // Copies every file of the test program's folder except the preview bundle, giving
                // the same host without it.
                foreach (string file in Directory.GetFiles(AppContext.BaseDirectory).Where(f => Path.GetFileName(f) != "aircraft_material_preview.assetbundle"))
                {
                    File.Copy(file, Path.Combine(bare, Path.GetFileName(file)));
                }
                // Run from that folder, the plug-in finds the preview switched on but no bundle,
                // and spawns the accepted aircraft with no clones made.
                string missing = HostSession.RunProcessIn(bare, RootWith("missing"), spawn);
                Assert.Contains("AVIATION_MATERIAL_PREVIEW: Preview.NativeMaterialPreview is on but '" + Path.Combine(bare, "aircraft_material_preview.assetbundle")
                    + "' does not exist - using the accepted aircraft.", missing);
                Assert.Contains("Spawned aviation test aircraft #1", missing);
                Assert.DoesNotContain("donors settled", missing);
            }
            finally
            {
                HostSession.DeleteRoot(root);
            }
        }
    }
}
