/*
 * Covers what the phone shows before and at login: the version gate that the server's
 * systemSettings can raise, a server that can't be reached, where each role lands after login,
 * Remember Me across a phone restart, and the hidden developer mode. Each test starts its own
 * PhoneSession; where the first screen is not the plain login one, the expected texts are passed
 * to the start call.
 */
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace EvsaLio.Tests
{
    /// <summary>
    /// Jobs 1, 2 and 19: the start's version check, logging in, and developer mode.
    /// </summary>
    public class LoginTests
    {
        [Fact]
        public async Task OlderAppVersionKeepsTheLoginHiddenBehindTheUpdateGate()
        {
            // Raising evsaLioAndroidVersion to 1.0.1 above the phone's "Version 1.0.0" must show
            // the update gate instead of the login.
            await using var session = await PhoneSession.Start(store => store.systemSettings.evsaLioAndroidVersion = "1.0.1", "Open Play Store");

            var screen = session.WaitFor("Required app version is 1.0.1", "You must update to continue.", "Open Play Store");
            Assert.DoesNotContain("] Login", screen);

            session.Tap("Open Play Store", "screen:");
            // The Play Store tap is checked in the full output, where the phone prints an "open
            // uri" line.
            Assert.Contains("open uri: https://play.google.com/", session.Output);
        }

        [Fact]
        public async Task UnreachableServerOffersToTryTheVersionCheckAgain()
        {
            // The server is stopped before the phone starts, so the version check fails and only a
            // retry is offered.
            await using var session = await PhoneSession.StartWithServerDown("Try Again");

            var screen = session.WaitFor("Failed to check for app updates", "Try Again");
            Assert.DoesNotContain("] Login", screen);
        }

        [Fact]
        public async Task HubWorkerLandsOnTheSiteScreenAndRememberMeRefillsTheFields()
        {
            await using var session = await PhoneSession.Start();

            // Checking the box before login is what makes the restarted phone refill the fields.
            session.Tap("[ ]", "[x]");
            session.LogIn("hub", "hub123", "screen: SiteForm", "EvsaLio Mobile | Central Hub");

            // StopPhone and StartPhone reuse the session's DataFolder, so the saved login
            // survives; the password shows as six asterisks, one per character of "hub123".
            await session.StopPhone();
            session.StartPhone();
            var screen = session.WaitFor("screen: LoginForm", "] Login", "entry \"\": hub");
            Assert.Contains("entry \"\": ******", screen);
            Assert.Contains("[x]", screen);
        }

        [Fact]
        public async Task DriverLandsOnTheRouteScreen()
        {
            await using var session = await PhoneSession.Start();

            // The seed gives the driver no current route, so no Resume Route prompt appears.
            var screen = session.LogIn("driver", "driver123", "screen: RouteForm", "Tap to select route ...");

            Assert.DoesNotContain("Resume Route", screen);
        }

        [Fact]
        public async Task WrongPasswordShowsTheServersMessage()
        {
            await using var session = await PhoneSession.Start();

            // The failure screen must show the text the server sent for a wrong password.
            var screen = session.LogIn("hub", "wrong", "Login Failed");

            Assert.Contains("Invalid user name or password.", screen);
        }

        [Fact]
        public async Task DeveloperModeSetsTheServerAddressAndOffersItsTools()
        {
            await using var session = await PhoneSession.Start();

            // Eight taps in all: the first seven only need any new screen, the eighth opens the
            // server address prompt.
            for (var i = 0; i < 7; i++)
                session.Tap("Version 1.0.0", "screen:");
            session.Tap("Version 1.0.0", "Enter Server Address");
            session.Type("entry", session.Server.Url + "/", "ACCEPT");
            // Accepting the server's own URL with a trailing slash shows it beside the version and
            // adds a <scan> target.
            var screen = session.Tap("ACCEPT", "screen: LoginForm", "Version 1.0.0 - " + session.Server.Url + "/", "] Login");
            Assert.Contains("<scan>", screen);
            // getSystemSettings reaching the server a second time shows the new address was used.
            session.WaitUntil(store => store.Commands.Count(c => c == "getSystemSettings") == 2);

            session.LogIn("hub", "hub123", "screen: SiteForm");
            session.Tap("Tap to select route", "Select Route");
            session.Tap("row: Route 1", "Unloading 3 Shipments");
            // The <scan> tool feeds a typed tracking number in as a scan, taking the unload count
            // from 3 to 2.
            session.Tap("<scan>", "Simulate Scan");
            session.Type("entry", "1000000003", "1000000003");
            session.Tap("Accept", "Shipment Scanned - 1000000003");
            session.Tap("OK", "Unloading 2 Shipments");

            session.OpenMenu("Show Console", "screen: SiteForm");
            session.Type("entry", "printqueue", "printqueue");
            // The console entry is submitted with a raw "done" command on the entry's target
            // number.
            session.Send($"done {session.Target("entry")}", "PRINTING QUEUE");

            session.OpenMenu("Debug Paint UI", "screen: SiteForm");
            session.OpenMenu("Clear Debug Paint UI", "screen: SiteForm");

            session.Tap("<connection>", "screen:");
            // After <connection> is tapped, the next Refresh must fail to load shipments.
            session.Tap("Refresh", "Failed To Load Shipments");
        }
    }
}
