/*
 * Uploads a batch of position points for a route; runnerRoute_id defaults to nullID unless the
 * caller sets one.
 */
using System.Collections.Generic;
using EvsaLio.Datatier.Maindefs;

namespace EvsaLio.Datatier.Messages {
	public class SubmitRunnerTrackPointsRequest : Request {

		public string runnerRoute_id = Constants.nullID;
		public List<RunnerTrackPoint> runnerTrackPoints = new List<RunnerTrackPoint>();

		public SubmitRunnerTrackPointsRequest() {
			Command = Command.submitRunnerTrackPoints;
			ResponseType = typeof(SubmitRunnerTrackPointsResponse);
		}
	}
}
