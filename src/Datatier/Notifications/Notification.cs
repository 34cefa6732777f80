/*
 * Server push messages: a base carrying the command name, and a change message carrying the
 * changed entity as raw JSON with its updated fields.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace EvsaLio.Datatier.Notifications {
	
	public class Notification {
		public string command = "";
	}
	
	public class ChangeNotification : Notification {
		public string exceptSessionToken = "";
		public string kind = "";
		public Newtonsoft.Json.Linq.JObject entity;
		public List<Maindefs.UpdateFieldData> fields = new List<Maindefs.UpdateFieldData>();
	}
	
}
