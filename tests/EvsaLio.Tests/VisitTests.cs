/*
 * Integration tests through a PhoneSession covering the stop visit form: status check boxes,
 * notes, taking and deleting photos, incidents, history and search, and what happens to queued
 * requests when the server rejects a visit. Some tests seed the fake store through a callback to
 * StartHubWorkerOnRoute before the phone starts. Assertions combine screen text with the commands
 * and records the store holds.
 */
using System.Linq;
using System.Threading.Tasks;
using EvsaLio.Datatier.Maindefs;
using Xunit;

namespace EvsaLio.Tests
{
    /// <summary>
    /// Jobs 9, 10, 11 and 12: editing a stop visit, reporting an incident, a shipment's history and
    /// searching, with the queued visit rules they rest on.
    /// </summary>
    public class VisitTests
    {
        /// <summary>
        /// Taps a check box's label, which toggles it.
        /// </summary>
        static string Toggle(PhoneSession session, string label, params string[] expected) =>
            session.Tap(label, expected);

        [Fact]
        public async Task EditingAVisitSavesItsStatusesNotesAndPhotos()
        {
            // The seed clears the notes on a visit of 1000000012, so the later unedited save of
            // that visit has no notes to send.
            await using var session = await PhoneSession.StartHubWorkerOnRoute("Route 1", store => store.Shipment("1000000012").visits[1].notes = null);
            session.Tap("row: 1000000004", "screen: ShipmentStopVisitForm", "1000000004", "2015 Civic - Bumper");

            Toggle(session, "Unloaded", "Unloaded\n[8] [x]");
            // Unloaded and Missing exclude each other: checking Missing clears Unloaded.
            var screen = Toggle(session, "Missing", "Missing\n[12] [x]");
            Assert.Contains("Unloaded\n[8] [ ]", screen);
            // Checking Unloaded again ends with Unloaded plus Damaged, which the store shows as
            // completedManualMobile with isDamaged set.
            Toggle(session, "Unloaded", "screen:");
            Toggle(session, "Damaged", "screen:");
            session.Type("editor", "Cracked mount", "Cracked mount");
            session.Tap("<camera>", "1 Total");
            // Saving completes the stop, so the unload count drops from 3 to 2.
            session.Tap("Save", "screen: SiteForm", "Unloading 2 Shipments");

            // The photo uploads after the visit, so the test waits until the visit holds a photo
            // ID.
            session.WaitUntil(store => store.Shipment("1000000004").visits.Any(v => v.photoFile_ids.Count == 1));
            var stop = session.Stop("1000000004", 2);
            var visit = session.Store.Shipment("1000000004").visits.Single(v => v.isCurrent && v.runnerShipmentStop_id == stop._id);
            Assert.Equal((RunnerShipmentStopStatus.completedManualMobile, true, "Cracked mount"), (stop.status, stop.isDamaged, visit.notes));
            // The photo ID on the visit must name a file the store actually holds.
            Assert.True(session.Store.Files.ContainsKey(visit.photoFile_ids[0]));

            // Saving a visit without notes, unedited, changes nothing; the later scan shows the queue is through.
            session.ConnectScanner();
            // EDIT on the duplicate scan's dialog opens that shipment's visit form.
            session.Send("scan 1000000012", "Duplicate Scan Found - 1000000012");
            session.Tap("EDIT", "screen: ShipmentStopVisitForm");
            session.Tap("Save", "screen: SiteForm");
            session.Send("scan 5555555555", "Shipment Not Found - 5555555555");
            // Both scans reached the store, so the queued work from the save in between was
            // handled too.
            session.WaitUntil(store => store.Scans.Count == 2);
            // The unedited save sent no upsert; the only one is from the first save.
            Assert.Equal(1, session.Store.Commands.Count(c => c == "upsertRunnerShipmentStopVisit"));
        }

        [Fact]
        public async Task DeletingASavedPhotoAndCancellingANewOne()
        {
            await using var session = await PhoneSession.StartHubWorkerOnRoute("Route 1");
            session.Tap("row: 1000000003", "screen: ShipmentStopVisitForm");
            Toggle(session, "Damaged", "screen:");
            session.Tap("<camera>", "1 Total");
            session.Tap("Save", "screen: SiteForm", "Damaged");
            session.WaitUntil(store => store.Shipment("1000000003").visits.Any(v => v.photoFile_ids.Count == 1));

            // Pull to refresh reloads the list so the reopened form shows the saved photo.
            session.Tap("(pull to refresh)", "Unloading 3 Shipments");
            session.Tap("row: 1000000003", "screen: ShipmentStopVisitForm", "1 Total");
            session.Tap("(image)", "Confirm Deletion");
            session.Tap("YES", "0 Total");
            session.Type("editor", "Photo was blurry", "Photo was blurry");
            session.Tap("Save", "screen: SiteForm");
            // Deleting a saved photo sends its own command, and the new visit has no photo IDs.
            session.WaitUntil(store => store.Commands.Contains("deleteRunnerShipmentStopVisitPhotos"));
            Assert.Empty(session.Store.Shipment("1000000003").visits.Single(v => v.notes == "Photo was blurry").photoFile_ids);

            session.Tap("row: 1000000004", "screen: ShipmentStopVisitForm");
            session.Tap("<camera>", "1 Total");
            // Cancel discards the new photo: reopening shows 0 Total, and only the first test
            // photo was ever uploaded.
            session.Tap("Cancel", "screen: SiteForm");
            session.Tap("row: 1000000004", "screen: ShipmentStopVisitForm", "0 Total");
            Assert.Equal(1, session.Store.Commands.Count(c => c == "uploadRunnerShipmentStopVisitPhoto"));
        }

        [Fact]
        public async Task AFailedQueuedVisitIsReportedAndTakesItsPhotoUploadsAlong()
        {
            await using var session = await PhoneSession.StartHubWorkerOnRoute("Route 1");
            session.Tap("row: 1000000004", "screen: ShipmentStopVisitForm");
            Toggle(session, "Damaged", "screen:");
            session.Tap("<camera>", "1 Total");

            // With the network off, the save only queues the visit and its photo upload.
            session.Send("network off", "screen:");
            session.Tap("Save", "screen: SiteForm");
            // The store is shared with the running fake server, so the stop is removed under its
            // lock; this makes the queued visit fail once the network returns.
            lock (session.Store)
                session.Store.Shipment("1000000004").stops.RemoveAt(1);
            session.Send("network on", "screen:");

            // The failure is reported as one mobile error that carries the user, the route and the
            // failed request's JSON.
            session.WaitUntil(store => store.MobileErrors.Count == 1);
            var error = session.Store.MobileErrors[0];
            Assert.Equal(("Shipment stop not found", "user-hub", "route-1"), (error.errorMessage, error.user_id, error.route_id));
            Assert.Contains("\"command\":\"upsertRunnerShipmentStopVisit\"", error.requestJSON);
            // The reported JSON leaves out LocalId, and the photo upload is dropped with the
            // failed visit, so the queue ends empty.
            Assert.DoesNotContain("LocalId", error.requestJSON);
            Assert.DoesNotContain("uploadRunnerShipmentStopVisitPhoto", session.Store.Commands);
            session.Send("show", "] <synced>");
            session.Tap("<synced>", "All Changes Synced");
        }

        [Fact]
        public async Task ReportingAnIncidentNeedsAReasonAndKeepsItsPhoto()
        {
            await using var session = await PhoneSession.StartHubWorkerOnRoute("Route 1");
            session.Tap("row: 1000000005", "screen: ShipmentStopVisitForm");
            // The reason picker starts at "(none)", listing the three reasons.
            session.Tap("Report Incident", "screen: IncidentForm", "picker: (none) of Damaged in transit, Lost, Wrong part");

            // Saving without a reason only shows an alert and stays on the form.
            session.Tap("Save", "Please select a reason for this incident");
            session.Tap("OK", "screen: IncidentForm");
            // Target gives the picker's identifier for the "pick" command.
            session.Send($"pick {session.Target("picker")} Lost", "picker: Lost");
            session.Type("editor", "Not on the truck", "Not on the truck");
            session.Tap("<camera>", "1 Total");
            session.Tap("Save", "Incident Reported", "This incident has been reported");
            session.Tap("OK", "screen: ShipmentStopVisitForm");

            session.WaitUntil(store => store.Incidents.Count == 1 && store.Incidents[0].photoFile_ids.Count == 1);
            var incident = session.Store.Incidents[0];
            // The incident stores the reason's ID, the notes, the tracking number and the
            // performer's display name.
            Assert.Equal(("reason-lost", "Not on the truck", "1000000005", "H Hub"), (incident.runnerIncidentReason_id, incident.notes, incident.trackingNumber, incident.performedBy));
        }

        [Fact]
        public async Task HistoryListsTheStopsWithTheirVisitsAndShowsPhotos()
        {
            // The seed attaches a stored image to 1000000003's first visit and marks a later stop
            // of 1000000005 as skipped, pointing at a stop that is not on that shipment.
            await using var session = await PhoneSession.StartHubWorkerOnRoute("Route 1", store =>
            {
                store.Files["photo-1"] = Images.MissingImage.Bytes;
                store.Shipment("1000000003").visits[0].photoFile_ids.Add("photo-1");
                var stop = store.Shipment("1000000005").stops[3];
                (stop.status, stop.relatedRunnerStop_id) = ("skipped", "stop-not-on-shipment");
            });
            session.Tap("row: 1000000003", "screen: ShipmentStopVisitForm");

            // Each history row shows the stop, its sequence number, then the visit's status, time,
            // performer and notes.
            var screen = session.Tap("View History", "screen: ShipmentHistoryForm", "row: Load at North Hub on Route 1 | 1 | SCANNED | 12/6/2025 12:46 AM | H Hub | Scanned at the dock");
            Assert.Contains("row: Unload at Central Hub on Route 1 | 2", screen);

            // Tapping the image in a row opens a viewer, which closes back to the history.
            session.Tap("in row: (image)", "<close>");
            session.Tap("<close>", "screen: ShipmentHistoryForm");
            session.Tap("Back", "screen: ShipmentStopVisitForm");

            session.Tap("Cancel", "screen: SiteForm");
            session.Tap("row: 1000000005", "screen: ShipmentStopVisitForm");
            // The seeded skipped stop appears in the history as SKIPPED TO STOP.
            session.Tap("View History", "screen: ShipmentHistoryForm", "SKIPPED TO STOP");
        }

        [Fact]
        public async Task SearchFindsShipmentsToEditOrToViewTheirHistory()
        {
            await using var session = await PhoneSession.StartHubWorkerOnRoute("Route 1");
            session.OpenMenu("Search Shipments", "screen: ShipmentSearchForm");

            // The search matches anywhere in the tracking number: 1000000010 to 1000000012 contain
            // "0000001", but 1000000009 does not.
            session.Type("entry \"Enter partial tracking number...\"", "0000001", "0000001");
            var screen = session.Tap("Search", "row: 1000000010", "row: 1000000011", "row: 1000000012");
            Assert.DoesNotContain("row: 1000000009", screen);

            // A shipment not applicable at this site offers only its history, not the visit form.
            session.Tap("row: 1000000011", "Shipment Not Applicable - 1000000011", "View History");
            session.Tap("View History", "screen: ShipmentHistoryForm", "row: Load at Central Hub on Route 1");
            session.Tap("Back", "screen: ShipmentSearchForm");

            session.ConnectScanner();
            // A scan on the search screen lists the scanned shipment, whose row opens its visit
            // form.
            session.Send("scan 1000000004", "row: 1000000004");
            session.Tap("row: 1000000004", "screen: ShipmentStopVisitForm", "2015 Civic - Bumper");
            // Cancel returns to the search screen rather than the site screen.
            session.Tap("Cancel", "screen: ShipmentSearchForm");
            session.Tap("Back", "screen: SiteForm");
        }
    }
}
