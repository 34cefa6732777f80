/*
 * Groups the fixed values that records and UI state are tagged with: numeric codes for chat
 * message kinds and request priority, GUID-formatted identifiers for shipment kinds, shipment
 * statuses and user kinds, and lower-camel or upper-snake text codes for files, scans, stop visits
 * and worker actions. All members are const, so C# copies their values into each compiled caller,
 * and a changed value only reaches callers that are rebuilt. The classes share no state and need
 * no order of calls.
 */
namespace EvsaLio.Datatier.Maindefs
{
    /// <summary>
    /// Codes are long, starting at zero for unknown and rising by one per kind.
    /// </summary>
    public static class ChatMessageKind
    {
        public const long unknown = 0;
        public const long returnGeneral = 1;
        public const long returnRequest = 2;
        public const long returnResponse = 3;
    }

    public static class FileKind
    {
        public const string signature = "signature";
        public const string orderItemPhoto = "orderItemPhoto";
    }

    public static class FileType
    {
        public const string unknown = "";
        public const string png = "png";
        public const string jpeg = "jpeg";
        public const string tiff = "tiff";
        public const string pdf = "pdf";
    }

    /// <summary>
    /// The values are ordered with High largest and Low zero, so numeric comparison ranks them as
    /// their names read.
    /// </summary>
    public static class RequestPriority
    {
        public const int High = 200;
        public const int Medium = 100;
        public const int Low = 0;
    }

    /// <summary>
    /// Each member is a fixed GUID-formatted string; it matches only an identical string, so its
    /// text must not be edited.
    /// </summary>
    public static class RunnerShipmentKindID
    {
        public const string callTag = "c1fb6d3d-d36e-4c56-99fa-f2f277ed90a6";
        public const string returns = "750a6cd3-af4c-4b31-80fc-63203be3fc0d";
        public const string sales = "cecb5183-50f0-43e9-aa14-1f5f34b08663";
    }

    /// <summary>
    /// Upper-case snake-style codes; as strings, they match only on exact spelling and case.
    /// </summary>
    public static class RunnerShipmentScanStatus
    {
        public const string scanStatusGood = "SCAN_STATUS_GOOD";
        public const string scanStatusBeyondStop = "SCAN_STATUS_BEYOND_STOP";
        public const string scanStatusWrongRoute = "SCAN_STATUS_WRONG_ROUTE";
        public const string scanStatusUnknownTrackingNumber = "SCAN_STATUS_UNKNOWN_TRACKING_NUMBER";
        public const string scanStatusDuplicate = "SCAN_STATUS_DUPLICATE";
        public const string scanStatusFastForward = "SCAN_STATUS_FAST_FORWARD";
        public const string scanStatusError = "SCAN_STATUS_ERROR";
    }

    /// <summary>
    /// GUID-formatted identifiers, which match only when the text is identical.
    /// </summary>
    public static class RunnerShipmentStatusID
    {
        public const string readyToShip = "8191ead6-1a97-4210-94dd-c73a15ab59d1";
        public const string inTransit = "a736c28a-14c6-4582-9cfe-4582382a0171";
        public const string delivered = "cf3fc760-5f59-4783-a748-78cc357bbb16";
    }

    /// <summary>
    /// Lower-camel text codes, including a none value as an explicit choice.
    /// </summary>
    public static class RunnerShipmentStopVisitKind
    {
        public const string none = "none";
        public const string completion = "completion";
        public const string note = "note";
        public const string rerouted = "rerouted";
    }

    public static class RunnerStopDriverAction
    {
        public const string none = "none";
        public const string at = "at";
        public const string drivingTo = "drivingTo";
    }

    /// <summary>
    /// Like the driver actions, none is an explicit value alongside the two real actions.
    /// </summary>
    public static class RunnerStopHubWorkerAction
    {
        public const string none = "none";
        public const string load = "load";
        public const string unload = "unload";
    }

    public static class RunnerUserKindID
    {
        public const string driver = "33e709fb-2004-49ca-9b97-f2769f27dfe3";
        public const string hubWorker = "20f7bf42-7331-4d4d-abd4-334c017f2c0b";
    }
}
