using System.Text.RegularExpressions;
using Xunit;

namespace ValheimAviation.Tests
{
    /// <summary>The flight keys in the game's controls settings.</summary>
    [Collection("Boot")]
    public class ControlSettingsTests
    {
        private const string RudderLeftPref = "kbmBinding_AviationFlightRudderLeft";

        [Fact]
        public void TheControlsTabListsTheFlightKeysAndARebindIsSavedLoadedBackAndReset()
        {
            try
            {
                using (HostSession session = HostSession.Start())
                {
                    string output = session.Run("settings");
                    Assert.Contains("AVIATION_CONTROLS_UI_READY: aircraftRows=9", output);
                    Assert.Contains("SETTINGS: Pitch up: s", output);
                    Assert.Contains("SETTINGS: Throttle: leftShift", output);
                    Assert.Contains("SETTINGS: Hold to exit: x", output);

                    output = session.Run("settings click AviationFlightRudderLeft", "key Z down", "wait 0.1", "key Z up", "settings", "settings close");
                    Assert.Contains("SETTINGS: Rudder left: z", output);
                }

                // The next start of the game reads the saved binding back.
                using (HostSession session = HostSession.Start())
                {
                    Assert.Equal("<Keyboard>/z", ZInput.instance.GetButtonDef("AviationFlightRudderLeft").GetActionPath());
                    string output = session.Run("settings click AviationResetBindings", "settings close");
                    Assert.Contains("SETTINGS: Rudder left: q", output);
                    Assert.Equal("<Keyboard>/q", PlatformPrefs.GetString(RudderLeftPref));
                }
            }
            finally
            {
                // The saved bindings outlive the boot in this process.
                PlatformPrefs.SetString(RudderLeftPref, ZInput.KeyCodeToPath(UnityEngine.KeyCode.Q));
            }
        }

        // The legacy keys are adopted only while no binding is saved: a fresh start of the host program.
        [Fact]
        public void TheLegacyRudderKeysOfTheConfigBecomeTheFlightBindings()
        {
            string output = FlightTests.RunWithConfig("[Controls]\nRudderLeft = Z\nRudderRight = None\n", "settings");

            Assert.Matches(new Regex(@"^SETTINGS: Rudder left: z\r?$", RegexOptions.Multiline), output);
            Assert.Matches(new Regex(@"^SETTINGS: Rudder right: \r?$", RegexOptions.Multiline), output);
        }
    }
}
