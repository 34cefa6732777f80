/*
 * Reply with no fields beyond the base.
 */
namespace EvsaLio.Datatier.Messages {
	public class SubmitMobileErrorsResponse : Response {
	}
}
