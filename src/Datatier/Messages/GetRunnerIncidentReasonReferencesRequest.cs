/*
 * Asks for the list of incident reason references; takes no fields.
 */
namespace EvsaLio.Datatier.Messages {
	public class GetRunnerIncidentReasonReferencesRequest : Request {
		public GetRunnerIncidentReasonReferencesRequest() {
			Command = Command.getRunnerIncidentReasonReferences;
			ResponseType = typeof(GetRunnerIncidentReasonReferencesResponse);
		}
	}
}
