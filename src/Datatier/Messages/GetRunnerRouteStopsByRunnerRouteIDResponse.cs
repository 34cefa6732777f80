/*
 * Reply listing the route's stops in the mobile stop form.
 */
using System.Collections.Generic;
using EvsaLio.Datatier.Maindefs;

namespace EvsaLio.Datatier.Messages {
	public class GetRunnerRouteStopsByRunnerRouteIDResponse : Response {
		public List<RunnerRouteStop_mobile> runnerRouteStops = new List<RunnerRouteStop_mobile>();
	}
}
