/*
 * Reply listing the stop's visits, empty by default.
 */
using System.Collections.Generic;
using EvsaLio.Datatier.Maindefs;

namespace EvsaLio.Datatier.Messages {
	public class GetRunnerShipmentStopVisitsResponse : Response {
		public List<RunnerShipmentStopVisit> runnerShipmentStopVisits = new List<RunnerShipmentStopVisit>();
	}
}
