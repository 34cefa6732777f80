/*
 * Asks for system settings scoped to the listed shipping companies.
 */
using System.Collections.Generic;

namespace EvsaLio.Datatier.Messages {
	public class GetSystemSettingsRequest : Request {
		public List<string> shippingCompanyIDs = new List<string>();

		public GetSystemSettingsRequest() {
			Command = Command.getSystemSettings;
			ResponseType = typeof(GetSystemSettingsResponse);
		}
	}
}
