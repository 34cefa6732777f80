/*
 * Reply listing route map references, empty by default.
 */
using System.Collections.Generic;
using EvsaLio.Datatier.Maindefs;

namespace EvsaLio.Datatier.Messages {
	public class GetRunnerRouteMapReferencesResponse : Response {
		public List<RunnerRouteMapReference> references = new List<RunnerRouteMapReference>();
	}
}
