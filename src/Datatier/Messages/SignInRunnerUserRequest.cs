/*
 * Sign-in request carrying the user name, the password and the client's clock timestamp.
 */
namespace EvsaLio.Datatier.Messages {
	public class SignInRunnerUserRequest : Request {
		public long clientTimestamp;
		public string password = "";

		public SignInRunnerUserRequest() {
			Command = Command.signInRunnerUser;
			ResponseType = typeof(SignInRunnerUserResponse);
		}

		public string userName = "";
	}
}
