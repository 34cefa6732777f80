/*
 * Reply naming the shipments that transferred successfully, plus any notifications raised.
 */
using System.Collections.Generic;
using EvsaLio.Datatier.Maindefs;
using EvsaLio.Datatier.Notifications;

namespace EvsaLio.Datatier.Messages {
	public class PerformEZTransferItemResponse : Response {
		public List<string> successfullyTransferredRunnerShipment_ids = new List<string>();
		public List<Notification> notifications = new List<Notification>();
	}
}
