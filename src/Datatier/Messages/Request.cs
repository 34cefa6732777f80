/*
 * Base of every outgoing message. Each instance gets a fresh GUID requestID, and subclasses set
 * Command, whose setter also writes the enum's name into the command string.
 */
using System;
using EvsaLio.Datatier.Maindefs;
using Newtonsoft.Json;

namespace EvsaLio.Datatier.Messages {
	
	public class Request {
		public string requestID;
		public string command;
		private Command _command;
		[JsonRequestIgnore]
		public Type ResponseType;

		[JsonRequestIgnore]
		public bool IsQueued;

		[JsonRequestIgnore]
		public long QueuedTimestamp;

		public Command Command {
			get { return _command; }
			protected set {
				_command = value;
				command = Enum.GetName(typeof(Command), value);
			}
		}

		public string sessionToken = "";

		protected Request() {
			requestID = Guid.NewGuid().ToString();
		}
	}
	
}
