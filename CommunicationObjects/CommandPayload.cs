using System;

namespace CommunicationObjects {
	public class CommandPayload {
		public Guid     PyxisID;
		public string   CommandStr;
		public object[] Payload;

		/// <summary>
		/// Internal, so outside code gets a payload only through CommObj.
		/// </summary>
		internal CommandPayload ( ) { }
	}
}
