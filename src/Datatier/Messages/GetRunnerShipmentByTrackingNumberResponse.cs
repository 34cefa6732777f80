/*
 * Reply holding the matching shipment, or null.
 */
using EvsaLio.Datatier.Maindefs;

namespace EvsaLio.Datatier.Messages {
	public class GetRunnerShipmentByTrackingNumberResponse : Response {
		public RunnerShipment runnerShipment;
	}
}
