/*
 * Drives a two- or three-inch rotator over a serial port with short text commands, and presents
 * moves, homing, sleep, direction and step-time settings through IPyxis. Connect must come first:
 * it opens the port, waits for the line to go quiet, probes or wakes the device, then reads the
 * firmware version, which decides high resolution, device type and halt support, before reading
 * direction and position. goToPA and Home start the device moving and hand the serial stream to
 * MotionMonitor on a new thread, which counts echoed characters as steps, handles halts, rereads
 * the position and clears isMoving and isHoming. Callers see device positions plus SkyPAOffset
 * wrapped into 0–360, while goToPA and the stored positions use raw device positions. Events go
 * out asynchronously through TriggerAnEvent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.IO.Ports;
using System.Diagnostics;
using Jalrobex;

namespace PyxisInterface.PyxisDevices.Pyxis2and3
{
    /// <summary>
    /// Holds all state for one device connection. The fields are shared between the calling thread
    /// and the MotionMonitor thread, and only isMoving and isHoming are marked volatile.
    /// </summary>
    public class Pyxis2and3 : IPyxis
    {
        #region Constants

        /// <summary>
        /// Direction codes for mGuessDirection. The moving branch of the CurrentAdjustedPA getter
        /// adds the degrees moved for CCW and subtracts them for CW.
        /// </summary>
        public const int CCW = 1;
        public const int CW = 0;

        /// <summary>
        /// Sleep is set when the device answers a probe or the sleep command with "S". Connected is
        /// set after a "!" reply, or by getDirectionFlag on a "1".
        /// </summary>
        public enum DeviceStates { Disconnected, Connected, Sleep };
        /// <summary>
        /// Chosen by determineDeviceType from the firmware version: below 3 gives TwoInch, anything
        /// else ThreeInch. Before Connect the field holds the enum default, TwoInch.
        /// </summary>
        public enum DeviceTypes { TwoInch, ThreeInch };

        //These are designed for possible future use with a stepper driver that 
        //allows for multiple modes. 
        public enum SteppingModes { HalfStep, FullStep };

        #endregion

        #region Instance Variables

        /// <summary>
        /// Starts Disconnected. It changes in checkDeviceState, wakeDevice, PutToSleep,
        /// getDirectionFlag, Disconnect, and in refreshDevicePosition when a read times out.
        /// </summary>
        private DeviceStates currentDeviceState;
        private DeviceTypes currentDeviceType;
        /// <summary>
        /// Holds the raw reply line to CVxxxx, or "V.old" when the reply had no dot or never came.
        /// checkIfCanHalt and determineDeviceType parse it again, so getFirmwareVersion must run
        /// before them.
        /// </summary>
        private string firmwareVersion = "";
        /// <summary>
        /// Taken by MotionMonitor for the whole time it watches a move or home.
        /// </summary>
        private Object ComLock = new Object();
        /// <summary>
        /// While true, the StepTime getter returns the per-type default (8 for two-inch, 3 for
        /// three-inch) and ignores steptime. It is set only in the constructor.
        /// </summary>
        private bool isDefault = true;
        private string savedserialportname = "COM1";
        private bool homeonstart = true;
        /// <summary>
        /// Returned as-is by ConnectedClients, so callers add and remove entries on this same list.
        /// </summary>
        private List<Guid> connectedClients = new List<Guid>();

        #endregion

        #region Events

        /// <summary>
        /// Each of these is raised through TriggerAnEvent. Handlers therefore run on thread-pool
        /// threads, possibly at the same time, and never on the thread that caused the event.
        /// </summary>
        public event EventHandler ConnectionEstablished;
        public event EventHandler ConnectionTerminated;
        public event EventHandler MotionStarted;
        public event EventHandler MotionCompleted;
        public event EventHandler MotionHalted;
        public event EventHandler ErrorOccurred;
        public event EventHandler DataUpdated;

        #endregion

        #region public Properties

        /// <summary>
        /// Step time is in hundredths of a second. Its value also feeds SlewRate.
        /// </summary>
        public int StepTime
        {
            get
            {
                // The setter stores into steptime but does not touch isDefault, so a stored value
                // shows here only once isDefault is false.
                if (isDefault)
                {
                    if (DeviceType == DeviceTypes.TwoInch)
                        return 8;
                    else
                        return 3;
                }
                else
                    return steptime;
            }
            set
            {
                // DataUpdated fires only when the value actually changes, so assigning the same
                // number twice raises one event. The same pattern holds for the other settings
                // properties below.
                if (value != steptime)
                {
                    steptime = value;
                    TriggerAnEvent(DataUpdated, "Data has been updated");
                }
            }
        }

        /// <summary>
        /// Added to the raw device position for every position callers see, and subtracted in the
        /// CurrentAdjustedPA setter before goToPA. For example, with an offset of 20, device
        /// position 0 reads as 20.
        /// </summary>
        public double SkyPAOffset
        {
            get { return skypaoffset; }
            set
            {
                if (value != skypaoffset)
                {
                    skypaoffset = value;
                    TriggerAnEvent(DataUpdated, "Data has been updated");
                }
            }
        }

        /// <summary>
        /// openSerialPort uses this name when it creates the port and when it reopens a closed one.
        /// A change made while the port is open takes effect only on the next open.
        /// </summary>
        public string SavedSerialPortName
        {
            get { return savedserialportname; }
            set
            {
                if (value != savedserialportname)
                {
                    savedserialportname = value;
                    TriggerAnEvent(DataUpdated, "Data has been updated");
                }
            }
        }

        /// <summary>
        /// Park passes this straight to goToPA, so it is a raw device position with no SkyPAOffset
        /// applied, and it must be in 0 up to but not including 360.
        /// </summary>
        public double ParkPosition
        {
            get { return parkposition; }
            set
            {
                if (value != parkposition)
                {
                    parkposition = value;
                    TriggerAnEvent(DataUpdated, "Data has been updated");
                }
            }
        }

        /// <summary>
        /// Only records the setting. SetHomeOnStart is what sends it to the device.
        /// </summary>
        public bool HomeOnStart
        {
            get { return homeonstart; }
            set
            {
                if (value != homeonstart)
                {
                    homeonstart = value;
                    TriggerAnEvent(DataUpdated, "Data has been updated");
                }
            }
        }

        public List<Guid> ConnectedClients
        {
            get { return connectedClients; }
        }

        /// <summary>
        /// The getter reads the cached state and does not contact the device.
        /// </summary>
        public bool Connected
        {
            get
            {
                if (CurrentDeviceState == DeviceStates.Connected)
                {
                    return true;
                }
                else
                    return false;
            }
            set
            {
                // Connecting an already connected device does nothing. Connect itself disconnects
                // and rethrows on failure, and an UnauthorizedAccessException from opening the
                // port is rethrown here as a general Exception with a readable message.
                if (value)
                {
                    try
                    {
                        if (Connected)
                            return;

                        Connect();
                    }
                    catch (UnauthorizedAccessException)
                    {
                        throw new Exception("The selected COM Port is already open or inaccessable. Verify that another program is not currently using it.");
                    }
                }
                else
                {
                    // Disconnect runs even if already disconnected, so ConnectionTerminated is
                    // raised again.
                    Disconnect();
                }
            }
        }

        /// <summary>
        /// Comes from myPyxisData, which SetupDialog can replace.
        /// </summary>
        public string Name
        {
            get
            {
                return myPyxisData.Name;
            }
        }

        /// <summary>
        /// Reverse can be set for both device types, so this is true unconditionally.
        /// </summary>
        public bool CanReverse
        {
            get { return true; }
        }

        /// <summary>
        /// Only raises the HaltNOW flag. The stop itself happens on the MotionMonitor thread, and
        /// goToPA and Home clear the flag, so a halt asked for while nothing is moving has no
        /// effect.
        /// </summary>
        public void Halt()
        {
            HaltMove();
        }

        /// <summary>
        /// A relative move in caller (offset-adjusted) degrees. It adds Position to
        /// CurrentAdjustedPA and wraps the sum once, and the CurrentAdjustedPA setter then
        /// subtracts the offset and calls goToPA.
        /// </summary>
        public void Move(float Position)
        {
            try
            {

                EventLogger.LogMessage("Move Requested to Position " + Position.ToString(), TraceLevel.Info);

                // Both ends are excluded, so a full turn in either direction is refused.
                if (Position <= -360 || Position >= 360)
                    throw new Exception("Move " + Position + "" + "-359.99 through 359.99");

                // A low-resolution device moves only in whole degrees, so a request that truncates
                // to 0, such as 0.7, is ignored. High resolution ignores only an exact 0.
                if (!IsHighRes)
                {
                    if ((int)Position == 0 || (int)Position == 360)
                        return;
                }
                else if (Position == 0 || Position == 360)
                    return;

                // Example: CurrentAdjustedPA 350 plus 20 gives 370, which wraps to 10.
                // CurrentAdjustedPA 10 minus 30 gives -20, which becomes 340.
                double newPos = CurrentAdjustedPA + (Position);
                if (newPos >= 360)
                    newPos -= 360;
                else if (newPos < 0)
                    newPos = 360 + newPos;

                // Assigning this starts the move. Errors from goToPA, such as already moving or
                // not connected, are logged and rethrown.
                CurrentAdjustedPA = newPos;

            }
            catch (Exception ex)
            {
                EventLogger.LogMessage(ex);
                throw;
            }
        }

        /// <summary>
        /// Moves to an absolute caller (offset-adjusted) angle. High resolution accepts fractions
        /// from 0 up to but not including 360, while low resolution truncates to whole degrees.
        /// </summary>
        public void MoveAbsolute(float Position)
        {
            //if pyxis is not High Res then values that will be sent should be
            //cast as integers.
            //If the SkyOffset is non zero then add the offset to arrive 
            //at the device position
            try
            {
                EventLogger.LogMessage("MoveAbsolute Requested to Position " + Position.ToString(), TraceLevel.Info);

                if (IsHighRes)
                {
                    if (Position < 0 || Position >= 360)
                        throw new Exception("MoveAbsolute " + Position + "" + "0 through 359.99");
                    else
                        CurrentAdjustedPA = Position;
                }
                else
                {
                    if (Position < 0 || Position >= 360)
                    {
                        // Three out-of-range values act as command codes on a low-resolution
                        // device. -12345 throws an ApplicationException whose message names the
                        // device type, and -12346 and -12347 step one count in the positive and
                        // negative sense. Any other out-of-range value throws.
                        if (Position == -12345)
                        {
                            //12345 is used to request the device type.
                            if (DeviceType == DeviceTypes.ThreeInch)
                                throw new ApplicationException("Jalrobex Pyxis3 - MoveAbsolute");
                            else
                                throw new ApplicationException("Jalrobex Pyxis2 - MoveAbsolute");
                        }
                        else if (Position == -12346)
                        {
                            Derotate1Step(true);
                        }
                        else if (Position == -12347)
                        {
                            Derotate1Step(false);
                        }
                        else
                            throw new Exception("MoveAbsolute" + Position + "" + "0 through 359.99");
                    }
                    else
                    {
                        // The comparison is with the truncated value, so for example 45.9 becomes
                        // 45, and no move is sent if CurrentAdjustedPA is already 45.
                        if (CurrentAdjustedPA != (int)Position)
                            CurrentAdjustedPA = (int)Position;
                    }
                }
            }
            catch (Exception ex)
            {
                EventLogger.LogMessage(ex);
                throw;
            }
        }

        /// <summary>
        /// Returns the offset-adjusted position. During a move this is the step-count estimate from
        /// CurrentAdjustedPA, not a value read back from the device.
        /// </summary>
        public float Position
        {
            //this is just for compatibility w/ Ascom Driver specification
            //this value should be in either 1/15ths of a degree or 1 degree allowance
            get
            {
                try
                {
                    EventLogger.LogMessage("CurrentAdjustedPA = " + CurrentAdjustedPA.ToString() + " " + ((float)CurrentAdjustedPA).ToString(), TraceLevel.Verbose);
                    return (float)CurrentAdjustedPA;
                }
                catch (Exception ex)
                {
                    EventLogger.LogMessage(ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Shows the settings form modally. Whatever result it closes with, the form's myData
        /// replaces myPyxisData and is returned.
        /// </summary>
        public PyxisData SetupDialog()
        {
            try
            {
                using (SetupDialogForm F = new SetupDialogForm(this, myPyxisData))
                {
                    F.Visible = false;

                    DialogResult D = F.ShowDialog();

                    if (D == DialogResult.Retry)
                    {
                        MessageBox.Show("");
                    }

                    myPyxisData = F.myData;
                    return myPyxisData;
                }
            }
            catch (Exception ex)
            {
                EventLogger.LogMessage(ex);
                throw;
            }

        }

        /// <summary>
        /// Degrees per command unit. With high resolution this is 360/5280 ≈ 0.068 for two-inch and
        /// 360/46080 = 0.0078125 for three-inch. Otherwise it is one whole degree.
        /// </summary>
        public float StepSize
        {
            get
            {
                if (IsHighRes)
                {
                    return 360f / Resolution;
                }
                else
                    return 1;
            }
        }

        /// <summary>
        /// The target of the last accepted goToPA, plus SkyPAOffset, wrapped into 0–360.
        /// </summary>
        public float TargetPosition
        {
            get
            {
                try
                {
                    return (float)AdjustedTargetPosition;
                }
                catch (Exception ex)
                {
                    EventLogger.LogMessage(ex);
                    throw;
                }
            }
        }

        #endregion

        #region Private Variables

        private int steptime;        //in unites of .01 seconds

        private double skypaoffset;     //the jalrobex guys want this here, since
                                        //the pyxis has no way of storing it
                                        //all internal calculations occur with
                                        //this included. It should be subtracted
                                        //from any command sent to the pyxis.

        double parkposition;

        /// <summary>
        /// Settings passed to the constructor. They supply Name and the initial property values,
        /// and SetupDialog can replace them.
        /// </summary>
        PyxisData myPyxisData;
        #endregion

        #region Constructor

        /// <summary>
        /// Copies the stored settings into properties. No serial traffic happens until Connect.
        /// </summary>
        public Pyxis2and3(PyxisData data)
        {
            myPyxisData = data;

            currentDeviceState = DeviceStates.Disconnected;

            // Any text other than "Default" is parsed as a step time. If parsing fails, DeviceType
            // is still the enum default TwoInch at this point, so the fallback chosen is 8.
            if (data.StepTime == "Default")
                isDefault = true;
            else
            {
                isDefault = false;
                try
                {
                    StepTime = int.Parse(data.StepTime);
                }
                catch
                {
                    if (DeviceType == DeviceTypes.ThreeInch)
                        StepTime = 3;
                    else
                        StepTime = 8;
                }
            }

            // These setters raise DataUpdated only when the value differs from the field's initial
            // value: 0, "COM1", 0 and true.
            SkyPAOffset = data.SkyPAOffset;
            SavedSerialPortName = data.ConnectionData;
            ParkPosition = data.ParkPosition;
            HomeOnStart = data.HomeOnStart;

            // Sets the logger's level to Info each time an instance is built.
            Jalrobex.EventLogger.LoggingLevel = TraceLevel.Info;
        }

        #endregion

        #region Private Helper Methods

        /// <summary>
        /// Probes the device with CCLINK and returns, and caches, its state: "!" gives Connected
        /// and "S" gives Sleep, while any other reply throws. A timeout closes the port through
        /// Disconnect and reports Disconnected.
        /// </summary>
        private DeviceStates checkDeviceState()
        {
            //This method is for checking to see if the device is actually connected or not
            //Subscribers to events will be able to update the dialog, when the device
            //gets disconnected or isn't responding

            if (mySerialPort == null)
            {
                // With no port object, the cached state is left as it is.
                return DeviceStates.Disconnected;
            }
            else
            {
                if (!mySerialPort.IsOpen)
                {
                    currentDeviceState = DeviceStates.Disconnected;
                    return DeviceStates.Disconnected;
                }
                else
                {
                    // During a move the port carries the MotionMonitor stream, so no probe is sent
                    // and Connected is assumed.
                    if (isMoving || isHoming)
                        return DeviceStates.Connected;

                    try
                    {
                        // Clears stale characters, such as leftovers from a move, so they are not
                        // read as the reply.
                        mySerialPort.DiscardInBuffer();
                        mySerialPort.DiscardOutBuffer();
                        mySerialPort.ReadTimeout = 1000;
                        mySerialPort.Write("CCLINK");
                        // ReadLine splits on the "\n\r" NewLine set in openSerialPort. An
                        // IOException or other non-timeout error propagates and leaves the cached
                        // state unchanged.
                        String response = mySerialPort.ReadLine();
                        if (response.Contains("!"))
                        {
                            currentDeviceState = DeviceStates.Connected;
                            return DeviceStates.Connected;
                        }
                        else if ((response.Contains("S")))
                        {
                            currentDeviceState = DeviceStates.Sleep;
                            return DeviceStates.Sleep;
                        }
                        else
                        {
                            throw new ApplicationException("Unexpected response from Pyxis. Response was " + response);
                        }

                    }
                    catch (TimeoutException)
                    {
                        this.Disconnect();
                        currentDeviceState = DeviceStates.Disconnected;
                        return DeviceStates.Disconnected;
                    }
                }
            }

        }

        /// <summary>
        /// Discards what is buffered, waits 50 ms, and treats any new byte as the device still
        /// sending, for example during a move. Connect repeats this every 500 ms until the line is
        /// quiet.
        /// </summary>
        private bool checkIfInMotion()
        {
            //one of the problems with just checking the bytes on the serial port
            //is that you have to wait for it to time out to determine if the 
            //device is still communication, by which time, some motions will 
            //have completed anyway. 
            mySerialPort.DiscardInBuffer();
            mySerialPort.DiscardOutBuffer();
            Thread.Sleep(50);
            try
            {
                if (mySerialPort.BytesToRead > 0)
                    return true;
                else
                    return false;
            }
            catch
            {
                // If reading the byte count fails, the device is treated as not in motion.
                return false;
            }
        }

        /// <summary>
        /// Builds the port only once, at 19200 baud, 8 data bits, no parity and one stop bit. After
        /// a close the same object is reopened with the current SavedSerialPortName. Open failures,
        /// such as UnauthorizedAccessException, reach Connect.
        /// </summary>
        private void openSerialPort()
        {
            if (mySerialPort == null)
            {
                mySerialPort = new SerialPort(SavedSerialPortName, 19200, Parity.None, 8, StopBits.One);
                //PROBLEM! the pyxis sends back lines terminated by \n\r (not \r\n) so if you use SerialPort.ReadLine 
                //you have to set the newline value to "\n\r"
                mySerialPort.NewLine = "\n\r";
            }

            if (!mySerialPort.IsOpen)
            {
                mySerialPort.PortName = SavedSerialPortName;
                mySerialPort.Open();
            }
        }

        /// <summary>
        /// Sends CVxxxx and reads one line within 500 ms, and that reply sets pyxisIsHighRes and
        /// canReadStepTime.
        /// </summary>
        private void getFirmwareVersion()
        {
            string sCmd = "CVxxxx";
            mySerialPort.DiscardInBuffer();
            mySerialPort.DiscardOutBuffer();
            mySerialPort.Write(sCmd);
            mySerialPort.ReadTimeout = 500;
            // Cleared first, so canReadStepTime is true only when the version read this time
            // qualifies.
            canReadStepTime = false;
            try
            {
                String s;
                s = mySerialPort.ReadLine();
                if (s.Contains("."))
                {
                    //Hook for future version. This maybe needed in later versions to differentiate between
                    //the v2 and v3 pyxis devices!
                    firmwareVersion = s;
                    double version;
                    // Invariant culture makes "2.05" parse the same in every locale. Versions from
                    // 2.03 up to but not including 3 are high resolution, and 2.04 and up also
                    // allow reading the step time. From 3.4 on is high resolution, and 3.42 and up
                    // allow reading it. For example, "2.05" sets both, and "3.1" sets neither
                    // here.
                    if (double.TryParse(firmwareVersion, System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out version))
                    {
                        if ((version < 3) && (version >= 2.03))
                        {
                            //there was an update that added high resolution to the CM_; This code is copied from what was there
                            EventLogger.LogMessage("Pyxis is high res", TraceLevel.Warning);
                            pyxisIsHighRes = true;
                            if (version >= 2.04)
                            {
                                //there was an update to allow reading the set step time from a PYXIS2;
                                canReadStepTime = true;
                            }
                        }
                        else if (version >= 3.4)
                        {
                            //there was an update that added high resolution to the CP_; This code is copied from what was there
                            pyxisIsHighRes = true;
                            EventLogger.LogMessage("Pyxis is high res", TraceLevel.Warning);
                            if (version >= 3.42)
                            {
                                canReadStepTime = true;
                            }
                        }

                    }
                }
                else
                {
                    // Any reply without a dot, and a timeout below, leave "V.old", which later
                    // fails to parse, so the device counts as two-inch and unable to halt.
                    EventLogger.LogMessage("Pyxis is not high res", TraceLevel.Warning);
                    firmwareVersion = "V.old";
                    pyxisIsHighRes = false;
                }
            }
            catch (TimeoutException)
            {
                EventLogger.LogMessage("Pyxis is not high res", TraceLevel.Warning);

                firmwareVersion = "V.old";
                pyxisIsHighRes = false;
            }

        }

        /// <summary>
        /// Closing, disposing and setting the field to null make the next openSerialPort build a
        /// new port.
        /// </summary>
        private void closeSerialPortandDispose()
        {
            if (mySerialPort == null)
            {
                //this should never happen
            }
            else
            {
                if (mySerialPort.IsOpen)
                    mySerialPort.Close();

                mySerialPort.Dispose();
                mySerialPort = null;
            }
        }

        /// <summary>
        /// Reads the raw position from the device and stores it in currentDevicePosition. The
        /// device must already be marked Connected.
        /// </summary>
        private double refreshDevicePosition()
        {
            if (currentDeviceState != DeviceStates.Connected)
                throw new ApplicationException("The device must be in the Connected state in order to get the current position angle.");

            try
            {
                mySerialPort.DiscardInBuffer();
                mySerialPort.DiscardOutBuffer();

                String s;

                if (pyxisIsHighRes)
                {
                    mySerialPort.Write("CFGETS");
                    mySerialPort.ReadTimeout = 1000;
                    s = mySerialPort.ReadLine();

                    // ReadLine strips the terminator, so the reply must be exactly five digits.
                    if (s.Length != 5)
                        throw new ApplicationException("Incorrect response received from device");

                    // A count converts to degrees as count × 360 / Resolution. For example,
                    // two-inch count 02640 gives 2640 × 360 / 5280 = 180. Non-digit text makes
                    // int.Parse throw a FormatException.
                    double dCPA = int.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
                    double pPosition = (dCPA * 360) / Resolution;
                    if ((pPosition < 0) || (pPosition >= 360))
                        throw new ApplicationException("Incorrect position received from device. Received Position = " + pPosition.ToString()
                            + ", but position must be from 0 to 259.");
                    currentDevicePosition = pPosition;
                    return pPosition;
                }
                else
                {
                    mySerialPort.Write("CGETPA");
                    mySerialPort.ReadTimeout = 1000;
                    s = mySerialPort.ReadLine();

                    // Low resolution reports whole degrees as three digits, such as "045".
                    if (s.Length != 3) //its 3 bytes but the answer comes back terminated by \n\r
                        throw new ApplicationException("Incorrect response received from device");

                    int pPosition = int.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
                    if ((pPosition < 0) || (pPosition > 359))
                        throw new ApplicationException("Incorrect position received from device. Received Position = " + pPosition.ToString()
                            + ", but position must be from 0 to 259.");
                    currentDevicePosition = pPosition;
                    return pPosition;
                }
            }
            catch (Exception ex)
            {
                // A timeout, direct or wrapped, marks the device Disconnected but leaves the port
                // open. Every error is rethrown.
                if (ex is TimeoutException || ex.InnerException is TimeoutException)
                {
                    currentDeviceState = DeviceStates.Disconnected;
                }
                throw;
            }
        }

        /// <summary>
        /// Sends CWAKUP and expects a line containing "!" within one second, which marks the device
        /// Connected. Anything else is logged and thrown.
        /// </summary>
        private void wakeDevice()
        {
            mySerialPort.DiscardInBuffer();
            mySerialPort.DiscardOutBuffer();
            mySerialPort.Write("CWAKUP");
            mySerialPort.ReadTimeout = 1000;
            try
            {
                string s = mySerialPort.ReadLine();
                if (s.Contains("!"))
                    currentDeviceState = DeviceStates.Connected;
                else
                    throw new ApplicationException("Device did not wake up properly.");
            }
            catch (Exception ex)
            {
                EventLogger.LogMessage(ex);
                throw;
            }
        }

        /// <summary>
        /// Sets canHalt from the firmware version: up to 1.42 it is false, above 1.42 and below 3
        /// it is true, from 3 through 3.2 it is false, and above 3.2 it is true. For example, 2.0
        /// gives true, 3.1 false and 3.4 true. An unparsable version such as "V.old" gives false.
        /// </summary>
        private void checkIfCanHalt()
        {
            double version;
            if (double.TryParse(this.firmwareVersion, System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out version))
            {
                if (version <= 1.42)
                {
                    canHalt = false;
                }
                else if ((version > 1.42) && (version < 3))
                {
                    canHalt = true;
                }
                else if ((version >= 3) && (version <= 3.2))
                {
                    canHalt = false;
                }
                else if (version > 3.2)
                {
                    canHalt = true;
                }
                else
                {
                    EventLogger.LogMessage("Unrecognized firmware version detected while attempting to check if device can halt.", TraceLevel.Warning);
                    canHalt = false;
                }
            }
            else
            {
                canHalt = false;
            }
        }

        /// <summary>
        /// Maps the firmware version to a device type: below 3 is TwoInch, anything else ThreeInch.
        /// For example, 2.05 gives TwoInch and 3.42 ThreeInch.
        /// </summary>
        private void determineDeviceType()
        {
            double version;
            if (double.TryParse(this.firmwareVersion, System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out version))
            {
                if (version < 3)
                {
                    currentDeviceType = DeviceTypes.TwoInch;
                }
                else
                {
                    currentDeviceType = DeviceTypes.ThreeInch;
                }
            }
            else
            {
                //if we could not read the firmware version for some reason,
                //then we will just have to assume that it is a 2" device.
                currentDeviceType = DeviceTypes.TwoInch;
            }

        }

        /// <summary>
        /// Guesses the travel direction from the target (tp) and current (cp) raw positions. The
        /// guess only sets the sign of the step-count estimate in CurrentAdjustedPA. Crossing
        /// between 180 and 181 flips the guess: cp 10 to tp 90 gives CCW, cp 170 to tp 200 gives
        /// CW, cp 200 to tp 100 gives CW, and cp 350 to tp 20 gives CCW.
        /// </summary>
        public void setMoveDirection(double tp, double cp)
        {
            //uses the current position and target position to figure out the direction of travel
            if (cp < tp)
            {
                if ((cp <= 180) && (tp >= 181))
                    mGuessDirection = CW;
                else
                    mGuessDirection = CCW;

            }
            else if (tp < cp)
            {

                if ((tp <= 180) && (cp >= 181))
                    mGuessDirection =  CCW ;
                else
                    mGuessDirection = CW;

            }
            else
                throw new ApplicationException("tp and cp are the same");
        }

        /// <summary>
        /// Starts a move to a raw device position and returns once the move is under way, leaving
        /// MotionMonitor to finish it. The checks come in order: range, not already busy, then
        /// connected. A request equal to currentDevicePosition returns without sending anything.
        /// </summary>
        private void goToPA(double PA)
        {
            //no checking on PA except to make sure it's in the correct range. Leave it to the caller
            //to do that
            //NOTE goToPA assumes that no adjustments are needed for SkyPA Offset... i.e. they are caller's responsibility
            if ((PA < 0) || (PA >= 360))
                throw new ArgumentOutOfRangeException("Cannot move to a PA less than zero or greater than 360. Requested PA = " + PA.ToString());
            if (isMoving || isHoming)
                throw new ApplicationException("Device is already moving or homing.");
            if (currentDeviceState != DeviceStates.Connected)
                throw new ApplicationException("Device must be connected in order to change PA");

            if (PA == currentDevicePosition)
                return;

            string sCmd;

            if (pyxisIsHighRes)
            {
                // The command carries counts: round(PA × Resolution / 360). For example, two-inch
                // PA 90 gives 1320 and the command "C01320".
                double cPos = PA * Resolution / 360;
                cPos = Math.Round(cPos); //form value needs to be integer

                sCmd = "C" + cPos.ToString("00000");


            }
            else
            {
                // Low resolution sends whole degrees, so for example 45.7 is sent as "CPA045".
                PA = (int)PA;
                sCmd = "CPA" + PA.ToString("000");
            }

            mySerialPort.DiscardInBuffer();
            mySerialPort.DiscardOutBuffer();
            mySerialPort.Write(sCmd);
            Thread.Sleep(50);

            try
            {
                // After 50 ms, whatever has arrived is read without waiting. A "5" with no "!"
                // means the device was not homed, so ErrorOccurred is raised and no move state is
                // set.
                string resp = mySerialPort.ReadExisting();

                if (!resp.Contains("!") && resp.Contains("5"))
                {
                    //5 is the "Didn't move because it wasn't homed & wouldn't have known if it did" code
                    TriggerAnEvent(ErrorOccurred, "The Device MUST be Homed");
                    return;
                }
                else
                {
                    // The target and direction guess are stored before the monitor starts, because
                    // CurrentAdjustedPA reads them as soon as isMoving is true.
                    targetDevicePosition = PA;  //get this so we know what the target position is. With this, we can calculate for each response # how far in our move
                    setMoveDirection(targetDevicePosition, currentDevicePosition);
                    //we are moving, so start the monitor thread to loop and record
                    //the number of chars until we get back the move completed character F

                    moveStartTime = DateTime.Now;
                    // An estimate of 1000/8 ms per whole degree of difference. For example, from
                    // 10 to 100 it is 90 × 125 = 11250 ms.
                    moveTotalTime = new TimeSpan(0, 0, 0, 0, Math.Abs((int)currentDevicePosition - (int)targetDevicePosition) * 1000 / 8);
                    // Set before the monitor thread starts so a second goToPA is refused while
                    // this move is running; a halt asked for before this move does not stop it.
                    HaltNOW = false;
                    isMoving = true;

                    // The reply already read is handed to the monitor so that its characters count
                    // toward StepsMoved.
                    MotionMonitorThread = new Thread(() => MotionMonitor(resp, EventArgs.Empty));
                    MotionMonitorThread.Start();

                    TriggerAnEvent(MotionStarted, null);
                }

            }
            catch (TimeoutException)
            {
                throw new ApplicationException("Device did not start move");
            }
        }

        /// <summary>
        /// Sends CMREAD and returns the device's direction flag within 1.1 s. A reply containing
        /// "1" is checked first, so it wins over "0". It is refused while moving or homing.
        /// </summary>
        private int getDirectionFlag()
        {
            if (currentDeviceState != DeviceStates.Connected)
                throw new ApplicationException("Device must be connected in order to getDirectionFlag");
            if (isMoving || isHoming)
                throw new ApplicationException("Cannot get Direction flag while device is moving/homing");

            string sCmd = "CMREAD";
            mySerialPort.DiscardInBuffer();
            mySerialPort.DiscardOutBuffer();
            mySerialPort.Write(sCmd);
            mySerialPort.ReadTimeout = 1100;

            try
            {
                string s = mySerialPort.ReadLine();
                if (s.Contains("1"))
                {
                    currentDeviceState = DeviceStates.Connected;
                    return 1;
                }
                else if (s.Contains("0"))
                {
                    return 0;
                }
                else
                    throw new ApplicationException("Device did not respond properly to getDirectionFlag command.");
            }
            catch (Exception ex)
            {
                EventLogger.LogMessage(ex);
                throw;
            }
        }

        /// <summary>
        /// Writes direction flag 0 or 1 with CD0xxx or CD1xxx, waits 500 ms, and reads the flag
        /// back. currentDirection changes only when the device confirms the new value.
        /// </summary>
        private void setCurrentDirection(int dir)
        {
            if ((dir < 0) || (dir > 1))
                throw new ApplicationException("The direction value must be set to 0 or 1. A request has been made to set the direction to " + dir.ToString());

            if (checkDeviceState() != DeviceStates.Connected)
                throw new ApplicationException("Device must be connected in order to set the direction flag.");

            string sCmd;
            if (dir == 0)
                sCmd = "CD0xxx";
            else
                sCmd = "CD1xxx";

            mySerialPort.DiscardInBuffer();
            mySerialPort.DiscardOutBuffer();
            mySerialPort.Write(sCmd);
            mySerialPort.ReadTimeout = 800;
            Thread.Sleep(500);
            if (getDirectionFlag() != dir)
                throw new ApplicationException("The device did not set the direction flag properly.");

            currentDirection = dir;
        }

        /// <summary>
        /// Only for a connected three-inch device: true sends CJ0000 and false sends CJ1111. No
        /// reply is read, and after 200 ms the property is updated, which raises DataUpdated if the
        /// value changed.
        /// </summary>
        public void SetHomeOnStart(bool homeOnStart)
        {
            if (CurrentDeviceState != DeviceStates.Connected)
                throw new ApplicationException("The device must be connected to set the HomeOnStart property");
            if (DeviceType != DeviceTypes.ThreeInch)
                throw new ApplicationException("The HomeOnStart property can only be changed for 3 inch Pyxis Rotators.");

            string sCmd;
            if (homeOnStart)
                sCmd = "CJ0000";
            else
                sCmd = "CJ1111";

            mySerialPort.DiscardInBuffer();
            mySerialPort.DiscardOutBuffer();
            mySerialPort.Write(sCmd);
            Thread.Sleep(200);
            HomeOnStart = homeOnStart;

        }

        /// <summary>
        /// Runs on its own thread for each move or home. sender is the text already received (empty
        /// for Home). It finishes with a normal end, a halt, or an error that is logged, and in
        /// every case the finally block clears isMoving and isHoming.
        /// </summary>
        private void MotionMonitor(object sender, EventArgs e)
        {
            String s = sender.ToString();
            // Starting at 1 makes the first pass with zero pending bytes count as a change, which
            // resets the silence timer.
            int lastBytesToRead = 1;
            int bytesToRead = 0;
            DateTime LastCharReceived = new DateTime();
            try
            {
                lock (ComLock)
                {
                    {
                        if (!mySerialPort.IsOpen)
                            mySerialPort.Open();

                        LastCharReceived = DateTime.Now;
                        while (!HaltNOW)
                        {
                            bytesToRead = mySerialPort.BytesToRead;

                            // More than 10 pending bytes are drained into s, so the serial buffer
                            // stays small while the total is kept in s.
                            if (bytesToRead > 10)
                            {
                                //empty the port, 
                                s += mySerialPort.ReadExisting();
                                LastCharReceived = DateTime.Now;
                            }
                            else if (bytesToRead != lastBytesToRead)
                            {
                                lastBytesToRead = bytesToRead;
                                // Each received character is counted as one step. For example, 40
                                // characters already in s plus 3 pending gives 43.
                                StepsMoved = bytesToRead + s.Length;
                                LastCharReceived = DateTime.Now;
                            }

                            else if ((DateTime.Now.Subtract(LastCharReceived).TotalMilliseconds) > 200)
                            {
                                //if it's been 200 ms, then check again.
                                s += mySerialPort.ReadExisting(); //this should be the last chars in the stream
                                if (s.Contains("F"))
                                {
                                    //we did a normal and complete move
                                    EventLogger.LogMessage("Move Finished as Expected!", TraceLevel.Info);
                                    break;

                                }
                                else
                                {
                                    EventLogger.LogMessage("Device finished move but F character was never received.", TraceLevel.Warning);
                                    break;
                                }
                            }

                            Thread.Sleep(10);
                        }

                        // A halt clears the flag, then sends "QQ" every 10 ms for up to two
                        // seconds until "Q" or "F" shows up in the accumulated text.
                        if (HaltNOW)
                        {
                            HaltNOW = false;
                            TimeSpan haltWindow = new TimeSpan(0, 0, 2); //we'll do this for two seconds until we give up on trying to stop the move
                            DateTime haltMoveStartTime = DateTime.Now;
                            bool stopped = false;
                            int lastSLength = s.Length;
                            while (DateTime.Now.Subtract(haltMoveStartTime) <= haltWindow)
                            {                                
                                mySerialPort.Write("QQ");
                                s += mySerialPort.ReadExisting();

                                if (s.Contains("Q"))
                                {
                                    stopped = true;
                                    break;
                                }
                                else if (s.Contains("F"))
                                {
                                    stopped = true;
                                    break;
                                }

                                Thread.Sleep(10);

                            } //end of while loop to determine if halt was successful

                            if (stopped)
                                TriggerAnEvent(MotionHalted, null);
                            else
                            {
                                TriggerAnEvent(MotionHalted, null);

                                //go ahead and trigger this in case the hardware log listener
                                //listens for this instead of MotionHalted
                                if (s.Length - lastSLength > 20)                                                                                    
                                    TriggerAnEvent(ErrorOccurred, "The device did not respond to halt request");                                
                            }
                            // A halted move may end short of its target, so the position is read back.
                            refreshDevicePosition();


                        }
                        else //end of if haltNOW
                        {                            
                            // If this read throws, the catch logs it and MotionCompleted is not
                            // raised, but the flags are still cleared in finally.
                            refreshDevicePosition();
                            TriggerAnEvent(MotionCompleted, EventArgs.Empty);

                        }
                        

                    }
                }//end of lock
            }
            catch (Exception ex)
            {
                EventLogger.LogMessage(ex);
            }
            finally
            {
                //whether or not the device stopped or finished, reset
                //all of the stateful instance variables
                isMoving = false;
                isHoming = false;
                s = null;
            }
        }

        /// <summary>
        /// Calls each subscriber separately with BeginInvoke, so a slow or throwing handler does
        /// not hold up the others or the caller. The handler receives e as its sender argument and
        /// EventArgs.Empty as its event data.
        /// </summary>
        private void TriggerAnEvent(EventHandler EH, object e)
        {
            if (EH == null)
                return;

            Delegate[] eventListeners = EH.GetInvocationList();

            if (eventListeners != null)
            {
                for (int i = 0; i < eventListeners.Count(); i++)
                {
                    EventHandler eh = (EventHandler)eventListeners[i];

                    eh.BeginInvoke(e, EventArgs.Empty, EndAsyncEvent, new object[] { });
                }
            }
        }

        /// <summary>
        /// Completes each asynchronous handler call. Any exception the handler threw surfaces at
        /// EndInvoke and is swallowed with a console message.
        /// </summary>
        private void EndAsyncEvent(IAsyncResult iar)
        {
            var ar = (System.Runtime.Remoting.Messaging.AsyncResult)iar;
            var invokedMethod = (EventHandler)ar.AsyncDelegate;

            try
            {
                invokedMethod.EndInvoke(iar);
            }
            catch
            {
                Console.WriteLine("An event listener went kaboom!");
            }
        }

        #endregion

        #region publicMethods

        /// <summary>
        /// Connect already wakes a sleeping device, so Wake is the same call.
        /// </summary>
        public void Wake()
        {
            //Wakes from Sleep, or with the new ASCOM wrap just connects the
            //the device
            Connect();
        }

        /// <summary>
        /// The steps depend on each other: getDirectionFlag and refreshDevicePosition need the
        /// Connected state set by the probe or wake, and the firmware version must be read before
        /// the type and halt checks that parse it.
        /// </summary>
        public void Connect()
        {
            //the order of these operations is probably important

            try
            {
                openSerialPort();

                // This loop has no time limit, so a device that keeps sending blocks Connect.
                while (checkIfInMotion())
                    Thread.Sleep(500);

                if (checkDeviceState() != DeviceStates.Connected)
                {
                    if (currentDeviceState == DeviceStates.Sleep)
                    {
                        wakeDevice();
                    }
                    else
                    {
                        throw new ApplicationException("Communication with Pyxis has failed. Connection could not be established.");
                    }
                }
                getFirmwareVersion();
                determineDeviceType();
                checkIfCanHalt();
                currentDirection = getDirectionFlag();
                currentDevicePosition = this.refreshDevicePosition();
                // Setting the target equal to the current position makes TargetPosition and
                // Position agree before the first move.
                targetDevicePosition = currentDevicePosition; //these need to be the same at connection up time
                TriggerAnEvent(ConnectionEstablished, null);

            }
            catch (Exception ex)
            {
                EventLogger.LogMessage(ex);
                // On any failure the port is closed and ConnectionTerminated is raised before the
                // original exception is rethrown.
                Disconnect();
                throw;
            }

        }

        /// <summary>
        /// Wakes a sleeping device before closing the port, so it is left awake. Errors are
        /// ignored, and the state always ends as Disconnected with ConnectionTerminated raised.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                switch (currentDeviceState)
                {
                    case DeviceStates.Sleep:
                        wakeDevice();
                        break;

                    case DeviceStates.Disconnected:
                        break;

                    case DeviceStates.Connected:
                        break;
                }
                //first close the serial port
                //then dispose of the serial port
                //then ignore all errors so that if anything goes wrong, we still leave the device in the correct state
                closeSerialPortandDispose();
            }
            catch
            {
            }
            finally
            {
                currentDeviceState = DeviceStates.Disconnected;
                TriggerAnEvent(ConnectionTerminated, null);
            }
        }

        public void HaltMove()
        {
            // Read by the MotionMonitor loop, which polls it every 10 ms.
            this.HaltNOW = true;
        }

        /// <summary>
        /// Sends CHOMEx and waits up to 500 ms for "!", then hands the stream to MotionMonitor with
        /// isHoming set. While homing, CurrentAdjustedPA reports 0.
        /// </summary>
        public void Home()
        {
            if (checkDeviceState() != DeviceStates.Connected)
                throw new ApplicationException("Device must be connected in home the device");
            if (isMoving || isHoming)
                throw new ApplicationException("Cannot home the device while it is already moving or homing.");

            string sCmd = "CHOMEx";
            mySerialPort.DiscardInBuffer();
            mySerialPort.DiscardOutBuffer();
            mySerialPort.Write(sCmd);
            mySerialPort.ReadTimeout = 500;

            try
            {
                // ReadTo consumes everything up to and including "!", so the monitor starts
                // counting after it.
                mySerialPort.ReadTo("!");
            }
            catch (TimeoutException)
            {
                throw new ApplicationException("Device did not start home.");
            }

            HaltNOW = false;
            isHoming = true;

            MotionMonitorThread = new Thread(() => MotionMonitor("", EventArgs.Empty));
            MotionMonitorThread.Start();

            TriggerAnEvent(MotionStarted, null);
        }

        /// <summary>
        /// Sends CSLEEP three times and expects a line containing "S" within 500 ms. Once the
        /// device is asleep, methods that probe with checkDeviceState refuse until Wake, Connect or
        /// Disconnect wakes it.
        /// </summary>
        public void PutToSleep()
        {

            if (checkDeviceState() != DeviceStates.Connected)
                throw new ApplicationException("Device must be connected in order to enter sleep mode.");

            string sCmd = "CSLEEP"; //it's done one time, so make sure it does it
            mySerialPort.DiscardInBuffer();
            mySerialPort.DiscardOutBuffer();
            mySerialPort.Write(sCmd);
            mySerialPort.Write(sCmd);
            mySerialPort.Write(sCmd);

            mySerialPort.ReadTimeout = 500;
            try
            {
                string s = mySerialPort.ReadLine();
                if (s.Contains("S"))
                {
                    currentDeviceState = DeviceStates.Sleep;
                }
                else
                {
                    throw new TimeoutException();
                }
            }
            catch (TimeoutException)
            {
                throw new ApplicationException("Device did not enter sleep mode.");
            }
        }

        /// <summary>
        /// Accepts 2 through 12, sent as two digits. For example, 5 becomes "CTxx05". The cached
        /// StepTime changes only after the device answers "!".
        /// </summary>
        public void SetStepTime(int r)
        {
            if ((r < 2) || (r > 12))
                throw new ArgumentOutOfRangeException("Step rate must be in the range of 2 through 12. Requested Rate = " + r.ToString());

            if (checkDeviceState() != DeviceStates.Connected)
                throw new ApplicationException("Device must be connected in order to change step rate");
            if (isMoving || isHoming)
                throw new ApplicationException("Cannot change step rate while the device is moving/homing");

            string strValue = r.ToString("00");
            string sCmd = "CTxx" + strValue;
            mySerialPort.DiscardInBuffer();
            mySerialPort.DiscardOutBuffer();
            mySerialPort.Write(sCmd);
            mySerialPort.ReadTimeout = 800;
            try
            {
                string s = mySerialPort.ReadLine();

                if (s.Contains("!"))
                {
                    StepTime = r;
                }
                else
                {
                    throw new ApplicationException("Device did not respond to command to set step rate");

                }
            }
            catch (Exception ex)
            {
                EventLogger.LogMessage(ex);
                throw;
            }
        }

        /// <summary>
        /// Sends CUxxxx and expects exactly five characters, parsed as an integer. For example,
        /// "00008" gives 8.
        /// </summary>
        public int ReadStepTime()
        {
            if (checkDeviceState() != DeviceStates.Connected)
                throw new ApplicationException("Device must be connected in order to change step rate");
            if (isMoving || isHoming)
                throw new ApplicationException("Cannot read step rate while the device is moving/homing");

            string sCmd = "CUxxxx";
            mySerialPort.DiscardInBuffer();
            mySerialPort.DiscardOutBuffer();
            mySerialPort.Write(sCmd);
            mySerialPort.ReadTimeout = 1000;
            try
            {
                string s = mySerialPort.ReadLine();

                if (s.Length != 5)
                    throw new ApplicationException("Device did not properly respond to command to read step rate");
                else
                {
                    return int.Parse(s);
                }
            }
            catch (Exception ex)
            {
                EventLogger.LogMessage(ex);
                throw;
            }
        }

        /// <summary>
        /// Set by getFirmwareVersion, and false until Connect has run.
        /// </summary>
        public bool CanReadStepTime
        {
            get { return canReadStepTime; }
        }

        /// <summary>
        /// Steps a single count with no MotionMonitor and no change to currentDevicePosition. The
        /// command depends on the sign and Reverse together: positive and not reversed, or negative
        /// and reversed, sends CX0001, while the other two cases send CX0011. It then waits up to
        /// 800 ms for "!".
        /// </summary>
        public void Derotate1Step(bool positive)
        {
            if (checkDeviceState() != DeviceStates.Connected)
                throw new ApplicationException("Device must be connected in home the device");
            if (isMoving)
                throw new ApplicationException("Cannot home the device while it is already moving.");
            string sCmd = "";
            if ((positive) && (!this.Reverse))
            {
                sCmd = "CX0001";
            }
            else if ((positive) && (Reverse))
            {
                sCmd = "CX0011";
            }
            else if ((!positive) && (!Reverse))
            {
                sCmd = "CX0011";
            }
            else if ((!positive) && (Reverse))
            {
                sCmd = "CX0001";
            }

            mySerialPort.DiscardInBuffer();
            mySerialPort.DiscardOutBuffer();
            mySerialPort.Write(sCmd);
            mySerialPort.ReadTimeout = 800;

            try
            {
                mySerialPort.ReadTo("!");
            }
            catch (TimeoutException)
            {
                throw new ApplicationException("Device did not detorate one step.");
            }
        }

        public void Park()
        {
            // Uses the raw ParkPosition with no offset. It throws like goToPA if the device is
            // busy, disconnected or the value is out of range.
            goToPA(this.ParkPosition);
        }

        [Obsolete("This should no longer be used now that the SkyPA Offset is available")]
        public void RedefineHome()
        {
            //It is the responsibility of the caller to issue the Home command afterwards

            if (CurrentDeviceState != DeviceStates.Connected)
                throw new ApplicationException("The device must be connected to set the half step property");
            // The device must be within 15 degrees of its current home. For example, 350 or 10 is
            // allowed, but 20 is refused.
            if ((currentDevicePosition > 15) && (currentDevicePosition < 345))
                throw new ApplicationException("Current Position must be in the range of +/-15 from original home to set a new home position.");


            // Expects a line containing "F" within 500 ms, after which the raw position is read
            // again.
            string sCmd = "CNxxxx";
            mySerialPort.DiscardInBuffer();
            mySerialPort.DiscardOutBuffer();
            mySerialPort.Write(sCmd);
            mySerialPort.ReadTimeout = 500;
            try
            {
                string s = mySerialPort.ReadLine();
                if (s.Contains("F"))
                {
                    this.refreshDevicePosition();
                }
                else
                    throw new ApplicationException("Incorrect response received from New Home Request. Expected 'F', received '" + s + "'.");
            }
            catch (TimeoutException)
            {
                throw new ApplicationException("The device did not respond to request to set new home position. Do you have the latest firmware revision?");
            }

        }

        /// <summary>
        /// Sends CRxxxx without reading a reply, resets the cached StepTime to the type default (3
        /// for three-inch, 8 for two-inch), then waits 50 ms. isDefault is left as it was.
        /// </summary>
        public void RestoreDeviceDefaults()
        {
            if (currentDeviceState != DeviceStates.Connected)
                throw new ApplicationException("The device must be connected to set the half step property");

            string sCmd = "CRxxxx";
            mySerialPort.DiscardInBuffer();
            mySerialPort.DiscardOutBuffer();
            mySerialPort.Write(sCmd);

            if (DeviceType == DeviceTypes.ThreeInch)
                StepTime = 3;
            else
                StepTime = 8;

            Thread.Sleep(50);
        }

        /// <summary>
        /// Reads the raw position, then sets SkyPAOffset so that the position callers see equals
        /// desiredCurrentPosition. Low resolution truncates the offset to whole degrees. This needs
        /// a connected device.
        /// </summary>
        public void RedefineSkyPAOffset(double desiredCurrentPosition)
        {
            this.refreshDevicePosition(); //get the current device position first
            double newOffset = this.calculateNewOffset(currentDevicePosition, desiredCurrentPosition);

            if (pyxisIsHighRes)
                this.SkyPAOffset = newOffset;
            else
                this.SkyPAOffset = (int)newOffset;
        }

        /// <summary>
        /// Returns the shortest signed difference from currentPos to desiredPos. For example,
        /// current 10 and desired 350 gives 340, which is folded to -20. Current 350 and desired 10
        /// gives -340, which becomes +20. Current 100 and desired 130 stays 30. The % keeps the
        /// sign, so a desired -30 stays -30.
        /// </summary>
        public double calculateNewOffset(double currentPos, double desiredPos)
        {
            desiredPos = desiredPos % 360;

            double result = desiredPos - currentPos;

            double absResult = Math.Abs(result);

            if (absResult > 180)
            {
                absResult = 360 - absResult;
                if (result < 0)
                    result = absResult;
                else
                    result = -absResult;
            }
            return result;
        }
        #endregion

        #region public Properties

        /// <summary>
        /// The direction flag means opposite things on the two types: on two-inch a flag of 1 is
        /// not reversed, while on three-inch a flag of 1 is reversed.
        /// </summary>
        public bool Reverse
        {
            get
            {
                if (DeviceType == DeviceTypes.TwoInch)
                {
                    if ((currentDirection == 1))
                        return false;
                    else
                        return true;
                }
                else if (DeviceType == DeviceTypes.ThreeInch)
                {
                    if ((currentDirection == 1))
                        return true;
                    else
                        return false;

                }
                else
                    throw new ApplicationException("Invalid Device type in Reverse.Get");
            }

            // Blocks the caller until any move back to raw 0 has finished, then writes the flag
            // for the chosen type. goToPA throws here if the device is busy or disconnected.
            set
            {
                //if the device is not at zero, move to zero and then turn into the 
                //proper direction. This is necessary since reported pos - SkyPAOffset isn't
                //necessarily where the device is really
                if (currentDevicePosition != 0)
                {
                    this.goToPA(0);
                    Thread.Sleep(250);
                }
                // isMoving is cleared by the MotionMonitor thread, and it is volatile so this loop
                // sees the change.
                while (isMoving)
                {
                    Thread.Sleep(10);
                }
                if (DeviceType == DeviceTypes.TwoInch)
                {
                    if (value == true)
                        this.setCurrentDirection(0);
                    else
                        this.setCurrentDirection(1);
                }
                else if (DeviceType == DeviceTypes.ThreeInch)
                {
                    if (value == true)
                        this.setCurrentDirection(1);
                    else
                        this.setCurrentDirection(0);
                }
                else
                    throw new ApplicationException("Invalid Device type in Reverse.Set");
            }
        }
        
        public string FirmwareVersion
        {
            get { return firmwareVersion; }
        }

        public bool CanHalt
        {
            get { return canHalt; }
        }

        /// <summary>
        /// TwoInch until determineDeviceType runs during Connect.
        /// </summary>
        public DeviceTypes DeviceType
        {
            get { return currentDeviceType; }
        }

        /// <summary>
        /// Counts per full turn, since 360 / Resolution is the degrees per count used in commands,
        /// position reads and the step estimate.
        /// </summary>
        public int Resolution
        {
            get
            {
                if (DeviceType == DeviceTypes.TwoInch)
                    return 5280;
                else
                    return 46080;
            }
        }

        public double SlewRate
        {
            get
            {
                //this method does not guarentee an accurate Rotation Speed. It does not take into consideration
                //varables like load or friction.

                //the purpose of this method is to give a programmer an idea of what the speed should be
                double rev = 1 / (((double)this.Resolution * StepTime) / 360000);
                // For example, two-inch at the default step time 8 gives 360000 / (5280 × 8) ≈
                // 8.523, and three-inch at 3 gives ≈ 2.604.
                return Math.Round(rev, 3);
            }
        }

        public double AdjustedTargetPosition
        {
            //This property returns the target position adjust for the user offset used in Sky.PA
            //The unadjusted Target position is the device location it is going to. The
            //Adjusted target is the position Sky.PA thinks it is going to.

            get
            {
                // Wraps once, so the result stays within 0–360 while the offset is within ±360.
                // For example, target 350 with offset 20 gives 10, and target 5 with offset -10
                // gives 355.
                double adjustedTarget = targetDevicePosition + SkyPAOffset;
                if (adjustedTarget < 0)
                    return 360 + adjustedTarget;
                else if (adjustedTarget >= 360)
                    return adjustedTarget - 360;
                else
                    return adjustedTarget;
            }
        }

        public bool IsMoving
        {
            get { return isMoving; }
        }

        public bool IsHoming
        {
            get { return isHoming; }
        }

        public DeviceStates CurrentDeviceState
        {
            get { return currentDeviceState; }
        }

        public double CurrentAdjustedPA
        {
            //some target positions should be adjusted by the adjusted sky
            //variable to allow for what Sky.PA thinks the mount is at
            //it is most commonly used for syncing Tel.PA to Sky.PA. Both
            //variables are being kept because there might be some case
            //where someone wants their rotator to actually go to the PA they request.
            //it is similar to setting a dome at your home to 255 rather that switching to Sky.PA=0

            //most commands to the device should use unadjusted PA, commands which also determine
            //a new setting for Sky.PA, should use the adjusted for it.
            //start to move, check position, halt, get SteppingMode information, must use unadjusted PA
            //change PA must use adjusted PA

            //the extra complexity of the above maning follows from a requirement to enter the skypaoffsets manually
            //if the user doesn't this complication goes away

            get
            {
                double calcPos = 0;

                // Homing reports 0 because the final position is not known until the monitor reads
                // it back.
                if (isHoming)
                    return 0;

                if (isMoving)
                {
                    
                     //check for credibility first

                if (Math.Abs(targetDevicePosition - currentDevicePosition) < 0.5)
                    return (targetDevicePosition + SkyPAOffset + 360) % 360;

                    
                    // Steps are turned into degrees. For example, two-inch with 1320 steps is 90
                    // degrees, so a CCW move from 100 with offset 0 reads 190.
                    // currentDevicePosition still holds the start until the monitor refreshes it.
                    double mPA = (double)StepsMoved * 360 / Resolution;



                    if (mGuessDirection == CCW)
                    {
                        calcPos = currentDevicePosition + SkyPAOffset + mPA;

                    }
                    else
                    {
                        calcPos = currentDevicePosition + SkyPAOffset - mPA;
                    }

                    // Low resolution truncates to a whole degree before wrapping.
                    if (!pyxisIsHighRes)
                        calcPos = ((int)calcPos);

                    if (calcPos >= 360)
                    {
                        return calcPos % 360;
                    }
                    else if (calcPos < 0)
                    {
                        return calcPos + 360;
                    }
                    else
                        return calcPos;
                }
                else
                {
                    // When idle, the result is the raw position plus the offset, truncated for low
                    // resolution and wrapped once.
                    calcPos = currentDevicePosition + SkyPAOffset;
                    if (!pyxisIsHighRes)
                        calcPos = ((int)calcPos);

                    if (calcPos < 0)
                        calcPos = 360 + calcPos;
                    else if (calcPos >= 360)
                        calcPos = calcPos - 360;
                }
                return calcPos;
            }
            set
            {
                // Turns a caller angle into a raw device position. For example, value 10 with
                // offset 20 gives -10, which becomes 350 and is passed to goToPA.
                double PA = value - SkyPAOffset;

                if (PA < 0)
                {
                    PA = 360 + PA;
                }
                else if (PA >= 360)
                {
                    PA = PA - 360;
                }

                goToPA(PA);
            }

        }

        public bool IsHighRes
        {
            get { return pyxisIsHighRes; }
        }

        #endregion

        #region Private Variables

        /// <summary>
        /// Set only by getFirmwareVersion.
        /// </summary>
        private bool canReadStepTime;
        /// <summary>
        /// The device's raw direction flag, 0 or 1. Reverse interprets it per device type.
        /// </summary>
        private int currentDirection;
        private bool pyxisIsHighRes;
        private bool canHalt;
        /// <summary>
        /// Set by HaltMove, polled and cleared by MotionMonitor, and cleared again when goToPA or
        /// Home start.
        /// </summary>
        private bool HaltNOW = false;

        private Thread MotionMonitorThread; //used for monitoring # of chars, and watching for the F that the device returns when its done moving

        /// <summary>
        /// Written by the monitor thread and read by the CurrentAdjustedPA getter. It counts
        /// characters received since the move began, including the first reply.
        /// </summary>
        private int StepsMoved; //used in monitor to report back to form how many have been received
        /// <summary>
        /// Raw device position of the last accepted goToPA, or the connect-time position.
        /// </summary>
        private double targetDevicePosition;
        private DateTime moveStartTime;
        private TimeSpan moveTotalTime;

        /// <summary>
        /// Raw position from the last refreshDevicePosition. It stays at the move's start position
        /// until the monitor reads it again.
        /// </summary>
        private double currentDevicePosition;

        private SerialPort mySerialPort;
        private int mGuessDirection = CW;
        /// <summary>
        /// Set on the caller's thread and cleared on the monitor thread. Both flags block new
        /// moves, homes and most commands while set.
        /// </summary>
        private volatile bool isHoming;
        private volatile bool isMoving;

        #endregion
    }
}
