/*
 * Sends a batch of transfer items, under the performEZTransfer command.
 */
using System.Collections.Generic;
using EvsaLio.Datatier.Maindefs;

namespace EvsaLio.Datatier.Messages {
	public class PerformEZTransferItemRequest : Request {
		public List<PerformEZTransferItem> performEZTransferItems = new List<PerformEZTransferItem>();

		public PerformEZTransferItemRequest() {
			Command = Command.performEZTransfer;
			ResponseType = typeof(PerformEZTransferItemResponse);
		}
	}
}
