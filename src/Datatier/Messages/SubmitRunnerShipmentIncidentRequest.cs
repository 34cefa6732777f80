/*
 * Sends one shipment incident report to the server.
 */
using EvsaLio.Datatier.Maindefs;

namespace EvsaLio.Datatier.Messages {
	public class SubmitRunnerShipmentIncidentRequest : Request {
		
		public RunnerShipmentIncident runnerShipmentIncident;

		public SubmitRunnerShipmentIncidentRequest() {
			Command = Command.submitRunnerShipmentIncident;
			ResponseType = typeof(SubmitRunnerShipmentIncidentResponse);
		}
		
	}
}
