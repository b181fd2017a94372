/*
 * A plain record of one Pyxis instance's settings, filled either through the full constructor or
 * by setting its public fields.
 */
namespace PyxisInterface {
	using System;

	public class PyxisData
    {
		public PyxisTypes PyxisType;
		public double SkyPAOffset = 0.0;
		public double ParkPosition = 0.0;
		public string Name = "Pyxis2";
		/// <summary>
		/// Stays empty until the wizard's OK assigns a new Guid.
		/// </summary>
		public Guid PyxisInstanceGuid = Guid.Empty;
		/// <summary>
		/// Holds the step size as text.
		/// </summary>
		public string StepTime = "Default";
		public string ConnectionData = "COM1";
		public bool HomeOnStart = true;
		
		public PyxisData() { }

		public PyxisData(PyxisTypes pyxisType, string name, Guid pyxisInstanceGuid, double skyPAOffset, string stepTime, string connectionData, bool homeOnStart, double parkPosition)
		{
			this.PyxisType = pyxisType;
			this.Name = name;
			this.PyxisInstanceGuid = pyxisInstanceGuid;
			this.SkyPAOffset = skyPAOffset;
			this.StepTime = stepTime;
			this.ConnectionData = connectionData;
			this.HomeOnStart = homeOnStart;
			this.ParkPosition = parkPosition;
		}
	}
}
