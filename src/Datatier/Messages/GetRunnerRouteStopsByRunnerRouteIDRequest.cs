/*
 * Asks for the stops of one route, identified by runnerRoute_id.
 */
namespace EvsaLio.Datatier.Messages {
	public class GetRunnerRouteStopsByRunnerRouteIDRequest : Request {
		public string runnerRoute_id;

		public GetRunnerRouteStopsByRunnerRouteIDRequest() {
			Command = Command.getRunnerRouteStopsByRunnerRouteID;
			ResponseType = typeof(GetRunnerRouteStopsByRunnerRouteIDResponse);
		}
	}
}
