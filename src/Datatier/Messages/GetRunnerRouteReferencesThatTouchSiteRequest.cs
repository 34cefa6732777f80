/*
 * Asks for references to every route that passes through one site.
 */
namespace EvsaLio.Datatier.Messages {
	public class GetRunnerRouteReferencesThatTouchSiteRequest : Request {

		public string site_id;

		public GetRunnerRouteReferencesThatTouchSiteRequest() {
			Command = Command.getRunnerRouteReferencesThatTouchSite;
			ResponseType = typeof(GetRunnerRouteReferencesThatTouchSiteResponse);
		}

	}
}
