/*
 * Holds the data models shared by the mobile app and the server, plus a few helpers that work over
 * them. Most fields start at sentinel values from Constants, such as nullID, nullTimestamp,
 * nullDate and nullTime, instead of null. Code therefore tells an unset value from a real one with
 * isIDNull or by comparing against those constants. Stop and visit statuses are plain strings
 * checked against RunnerShipmentStopStatus, and its IsComplete drives the IsDone, IsMissing and
 * IsOverload properties on stops, visits and shipment headers. RunnerShipment ties planned stops,
 * visits, scan history and return chat together. UpdateFieldDatas records only the fields whose
 * old and new values differ.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using EvsaLio.Datatier.Messages;
using Newtonsoft.Json.Linq;
using System.Linq;
using Xamarin.Essentials;

namespace EvsaLio.Datatier.Maindefs
{
    /// <summary>
    /// Stateless helpers for stepping through route stops in order and for testing IDs against the
    /// sentinel.
    /// </summary>
    public static class Maindefs
    {
        /// <summary>
        /// Returns the stop right after the current one by sortOrder, or null when no stop has a
        /// higher sortOrder. Example: stops with sortOrder 3, 1, 2 and current at 1 sort to 1, 2,
        /// 3, and the loop returns the stop at 2; with current at 3 it returns null. Stops that
        /// share the current sortOrder are passed over because the test is strictly greater. Both
        /// arguments must be non-null, since the list is copied and current.sortOrder is read.
        /// </summary>
        public static RunnerRouteStop_mobile GetNextRunnerRouteStopMobile(List<RunnerRouteStop_mobile> runnerRouteStopMobiles, RunnerRouteStop_mobile currentRunnerRouteStopMobile)
        {
            // Sorts a copy made by ToList, so the caller's list keeps its own order.
            var sorted = runnerRouteStopMobiles.ToList();
            sorted.Sort((a, b) => a.sortOrder.CompareTo(b.sortOrder));

            foreach (var runnerRouteStopMobile in sorted)
                if (runnerRouteStopMobile.sortOrder > currentRunnerRouteStopMobile.sortOrder)
                    return runnerRouteStopMobile;

            return null;
        }

        /// <summary>
        /// Treats null, empty and the nullID sentinel all as no ID. Most model IDs default to
        /// nullID, but some fields, such as runnerUserKind_id, start null, so one check covers both
        /// kinds.
        /// </summary>
        public static bool isIDNull(string id)
        {
            if (String.IsNullOrEmpty(id))
                return true;
            
            if (id == Constants.nullID)
                return true;

            return false;
        }
    }

    /// <summary>
    /// Sentinel values the models use in place of null. nullTimestamp is a fixed long and nullID a
    /// fixed GUID-shaped string, and code compares against them to spot unset fields.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// Despite its name, this is also the default for many plain text fields such as names,
        /// notes and coordinates.
        /// </summary>
        public const string nullDate = "";
        public const long nullTimestamp = 999999999999999;
        public const string nullID = "99999999-9999-9999-9999-999999999999";
        public const string nullTime = "";

        /// <summary>
        /// Looks the key up in Strings. A null key or an absent key yields nullDate instead of the
        /// exceptions Dictionary indexing would throw for either.
        /// </summary>
        public static string GetString(string key)
        {
            if (key == null)
                return nullDate;

            if (!Strings.ContainsKey(key))
                return nullDate;

            return Strings[key];
        }

        static readonly Dictionary<string, string> Strings = new Dictionary<string, string>();
    }

    /// <summary>
    /// The exact string values the status fields of stops and visits take; comparisons against them
    /// are ordinal and case-sensitive.
    /// </summary>
    public static class RunnerShipmentStopStatus
    {
        public const string notComplete = "notComplete";
        public const string completedEZTransfer = "completedEZTransfer";
        public const string completedEZUnload = "completedEZUnload";
        public const string completedManualMobile = "completedManualMobile";
        public const string completedManualWeb = "completedManualWeb";
        public const string completedScanMobile = "completedScanMobile";
        public const string invalidScan = "invalidScan";
        public const string missing = "missing";
        public const string overloaded = "overloaded";
        public const string skipped = "skipped";

        /// <summary>
        /// Only the five completed variants count as done: EZ transfer, EZ unload, manual mobile,
        /// manual web and scan mobile. notComplete, invalidScan, missing, overloaded, skipped, null
        /// and any unknown string all return false.
        /// </summary>
        public static bool IsComplete(string status) =>
            status == completedEZTransfer ||
            status == completedEZUnload ||
            status == completedManualMobile ||
            status == completedScanMobile ||
            status == completedManualWeb;

    }

    /// <summary>
    /// Stored file model; data holds the raw bytes and stays null until it is filled.
    /// </summary>
    public class File
    {
        public string _id;
        public string entity_id = Constants.nullDate;
        public byte[] data = null;
        public string extension = Constants.nullDate;
        public string fileType = Constants.nullDate;
        public string kind = Constants.nullDate;
        public string name = Constants.nullDate;

        public File()
        {
            
        }

    }
    /// <summary>
    /// Postal address. lat and lng are kept as strings defaulting to nullDate like the text parts,
    /// and isValid starts true.
    /// </summary>
    public class Address
    {
        public string streetNumber = Constants.nullDate;
        public string route = Constants.nullDate;
        public string locality = Constants.nullDate;
        public string country = Constants.nullDate;
        public string adminLevel1 = Constants.nullDate;
        public string adminLevel2 = Constants.nullDate;
        public string postalCode = Constants.nullDate;
        public string postalTown = Constants.nullDate;
        public string formattedAddress = Constants.nullDate;
        public bool isValid = true;
        public string lat = Constants.nullDate;
        public string lng = Constants.nullDate;
        public string phoneNumber = Constants.nullDate;

        public Address()
        {

        }
    }

    /// <summary>
    /// Another route option for a shipment, held in the alternateRunnerRoutes lists of
    /// RunnerShipment and RunnerShipmentHeader. It carries full RunnerRouteStop entries rather than
    /// the _mobile kind.
    /// </summary>
    public class AlternateRunnerRoute
    {
        public string _id;
        public long actionCount = 0;
        public long hubCount;
        public long expectedDeliverTimestamp = Constants.nullTimestamp;
        public List<RunnerRouteStop> runnerRouteStops = new List<RunnerRouteStop>();

        public AlternateRunnerRoute()
        {
        }
    }

    /// <summary>
    /// One entry in a shipment's returnChatMessages. Links left at nullID, such as an absent return
    /// reason or response, are reported as unset by isIDNull.
    /// </summary>
    public class ChatMessage
    {
        public long kind = 0;
        public string _id = Constants.nullID;
        public string user_id = Constants.nullID;
        public string userSite_id = Constants.nullID;
        public long timeStamp = Constants.nullTimestamp;
        public string message = Constants.nullDate;
        public string runnerShipment_id = Constants.nullID;
        public string returnReason_id = Constants.nullID;
        public string returnResponse_id = Constants.nullID;

        public ChatMessage()
        {

        }
    }

    /// <summary>
    /// Error report model; timestamps not yet known, such as serverReceivedTimestamp, stay at
    /// nullTimestamp.
    /// </summary>
    public class MobileError
    {
        public string _id = Constants.nullID;
        public long clientAddedNetworkQueueTimestamp = Constants.nullTimestamp;
        public long clientAddedErrorQueueAddedTimestamp = Constants.nullTimestamp;
        public long serverReceivedTimestamp = Constants.nullTimestamp;
        public string requestJSON = Constants.nullDate;
        public string route_id = Constants.nullID;
        public string user_id = Constants.nullID;
        public string errorMessage = Constants.nullDate;
        public string ipAddress = Constants.nullDate;

        /// <summary>
        /// Builds a report from a failed response. The network-queue time comes from the original
        /// request, the error-queue time is read from Utils.NowMilliseconds at build time, and the
        /// request is stored as compact JSON written with a RequestConverter. response.Request must
        /// be set, because both its QueuedTimestamp and its serialization are read.
        /// </summary>
        public static MobileError FromResponse(EvsaLio.Datatier.Messages.Response response, string userId, string routeId) =>
            new MobileError()
            {
                clientAddedErrorQueueAddedTimestamp = Datatier.Utils.NowMilliseconds(),
                clientAddedNetworkQueueTimestamp = response.Request.QueuedTimestamp,
                user_id = userId,
                route_id = routeId,
                requestJSON = Newtonsoft.Json.JsonConvert.SerializeObject(response.Request, Newtonsoft.Json.Formatting.None, new Newtonsoft.Json.JsonConverter[] { new RequestConverter() }),
                errorMessage = response.message
            };

        public MobileError()
        {
        }
    }

    /// <summary>
    /// Names one shipment and the two stops of that shipment a transfer runs between; all three IDs
    /// default to nullID.
    /// </summary>
    public class PerformEZTransferItem
    {
        public string runnerShipment_id = Constants.nullID;
        public string fromRunnerShipmentStop_id = Constants.nullID;
        public string toRunnerShipmentStop_id = Constants.nullID;

        public PerformEZTransferItem()
        {
        }
    }

    /// <summary>
    /// Search input that matches shipments by a fragment of a tracking number.
    /// </summary>
    public class RunnerShipmentSearchMobileParameters
    {
        public string partialTrackingNumber = Constants.nullDate;
    }

    /// <summary>
    /// Empty base class shared by the slim reference models, such as RunnerRouteReference and
    /// SiteReference.
    /// </summary>
    public class Reference
    {
        public Reference()
        {

        }
    }

    public class RunnerUser_client
    {
        public string _id = Constants.nullID;
        public string site_id = Constants.nullID;
        public string firstName = Constants.nullDate;
        public bool isActive = true;
        public string lastName = Constants.nullDate;
        public string cellPhone = Constants.nullDate;
        public string userName = Constants.nullDate;
        public string workPhone = Constants.nullDate;
        /// <summary>
        /// Has no initializer, unlike the other IDs, so it is null until set, and IsDriver and
        /// IsHubWorker then both return false.
        /// </summary>
        public string runnerUserKind_id; // null
        public List<string> shippingCompanyIDs = new List<string>();

        /// <summary>
        /// Role checks compare runnerUserKind_id with fixed kind IDs. Any other value, null
        /// included, gives false for both, and only one of them can be true at a time.
        /// </summary>
        public bool IsDriver => runnerUserKind_id == RunnerUserKindID.driver;
        public bool IsHubWorker => runnerUserKind_id == RunnerUserKindID.hubWorker;

        /// <summary>
        /// Builds a short display name from the trimmed names: the first initial uppercased, a
        /// space, then the last name with its first letter uppercased and the rest left as typed.
        /// Example: firstName " ab" and lastName "cd" give "A Cd". With only one name present, it
        /// returns that name trimmed and puts ??? on the side of the missing one. With neither name
        /// present, it returns "".
        /// </summary>
        public string FirstInitialLastName
        {
            get
            {
                bool hasFN = !String.IsNullOrWhiteSpace(firstName);
                bool hasLN = !String.IsNullOrWhiteSpace(lastName);
                // Both flags come from IsNullOrWhiteSpace, so each name keeps at least one
                // character after Trim, and the [0] and Substring(1) calls stay in range.
                if (hasFN && hasLN)
                    return $"{firstName.Trim()[0].ToString().ToUpper()} {lastName.Trim()[0].ToString().ToUpper()}{lastName.Trim().Substring(1)}";
                else if (!hasFN && !hasLN)
                    return "";
                else if (hasFN)
                    return $"{firstName.Trim()} ???";
                else
                    return $"??? {lastName.Trim()}";
            }
        }
    }

    /// <summary>
    /// Full route whose runnerRouteStops use RunnerRouteStop_mobile, the type
    /// GetNextRunnerRouteStopMobile walks. Distances and durations are whole numbers held as long.
    /// </summary>
    public class RunnerRoute
    {
        public string _id = Constants.nullID;
        public string runnerRouteMap_id = Constants.nullID;
        public string name = Constants.nullDate;
        public List<string> shippingCompanyIDs = new List<string>();
        public long driveHomeMiles = 0;
        public long totalMiles = 0;
        public long totalMinutes = 0;
        public List<RunnerRouteStop_mobile> runnerRouteStops = new List<RunnerRouteStop_mobile>();
        public bool isPendingCalculation;
        public string calculationErrorMessage = Constants.nullDate;
        /// <summary>
        /// This field and currentRunnerRouteStop_id default to nullDate, not nullID. isIDNull still
        /// reports them unset, but a direct comparison with nullID would not match.
        /// </summary>
        public string currentRunnerUser_id = Constants.nullDate;
        public string currentRunnerStopDriverAction = "none";
        public string currentRunnerRouteStop_id = Constants.nullDate;
        /// <summary>
        /// Kept as a string defaulting to nullTime, unlike the long timestamp fields elsewhere.
        /// </summary>
        public string lastDriverStateChangeTimestamp = Constants.nullTime;
    }

    /// <summary>
    /// Slim form of RunnerRoute with identity, map link and company IDs but no stops or totals.
    /// </summary>
    public class RunnerRouteReference : Reference
    {
        public string _id = Constants.nullID;
        public string runnerRouteMap_id = Constants.nullID;
        public string name = Constants.nullDate;
        public List<string> shippingCompanyIDs = new List<string>();
    }

    /// <summary>
    /// Pairs an incident reason ID with its description text.
    /// </summary>
    public class RunnerIncidentReasonReference : Reference
    {
        public string _id = Constants.nullID;
        public string description = Constants.nullDate;
    }

    /// <summary>
    /// Groups routes together with their companies; isCurrent starts false.
    /// </summary>
    public class RunnerRouteMap
    {
        public string _id = Constants.nullID;
        public string name = Constants.nullDate;
        public bool isCurrent = false;
        public List<string> shippingCompanyIDs = new List<string>();
        public List<RunnerRoute> runnerRoutes = new List<RunnerRoute>();
    }

    public class RunnerRouteMapReference : Reference
    {
        public string _id = Constants.nullID;
        public string name = Constants.nullDate;
    }

    /// <summary>
    /// Full route stop model. It holds polylines both as a list and as one string;
    /// RunnerRouteStop_mobile has the same fields without those two.
    /// </summary>
    public class RunnerRouteStop
    {
        public string _id = Constants.nullID;
        public string runnerRoute_id = Constants.nullID;
        public string site_id = Constants.nullID;
        public string address_id = Constants.nullID;
        public Address address = new Address();
        public string arriveTime = Constants.nullTime;
        public string departTime = Constants.nullTime;
        public List<string> polylines = new List<string>();
        public string polylinesString = Constants.nullDate;
        /// <summary>
        /// Orders stops within a route; it has no initializer, so it is 0 until set.
        /// </summary>
        public long sortOrder;
        public long totalMiles;
        public long totalMinutes;
        public List<string> shippingCompanyHubIDs = new List<string>();
        public string siteName = Constants.nullDate;
        public string timezoneCode = ""; // US code
        /// <summary>
        /// These long timestamps sit alongside the string arriveTime and departTime, each form with
        /// its own sentinel.
        /// </summary>
        public long arriveTimestamp = Constants.nullTimestamp;
        public long departTimestamp = Constants.nullTimestamp;
    }

    /// <summary>
    /// Mirror of RunnerRouteStop without polylines or polylinesString, used by RunnerRoute and
    /// GetNextRunnerRouteStopMobile.
    /// </summary>
    public class RunnerRouteStop_mobile
    {
        public string _id = Constants.nullID;
        public string runnerRoute_id = Constants.nullID;
        public string site_id = Constants.nullID;
        public string address_id = Constants.nullID;
        public Address address = new Address();
        public string arriveTime = Constants.nullTime;
        public string departTime = Constants.nullTime;
        public long sortOrder;
        public long totalMiles;
        public long totalMinutes;
        public List<string> shippingCompanyHubIDs = new List<string>();
        public string siteName = Constants.nullDate;
        public string timezoneCode = ""; // US code
        public long arriveTimestamp = Constants.nullTimestamp;
        public long departTimestamp = Constants.nullTimestamp;
    }

    /// <summary>
    /// Shipment with its planned stops, its visits at sites, its scan history and its return chat.
    /// kind_id and status_id start at fixed default IDs rather than nullID, so a newly built
    /// shipment already has values there.
    /// </summary>
    public class RunnerShipment
    {
        public string _id = Constants.nullID;
        public List<AlternateRunnerRoute> alternateRunnerRoutes = new List<AlternateRunnerRoute>();
        public long createdTimestamp = Constants.nullTimestamp;
        public long pickedUpTimestamp = Constants.nullTimestamp;
        public long deliveredTimestamp = Constants.nullTimestamp;
        public bool isManuallyAdded = false;
        public string endingSite_id = Constants.nullID;
        public string runnerRouteMap_id = Constants.nullID;
        public string shippingCompany_id = Constants.nullID;
        public string startingRoute_id = Constants.nullID;
        public string startingSite_id = Constants.nullID;
        public string part_id = Constants.nullID;
        public string kind_id = RunnerShipmentKindID.sales;
        public string finalRoute_id = Constants.nullID;
        public string finalHubSite_id = Constants.nullID;
        public bool isTesting = false;
        public string status_id = RunnerShipmentStatusID.readyToShip;
        public string returnRequestReason_id = Constants.nullID;
        public string returnRequestUser_id = Constants.nullID;
        public long returnRequestTimestamp = Constants.nullTimestamp;
        public string returnResponseReason_id = Constants.nullID;
        public string returnResponseUser_id = Constants.nullID;
        public long returnResponseTimestamp = Constants.nullTimestamp;
        public bool isReturn = false;
        public string trackingNumber = Constants.nullDate;
        public string poNumber = Constants.nullDate;
        public string notes = Constants.nullDate;
        public long invoiceAmount = 0;
        public string invoiceNumber = Constants.nullDate;
        public long partAmount = 0;
        public string referenceNumber = Constants.nullDate;
        public string partDescription = Constants.nullDate;
        public string partHollanderCode = Constants.nullDate;
        public string partManagementID = Constants.nullDate;
        public string partModel = Constants.nullDate;
        public string partStockNumber = Constants.nullDate;
        public string partTagNumber = Constants.nullDate;
        public string partYear = Constants.nullDate;
        public string productName = Constants.nullDate;
        public List<RunnerShipmentScanHistoryEntry> scanHistory = new List<RunnerShipmentScanHistoryEntry>();
        public List<RunnerShipmentStop> stops = new List<RunnerShipmentStop>();
        public List<RunnerShipmentStopVisit> visits = new List<RunnerShipmentStopVisit>();
        public List<ChatMessage> returnChatMessages = new List<ChatMessage>();

        /// <summary>
        /// Returns the first visit flagged isCurrent whose route and site both match, or null. If
        /// several match, list order decides which one is returned. IDs compare as exact strings,
        /// so a nullID argument matches visits whose fields were left at nullID.
        /// </summary>
        public RunnerShipmentStopVisit GetCurrentRunnerShipmentStopVisitForRouteAndSite(string runnerRouteId, string siteId) => visits.Where(visit => visit.isCurrent && (visit.runnerRoute_id == runnerRouteId) && (visit.site_id == siteId)).FirstOrDefault();

        /// <summary>
        /// Checks planned stops, not visits, so it tells whether the site lies on the shipment's
        /// path, not whether the site has been visited.
        /// </summary>
        public bool VisitsSite(string siteId) => stops.Exists(stop => stop.site_id == siteId);
    }

    /// <summary>
    /// Incident report for a shipment at a stop. Every field after photoFile_ids is marked
    /// JsonRequestIgnore and holds photo bookkeeping kept with the incident.
    /// </summary>
    public class RunnerShipmentIncident
    {
        public string _id = Constants.nullID;
        public string runnerIncidentReason_id = Constants.nullID;
        public long clientTimestamp = Constants.nullTimestamp;
        public string performedBy = Constants.nullDate;
        public string runnerRoute_id = Constants.nullID;
        public string runnerShipment_id = Constants.nullID;
        public string runnerShipmentStop_id = Constants.nullID;
        public long serverTimestamp = Constants.nullTimestamp;
        public string site_id = Constants.nullID;
        public string notes = Constants.nullDate;
        public string trackingNumber = Constants.nullDate;
        public string user_id = Constants.nullID;
        /// <summary>
        /// IDs of photos already stored, as opposed to the file names still waiting in
        /// FileNamesToUpload.
        /// </summary>
        public List<string> photoFile_ids = new List<string>();
        /// <summary>
        /// readonly fixes only the list reference; items can still be added and removed.
        /// </summary>
        [JsonRequestIgnore]
        public readonly List<string> FileNamesToUpload = new List<string>();
        [JsonRequestIgnore]
        public readonly List<string> PhotoFileIDsToRemove = new List<string>();
        [JsonRequestIgnore]
        public readonly List<string> QueuedFileNamesToRemove = new List<string>();
        /// <summary>
        /// Separate from trackingNumber above; it differs only in case and starts null.
        /// </summary>
        [JsonRequestIgnore]
        public string TrackingNumber = null;
        [JsonRequestIgnore] // Local only field used to update queued photo FileNames to actual photoFile_ids on the server
        public string LocalId = System.Guid.NewGuid().ToString();
    }

    /// <summary>
    /// Record of one visit to a stop for a shipment. status holds a RunnerShipmentStopStatus
    /// string, and isCurrent starts true.
    /// </summary>
    public class RunnerShipmentStopVisit
    {
        public string _id = Constants.nullID;
        public string runnerShipment_id = Constants.nullID;
        public string kind = "none";
        /// <summary>
        /// The literal equals RunnerShipmentStopStatus.notComplete, so IsDone starts false.
        /// </summary>
        public string status = "notComplete";
        public bool isCurrent = true;
        public bool isDamaged = false;
        public bool isNotesOnly = false;
        public bool isPreload = false;
        public bool isWeb = false;
        public long actualTimestamp = Constants.nullTimestamp;
        public long manualTimestamp = Constants.nullTimestamp;
        public string notes = Constants.nullDate;
        public string performedBy = Constants.nullDate;
        /// <summary>
        /// Day counter that starts at 1, not 0.
        /// </summary>
        public long dayNumber = 1;
        public string user_id = Constants.nullID;
        public string runnerUser_id = Constants.nullID;
        public string runnerRoute_id = Constants.nullID;
        public string site_id = Constants.nullID;
        public string runnerShipmentStop_id = Constants.nullID;
        /// <summary>
        /// Same photo bookkeeping as on RunnerShipmentIncident: stored IDs here, and pending names
        /// and removals in the readonly lists below.
        /// </summary>
        public List<string> photoFile_ids = new List<string>();
        [JsonRequestIgnore]
        public readonly List<string> FileNamesToUpload = new List<string>();
        [JsonRequestIgnore]
        public readonly List<string> PhotoFileIDsToRemove = new List<string>();
        [JsonRequestIgnore]
        public readonly List<string> QueuedFileNamesToRemove = new List<string>();
        [JsonRequestIgnore]
        public string TrackingNumber = null;
        [JsonRequestIgnore] // Local only field used to update queued photo FileNames to actual photoFile_ids on the server
        public string LocalId = System.Guid.NewGuid().ToString();

        [JsonRequestIgnore]
        public bool IsDone => RunnerShipmentStopStatus.IsComplete(status);
        [JsonRequestIgnore]
        public bool IsMissing => status == RunnerShipmentStopStatus.missing;
        [JsonRequestIgnore]
        public bool IsOverload => status == RunnerShipmentStopStatus.overloaded;
        /// <summary>
        /// True once the visit has any outcome: a completed status, missing, overloaded, or a
        /// damage mark. Example: status notComplete with isDamaged true counts as touched but not
        /// done. Status skipped or invalidScan with no damage counts as not touched.
        /// </summary>
        [JsonRequestIgnore]
        public bool IsTouched => IsDone || IsMissing || IsOverload || isDamaged;
    }

    /// <summary>
    /// Shipment summary with counters, linked return and route IDs, and the pending stop's status
    /// and damage flattened into fields in place of full stop and visit lists.
    /// </summary>
    public class RunnerShipmentHeader
    {
        public List<AlternateRunnerRoute> alternateRunnerRoutes = new List<AlternateRunnerRoute>();
        public long createdTimestamp = Constants.nullTimestamp;
        public long damageCount = 0;
        public bool isDelivered = false;
        public bool isManuallyAdded = false;
        public bool isReturn = false;
        public bool isTesting = false;
        public long pendingRunnerShipmentStopDayNumber = 1;
        /// <summary>
        /// Starts at nullDate, which matches no status string, so a new header reports not done,
        /// not missing and not overloaded.
        /// </summary>
        public string pendingRunnerShipmentStopStatus = Constants.nullDate;
        public long deliveredTimestamp = Constants.nullTimestamp;
        public long gradeCount = 0;
        public long invoiceAmount = 0;
        public long missingCount = 0;
        public long overloadCount = 0;
        public long pickedUpTimestamp = Constants.nullTimestamp;
        public long returnRequestTimestamp = Constants.nullTimestamp;
        public long returnResponseTimestamp = Constants.nullTimestamp;
        public long skipCount = 0;
        public string _id = Constants.nullID;
        public string endingSite_id = Constants.nullID;
        public string finalHubSite_id = Constants.nullID;
        public string finalRoute_id = Constants.nullID;
        public string futureRunnerRouteStop_id = Constants.nullID;
        public string kind_id = RunnerShipmentKindID.sales;
        public string invoiceNumber = Constants.nullDate;
        public string nextRunnerRoute_id = Constants.nullID;
        public string notes = Constants.nullDate;
        public string part_id = Constants.nullID;
        public string pendingRunnerShipmentStop_id = Constants.nullID;
        public bool pendingRunnerShipmentStopIsDamaged = false;
        public string poNumber = Constants.nullDate;
        public string previousRunnerRoute_id = Constants.nullID;
        public string referenceNumber = Constants.nullDate;
        public string returnForRunnerShipment_id = Constants.nullID;
        public string returnForRunnerShipmentTrackingNumber = Constants.nullDate;
        public string returnRequestReason_id = Constants.nullID;
        public string returnRequestUser_id = Constants.nullID;
        public string returnResponseReason_id = Constants.nullID;
        public string returnResponseUser_id = Constants.nullID;
        public string returnRunnerShipment_id = Constants.nullID;
        public string returnTrackingNumber = Constants.nullDate;
        public string runnerRouteMap_id = Constants.nullID;
        public string shippingCompany_id = Constants.nullID;
        public string startingRoute_id = Constants.nullID;
        public string startingSite_id = Constants.nullID;
        public string status_id = RunnerShipmentStatusID.readyToShip;
        public string trackingNumber = Constants.nullDate;
        public string partDescription = Constants.nullDate;
        public string partHollanderCode = Constants.nullDate;
        public string partManagementID = Constants.nullDate;
        public string partModel = Constants.nullDate;
        public string partStockNumber = Constants.nullDate;
        public string partTagNumber = Constants.nullDate;
        public string partYear = Constants.nullDate;
        public string productClassName = Constants.nullDate;
        public bool productIsLarge = false;
        public string productName = Constants.nullDate;
        public string runnerShipmentStopForEzTransferLoad_id = Constants.nullID;
        public string runnerShipmentStopForEzTransferLoadRouteName = Constants.nullDate;
        /// <summary>
        /// May stay null; IsPreload checks for that before it reads isPreload.
        /// </summary>
        public RunnerShipmentStopVisit currentRunnerShipmentStopVisit = null;
        public long partAmount = 0;

        /// <summary>
        /// These read the flattened pending-stop fields, not currentRunnerShipmentStopVisit; only
        /// IsPreload looks at the visit.
        /// </summary>
        public bool IsDone => RunnerShipmentStopStatus.IsComplete(pendingRunnerShipmentStopStatus);
        public bool IsMissing => pendingRunnerShipmentStopStatus == RunnerShipmentStopStatus.missing;
        public bool IsDamaged => pendingRunnerShipmentStopIsDamaged;
        public bool IsOverload => pendingRunnerShipmentStopStatus == RunnerShipmentStopStatus.overloaded;
        public bool IsPreload => currentRunnerShipmentStopVisit != null && currentRunnerShipmentStopVisit.isPreload;
    }

    /// <summary>
    /// One scan event. status defaults to SCAN_STATUS_GOOD and action to none, and client and
    /// server timestamps are kept apart.
    /// </summary>
    public class RunnerShipmentScan
    {
        public string _id = Constants.nullID;
        public string action = "none";
        public long clientTimestamp = Constants.nullTimestamp;
        public string performedBy = Constants.nullDate;
        public string runnerRoute_id = Constants.nullID;
        public string runnerShipment_id = Constants.nullID;
        public string runnerShipmentStop_id = Constants.nullID;
        public long serverTimestamp = Constants.nullTimestamp;
        public string site_id = Constants.nullID;
        public string status = "SCAN_STATUS_GOOD";
        public string trackingNumber = Constants.nullDate;
        public string user_id = Constants.nullID;

    }

    /// <summary>
    /// Minimal scan history row: the shipment it belongs to and when it was scanned.
    /// </summary>
    public class RunnerShipmentScanHistoryEntry
    {
        public string _id = Constants.nullID;
        public string runnerShipment_id = Constants.nullID;
        public long scanTimestamp = Constants.nullTimestamp;

    }

    /// <summary>
    /// Planned stop of a shipment at a site, with expected and actual timestamps. Its status uses
    /// the same strings as visits, read through the properties below.
    /// </summary>
    public class RunnerShipmentStop
    {
        public string _id = Constants.nullID;
        public string runnerShipment_id = Constants.nullID;
        public string site_id = Constants.nullID;
        public string runnerRoute_id = Constants.nullID;
        public string action = "none";
        public bool isDamaged = false;
        public long sortOrder;
        public string relatedRunnerStop_id = Constants.nullID;
        public string runnerRouteStop_id = Constants.nullID;
        public string siteName = Constants.nullDate;
        public string status = "notComplete";
        public long actionActualTimestamp = Constants.nullTimestamp;
        public long actionExpectedTimestamp = Constants.nullTimestamp;
        public long actionOriginalExpectedTimestamp = Constants.nullTimestamp;
        public long dayNumber = 1;
        public long actualTimestamp = Constants.nullTimestamp;
        public long manualTimestamp = Constants.nullTimestamp;
        public string notes = Constants.nullDate;

        /// <summary>
        /// Unlike RunnerShipmentStopVisit there is no IsTouched here, and isDamaged is not folded
        /// into any of these checks.
        /// </summary>
        public bool IsDone => RunnerShipmentStopStatus.IsComplete(status);
        public bool IsMissing => status == RunnerShipmentStopStatus.missing;
        public bool IsOverload => status == RunnerShipmentStopStatus.overloaded;
    }

    /// <summary>
    /// Location sample. lat and lng are strings, while accuracy, altitude, bearing and speed are
    /// long, so they cannot hold fractional parts.
    /// </summary>
    public class RunnerTrackPoint
    {
        public string _id = Constants.nullID;
        public string runnerRouteStop_id = Constants.nullID;
        public string runnerRoute_id = Constants.nullID;
        public string runnerUser_id = Constants.nullID;
        public long clientTimestamp = Constants.nullTimestamp;
        public long accuracy;
        public long altitude;
        public long bearing;
        public long speed;
        public string lat = Constants.nullDate;
        public string lng = Constants.nullDate;
        public long serverTimestamp = Constants.nullTimestamp;
        public bool wasQueued = false;
    }

    /// <summary>
    /// Site with feature flags and company lists. timezoneCode defaults to ET here, while route
    /// stops default to no code.
    /// </summary>
    public class SiteReference : Reference
    {
        public string _id = Constants.nullID;
        public bool evsaLioEnabled = true;
        public bool ezUnloadEnabled = false;
        public bool isActive = true;
        public string name = Constants.nullDate;
        public string phone = Constants.nullDate;
        public Address address = new Address();
        public string localeCode = Constants.nullDate;
        public List<string> shippingCompanyIDs = new List<string>();
        public List<string> hubShippingCompanyIDs = new List<string>();
        public List<string> yardShippingCompanyIDs = new List<string>();
        public string timezoneCode = "ET";
        public string initials = Constants.nullDate;
    }

    /// <summary>
    /// Per-platform app version strings kept as text, defaulting to nullDate.
    /// </summary>
    public class SystemSettings
    {
        public string _id = Constants.nullID;
        public string ezRouteAndroidVersion = Constants.nullDate;
        public string ezRouteIOSVersion = Constants.nullDate;
        public string evsaLioAndroidVersion = Constants.nullDate;
        public string evsaLioIOSVersion = Constants.nullDate;
        public string evsaLioToolsAndroidVersion = Constants.nullDate;
        public string evsaLioToolsIOSVersion = Constants.nullDate;
    }

    /// <summary>
    /// One changed field: its name with the old and new values boxed as object. skipWhereClause is
    /// not set by the constructor and starts false.
    /// </summary>
    public class UpdateFieldData
    {
        public UpdateFieldData(string fieldName, object oldValue, object newValue)
        {
            this.fieldName = fieldName;
            this.oldValue = oldValue;
            this.newValue = newValue;
        }
        public string fieldName;
        public object oldValue;
        public object newValue;
        public bool skipWhereClause;
    }

    /// <summary>
    /// Collects changed fields by comparing old and new values. Each Add overload drops pairs that
    /// are equal, so Fields holds only differences, in the order Add was called.
    /// </summary>
    public class UpdateFieldDatas
    {
        /// <summary>
        /// Generic so every overload can share it; value types such as bool and long are boxed into
        /// object.
        /// </summary>
        private void AddInternal<T>(string name, T oldObj, T newObj) => Fields.Add(new UpdateFieldData(name, oldObj, newObj));

        public void Add(string name, bool oldObj, bool newObj)
        {
            if (newObj != oldObj)
                AddInternal(name, oldObj, newObj);
        }

        public void Add(string name, long oldObj, long newObj)
        {
            if (newObj != oldObj)
                AddInternal(name, oldObj, newObj);
        }

        public void Add(string name, string oldObj, string newObj)
        {
            // string != compares by value and is case-sensitive; null against a non-null string
            // counts as a change.
            if (newObj != oldObj)
                AddInternal(name, oldObj, newObj);
        }

        /// <summary>
        /// Compares two lists and records the whole pair, never single items. A count difference is
        /// recorded at once. With equal counts and enforceOrder true, any index whose strings
        /// differ marks a change, so [a, b] against [b, a] is recorded. With enforceOrder false,
        /// each old string must be in the new list, so [a, b] against [b, a] is not recorded, while
        /// [ab] against [abc] is.
        /// </summary>
        public void Add(string name, List<string> oldList, List<string> newList, bool enforceOrder=false)
        {
            if (oldList.Count != newList.Count)
            {
                // The list references themselves are stored, so later edits to either list show up
                // in the recorded entry.
                AddInternal(name, oldList, newList);
                return;
            }
            bool hasChange = false;
            for (int i = 0; i < oldList.Count; ++i)
            {
                if (enforceOrder && (oldList[i] != newList[i]))
                {
                    hasChange = true;
                }
                else if ( (!enforceOrder) && (!newList.Contains(oldList[i])))
                {
                    hasChange = true;
                }
            }
            if (hasChange)
                AddInternal(name, oldList, newList);
        }

        /// <summary>
        /// Starts empty and grows only through AddInternal within this class.
        /// </summary>
        public List<UpdateFieldData> Fields = new List<UpdateFieldData>();
    }
    
}
