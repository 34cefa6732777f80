/*
 * Defines the request and response message pairs for uploading visit and incident photos and for
 * upserting one or many stop visits. Each request constructor sets Command and ResponseType, so
 * constructing the object fixes both the server command it targets and the class that should hold
 * the reply. Photo requests derive from FormRequest and carry the image in a FormRequestFile
 * field. Upsert requests derive from Request and carry RunnerShipmentStopVisit models from
 * Maindefs. Fields marked JsonRequestIgnore hold client-side context kept beside the wire fields.
 */
using System.Collections.Generic;
using EvsaLio.Datatier.Maindefs;
using Newtonsoft.Json;

namespace EvsaLio.Datatier.Messages
{
    public class UploadRunnerShipmentStopVisitPhotoRequest : FormRequest
    {
        public string runnerShipmentStopVisit_id;
        /// <summary>
        /// Starts null and stays so until a caller attaches the photo file.
        /// </summary>
        public FormRequestFile runnerShipmentStopVisitData = null;
        /// <summary>
        /// This field and LocalVisitId are marked JsonRequestIgnore, which flags them apart from
        /// the fields sent with the command.
        /// </summary>
        [JsonRequestIgnore]
        public string RunnerRouteId = null;
        [JsonRequestIgnore]
        public string LocalVisitId = null;

        public UploadRunnerShipmentStopVisitPhotoRequest()
        {
            Command = EvsaLio.Datatier.Command.uploadRunnerShipmentStopVisitPhoto;
            ResponseType = typeof(UploadRunnerShipmentStopVisitPhotoResponse);
        }
    }

    public class UploadRunnerShipmentStopVisitPhotoResponse : Response
    {
        /// <summary>
        /// Identifier of the stored photo file that comes back in the reply.
        /// </summary>
        public string file_id;

        public UploadRunnerShipmentStopVisitPhotoResponse()
        {
        }
    }

    public class UploadRunnerShipmentIncidentPhotoRequest : FormRequest
    {
        public string runnerShipmentIncident_id;
        public FormRequestFile runnerShipmentIncidentData = null;
        /// <summary>
        /// Client-side context marked JsonRequestIgnore, like the route and visit IDs on the visit
        /// photo request.
        /// </summary>
        [JsonRequestIgnore]
        public string LocalIncidentID = null;

        public UploadRunnerShipmentIncidentPhotoRequest()
        {
            Command = EvsaLio.Datatier.Command.uploadRunnerShipmentIncidentPhoto;
            ResponseType = typeof(UploadRunnerShipmentIncidentPhotoResponse);
        }
    }

    public class UploadRunnerShipmentIncidentPhotoResponse : Response
    {
        public string file_id;

        public UploadRunnerShipmentIncidentPhotoResponse()
        {
        }
    }

    public class UpsertRunnerShipmentStopVisitRequest : Request
    {
        public string runnerShipment_id;   // Which RunnerShipment the visit should be added for
        public Maindefs.RunnerShipmentStopVisit runnerShipmentStopVisit;

        public UpsertRunnerShipmentStopVisitRequest()
        {
            Command = EvsaLio.Datatier.Command.upsertRunnerShipmentStopVisit;
            ResponseType = typeof(UpsertRunnerShipmentStopVisitResponse);
        }
    }

    public class UpsertRunnerShipmentStopVisitResponse : Messages.NotificationResponse
    {
        /// <summary>
        /// Both the shipment and the visit come back, so the caller can refresh its copy of each
        /// from one reply.
        /// </summary>
        public EvsaLio.Datatier.Maindefs.RunnerShipment runnerShipment;
        public EvsaLio.Datatier.Maindefs.RunnerShipmentStopVisit runnerShipmentStopVisit;

        public UpsertRunnerShipmentStopVisitResponse()
        {
        }
    }

    public class UpsertRunnerShipmentStopVisitsRequest : Request
    {
        /// <summary>
        /// Starts as an empty list, so a request built without visits serializes an empty array
        /// rather than null.
        /// </summary>
        public List<EvsaLio.Datatier.Maindefs.RunnerShipmentStopVisit> runnerShipmentStopVisits = new List<Maindefs.RunnerShipmentStopVisit>();

        public UpsertRunnerShipmentStopVisitsRequest()
        {
            Command = EvsaLio.Datatier.Command.upsertRunnerShipmentStopVisits;
            ResponseType = typeof(UpsertRunnerShipmentStopVisitsResponse);
        }
    }

    public class UpsertRunnerShipmentStopVisitsResponse : Messages.NotificationResponse
    {
        /// <summary>
        /// Count of visits the reply reports as upserted, next to an isRunning flag.
        /// </summary>
        public long successfulUpsertCount;
        public bool isRunning;

        public UpsertRunnerShipmentStopVisitsResponse()
        {
        }
    }
}
