/*
 * Asks for the visit that is current for one shipment stop, and pairs the request with the reply
 * type below.
 */
using EvsaLio.Datatier.Maindefs;

namespace EvsaLio.Datatier.Messages {
	public class GetCurrentRunnerShipmentStopVisitForRunnerShipmentStopIDRequest : Request {

		public string runnerShipmentStop_id;

		public GetCurrentRunnerShipmentStopVisitForRunnerShipmentStopIDRequest() {
			Command = Command.getCurrentRunnerShipmentStopVisitForRunnerShipmentStopID;
			ResponseType = typeof(GetCurrentRunnerShipmentStopVisitForRunnerShipmentStopIDResponse);
		}

	}
}
