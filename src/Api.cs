/*
 * Talks to the server through one HTTP POST endpoint. Direct calls build a typed request and go
 * through Send, which returns the reply or, on a connection problem, a failed reply of the
 * request's response type instead of throwing. Queued calls are stamped by Queue, which lets a
 * ProcessQueueRequest handler place them or else enqueues them at low priority. A loop started by
 * the static constructor then sends the head with the same Send. The Syncing setter, the
 * fake-disconnect setter and platform connectivity changes all complete the shared wake-up source,
 * so the loop checks again whether it may send.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EvsaLio.Datatier;
using EvsaLio.Datatier.Maindefs;
using EvsaLio.Datatier.Messages;
using Newtonsoft.Json;
using Plugin.Connectivity;

namespace EvsaLio
{
    /// <summary>
    /// The server's API: direct calls are sent at once and answer with the reply; queued calls go into
    /// RequestQueue, which a processor sends in order while Syncing is on and the server can be reached.
    /// </summary>
    public static class Api
    {
        const string ProductionServerAddress = "http://app.example";
        /// <summary>
        /// Per-call limit used when a caller gives none; the HTTP client itself never times out, so
        /// this value is what bounds a request.
        /// </summary>
        const long DefaultTimeoutMilliseconds = 60 * 1000;
        /// <summary>
        /// Cap on the retry delay for a refused queue head: the delay doubles from one second
        /// through 1, 2, 4, 8 and 16 seconds, then stays at 30.
        /// </summary>
        const int MaxThrottleDelayMilliseconds = 30 * 1000;

        /// <summary>
        /// One client is shared by all calls; its own timeout is off because each Send cancels
        /// through a token sized by that call's timeoutMilliseconds.
        /// </summary>
        static readonly HttpClient _httpClient = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        static bool _isFakeDisconnected;
        /// <summary>
        /// Starts true, so the queue is sent from launch until Syncing is set false.
        /// </summary>
        static bool _syncing = true;
        /// <summary>
        /// True from the first refused queued reply until the next accepted one; it makes
        /// IsThrottlingRequestsChanged fire only when the state changes.
        /// </summary>
        static bool _isThrottling;
        /// <summary>
        /// WakeUp completes it to end the queue loop's current wait; the loop replaces it each
        /// iteration, so only wake-ups after that point affect that iteration.
        /// </summary>
        static TaskCompletionSource<bool> _wakeUp = new TaskCompletionSource<bool>();

        public static string ServerAddress { get; set; } = ProductionServerAddress;

        public static bool IsPointedAtProduction => ServerAddress == ProductionServerAddress;

        /// <summary>
        /// Both the platform's connectivity and the fake-disconnect flag must allow it; Send and
        /// the queue loop check this before any network use.
        /// </summary>
        public static bool IsConnected => CrossConnectivity.Current.IsConnected && !IsFakeDisconnected;

        public static bool IsFakeDisconnected
        {
            get => _isFakeDisconnected;
            set
            {
                // Setting it wakes the queue loop so it reads IsConnected again at once instead of
                // after its current wait.
                _isFakeDisconnected = value;
                WakeUp();
            }
        }

        /// <summary>
        /// Write-only. Turning it off makes the queue loop wait at its next check and does not stop
        /// a send in progress; turning it on wakes the loop.
        /// </summary>
        public static bool Syncing
        {
            set
            {
                _syncing = value;
                WakeUp();
            }
        }

        /// <summary>
        /// Message of the last refused queued reply; cleared when a queued request is next
        /// accepted.
        /// </summary>
        public static string FailedQueuedRequestErrorMessage { get; private set; }

        /// <summary>
        /// Shared with handlers: ProcessQueueRequest and ProcessQueuedRequestCompleted receive it
        /// and may add or remove entries themselves.
        /// </summary>
        public static readonly AsyncPriorityQueue<Request> RequestQueue = new AsyncPriorityQueue<Request>();

        public static event Action<bool> IsProcessingQueueChanged;
        /// <summary>
        /// If set, it alone decides where a new queued request goes; otherwise Queue enqueues it at
        /// low priority.
        /// </summary>
        public static event Func<Request, AsyncPriorityQueue<Request>, Task> ProcessQueueRequest;
        /// <summary>
        /// Decides whether a queued reply counts as done; without a handler, the reply's ok flag
        /// decides.
        /// </summary>
        public static event Func<Response, AsyncPriorityQueue<Request>, Task<bool>> ProcessQueuedRequestCompleted;
        public static event Func<Task> ProcessQueueChanged;
        public static event Action<bool> IsThrottlingRequestsChanged;

        /// <summary>
        /// Runs on first use of Api: it hooks connectivity changes to the wake-up, then starts the
        /// loop, which is not awaited and runs for the rest of the process.
        /// </summary>
        static Api()
        {
            CrossConnectivity.Current.ConnectivityChanged += (sender, e) => WakeUp();
            ProcessRequestQueue();
        }

        public static void ClearSessionToken()
        {
            // The next Send reads the fallback from storage in place of the invalidated token.
            App.CrossStorage.Secure.InvalidateObject<string>("Api.SessionToken");
        }

        #region Direct calls

        public static Task<SignInRunnerUserResponse> Login(string identifier, string password, long clientTimestamp) =>
            Send<SignInRunnerUserResponse>(new SignInRunnerUserRequest { userName = identifier, password = password, clientTimestamp = clientTimestamp });

        public static Task<GetSystemSettingsResponse> GetSystemSettings() =>
            Send<GetSystemSettingsResponse>(new GetSystemSettingsRequest());

        public static Task<GetRunnerRouteCurrentValuesForRunnerUserResponse> GetRunnerRouteCurrentValuesForRunnerUser() =>
            Send<GetRunnerRouteCurrentValuesForRunnerUserResponse>(new GetRunnerRouteCurrentValuesForRunnerUserRequest());

        public static Task<UpdateRunnerRouteCurrentDriverFieldsResponse> UpdateRunnerRouteCurrentDriverFields(string runnerRouteId, string currentRunnerUserId, string currentRunnerStopDriverAction, string currentRunnerRouteStopId) =>
            Send<UpdateRunnerRouteCurrentDriverFieldsResponse>(new UpdateRunnerRouteCurrentDriverFieldsRequest
            {
                runnerRoute_id = runnerRouteId,
                currentRunnerUser_id = currentRunnerUserId,
                currentRunnerStopDriverAction = currentRunnerStopDriverAction,
                currentRunnerRouteStop_id = currentRunnerRouteStopId,
            });

        public static Task<DepartSiteResponse> DepartSite(string runnerRouteId, string siteId) =>
            Send<DepartSiteResponse>(new DepartSiteRequest { runnerRoute_id = runnerRouteId, site_id = siteId });

        public static Task<GetRunnerRouteReferencesThatTouchSiteResponse> GetRunnerRouteReferencesThatTouchSite(string siteId) =>
            Send<GetRunnerRouteReferencesThatTouchSiteResponse>(new GetRunnerRouteReferencesThatTouchSiteRequest { site_id = siteId });

        public static Task<GetRunnerRouteReferencesByShippingCompanyIDsResponse> GetRunnerRouteReferencesByShippingCompanyIDs(List<string> shippingCompanyIds) =>
            Send<GetRunnerRouteReferencesByShippingCompanyIDsResponse>(new GetRunnerRouteReferencesByShippingCompanyIDsRequest { shippingCompanyIDs = shippingCompanyIds });

        public static Task<GetRunnerRouteStopsByRunnerRouteIDResponse> GetRunnerRouteStopsByRunnerRouteID(string runnerRouteId) =>
            Send<GetRunnerRouteStopsByRunnerRouteIDResponse>(new GetRunnerRouteStopsByRunnerRouteIDRequest { runnerRoute_id = runnerRouteId });

        public static Task<GetPendingRunnerShipmentHeadersResponse> GetPendingRunnerShipmentHeaders(string action, string siteId, string runnerRouteId) =>
            Send<GetPendingRunnerShipmentHeadersResponse>(new GetPendingRunnerShipmentHeadersRequest { action = action, site_id = siteId, runnerRoute_id = runnerRouteId });

        public static Task<GetFuturePendingRunnerShipmentsResponse> GetFuturePendingRunnerShipments(string action, string runnerRouteId, string startingRunnerRouteStopId, bool includeInTransit) =>
            Send<GetFuturePendingRunnerShipmentsResponse>(new GetFuturePendingRunnerShipmentsRequest
            {
                action = action,
                runnerRoute_id = runnerRouteId,
                startingRunnerRouteStop_id = startingRunnerRouteStopId,
                includeInTransit = includeInTransit,
            });

        public static Task<GetRunnerShipmentByTrackingNumberResponse> GetRunnerShipmentByTrackingNumber(string trackingNumber) =>
            Send<GetRunnerShipmentByTrackingNumberResponse>(new GetRunnerShipmentByTrackingNumberRequest { trackingNumber = trackingNumber });

        public static Task<SearchRunnerShipmentsMobileResponse> SearchRunnerShipmentsMobile(string partialTrackingNumber) =>
            Send<SearchRunnerShipmentsMobileResponse>(new SearchRunnerShipmentsMobileRequest
            {
                parameters = new RunnerShipmentSearchMobileParameters { partialTrackingNumber = partialTrackingNumber },
            });

        public static Task<PerformEZTransferItemResponse> PerformEZTransfer(List<PerformEZTransferItem> items) =>
            Send<PerformEZTransferItemResponse>(new PerformEZTransferItemRequest { performEZTransferItems = items });

        public static Task<LoadFromPreloadsResponse> LoadFromPreloads(List<string> runnerShipmentStopIds) =>
            Send<LoadFromPreloadsResponse>(new LoadFromPreloadsRequest { runnerShipmentStop_ids = runnerShipmentStopIds });

        /// <summary>
        /// Unlike the other direct calls, it takes its own timeout, which replaces the one-minute
        /// default.
        /// </summary>
        public static Task<UpsertRunnerShipmentStopVisitsResponse> UpsertRunnerShipmentStopVisits(List<RunnerShipmentStopVisit> visits, long timeoutMilliseconds) =>
            Send<UpsertRunnerShipmentStopVisitsResponse>(new UpsertRunnerShipmentStopVisitsRequest { runnerShipmentStopVisits = visits }, timeoutMilliseconds);

        public static Task<SubmitRunnerShipmentIncidentResponse> SubmitRunnerShipmentIncident(RunnerShipmentIncident incident) =>
            Send<SubmitRunnerShipmentIncidentResponse>(new SubmitRunnerShipmentIncidentRequest { runnerShipmentIncident = incident });

        #endregion

        #region Queued calls

        public static Task SubmitRunnerShipmentScan(RunnerShipmentScan scan) =>
            Queue(new SubmitRunnerShipmentScanRequest { runnerShipmentScan = scan });

        /// <summary>
        /// The shipment id is read from the visit, so visit must not be null.
        /// </summary>
        public static Task UpsertRunnerShipmentStopVisit(RunnerShipmentStopVisit visit) =>
            Queue(new UpsertRunnerShipmentStopVisitRequest { runnerShipment_id = visit.runnerShipment_id, runnerShipmentStopVisit = visit });

        /// <summary>
        /// The file part's field name matches the request field that holds it; MultipartContent
        /// loads FileName from local storage when the request is sent, not at this point.
        /// </summary>
        public static Task UploadRunnerShipmentStopVisitPhoto(string runnerShipmentStopVisitId, string fileName, string localVisitId) =>
            Queue(new UploadRunnerShipmentStopVisitPhotoRequest
            {
                runnerShipmentStopVisit_id = runnerShipmentStopVisitId,
                runnerShipmentStopVisitData = new FormRequestFile { FieldName = "runnerShipmentStopVisitData", FileName = fileName },
                LocalVisitId = localVisitId,
            });

        /// <summary>
        /// isQueuedFileNames decides which list gets the given names. For example, true puts them
        /// all in QueuedFileNamesToResolve and sends photoFile_ids as an empty list, never null.
        /// </summary>
        public static Task DeleteRunnerShipmentStopVisitPhotos(string runnerShipmentStopVisitId, List<string> idsOrQueuedFileNames, string localVisitId, bool isQueuedFileNames) =>
            Queue(new DeleteRunnerShipmentStopVisitPhotosRequest
            {
                runnerShipmentStopVisit_id = runnerShipmentStopVisitId,
                photoFile_ids = isQueuedFileNames ? new List<string>() : idsOrQueuedFileNames,
                QueuedFileNamesToResolve = isQueuedFileNames ? idsOrQueuedFileNames : new List<string>(),
                LocalVisitId = localVisitId,
            });

        public static Task UploadRunnerShipmentIncidentPhoto(string runnerShipmentIncidentId, string fileName, string localIncidentId) =>
            Queue(new UploadRunnerShipmentIncidentPhotoRequest
            {
                runnerShipmentIncident_id = runnerShipmentIncidentId,
                runnerShipmentIncidentData = new FormRequestFile { FieldName = "runnerShipmentIncidentData", FileName = fileName },
                LocalIncidentID = localIncidentId,
            });

        /// <summary>
        /// The collection initializer adds to the list the request already holds, so each call
        /// sends a list of one point.
        /// </summary>
        public static Task SubmitRunnerTrackPoint(string runnerRouteId, RunnerTrackPoint runnerTrackPoint) =>
            Queue(new SubmitRunnerTrackPointsRequest { runnerRoute_id = runnerRouteId, runnerTrackPoints = { runnerTrackPoint } });

        public static Task SubmitMobileError(MobileError mobileError)
        {
            var request = new SubmitMobileErrorsRequest();
            // This adds to the queue held by the new request, so each call sends exactly one
            // error.
            request.mobileErrors.Enqueue(mobileError);
            return Queue(request);
        }

        #endregion

        /// <summary>
        /// The request's ResponseType must be T or derive from it, because the reply, failed ones
        /// included, is built from that type and then cast.
        /// </summary>
        internal static async Task<T> Send<T>(Request request, long timeoutMilliseconds = DefaultTimeoutMilliseconds) where T : Response
        {
            return (T)await Send(request, timeoutMilliseconds);
        }

        /// <summary>
        /// A missing connection, a timeout, an address the client can't use or an HTTP error status
        /// all come back as a reply with ok false, marked as a network error except for a status
        /// error. Other exceptions, such as a JSON parsing error, reach the caller.
        /// </summary>
        static async Task<Response> Send(Request request, long timeoutMilliseconds = DefaultTimeoutMilliseconds)
        {
            if (!IsConnected)
                return Failed(request, Strings.NoConnection, true);

            try
            {
                request.sessionToken = await App.CrossStorage.Secure.GetObject("Api.SessionToken", () => "");
                // Goes through RequestConverter so that only wire fields are written.
                var json = JsonConvert.SerializeObject(request, Formatting.None, new RequestConverter());
                // Form requests go multipart, with the JSON as one part and their files as the
                // others; every other request is a plain JSON body.
                var content = request is FormRequest ? await MultipartContent(request, json) : new StringContent(json, Encoding.UTF8, "application/json");

                // With the default completion option PostAsync buffers the body, so the token
                // covers the whole reply; on expiry it throws OperationCanceledException, which is
                // caught below. TrimEnd keeps a trailing slash on ServerAddress from doubling
                // before the path.
                using (var cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromMilliseconds(timeoutMilliseconds)))
                using (var httpResponse = await _httpClient.PostAsync(ServerAddress.TrimEnd('/') + "/api", content, cancellationTokenSource.Token))
                {
                    var body = await httpResponse.Content.ReadAsStringAsync();
                    // Marked as not a network error so callers can tell a server refusal from
                    // being offline; the message carries the code, e.g. "The server answered 500
                    // Internal Server Error."
                    if (!httpResponse.IsSuccessStatusCode)
                        return Failed(request, $"The server answered {(int)httpResponse.StatusCode} {httpResponse.ReasonPhrase}.", false);

                    // Deserialized to the request's own ResponseType and linked back to the
                    // request, so completion handlers can see what was sent.
                    var response = (Response)JsonConvert.DeserializeObject(body, request.ResponseType);
                    response.Request = request;
                    return response;
                }
            }
            catch (Exception e) when (e is HttpRequestException || e is OperationCanceledException || e is InvalidOperationException || e is UriFormatException)
            {
                return Failed(request, Strings.NoConnection, true);
            }
        }

        /// <summary>
        /// Each public instance field of type FormRequestFile that is set adds a part named by its
        /// FieldName with that file's bytes. A null field is skipped, and a file for which storage
        /// returns null is sent as zero bytes.
        /// </summary>
        static async Task<HttpContent> MultipartContent(Request request, string json)
        {
            var content = new MultipartFormDataContent { { new StringContent(json, Encoding.UTF8), "json" } };
            foreach (var field in request.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance).Where(f => f.FieldType == typeof(FormRequestFile)))
            {
                if (!(field.GetValue(request) is FormRequestFile file))
                    continue;
                var bytes = await App.CrossStorage.LoadFile(file.FileName) ?? new byte[0];
                content.Add(new ByteArrayContent(bytes), file.FieldName, file.FileName);
            }
            return content;
        }

        /// <summary>
        /// Builds an empty reply of the request's response type, which therefore needs a public
        /// parameterless constructor, so failures reach callers in the same shape as any other
        /// reply.
        /// </summary>
        static Response Failed(Request request, string message, bool isNetworkError)
        {
            var response = (Response)Activator.CreateInstance(request.ResponseType);
            response.ok = false;
            response.IsNetworkError = isNetworkError;
            response.message = message;
            response.Request = request;
            return response;
        }

        /// <summary>
        /// Stamps the request before placing it so handlers see it as queued with its time. The
        /// returned task completes once placement and every ProcessQueueChanged handler are done,
        /// not when the request is sent.
        /// </summary>
        static async Task Queue(Request request)
        {
            request.QueuedTimestamp = Utils.NowMilliseconds();
            request.IsQueued = true;

            if (ProcessQueueRequest != null)
                await ProcessQueueRequest(request, RequestQueue);
            else
                RequestQueue.Enqueue(request, RequestPriority.Low);

            await RaiseProcessQueueChanged();
        }

        /// <summary>
        /// Handlers run one after another in subscription order, each one awaited; an exception in
        /// one stops the rest and reaches the caller.
        /// </summary>
        static async Task RaiseProcessQueueChanged()
        {
            if (ProcessQueueChanged == null)
                return;
            foreach (Func<Task> handler in ProcessQueueChanged.GetInvocationList())
                await handler();
        }

        static void WakeUp()
        {
            // TrySetResult makes repeated wake-ups harmless: only the first completes the current
            // source.
            _wakeUp.TrySetResult(true);
        }

        /// <summary>
        /// Runs for the life of the app: waits for the head of the queue, sends it, and removes it once
        /// ProcessQueuedRequestCompleted accepts the reply; a refused one stays and is retried after a
        /// growing delay. It waits while Syncing is off or the server can't be reached.
        /// </summary>
        static async void ProcessRequestQueue()
        {
            var throttleDelay = 0;
            while (true)
            {
                // The head stays in the queue while it is being sent, so a refused request is
                // retried in place.
                var request = await RequestQueue.Peek();
                // Makes the rest of the iteration run as its own continuation rather than inline
                // with whatever completed the Peek.
                await Task.Yield();

                // A fresh source each iteration, made before the checks so that a wake-up during
                // the send or the back-off ends that wait. Its continuations run asynchronously,
                // so callers of WakeUp such as the Syncing setter don't run the loop inside their
                // own call.
                var wakeUp = _wakeUp = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                if (!_syncing || !IsConnected)
                {
                    await wakeUp.Task;
                    // Back to Peek after waking, since the head may have changed in the meantime.
                    continue;
                }
                // A handler may have removed the peeked request while the loop waited; if so, the
                // loop starts over with the new head.
                if (!RequestQueue.Contains(request))
                    continue;

                IsProcessingQueueChanged?.Invoke(true);
                var response = await Send(request);
                IsProcessingQueueChanged?.Invoke(false);

                // For example, a reply with ok false still counts as done if the handler returns
                // true, and it is then dropped from the queue.
                var completed = ProcessQueuedRequestCompleted == null ? response.ok : await ProcessQueuedRequestCompleted(response, RequestQueue);
                if (completed)
                {
                    RequestQueue.Remove(request);
                    // Reset so that the next refusal starts again at one second.
                    throttleDelay = 0;
                    if (_isThrottling)
                    {
                        _isThrottling = false;
                        FailedQueuedRequestErrorMessage = null;
                        IsThrottlingRequestsChanged?.Invoke(false);
                    }
                    await RaiseProcessQueueChanged();
                    continue;
                }

                // The failed reply's text stays available until a later queued request is
                // accepted.
                FailedQueuedRequestErrorMessage = response.message;
                if (!_isThrottling)
                {
                    _isThrottling = true;
                    IsThrottlingRequestsChanged?.Invoke(true);
                }
                // Trace: 0 becomes 1000, then 2000, 4000, 8000 and 16000; the next step, 32000, is
                // capped to 30000 and stays there.
                throttleDelay = Math.Min(throttleDelay == 0 ? 1000 : throttleDelay * 2, MaxThrottleDelayMilliseconds);
                // The wait ends when the delay passes or when a wake-up comes from connectivity,
                // fake disconnect or Syncing. Either way the loop sends the same head again, if it
                // is still queued and sending is allowed.
                await Task.WhenAny(Task.Delay(throttleDelay), wakeUp.Task);
            }
        }
    }
}
