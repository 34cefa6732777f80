/*
 * Asks for pending shipment headers further along a route, from a starting stop, optionally
 * including those in transit.
 */
namespace EvsaLio.Datatier.Messages {
	public class GetFuturePendingRunnerShipmentsRequest : Request {

		public string action;
		public string runnerRoute_id;
		public string site_id;
		public string startingRunnerRouteStop_id;
		public bool includeInTransit;

		public GetFuturePendingRunnerShipmentsRequest() {
			Command = Command.getFuturePendingRunnerShipments;
			ResponseType = typeof(GetFuturePendingRunnerShipmentsResponse);
		}
	}
}
