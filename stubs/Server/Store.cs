// Stand-in for the app's backend server: the in-memory store, loaded from seed.json at every start.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EvsaLio.Datatier.Maindefs;
using Newtonsoft.Json;

namespace EvsaLio.Server
{
    public class StoredUser : RunnerUser_client
    {
        public string password;
    }

    /// <summary>
    /// A shipment with the product fields that its headers carry.
    /// </summary>
    public class StoredShipment : RunnerShipment
    {
        public string productClassName = Constants.nullDate;
        public bool productIsLarge;
    }

    public class Store
    {
        public SystemSettings systemSettings = new SystemSettings();
        public List<SiteReference> sites = new List<SiteReference>();
        public List<RunnerRouteMapReference> routeMaps = new List<RunnerRouteMapReference>();
        public List<RunnerRoute> routes = new List<RunnerRoute>();
        public List<StoredUser> users = new List<StoredUser>();
        public List<RunnerIncidentReasonReference> incidentReasons = new List<RunnerIncidentReasonReference>();
        public List<StoredShipment> shipments = new List<StoredShipment>();

        [JsonIgnore] public readonly Dictionary<string, StoredUser> Sessions = new Dictionary<string, StoredUser>();
        [JsonIgnore] public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        [JsonIgnore] public readonly List<RunnerShipmentScan> Scans = new List<RunnerShipmentScan>();
        [JsonIgnore] public readonly List<RunnerShipmentIncident> Incidents = new List<RunnerShipmentIncident>();
        [JsonIgnore] public readonly List<RunnerTrackPoint> TrackPoints = new List<RunnerTrackPoint>();
        [JsonIgnore] public readonly List<MobileError> MobileErrors = new List<MobileError>();
        [JsonIgnore] public readonly List<string> Commands = new List<string>();

        public static Store Load(string path) => JsonConvert.DeserializeObject<Store>(System.IO.File.ReadAllText(path));

        public StoredShipment Shipment(string trackingNumber) => shipments.Find(s => s.trackingNumber == trackingNumber);

        public RunnerShipmentStopVisit Visit(string visitId) => shipments.SelectMany(s => s.visits).FirstOrDefault(v => v._id == visitId);
    }
}
