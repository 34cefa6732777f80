/*
 * Tells the server the driver is leaving a site on a given route.
 */
namespace EvsaLio.Datatier.Messages {
	public class DepartSiteRequest : Request {
		public string runnerRoute_id = "";
		public string site_id = "";

		public DepartSiteRequest() {
			Command = Command.departSite;
			ResponseType = typeof(DepartSiteResponse);
		}
	}
}
