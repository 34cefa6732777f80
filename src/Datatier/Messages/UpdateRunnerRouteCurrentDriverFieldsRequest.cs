/*
 * Sets a route's current driver, current stop and current driver action.
 */
namespace EvsaLio.Datatier.Messages {
	public class UpdateRunnerRouteCurrentDriverFieldsRequest : Request {
		
		public string runnerRoute_id;
		public string currentRunnerUser_id;
		public string currentRunnerStopDriverAction;
		public string currentRunnerRouteStop_id;

		public UpdateRunnerRouteCurrentDriverFieldsRequest() {
			Command = Command.updateRunnerRouteCurrentDriverFields;
			ResponseType = typeof(UpdateRunnerRouteCurrentDriverFieldsResponse);
		}
		
	}
}
