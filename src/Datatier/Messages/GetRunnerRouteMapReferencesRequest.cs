/*
 * Asks for all route map references; takes no fields.
 */
namespace EvsaLio.Datatier.Messages {
	public class GetRunnerRouteMapReferencesRequest : Request {
		public GetRunnerRouteMapReferencesRequest() {
			Command = Command.getRunnerRouteMapReferences;
			ResponseType = typeof(GetRunnerRouteMapReferencesResponse);
		}
	}
}
