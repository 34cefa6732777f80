/*
 * Reply holding the current visit, which may be null.
 */
using EvsaLio.Datatier.Maindefs;

namespace EvsaLio.Datatier.Messages {
	public class GetCurrentRunnerShipmentStopVisitForRunnerShipmentStopIDResponse : Response {
		public RunnerShipmentStopVisit runnerShipmentStopVisit;
	}
}
