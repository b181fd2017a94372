namespace CommunicationObjects {
	public class ClientIdentity {
		public string ClientName;
		public int    ClientInstanceNumber;

		public ClientIdentity ( string clientName, int clientInstanceNumber ) {
			this.ClientName           = clientName;
			this.ClientInstanceNumber = clientInstanceNumber;
		}

		public ClientIdentity ( ) { }

		/// <summary>
		/// A null name hashes as zero, so equal identities always give equal hashes: name hash plus
		/// instance number.
		/// </summary>
		public override int GetHashCode ( ) {
			if ( ClientName == null && ClientInstanceNumber == 0 ) return 0;
			return ( ClientName == null ? 0 : ClientName.GetHashCode ( ) ) + ClientInstanceNumber.GetHashCode ( );
		}

		/// <summary>
		/// Matches only another ClientIdentity with the same name and instance number.
		/// </summary>
		public override bool Equals ( object obj ) {
			var other = obj as ClientIdentity;
			if ( other == null ) return false;
			return ClientName == other.ClientName && ClientInstanceNumber == other.ClientInstanceNumber;
		}
	}
}
