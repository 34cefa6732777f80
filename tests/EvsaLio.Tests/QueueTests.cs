/*
 * Unit tests for AsyncPriorityQueue. They cover ordering by descending priority with insertion
 * order kept among equal priorities, duplicate items, moving an item onto itself, and a JSON round
 * trip of mixed Request subclasses into a new queue.
 */
using System.Linq;
using EvsaLio.Datatier.Maindefs;
using EvsaLio.Datatier.Messages;
using Xunit;

namespace EvsaLio.Tests
{
    /// <summary>
    /// The request queue the offline job rests on: priorities and its JSON round trip.
    /// </summary>
    public class QueueTests
    {
        [Fact]
        public void HigherPrioritiesGoFirstAndEqualOnesKeepTheirOrder()
        {
            var queue = new AsyncPriorityQueue<string>();
            queue.Enqueue("incident", 0);
            queue.Enqueue("scan", 200);
            queue.Enqueue("track", 100);
            queue.Enqueue("visit", 200);

            // Traced: "scan" and "visit" both have 200 and keep the order they were added in,
            // "track" at 100 follows, and "incident" at 0 comes last.
            Assert.Equal(new[] { "scan", "visit", "track", "incident" }, queue.ToList());
            Assert.Equal(2, queue.GetCountWithPriority(200));
        }

        [Fact]
        public void EqualItemsAndAMoveOntoItselfLoseNothing()
        {
            var queue = new AsyncPriorityQueue<string>();
            queue.Enqueue("scan", 200);
            queue.Enqueue("scan", 200);
            // With two equal "scan" items queued, Remove takes out only one, as the single "scan"
            // in the expected list shows.
            queue.Remove("scan");
            queue.Enqueue("visit", 200);
            // Moving an item after itself must leave it where it is rather than drop it.
            queue.MoveAfter("visit", "visit");

            Assert.Equal(new[] { "scan", "visit" }, queue.ToList());
            Assert.Equal(200, queue.GetPriority("scan"));
        }

        [Fact]
        public void ToJsonAndFromJsonKeepTheItemsTheirTypesPrioritiesAndOrder()
        {
            var queue = new AsyncPriorityQueue<Request>();
            var visit = new UpsertRunnerShipmentStopVisitRequest { runnerShipmentStopVisit = new RunnerShipmentStopVisit { notes = "n", TrackingNumber = "1000000001" } };
            var photo = new UploadRunnerShipmentStopVisitPhotoRequest { LocalVisitId = visit.runnerShipmentStopVisit.LocalId, runnerShipmentStopVisitData = new FormRequestFile { FileName = "f" } };
            var track = new SubmitRunnerTrackPointsRequest { runnerRoute_id = "route-1" };
            queue.Enqueue(track, 100);
            queue.Enqueue(visit, 200);
            queue.Enqueue(photo, 200);

            var restored = new AsyncPriorityQueue<Request>();
            // The restored queue is a new instance, so the JSON string is the only thing carried
            // across.
            restored.FromJson(queue.ToJson());

            // The concrete subclasses must come back, not just Request, so the JSON has to carry
            // each item's type; the order is 200, 200, 100 as in the first test.
            Assert.Equal(new[] { typeof(UpsertRunnerShipmentStopVisitRequest), typeof(UploadRunnerShipmentStopVisitPhotoRequest), typeof(SubmitRunnerTrackPointsRequest) },
                restored.Select(r => r.GetType()));
            Assert.Equal(new[] { 200, 200, 100 }, restored.Select(restored.GetPriority));
            // Matching requestIDs show the restored items are the same requests, not new ones with
            // fresh IDs.
            Assert.Equal(queue.Select(r => r.requestID), restored.Select(r => r.requestID));
            var restoredVisit = (UpsertRunnerShipmentStopVisitRequest)restored.First();
            // The photo's LocalVisitId was copied from the visit's LocalId before queueing, so
            // this checks that the link between photo and visit survives the round trip.
            Assert.Equal(("n", "1000000001", photo.LocalVisitId), (restoredVisit.runnerShipmentStopVisit.notes, restoredVisit.runnerShipmentStopVisit.TrackingNumber, ((UploadRunnerShipmentStopVisitPhotoRequest)restored.ElementAt(1)).LocalVisitId));
            // Command is read back after restore, so it has to match the request's type.
            Assert.Equal(Datatier.Command.upsertRunnerShipmentStopVisit, restoredVisit.Command);
        }
    }
}
