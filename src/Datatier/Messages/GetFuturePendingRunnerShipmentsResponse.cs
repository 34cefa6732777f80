/*
 * Reply listing shipment headers, empty rather than null by default.
 */
using System.Collections.Generic;
using EvsaLio.Datatier.Maindefs;

namespace EvsaLio.Datatier.Messages {
	public class GetFuturePendingRunnerShipmentsResponse : Response {
		public List<RunnerShipmentHeader> runnerShipmentHeaders = new List<RunnerShipmentHeader>();
	}
}
