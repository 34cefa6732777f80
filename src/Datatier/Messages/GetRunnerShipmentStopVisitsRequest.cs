/*
 * Asks for every visit recorded against one shipment stop.
 */
namespace EvsaLio.Datatier.Messages {
	public class GetRunnerShipmentStopVisitsRequest : Request {
		public string runnerShipmentStop_id;
		
		public GetRunnerShipmentStopVisitsRequest () {
			Command = Command.getRunnerShipmentStopVisits;
			ResponseType = typeof(GetRunnerShipmentStopVisitsResponse);
		}
	}
}
