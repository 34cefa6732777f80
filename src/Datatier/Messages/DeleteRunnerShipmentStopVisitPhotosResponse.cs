/*
 * Delete-photos reply: the updated shipment and any notifications raised by the change.
 */
using System.Collections.Generic;
using EvsaLio.Datatier.Maindefs;
using EvsaLio.Datatier.Notifications;

namespace EvsaLio.Datatier.Messages {
	public class DeleteRunnerShipmentStopVisitPhotosResponse : Response {
		public RunnerShipment runnerShipment;
		public List<Notification> notifications = new List<Notification>();
	}
}
