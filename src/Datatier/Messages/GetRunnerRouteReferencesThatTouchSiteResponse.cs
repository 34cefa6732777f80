/*
 * Reply listing the routes that touch the site.
 */
using System.Collections.Generic;
using EvsaLio.Datatier.Maindefs;

namespace EvsaLio.Datatier.Messages {
	public class GetRunnerRouteReferencesThatTouchSiteResponse : Response {
		public List<RunnerRouteReference> references = new List<RunnerRouteReference>();
	}
}
