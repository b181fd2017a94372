using System;

namespace CommunicationObjects {
	/// <summary>
	/// Both IDs stay Guid.Empty when the parameterless constructor is used.
	/// </summary>
	public class ClientGuids {
		public Guid ClientId = Guid.Empty;
		public Guid PyxisId  = Guid.Empty;

		public ClientGuids ( Guid clientId, Guid pyxisId ) {
			this.ClientId = clientId;
			this.PyxisId  = pyxisId;
		}

		public ClientGuids ( ) { }
	}
}
