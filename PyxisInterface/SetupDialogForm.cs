using System;
using System.Windows.Forms;
using System.IO.Ports;
using PyxisInterface.PyxisDevices.PyxisLE;
using PyxisInterface.PyxisDevices.Pyxis2and3;

namespace PyxisInterface
{
    /// <summary>
    /// Edits the settings that a PyxisData carries for one device: the connection (serial port or
    /// LE serial number), sky PA offset, park position and home on start. OK makes the device take
    /// them and returns them in myData; Cancel leaves both as they were.
    /// </summary>
    public partial class SetupDialogForm : Form
    {
        public PyxisData myData;
        private IPyxis myPyxis;

        public SetupDialogForm(IPyxis pyxis, PyxisData data)
        {
            myPyxis = pyxis;
            myData = data;
            InitializeComponent();

            NameLbl.Text = data.Name;
            if (data.PyxisType == PyxisTypes.PyxisLE)
            {
                foreach (Rotator rot in new Rotators().RotatorList)
                    ConnectionBox.Items.Add(rot.SerialNumber);
            }
            else
            {
                foreach (string s in SerialPort.GetPortNames())
                    ConnectionBox.Items.Add(s);
            }
            ConnectionBox.Text = data.ConnectionData;
            SkyPAOffsetBox.Value = ToAngle(data.SkyPAOffset);
            ParkPositionBox.Value = ToAngle(data.ParkPosition);
            HomeOnStartBox.Checked = data.HomeOnStart;
        }

        private static decimal ToAngle(double value)
        {
            decimal angle = Math.Round((decimal)((value % 360 + 360) % 360), 2);
            return angle >= 360 ? 0 : angle;
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            myData = new PyxisData(myData.PyxisType, myData.Name, myData.PyxisInstanceGuid, (double)SkyPAOffsetBox.Value, myData.StepTime, ConnectionBox.Text, HomeOnStartBox.Checked, (double)ParkPositionBox.Value);
            Pyxis2and3 pyxis = myPyxis as Pyxis2and3;
            if (pyxis != null)
            {
                pyxis.SavedSerialPortName = myData.ConnectionData;
                pyxis.SkyPAOffset = myData.SkyPAOffset;
                pyxis.ParkPosition = myData.ParkPosition;
                pyxis.HomeOnStart = myData.HomeOnStart;
            }
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        private void cancelBtn_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }
    }
}
