/*
 * Checks the data layer's request queue and its JSON against a bare HttpListener on a loopback
 * port that each test instance picks for itself. The constructor gives Akavache a fresh temp
 * folder, assigns a new CrossStorage to App.CrossStorage and aims Api at the port before anything
 * listens there, so the first queued request has nowhere to go. StartListener later opens that
 * same port, records each request body and answers every request alike. WaitUntil polls with a
 * 20-second limit, and Received reads the body count under the lock the listener writes under.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EvsaLio.Datatier;
using EvsaLio.Datatier.Maindefs;
using EvsaLio.Datatier.Messages;
using Newtonsoft.Json;
using Xunit;

namespace EvsaLio.Tests
{
    /// <summary>
    /// The data layer against a small HTTP listener of the test's own: the queue's retries and pause,
    /// and what goes on the wire.
    /// </summary>
    public class ApiTests : IDisposable
    {
        readonly int _port;
        readonly List<string> _received = new List<string>();
        HttpListener _listener;

        public ApiTests()
        {
            // A new folder per instance keeps whatever the cache stored in one test instance out
            // of the next.
            Akavache.BlobCache.DataFolder = Path.Combine(Path.GetTempPath(), "evsalio-api-test-" + Guid.NewGuid().ToString("N"));
            App.CrossStorage = new CrossStorage();
            // Port 0 lets the OS choose a free port; the probe is stopped at once, so the port is
            // known but nothing answers on it until StartListener runs.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // Api is pointed here while no listener exists, which is what makes the first
            // submitted scan fail and stay queued.
            Api.ServerAddress = $"http://127.0.0.1:{_port}";
        }

        void StartListener()
        {
            _listener = new HttpListener();
            _listener.Prefixes.Add($"http://127.0.0.1:{_port}/");
            _listener.Start();
            // Nothing awaits this task, so when Dispose closes the listener the loop ends without
            // reaching the test.
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    using (var reader = new StreamReader(context.Request.InputStream))
                    {
                        var body = await reader.ReadToEndAsync();
                        // The test thread reads this list through Received, so adds happen under
                        // the same lock.
                        lock (_received)
                            _received.Add(body);
                    }
                    // Every request gets the same {"ok":true} reply, whatever its command.
                    var reply = Encoding.UTF8.GetBytes("{\"ok\":true}");
                    context.Response.ContentType = "application/json";
                    await context.Response.OutputStream.WriteAsync(reply, 0, reply.Length);
                    context.Response.Close();
                }
            });
        }

        /// <summary>
        /// Checks every 50 ms; once 20 seconds pass with the condition still false, Assert.True
        /// fails with "timed out".
        /// </summary>
        static void WaitUntil(Func<bool> condition)
        {
            var deadline = DateTime.UtcNow.AddSeconds(20);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out");
                Thread.Sleep(50);
            }
        }

        int Received
        {
            get { lock (_received) return _received.Count; }
        }

        [Fact]
        public async Task QueuedRequestsRetryUntilTheServerAnswersAndWaitWhileSyncingIsOff()
        {
            var throttling = new List<bool>();
            // Each value the event passes is recorded, so the test can require exactly true and
            // then false.
            Api.IsThrottlingRequestsChanged += throttling.Add;

            await Api.SubmitRunnerShipmentScan(new RunnerShipmentScan { trackingNumber = "1000000001" });
            WaitUntil(() => throttling.Count == 1);
            Assert.Equal((true, Strings.NoConnection, 1), (throttling[0], Api.FailedQueuedRequestErrorMessage, Api.RequestQueue.Count));

            StartListener();
            WaitUntil(() => Api.RequestQueue.Count == 0);
            Assert.Equal(new[] { true, false }, throttling);
            Assert.Null(Api.FailedQueuedRequestErrorMessage);
            // The first body received is the retried first scan, so it must carry that command
            // name.
            Assert.Contains("\"command\":\"submitRunnerShipmentScan\"", _received[0]);

            Api.Syncing = false;
            await Api.SubmitRunnerShipmentScan(new RunnerShipmentScan { trackingNumber = "1000000002" });
            // After 1.5 seconds only the first body has arrived and the second scan is still
            // queued, so turning Syncing off held it back.
            Thread.Sleep(1500);
            Assert.Equal((1, 1), (Received, Api.RequestQueue.Count));

            Api.Syncing = true;
            WaitUntil(() => Api.RequestQueue.Count == 0 && Received == 2);
            Api.IsThrottlingRequestsChanged -= throttling.Add;
        }

        [Fact]
        public void TheWireLeavesOutRequestIgnoredMembersAtAnyDepth()
        {
            var request = new UpsertRunnerShipmentStopVisitRequest
            {
                IsQueued = true,
                runnerShipmentStopVisit = new RunnerShipmentStopVisit { notes = "dented", TrackingNumber = "1000000001" },
            };
            // A file name waiting for upload must not reach the wire: the test expects
            // photoFile_ids to stay an empty array.
            request.runnerShipmentStopVisit.FileNamesToUpload.Add("photo");

            // Client-side members of the request and of the nested visit (IsQueued,
            // TrackingNumber, FileNamesToUpload and the rest listed) must be absent, while
            // command, requestID, sessionToken and notes must be present.
            var json = JsonConvert.SerializeObject(request, new RequestConverter());

            foreach (var ignored in new[] { "IsQueued", "ResponseType", "QueuedTimestamp", "TrackingNumber", "LocalId", "FileNamesToUpload", "IsDone", "\"Command\"" })
                Assert.DoesNotContain(ignored, json);
            foreach (var sent in new[] { "\"command\":\"upsertRunnerShipmentStopVisit\"", "\"requestID\":", "\"sessionToken\":", "\"notes\":\"dented\"", "\"photoFile_ids\":[]" })
                Assert.Contains(sent, json);
        }

        public void Dispose()
        {
            // _listener stays null in the test that never calls StartListener, hence the
            // null-conditional.
            _listener?.Close();
        }
    }
}
