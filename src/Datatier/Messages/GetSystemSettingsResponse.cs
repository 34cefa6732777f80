/*
 * Reply whose settings object is never null by default.
 */
using EvsaLio.Datatier.Maindefs;

namespace EvsaLio.Datatier.Messages {
	public class GetSystemSettingsResponse : Response {
		public SystemSettings systemSettings = new SystemSettings();
	}
}
