/*
 * Integration tests that drive a simulated phone against a fake server store. They tap labels and
 * send scanner and network commands, then assert on both the rendered screen text and what the
 * store recorded. Each PhoneSession call lists the text it waits for, so every step also confirms
 * the screen it reached. Covered here: route selection, scan outcomes, overload and preload modes,
 * EZTransfer and EZUnload, offline queuing across a restart, and reconnecting the scanner.
 */
using System.Linq;
using System.Threading.Tasks;
using EvsaLio.Datatier.Maindefs;
using Xunit;

namespace EvsaLio.Tests
{
    /// <summary>
    /// Jobs 6, 7, 8, 13, 16 and 17: working a site, scanning, overload and preload scanning, EZ bars,
    /// working offline and the scanner.
    /// </summary>
    public class SiteTests
    {
        [Fact]
        public async Task SiteScreenListsUnloadsAndSwitchesToLoads()
        {
            await using var session = await PhoneSession.Start();
            session.LogIn("hub", "hub123", "screen: SiteForm");
            session.ConnectScanner();
            // Scanning before a route is chosen only raises an alert; OK returns to the site
            // screen.
            session.Send("scan 1000000003", "Route Not Selected", "You must select a route before you can scan shipments.");
            session.Tap("OK", "screen: SiteForm");

            session.Tap("Tap to select route", "Select Route");
            var screen = session.Tap("row: Route 1", "Unloading 3 Shipments", "Tap to view loadable shipments");
            // Each "row: " line gives the ten characters after the marker as a tracking number,
            // and the unload list must hold these three in this order.
            Assert.Equal(new[] { "1000000003", "1000000004", "1000000005" }, screen.Split('\n').Where(l => l.Contains("row: ")).Select(l => l.Split("row: ")[1].Substring(0, 10)));

            screen = session.Tap("Unloading 3 Shipments", "Loading 1 Shipment", "Tap to view unloadable shipments");
            Assert.Contains("row: 1000000011", screen);
            session.Tap("Refresh", "Loading 1 Shipment");
            session.Tap("(pull to refresh)", "Loading 1 Shipment");
            // WaitUntil polls the store until exactly four header fetches are counted, so Refresh
            // and pull to refresh must each send one on top of the earlier fetches.
            session.WaitUntil(store => store.Commands.Count(c => c == "getPendingRunnerShipmentHeaders") == 4);

            // After a switch the listed loads are known without the server.
            session.Tap("Loading 1 Shipment", "Unloading 3 Shipments");
            session.Tap("Unloading 3 Shipments", "Loading 1 Shipment");
            // The network is cut only after the toggles, so the scan below can succeed only from
            // data the phone already holds.
            session.Send("network off", "screen: SiteForm");
            session.Send("scan 1000000011", "Shipment Scanned - 1000000011", "The shipment was marked as loaded.");
        }

        [Fact]
        public async Task EachScanOutcomeIsShownAndSentToTheServer()
        {
            // StartHubWorkerOnRoute begins with a hub worker logged in and the named route already
            // selected.
            await using var session = await PhoneSession.StartHubWorkerOnRoute("Route 1");
            session.ConnectScanner();

            // Each scan below hits a different outcome; the dialog title names the outcome and the
            // tracking number.
            session.Send("scan 1000000003", "Shipment Scanned - 1000000003", "The shipment was marked as unloaded.", "EDIT");
            session.Send("scan 1000000012", "Duplicate Scan Found - 1000000012", "EDIT");
            session.Send("scan 5555555555", "Shipment Not Found - 5555555555");
            session.Send("scan 1000000006", "Shipment not on route - 1000000006", "isn't unloadable at Central Hub on Route 1", "View History");
            session.Send("scan 1000000007", "Shipment Past Stop - 1000000007", "ADD NOTE");
            session.Send("scan 1000000001", "Shipment Scanned - 1000000001", "The shipment was marked as unloaded.");
            // Two unloads succeeded, so the unload count drops from 3 to 2.
            session.Tap("OK", "Unloading 2 Shipments");

            // All six scans are recorded, failures included, but only the two good ones produce
            // visit upserts.
            session.WaitUntil(store => store.Scans.Count == 6 && store.Commands.Count(c => c == "upsertRunnerShipmentStopVisit") == 2);
            // Statuses arrive in scan order. The last scan shows "Shipment Scanned" on the phone
            // yet is recorded as FAST_FORWARD.
            Assert.Equal(new[] { "SCAN_STATUS_GOOD", "SCAN_STATUS_DUPLICATE", "SCAN_STATUS_UNKNOWN_TRACKING_NUMBER", "SCAN_STATUS_WRONG_ROUTE", "SCAN_STATUS_BEYOND_STOP", "SCAN_STATUS_FAST_FORWARD" },
                session.Store.Scans.Select(s => s.status));
            Assert.Equal(RunnerShipmentStopStatus.completedScanMobile, session.Stop("1000000003", 2).status);
            Assert.Equal(RunnerShipmentStopStatus.completedScanMobile, session.Stop("1000000001", 2).status);
            // The one good scan of 1000000003 leaves exactly one history entry.
            Assert.Single(session.Store.Shipment("1000000003").scanHistory);
        }

        [Fact]
        public async Task NotOnRouteShowsHistoryAndPastStopAddsANote()
        {
            await using var session = await PhoneSession.StartHubWorkerOnRoute("Route 1");
            session.ConnectScanner();

            session.Send("scan 1000000006", "Shipment not on route - 1000000006");
            // The history of a shipment not on this route lists its stops on Route 2, each with
            // its sequence number.
            session.Tap("View History", "screen: ShipmentHistoryForm", "row: Load at Central Hub on Route 2 | 1", "row: Unload at East Yard on Route 2 | 2");
            session.Tap("Back", "screen: SiteForm");

            session.Send("scan 1000000007", "Shipment Past Stop - 1000000007");
            session.Tap("ADD NOTE", "screen: ShipmentStopVisitForm", "1000000007");
            session.Type("editor", "Left at the gate", "Left at the gate");
            session.Tap("Save", "screen: SiteForm");

            // The note reaches the store asynchronously, so the test waits before reading it.
            session.WaitUntil(store => store.Shipment("1000000007").visits.Any(v => v.notes == "Left at the gate"));
            var visit = session.Store.Shipment("1000000007").visits.Single(v => v.notes == "Left at the gate");
            // A note added after a past-stop scan is saved as a notes-only visit, and the stop's
            // status stays completedManualWeb.
            Assert.True(visit.isNotesOnly);
            Assert.Equal("completedManualWeb", session.Stop("1000000007", 2).status);
        }

        [Fact]
        public async Task OverloadAndPreloadScansAreMarkedAndPreloadsLoad()
        {
            await using var session = await PhoneSession.StartHubWorkerOnRoute("Route 2");
            session.ConnectScanner();
            // Route 2 has nothing to unload here, so the test switches to the load list first.
            session.Tap("Unloading 0 Shipments", "Loading 2 Shipments");

            session.OpenMenu("Switch to Overload Scanning", "Performing Overload Scanning");
            session.Send("scan 1000000006", "Shipment Scanned - 1000000006", "The shipment was marked as overloaded.");
            // An overload scan keeps the shipment in the load list, where its row gains an
            // Overload tag.
            session.Tap("OK", "Loading 2 Shipments", "Civic - Radiator | From | Central Hub | Destination | East Yard | Final Hub | East Yard | Overload");
            session.OpenMenu("Switch to Preload Scanning", "Preloading Mode Active");
            session.Send("scan 1000000010", "Shipment Updated - 1000000010", "The shipment has been marked preloaded.");
            // A preloaded shipment leaves the load list, so the count drops from 2 to 1.
            session.Tap("OK", "Loading 1 Shipment");
            // Back in normal mode, a banner offers to load the preloaded shipments.
            session.OpenMenu("Switch to Normal Scanning", "Tap to load 1 preloaded shipment");

            session.WaitUntil(store => store.Shipment("1000000010").visits.Any(v => v.isPreload));
            Assert.Equal(RunnerShipmentStopStatus.overloaded, session.Stop("1000000006", 1).status);

            session.Tap("Tap to load 1 preloaded shipment", "Confirm Load Preloads");
            session.Tap("YES", "screen: SiteForm", "Loading 1 Shipment");
            // Confirming the load turns the shipment's only visit from a preload into an ordinary
            // one.
            session.WaitUntil(store => !store.Shipment("1000000010").visits.Single().isPreload);
        }

        [Fact]
        public async Task EZTransferMovesTheShipmentToTheOtherRoute()
        {
            await using var session = await PhoneSession.StartHubWorkerOnRoute("Route 1");

            session.Tap("EZTransfer 1 shipment from Route 1 to Route 2", "Confirm EZTransfer", "Are you sure you'd like to EZTransfer 1 shipment?");
            session.Tap("YES", "EZTransfer Result", "All shipments were EZTransferred.");
            var screen = session.Tap("OK", "Unloading 2 Shipments");

            // After the transfer the banner is gone, and both stop 2 and stop 3 of the shipment
            // are completed by EZTransfer.
            Assert.DoesNotContain("EZTransfer", screen);
            Assert.Equal(RunnerShipmentStopStatus.completedEZTransfer, session.Stop("1000000005", 2).status);
            Assert.Equal(RunnerShipmentStopStatus.completedEZTransfer, session.Stop("1000000005", 3).status);
        }

        [Fact]
        public async Task EZUnloadCompletesTheShipmentsEndingHere()
        {
            // The session starts with driver state built by DriverOnRoute, so login offers to
            // resume the route.
            await using var session = await PhoneSession.Start(PhoneSession.DriverOnRoute(3, "at"));
            session.LogIn("driver", "driver123", "Resume Route");
            session.Tap("YES", "screen: SiteForm", "At South Hub", "Unloading 1 Shipment");

            session.Tap("EZUnload 1 shipment", "Confirm EZUnload");
            session.Tap("YES", "EZUnload Result", "All shipments were EZUnloaded.");
            session.Tap("OK", "Unloading 0 Shipments");

            Assert.Equal(RunnerShipmentStopStatus.completedEZUnload, session.Stop("1000000009", 2).status);
        }

        [Fact]
        public async Task OfflineScansQueueSurviveARestartAndSyncWhenBack()
        {
            await using var session = await PhoneSession.StartHubWorkerOnRoute("Route 1");
            session.ConnectScanner();

            // Offline, the scan still succeeds on the phone and updates the unload count.
            session.Send("network off", "screen: SiteForm");
            session.Send("scan 1000000004", "Shipment Scanned - 1000000004");
            var screen = session.Tap("OK", "Unloading 2 Shipments");
            // One scan leaves two unsynced changes, and the store gets no scans while offline.
            session.Tap("<unsynced> | 2", "Unsynced Changes", "You currently have 2 unsynced changes.");
            session.Tap("OK", "screen: SiteForm");
            Assert.Empty(session.Store.Scans);

            // The queue has to outlive the restart; after logging in again it syncs without
            // further taps.
            await session.StopPhone();
            session.StartPhone();
            session.WaitFor("screen: LoginForm", "] Login");
            session.LogIn("hub", "hub123", "screen: SiteForm");

            session.WaitUntil(store => store.Scans.Count == 1 && session.Stop("1000000004", 2).status == RunnerShipmentStopStatus.completedScanMobile);
            // "show" re-renders the screen, and the test waits for the synced marker before
            // tapping it.
            session.Send("show", "] <synced>");
            session.Tap("<synced>", "All Changes Synced", "No changes to sync.");
        }

        [Fact]
        public async Task ScannerConnectsDisconnectsAndReconnectsToTheRememberedOne()
        {
            await using var session = await PhoneSession.StartHubWorkerOnRoute("Route 1");

            // ConnectScanner returns the screen it reached, which must no longer show the
            // not-connected banner.
            Assert.DoesNotContain("Scanner not connected", session.ConnectScanner());
            session.OpenMenu("Disconnect Scanner", "Scanner not connected, tap to connect");
            session.ConnectScanner();

            await session.StopPhone();
            session.StartPhone();
            session.WaitFor("screen: LoginForm", "] Login");
            var screen = session.LogIn("hub", "hub123", "screen: SiteForm", "Central Hub");
            // After the restart the remembered scanner reconnects in the background, so the loop
            // re-renders until the banner goes.
            while (screen.Contains("Scanner not connected"))
                screen = session.Send("show", "screen: SiteForm");
            session.Tap("Tap to select route", "Select Route");
            session.Tap("row: Route 1", "Unloading 3 Shipments");
            // A successful scan proves the reconnected scanner is in use.
            session.Send("scan 1000000003", "Shipment Scanned - 1000000003");
        }
    }
}
