/*
 * Reply base for commands whose result is a list of server notifications.
 */
using System.Collections.Generic;
using EvsaLio.Datatier.Notifications;

namespace EvsaLio.Datatier.Messages {
	public class NotificationResponse : Response {
		public List<Notification> notifications = new List<Notification>();
	}
}
