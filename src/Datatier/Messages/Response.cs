/*
 * Fields shared by every reply: code, message, ok (true by default) and responseID, plus a link to
 * the Request and queue and network-error flags.
 */
using EvsaLio.Datatier.Maindefs;
using Newtonsoft.Json;

namespace EvsaLio.Datatier.Messages {
	public class Response {

		[JsonRequestIgnore]
		public Request Request;

		public ushort code;

		[JsonRequestIgnore]
		public bool IsQueued;

		[JsonRequestIgnore]
		public bool IsNetworkError;
		
		public string message = "";
		public bool ok = true;
		public string responseID = "";
	}
}
