using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Text;

namespace CommunicationObjects {
	/// <summary>
	/// The text form is XML wrapped in Base64 so it travels as plain ASCII; the file form is raw
	/// XML.
	/// </summary>
	public static class Serializer {
		/// <summary>
		///   Serializes an object.
		/// </summary>
		/// <typeparam name="T"> Generic Type </typeparam>
		/// <param name="serializableObject"> Object to serialize. </param>
		/// <returns> The serialized object as a string. </returns>
		public static string SerializeObject<T> ( this T serializableObject ) {
			// Uses the runtime type rather than T, so derived objects keep their own fields; a
			// null object throws here.
			var serializer = new XmlSerializer ( serializableObject.GetType ( ) );

			using ( var writer = new StringWriter ( ) ) {
				serializer.Serialize ( writer, serializableObject );
				return Base64Encode ( writer.ToString ( ) );
			}
		}

		public static void SerializeObject <T> ( T serializableObject, string filePathAndName ) {
			// A null object writes no file and returns quietly.
			if ( serializableObject == null )
				return;

			try {
				var xmlDocument = new XmlDocument ( );
				var serializer  = new XmlSerializer ( serializableObject.GetType ( ) );
				var fileInfo    = new FileInfo ( filePathAndName );
				// Creates missing folders so Save does not fail on a new path.
				fileInfo.Directory.Create ( );

				using ( var stream = new MemoryStream ( ) ) {
					serializer.Serialize ( stream, serializableObject );
					// Rewind so the document loads from the start of what was just written.
					stream.Position = 0;
					xmlDocument.Load ( stream );
					xmlDocument.Save ( filePathAndName );
					stream.Close ( );
				}
			}
			catch {
				throw;
			}
		}

		/// <summary>
		///   Deserializes an xml string
		/// </summary>
		/// <typeparam name="T"> Type expected - must agree with string </typeparam>
		/// <param name="serializedObject"> Serialized xml </param>
		/// <returns> De-serialized object </returns>
		public static T DeSerializeObject <T> ( string serializedObject ) {
			T obj = default ( T );

			// Null or empty input yields default(T) rather than an exception.
			if ( String.IsNullOrEmpty ( serializedObject ) ) {
				return obj;
			}

			try {
				var serializer = new XmlSerializer ( typeof ( T ) );

				// Input must be Base64 of UTF-8 XML, as the string SerializeObject produces.
				using ( TextReader reader = new StringReader ( Base64Decode ( serializedObject ) ) ) {
					obj = ( T )serializer.Deserialize ( reader );
				}
			}
			catch {
				throw;
			}

			return obj;
		}

		/// <summary>
		///   Deserializes an xml string
		/// </summary>
		/// <typeparam name="T"> Type expected - must agree with string </typeparam>
		/// <param name="fileName"> File containing Serialized xml </param>
		/// <returns> De-serialized object </returns>
		public static T DeSerializeObjectFromFile <T> ( string fileName ) {
			T obj = default ( T );

			if ( string.IsNullOrEmpty ( fileName ) ) {
				return obj;
			}

			try {
				// A null resolver stops external DTDs and entities from being fetched during the
				// load.
				var xmlDoc    = new XmlDocument ( ) { XmlResolver = null };
				xmlDoc.Load ( fileName );

				using ( var read = new StringReader ( xmlDoc.OuterXml ) ) {
					var                    serializer = new XmlSerializer( typeof( T ) );
					XmlReader              reader     = new XmlTextReader( read ) { XmlResolver = null };
					obj = ( T )serializer.Deserialize ( reader );
					reader.Close ( );
					read.Close ( );
				}
			}
			catch {
				throw;
			}

			return obj;
		}

		public static string Base64Encode ( string plainText ) {
			var plainTextBytes = Encoding.UTF8.GetBytes( plainText );
			return Convert.ToBase64String ( plainTextBytes );
		}

		public static string Base64Decode ( string base64EncodedData ) {
			var base64EncodedBytes = Convert.FromBase64String( base64EncodedData );
			return Encoding.UTF8.GetString( base64EncodedBytes );
		}
	}
}
