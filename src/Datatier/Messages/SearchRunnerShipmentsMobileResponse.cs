/*
 * Reply listing matching headers; this list has no default and may be null.
 */
using System.Collections.Generic;
using EvsaLio.Datatier.Maindefs;

namespace EvsaLio.Datatier.Messages {
	public class SearchRunnerShipmentsMobileResponse : Response {
		public List<RunnerShipmentHeader> runnerShipmentHeaders;
	}
}
