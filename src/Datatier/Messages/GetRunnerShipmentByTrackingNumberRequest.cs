/*
 * Looks up a single shipment by its tracking number.
 */
namespace EvsaLio.Datatier.Messages {
	public class GetRunnerShipmentByTrackingNumberRequest : Request {

		public string trackingNumber;

		public GetRunnerShipmentByTrackingNumberRequest() {
			Command = Command.getRunnerShipmentByTrackingNumber;
			ResponseType = typeof(GetRunnerShipmentByTrackingNumberResponse);
		}
	}
}
