/*
 * Reply listing site references, empty by default.
 */
using System.Collections.Generic;
using EvsaLio.Datatier.Maindefs;

namespace EvsaLio.Datatier.Messages {
	public class GetSiteReferencesForShippingCompaniesResponse : Response {
		public List<SiteReference> siteReferences = new List<SiteReference>();
	}
}
