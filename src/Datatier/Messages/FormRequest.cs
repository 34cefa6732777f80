/*
 * Subclass of Request with no fields or command of its own.
 */
namespace EvsaLio.Datatier.Messages {
	public class FormRequest : Request {
		public FormRequest() {
		}
	}
}
