/*
 * Reply listing incident reason references, empty by default.
 */
using System.Collections.Generic;
using EvsaLio.Datatier.Maindefs;

namespace EvsaLio.Datatier.Messages {
	public class GetRunnerIncidentReasonReferencesResponse : Response {
		public List<RunnerIncidentReasonReference> references = new List<RunnerIncidentReasonReference>();
	}
}
