/*
 * Reply echoing the incident as the server stored it.
 */
using EvsaLio.Datatier.Maindefs;

namespace EvsaLio.Datatier.Messages {
	public class SubmitRunnerShipmentIncidentResponse : Response {
		public RunnerShipmentIncident runnerShipmentIncident;
	}
}
