using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace CommunicationObjects {
	public static class InstanceMethods {
		/// <summary>
		/// Zero-based start-time rank among same-named processes: the oldest is 0, and -1 means the
		/// process's start time is not listed.
		/// </summary>
		public static int GetProgramInstanceNumber ( string programName, int processId ) {
			Process[] processes      = Process.GetProcesses ( );
			var       processStarts  = new List <DateTime> ( );

			foreach ( var p in processes ) {
				try {
					if ( p.ProcessName == programName ) processStarts.Add ( p.StartTime );
				} catch ( InvalidOperationException ) { } // exited since it was listed
			}

			processStarts.Sort ( );
			return processStarts.IndexOf ( Process.GetProcessById ( processId ).StartTime );
		}
	}
}
