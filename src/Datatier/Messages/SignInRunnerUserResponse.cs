/*
 * Sign-in reply carrying the session token, locale code and user details.
 */
using EvsaLio.Datatier.Maindefs;

namespace EvsaLio.Datatier.Messages {
	public class SignInRunnerUserResponse : Response {
		public string localeCode = "";
		public RunnerUser_client runnerUserClient;
		public string sessionToken = "";
	}
}
