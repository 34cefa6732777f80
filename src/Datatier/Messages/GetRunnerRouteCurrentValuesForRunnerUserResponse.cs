/*
 * Reply naming the user's current route, stop, site and driver action.
 */
namespace EvsaLio.Datatier.Messages {
	public class GetRunnerRouteCurrentValuesForRunnerUserResponse : Response {
		public string currentRunnerRoute_id;
		public string currentRunnerRouteStop_id;
		public string currentRunnerRouteName = "";
		public string currentRunnerRouteSiteName = "";
		public string currentRunnerStopDriverAction = "";
	}
}
