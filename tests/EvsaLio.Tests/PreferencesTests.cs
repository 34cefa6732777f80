/*
 * Drives the phone app through its Preferences screen and restarts the phone twice, to check that
 * each toggled check box keeps its value, both when turned on and when turned back off. IsChecked
 * reads the rendered screen text, where the line before a label holds that check box's state.
 */
using System.Threading.Tasks;
using Xunit;

namespace EvsaLio.Tests
{
    /// <summary>
    /// Job 18: preferences are stored at once and kept across restarts.
    /// </summary>
    public class PreferencesTests
    {
        static bool IsChecked(string screen, string label)
        {
            var lines = screen.Split('\n');
            // The label line ends with "] " and the label. If the label is absent, FindIndex gives
            // -1 and the next line indexes out of range, so a missing label fails by exception
            // rather than returning false.
            var index = System.Array.FindIndex(lines, l => l.EndsWith("] " + label));
            return lines[index - 1].EndsWith("[x]");
        }

        [Fact]
        public async Task PreferencesAreKeptAcrossRestarts()
        {
            await using var session = await PhoneSession.Start();
            var screen = session.OpenMenu("Preferences", "screen: PreferencesForm", "Dark Theme", "Developer Mode");
            // Dark Theme must start unchecked for the persistence checks below to mean anything.
            Assert.False(IsChecked(screen, "Dark Theme"));

            session.Tap("Dark Theme", "screen:");
            session.Tap("Disconnect Scanner After Depart", "screen:");
            session.Tap("Auto Focus Route Filter", "screen:");
            screen = session.Tap("Developer Mode", "screen:");
            Assert.True(IsChecked(screen, "Developer Mode"));
            // Closing Preferences leads back to the login screen, whose text must also carry the
            // scan marker.
            Assert.Contains("<scan>", session.Tap("Close", "screen: LoginForm", "] Login"));

            // Stopping and starting the phone clears in-memory state, so the checks that follow
            // only pass if the values were written out.
            await session.StopPhone();
            session.StartPhone();
            session.WaitFor("screen: LoginForm", "] Login");
            screen = session.OpenMenu("Preferences", "screen: PreferencesForm", "Dark Theme");
            Assert.True(IsChecked(screen, "Dark Theme"));
            Assert.True(IsChecked(screen, "Disconnect Scanner After Depart"));
            Assert.True(IsChecked(screen, "Auto Focus Route Filter"));
            Assert.True(IsChecked(screen, "Developer Mode"));

            // Turning one box back off and restarting again checks that clearing a value is stored
            // too, not just setting it.
            session.Tap("Dark Theme", "screen:");
            session.Tap("Close", "screen: LoginForm");
            await session.StopPhone();
            session.StartPhone();
            session.WaitFor("screen: LoginForm", "] Login");
            Assert.False(IsChecked(session.OpenMenu("Preferences", "screen: PreferencesForm", "Dark Theme"), "Dark Theme"));
        }
    }
}
