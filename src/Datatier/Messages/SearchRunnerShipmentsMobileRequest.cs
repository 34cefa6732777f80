/*
 * Sends a parameters object to search shipments from the mobile app.
 */
using EvsaLio.Datatier.Maindefs;

namespace EvsaLio.Datatier.Messages {
	public class SearchRunnerShipmentsMobileRequest : Request {
		public RunnerShipmentSearchMobileParameters parameters;
		public SearchRunnerShipmentsMobileRequest() {
			Command = Command.searchRunnerShipmentsMobile;
			ResponseType = typeof(SearchRunnerShipmentsMobileResponse);
		}
	}
}
