/*
 * Asks the server to delete photos, by file id, from one stop visit. The fields tagged
 * JsonRequestIgnore keep the route id, the local visit id and queued file names with this object.
 */
using System.Collections.Generic;
using EvsaLio.Datatier.Maindefs;
using Newtonsoft.Json;

namespace EvsaLio.Datatier.Messages {
	public class DeleteRunnerShipmentStopVisitPhotosRequest : Request {
		
		public string runnerShipmentStopVisit_id;
		
		public List<string> photoFile_ids = new List<string>();
		[JsonRequestIgnore]
		public string RunnerRouteId;
		[JsonRequestIgnore]
		public List<string> QueuedFileNamesToResolve = new List<string>();
		[JsonRequestIgnore]
		public string LocalVisitId;
		
		public DeleteRunnerShipmentStopVisitPhotosRequest(){
			Command = Command.deleteRunnerShipmentStopVisitPhotos;
			ResponseType = typeof(DeleteRunnerShipmentStopVisitPhotosResponse);
		}
	}
}
