/*
 * Asks for route references belonging to the listed shipping companies; the list starts empty.
 */
using System.Collections.Generic;

namespace EvsaLio.Datatier.Messages {
	public class GetRunnerRouteReferencesByShippingCompanyIDsRequest : Request {
		public List<string> shippingCompanyIDs = new List<string>();

		public GetRunnerRouteReferencesByShippingCompanyIDsRequest() {
			Command = Command.getRunnerRouteReferencesByShippingCompanyIDs;
			ResponseType = typeof(GetRunnerRouteReferencesByShippingCompanyIDsResponse);
		}
	}
}
