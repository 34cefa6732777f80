/*
 * Asks the server to load the listed shipment stops from preloads.
 */
using System.Collections.Generic;

namespace EvsaLio.Datatier.Messages {
	public class LoadFromPreloadsRequest : Request {
		public List<string> runnerShipmentStop_ids = new List<string>();

		public LoadFromPreloadsRequest() {
			Command = Command.loadFromPreloads;
			ResponseType = typeof(LoadFromPreloadsResponse);
		}
	}
}
