/*
 * A dialog that walks the user through setting up one Pyxis device and hands back its settings as
 * a PyxisData record. Choosing a model fills the connection list with rotator serial numbers or
 * serial port names. Choosing a connection enables the connection test. Only a successful test
 * enables OK and Setup, and OK builds the returned record from the tested device's settings.
 * ReturnPyxisData, myPyxis and connData carry the choices between these handlers, so the steps
 * must happen in that order.
 */
using System;
using System.Windows.Forms;
using System.IO.Ports;
using PyxisInterface.PyxisDevices.PyxisLE;
using PyxisInterface.PyxisDevices.Pyxis2and3;

namespace PyxisInterface
{
    public partial class NewInstanceWizard : Form
    {
        private PyxisData localDataStore;
        /// <summary>
        /// Holds the record being built while the dialog is open; after OK it is replaced by a
        /// complete record with a fresh Guid.
        /// </summary>
        public PyxisData ReturnPyxisData
        {
            get
            {
                return (localDataStore);
            }
            set
            {
                localDataStore = value;
            }
        }

        /// <summary>
        /// Null until the first connection test, then the last device object tested, whether or not
        /// it connected.
        /// </summary>
        private IPyxis myPyxis;
        private string connData;

        private Rotators RotatorManager;

        public NewInstanceWizard(string name)
        {
            ReturnPyxisData = new PyxisData();
            RotatorManager = new Rotators();
            InitializeComponent();

            // The handler is attached only after the list is filled and cleared to -1, so it never
            // runs while SelectedValue is still null.
            PyxisTypeBox.DataSource = Enum.GetValues(typeof(PyxisTypes));
            PyxisTypeBox.SelectedIndex = -1;
            PyxisTypeBox.SelectedIndexChanged += new EventHandler(PyxisTypeBox_SelectedIndexChanged);
            this.FormClosed += new FormClosedEventHandler(NewInstanceWizard_FormClosed);

            ReturnPyxisData.Name = name;
            NameLbl.Text = name;
            PyxisTypeBox.Enabled = true;

            // A minimized wizard is restored and then activated so the user sees it in front.
            if (this.WindowState == FormWindowState.Minimized)
                this.WindowState = FormWindowState.Normal;

            this.Activate();
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            Guid newID = System.Guid.NewGuid();
            // The offset, step size, home and park values come from the tested device, which may
            // have been changed through Setup. The step size is stored as text in StepTime.
            // myPyxis cannot be null here because OK is enabled only after a test connects.
            ReturnPyxisData = new PyxisData(ReturnPyxisData.PyxisType, ReturnPyxisData.Name, newID, myPyxis.SkyPAOffset, myPyxis.StepSize.ToString(), connData, myPyxis.HomeOnStart, myPyxis.ParkPosition);
            if (myPyxis.Connected)
                myPyxis.Connected = false;
            this.DialogResult = DialogResult.OK;
            this.Close();
        }
        
        private void PyxisTypeBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            PyxisTypes type;
            // SelectedValue is a PyxisTypes value, so its name parses back to the same member.
            Enum.TryParse<PyxisTypes>(PyxisTypeBox.SelectedValue.ToString(),out type);
            ConnectionMethodBox.Items.Clear();
            if (type == PyxisTypes.PyxisLE)
            {
                foreach (Rotator rot in RotatorManager.RotatorList)
                {
                    ConnectionMethodBox.Items.Add(rot.SerialNumber);
                }
            } else
            {
                foreach (string s in SerialPort.GetPortNames())
                {
                    ConnectionMethodBox.Items.Add(s);
                }
            }
            ReturnPyxisData.PyxisType = type;
            ConnectionMethodBox.Enabled = true;
            // A new model needs a new connection test before OK.
            btnOk.Enabled = false;
            SetupBtn.Enabled = false;
        }

        private void ConnectionMethodBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            btnOk.Enabled = false;
            SetupBtn.Enabled = false;
            // Clearing the list can leave no item selected, and then there is nothing to store.
            if (ConnectionMethodBox.SelectedIndex < 0)
                return;
            ReturnPyxisData.ConnectionData = ConnectionMethodBox.Items[ConnectionMethodBox.SelectedIndex].ToString();
            connData = ReturnPyxisData.ConnectionData; 
            TestConnection.Enabled = true;
        }

        private void TestConnection_Click(object sender, EventArgs e)
        {
            // A new device object is built on every test from the currently chosen model and
            // connection; the one tested before is released first, and OK waits for this test.
            if (myPyxis != null && myPyxis.Connected)
                myPyxis.Connected = false;
            btnOk.Enabled = false;
            SetupBtn.Enabled = false;
            if (ReturnPyxisData.PyxisType == PyxisTypes.PyxisLE)
                myPyxis = new PyxisLEWrapper(ReturnPyxisData);
            else
                myPyxis = new Pyxis2and3(ReturnPyxisData);
            
            try
            {
                // If connecting throws, the handler returns early and OK and Setup stay disabled.
                myPyxis.Connected = true;
            }
            catch
            {
                MessageBox.Show("Unable to connect to the Pyxis with the current settings. Make sure that another program is not using this port and check your cables.");
                return;
            }
            btnOk.Enabled = true;
            SetupBtn.Enabled = true;
        }

        private void SetupDialog_Click(object sender, EventArgs e)
        {
            // Setup is enabled only after a successful test, so a connected device exists here.
            myPyxis.SetupDialog();
        }


        private void cancelBtn_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }

        /// <summary>
        /// However the wizard closes (Cancel, the close box or OK), a tested device is released so
        /// that its port or unit is free again.
        /// </summary>
        private void NewInstanceWizard_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (myPyxis != null && myPyxis.Connected)
                myPyxis.Connected = false;
        }
    }
}
