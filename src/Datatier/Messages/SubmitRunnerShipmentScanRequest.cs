/*
 * Sends one shipment scan to the server.
 */
using EvsaLio.Datatier.Maindefs;

namespace EvsaLio.Datatier.Messages {
	public class SubmitRunnerShipmentScanRequest : Request {
		
		public RunnerShipmentScan runnerShipmentScan;

		public SubmitRunnerShipmentScanRequest() {
			Command = Command.submitRunnerShipmentScan;
			ResponseType = typeof(SubmitRunnerShipmentScanResponse);
		}

	}
}
