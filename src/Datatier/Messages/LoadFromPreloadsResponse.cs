/*
 * Reply with no fields beyond the base.
 */
using EvsaLio.Datatier.Maindefs;

namespace EvsaLio.Datatier.Messages {
	public class LoadFromPreloadsResponse : Response {
	}
}
