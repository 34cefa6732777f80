/*
 * Reply listing matching route references, empty by default.
 */
using System.Collections.Generic;
using EvsaLio.Datatier.Maindefs;

namespace EvsaLio.Datatier.Messages {
	public class GetRunnerRouteReferencesByShippingCompanyIDsResponse : Response {
		public List<RunnerRouteReference> references = new List<RunnerRouteReference>();
	}
}
