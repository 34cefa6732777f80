/*
 * Takes no fields; the signed-in user is identified only by the inherited session token.
 */
namespace EvsaLio.Datatier.Messages {
	public class GetRunnerRouteCurrentValuesForRunnerUserRequest : Request {
		
		public GetRunnerRouteCurrentValuesForRunnerUserRequest() {
			Command = Command.getRunnerRouteCurrentValuesForRunnerUser; 
			ResponseType = typeof(GetRunnerRouteCurrentValuesForRunnerUserResponse);
		}

	}
}
