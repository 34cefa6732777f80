/*
 * Sends queued app errors; the queue is serialized in dequeue order.
 */
using System.Collections.Generic;
using EvsaLio.Datatier.Maindefs;

namespace EvsaLio.Datatier.Messages {
	public class SubmitMobileErrorsRequest : Request {
		public Queue<MobileError> mobileErrors = new Queue<MobileError>();

		public SubmitMobileErrorsRequest() {
			Command = Command.submitMobileErrors;
			ResponseType = typeof(SubmitMobileErrorsResponse);
		}
	}
}
