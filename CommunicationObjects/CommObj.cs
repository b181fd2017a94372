using System;

namespace CommunicationObjects {
	public class CommObj {
		public DateTime       TimeStamp;
		public Guid           DriverID;
		public uint           TransactionID;
		public CommandPayload Command;

		/// <summary>
		/// Command starts non-null, since CommandPayload is only constructible inside this library.
		/// </summary>
		public CommObj ( ) { Command = new CommandPayload ( ); }
	}
}
