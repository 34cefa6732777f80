/*
 * Depart-site reply, holding only the inherited notifications list.
 */
namespace EvsaLio.Datatier.Messages {
	public class DepartSiteResponse : NotificationResponse {
	}
}
