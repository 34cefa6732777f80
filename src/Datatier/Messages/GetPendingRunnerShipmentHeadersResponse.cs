/*
 * Reply listing pending headers, empty rather than null by default.
 */
using System.Collections.Generic;
using EvsaLio.Datatier.Maindefs;

namespace EvsaLio.Datatier.Messages {
	public class GetPendingRunnerShipmentHeadersResponse : Response {
		public List<RunnerShipmentHeader> runnerShipmentHeaders = new List<RunnerShipmentHeader>();
	}
}
