/*
 * Asks for all route references; takes no fields.
 */
namespace EvsaLio.Datatier.Messages {
	public class GetRunnerRouteReferencesRequest : Request {
		public GetRunnerRouteReferencesRequest() {
			Command = Command.getRunnerRouteReferences;
			ResponseType = typeof(GetRunnerRouteReferencesResponse);
		}
	}
}
