/*
 * Uploads a batch of position points for a route; runnerRoute_id defaults to a fixed all-nines id
 * unless the caller sets one.
 */
using System.Collections.Generic;
using EvsaLio.Datatier.Maindefs;

namespace EvsaLio.Datatier.Messages {
	public class SubmitRunnerTrackPointsRequest : Request {

		public string runnerRoute_id = "99999999-9999-9999-9999-999999999999";
		public List<RunnerTrackPoint> runnerTrackPoints = new List<RunnerTrackPoint>();

		public SubmitRunnerTrackPointsRequest() {
			Command = Command.submitRunnerTrackPoints;
			ResponseType = typeof(SubmitRunnerTrackPointsResponse);
		}
	}
}
