/*
 * Asks for site references of the listed shipping companies; the list starts empty.
 */
using System.Collections.Generic;

namespace EvsaLio.Datatier.Messages {
	public class GetSiteReferencesForShippingCompaniesRequest : Request {
		public List<string> shippingCompanyIDs = new List<string>();

		public GetSiteReferencesForShippingCompaniesRequest() { 
			Command = Command.getSiteReferencesForShippingCompanies; 
			ResponseType = typeof(GetSiteReferencesForShippingCompaniesResponse);
		}
	}
}
