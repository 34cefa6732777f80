/*
 * Asks for pending shipment headers at a site on a route, filtered by action.
 */
namespace EvsaLio.Datatier.Messages {
	public class GetPendingRunnerShipmentHeadersRequest : Request {

		public string action = "";
		public string site_id;
		public string runnerRoute_id;

		public GetPendingRunnerShipmentHeadersRequest() {
			Command = Command.getPendingRunnerShipmentHeaders;
			ResponseType = typeof(GetPendingRunnerShipmentHeadersResponse);
		}
	}
}
