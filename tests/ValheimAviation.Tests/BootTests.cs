/*
 * Boots the game host and checks that the plug-in registers its items, hammer pieces, console
 * commands and game hooks, and that unloading removes every hook. Output written to the console
 * during the boot is captured and searched for readiness markers, error lines and exception text.
 * The config test runs the host as a separate process twice against one root directory. The first
 * run writes the config file, the test edits it, and the second run must act on the edited value
 * and leave it in place.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ValheimAviation.Host;
using Xunit;

namespace ValheimAviation.Tests
{
    /// <summary>Test classes that boot the game share the one world and engine: they join this collection and never run at once.</summary>
    [CollectionDefinition("Boot", DisableParallelization = true)]
    public class BootCollection
    {
    }

    [Collection("Boot")]
    public class BootTests
    {
        /// <summary>
        /// Prefab names that must each resolve through ObjectDB once the boot has finished.
        /// </summary>
        private static readonly string[] Items =
        {
            "AviationStrongSpirits", "AviationEngineItem", "AviationFuelTankItem", "AviationPropellerItem",
            "AviationMoonshineMash", "AviationTopHat", "AviationMoonshineJerrycan",
        };

        /// <summary>
        /// Assert.Equal compares these element by element, so both the names and their order must
        /// match what Boot.AviationCommands returns. The list is kept in alphabetical order.
        /// </summary>
        private static readonly string[] Commands =
        {
            "aviation_assembly", "aviation_can_set", "aviation_components", "aviation_fuel_give", "aviation_mash",
            "aviation_remove", "aviation_repair", "aviation_spawn", "aviation_status", "aviation_still", "aviation_tophat",
        };

        // Every game method the plug-in hooks (by name: an inherited method is patched where it is declared).
        private static readonly string[] PatchedNames =
        {
            "AttachStart", "AttachStop", "OnDeath", "SetControls", "GetCameraPosition", "Interact", "UpdateCrosshair", "Repair",
            "FindClosestStaticPriorityTarget", "FindRandomStaticTarget", "PlacePiece", "TryPlacePiece", "ConsumeResources",
            "HaveRequirements", "SetupPieceInfo", "UpdateBuild", "UpdatePlacement", "Message", "GetTooltip",
            "SetupRequirementList", "DoCrafting", "GetFermentationTime", "SetRecipe", "ResetKBMButtons", "GetButton",
            "GetButtonDown", "GetButtonUp", "Load", "OnTabOpen", "EnableKeys", "OnDestroy",
        };

        [Fact]
        public void BootRegistersTheItemsPiecesCommandsAndPatchesAndUnloadsCleanly()
        {
            // Each test gets a fresh root directory, which the finally block deletes whatever the
            // outcome.
            string root = HostSession.NewRoot();
            // The real console writer is kept so that the finally block can restore it, even after
            // a failed assertion.
            TextWriter console = System.Console.Out;
            StringWriter log = new StringWriter();
            System.Console.SetOut(log);
            try
            {
                using (Boot boot = Boot.Start(root))
                {
                    foreach (string item in Items)
                    {
                        Assert.True(ObjectDB.instance.GetItemPrefab(item) != null, item + " is not in the ObjectDB");
                    }
                    // The hammer's build menu is the PieceTable held in the shared data of its
                    // item.
                    PieceTable hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
                    // The null check skips empty slots in the table before the name is compared.
                    Assert.Contains(hammer.m_pieces, p => p != null && p.name == "AviationAircraft_Biplane");
                    Assert.Contains(hammer.m_pieces, p => p != null && p.name == "AviationCopperStill");
                    Assert.Equal(Commands, Boot.AviationCommands());
                    // Everything up to the last dot is dropped, so that a reported name such as
                    // "Type.AttachStart" becomes "AttachStart".
                    string[] patched = Boot.PatchedMethods().Select(m => m.Substring(m.LastIndexOf('.') + 1)).ToArray();
                    // Except keeps only the expected names that are missing from the patched set.
                    // Extra patches and duplicates never fail this check.
                    Assert.Empty(PatchedNames.Except(patched));

                    boot.UnloadPlugin();
                    // This is checked before the using block disposes the boot, so it is
                    // UnloadPlugin alone that must remove every patch.
                    Assert.Empty(Boot.PatchedMethods());
                }
                // The log is read only after disposal, so anything written while shutting down is
                // searched too.
                string output = log.ToString();
                foreach (string line in new[] { "AVIATION_SEAT_READY", "AVIATION_FUEL:", "AVIATION_COMPONENTS:", "AVIATION_ASSEMBLY:", "AVIATION_MASH:", "AVIATION_TOPHAT:", "AVIATION_STILL:" })
                {
                    Assert.Contains(line, output);
                }
                // Any error line or exception text anywhere in the boot, the unload or the
                // shutdown fails the test.
                Assert.DoesNotContain("[Error]", output);
                Assert.DoesNotContain("Exception", output);
            }
            finally
            {
                // The console is restored before the root is deleted, so later tests write to the
                // real console again.
                System.Console.SetOut(console);
                HostSession.DeleteRoot(root);
            }
        }

        // The plug-in binds its config once a process (AviationConfig.Bind), so the file is checked through the
        // host program itself, started twice.
        [Fact]
        public void TheHostWritesTheConfigAndAValueEditedThereHoldsAtTheNextStart()
        {
            string root = HostSession.NewRoot();
            try
            {
                // With no commands, RunProcess only starts the host. The new root has no config
                // yet, so the run reports the file as written.
                string first = HostSession.RunProcess(root);
                Assert.Contains("(written)", first);
                Assert.Contains("world destroyed", first);
                // The config file is named after the plug-in's GUID and sits in the root's config
                // folder.
                string path = Path.Combine(root, "config", ValheimAviationPlugin.PluginGuid + ".cfg");
                string text = File.ReadAllText(path);
                // Multiline mode lets ^ and $ match at each line. The \s*$ part allows a trailing
                // carriage return or spaces, and the file must hold the default false.
                Assert.Matches(new Regex(@"^FuelEnabled = false\s*$", RegexOptions.Multiline), text);
                // The pattern is anchored at the start of a line, so text that mentions the key
                // elsewhere is left unchanged.
                File.WriteAllText(path, Regex.Replace(text, @"^FuelEnabled = false", "FuelEnabled = true", RegexOptions.Multiline));

                // With fuel on, a new aircraft's empty tank refuses the start.
                string second = HostSession.RunProcess(root, "devcommands", "aviation_spawn", "wait 2", "move 0 32 5",
                    "look EngineInteractionPoint", "interact EngineInteractionPoint");
                // The refusal can only appear if the second start read the edited true value.
                Assert.Contains("Fuel tank empty - refuel at the tank behind the seat.", second);
                // The second start must keep the edited value and not write the default back.
                Assert.Matches(new Regex(@"^FuelEnabled = true\s*$", RegexOptions.Multiline), File.ReadAllText(path));
            }
            finally
            {
                HostSession.DeleteRoot(root);
            }
        }

    }
}
