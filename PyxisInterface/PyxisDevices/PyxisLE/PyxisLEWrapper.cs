using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Jalrobex;

namespace PyxisInterface.PyxisDevices.PyxisLE
{
    /// <summary>
    /// Serves one LE rotator, chosen by the serial number in the data's ConnectionData, through
    /// IPyxis. Positions are sky positions: the device position plus SkyPAOffset, wrapped into
    /// [0, 360).
    /// </summary>
    public class PyxisLEWrapper : IPyxis
    {
        #region Instance Variables

        private PyxisData myPyxisData;
        private Rotator myRotator;
        private List<Guid> connectedClients = new List<Guid>();

        #endregion

        #region Constructor

        public PyxisLEWrapper(PyxisData data)
        {
            myPyxisData = data;
            EventLogger.LoggingLevel = TraceLevel.Info;
        }

        #endregion

        #region public Properties

        public bool Connected
        {
            get { return myRotator != null; }
            set
            {
                // Disconnecting only drops the reference; nothing is sent to the device.
                if (!value)
                {
                    myRotator = null;
                    return;
                }
                // The first rotator whose serial equals ConnectionData exactly is used; if none
                // matches, myRotator stays null and Connected stays false.
                myRotator = new Rotators().RotatorList.FirstOrDefault(r => r.SerialNumber == myPyxisData.ConnectionData);
                if (myRotator == null)
                    throw new ApplicationException("No Pyxis LE with serial number " + myPyxisData.ConnectionData + " is attached.");
            }
        }

        public string Name
        {
            get { return myPyxisData.Name; }
        }

        public bool CanReverse
        {
            get { return true; }
        }

        public bool IsMoving
        {
            get { return Device.IsMoving; }
        }

        public bool IsHoming
        {
            get { return Device.IsHoming; }
        }

        public float Position
        {
            // Sky position is the device position plus SkyPAOffset, wrapped: device 350 with
            // offset 20 gives 370, reported as 10.
            get { return (float)ToSky(Device.Position); }
        }

        public bool Reverse
        {
            get { return Device.Reverse; }
            set { Device.Reverse = value; }
        }

        public float StepSize
        {
            get { return Device.StepSize; }
        }

        public float TargetPosition
        {
            get { return (float)ToSky(Device.TargetPosition); }
        }

        public double SkyPAOffset
        {
            get { return myPyxisData.SkyPAOffset; }
        }

        public bool HomeOnStart
        {
            get { return myPyxisData.HomeOnStart; }
        }

        public double ParkPosition
        {
            get { return myPyxisData.ParkPosition; }
        }

        public List<Guid> ConnectedClients
        {
            get { return connectedClients; }
        }

        #endregion

        #region publicMethods

        public void Halt()
        {
            Device.Halt();
        }

        public void Park()
        {
            Device.MoveTo(ParkPosition);
        }

        public void Home()
        {
            Device.Home();
        }

        public void PutToSleep()
        {
            Device.Sleep();
        }

        public void Wake()
        {
            Device.Wake();
        }

        /// <summary>
        /// Moves by a relative amount, strictly between -360 and 360 degrees.
        /// </summary>
        public void Move(float Position)
        {
            EventLogger.LogMessage("Move Requested to Position " + Position.ToString(), TraceLevel.Info);
            // Both bounds are exclusive, so 360 and -360 are rejected.
            if (Position <= -360 || Position >= 360)
                throw new ApplicationException("Move " + Position + " -359.99 through 359.99");
            // Relative to the device position, wrapped into [0, 360): device 350 and Move(20)
            // gives MoveTo(10).
            Device.MoveTo(Wrap(Device.Position + Position));
        }

        /// <summary>
        /// Moves to a sky position in [0, 360).
        /// </summary>
        public void MoveAbsolute(float Position)
        {
            EventLogger.LogMessage("MoveAbsolute Requested to Position " + Position.ToString(), TraceLevel.Info);
            if (Position < 0 || Position >= 360)
                throw new ApplicationException("MoveAbsolute " + Position + " 0 through 359.99");
            // Sky to device subtracts the offset: sky 10 with offset 20 gives -10, sent as 350.
            Device.MoveTo(Wrap(Position - SkyPAOffset));
        }

        public PyxisData SetupDialog()
        {
            using (SetupDialogForm F = new SetupDialogForm(this, myPyxisData))
            {
                F.ShowDialog();
                // The form's data is adopted whichever way the dialog closed.
                myPyxisData = F.myData;
                return myPyxisData;
            }
        }

        #endregion

        #region Private Helper Methods

        /// <summary>
        /// Every device member goes through here, so any call while disconnected throws
        /// ApplicationException.
        /// </summary>
        private Rotator Device
        {
            get
            {
                if (myRotator == null)
                    throw new ApplicationException("The device must be connected.");
                return myRotator;
            }
        }

        private double ToSky(double devicePosition)
        {
            return Wrap(devicePosition + SkyPAOffset);
        }

        private static double Wrap(double angle)
        {
            // C#'s % keeps the sign of the dividend: -10 % 360 is -10, hence the +360 giving 350;
            // 720 gives 0.
            angle %= 360;
            return angle < 0 ? angle + 360 : angle;
        }

        #endregion
    }
}
