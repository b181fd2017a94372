using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Jalrobex;
using PyxisInterface;
using PyxisInterface.PyxisDevices.Pyxis2and3;
using Xunit;

namespace PyxisTests
{
    public class ScreensTests
    {
        static ScreensTests()
        {
            // The serial list is set before any wizard or wrapper reads it; only LE-1 and LE-2
            // count as attached.
            Environment.SetEnvironmentVariable("PYXISLE_SERIALS", "LE-1,LE-2");
        }

        /// <summary>
        /// Picks the LE model, the given serial number and tests the connection, as a person would.
        /// </summary>
        private static void CreateLEInstance(Form wizard, string serialNumber)
        {
            // The model is chosen first so that ConnectionMethodBox lists the LE serials the given
            // one is picked from.
            DialogAnswerer.Get<ComboBox>(wizard, "PyxisTypeBox").SelectedItem = PyxisTypes.PyxisLE;
            ComboBox connections = DialogAnswerer.Get<ComboBox>(wizard, "ConnectionMethodBox");
            connections.SelectedItem = serialNumber;
            DialogAnswerer.Click(wizard, "TestConnection");
        }

        [Fact]
        public void WizardListsTheAttachedLERotatorsAndBuildsTheTestedInstance()
        {
            using (var wizard = new NewInstanceWizard("Scope"))
            {
                wizard.Show();
                Assert.NotNull(wizard.Icon);
                // Setup stays disabled until a connection has been tested.
                Assert.False(DialogAnswerer.Get<Button>(wizard, "SetupBtn").Enabled);

                CreateLEInstance(wizard, "LE-2");
                Assert.Equal(new[] { "LE-1", "LE-2" }, DialogAnswerer.Get<ComboBox>(wizard, "ConnectionMethodBox").Items.Cast<string>());
                Assert.True(DialogAnswerer.Get<Button>(wizard, "SetupBtn").Enabled);
                DialogAnswerer.Click(wizard, "btnOk");

                PyxisData created = wizard.ReturnPyxisData;
                // The name comes from the wizard's constructor argument, not from the device.
                Assert.Equal(new object[] { PyxisTypes.PyxisLE, "Scope", "LE-2" }, new object[] { created.PyxisType, created.Name, created.ConnectionData });
                Assert.NotEqual(Guid.Empty, created.PyxisInstanceGuid);
            }
        }

        [Fact]
        public void WizardReleasesEachTestedDeviceAndOffersOkOnlyForATestedConnection()
        {
            IPyxis retested, closed;
            using (var wizard = new NewInstanceWizard("Scope"))
            {
                wizard.Show();
                CreateLEInstance(wizard, "LE-1");
                retested = DialogAnswerer.Get<IPyxis>(wizard, "myPyxis");
                // A second test builds a new device in myPyxis and disconnects the one it
                // replaces.
                DialogAnswerer.Click(wizard, "TestConnection");
                closed = DialogAnswerer.Get<IPyxis>(wizard, "myPyxis");
                Assert.False(retested.Connected);
                Assert.True(closed.Connected);

                // Changing the serial after a test disables OK and Setup until the new choice is
                // tested.
                DialogAnswerer.Get<ComboBox>(wizard, "ConnectionMethodBox").SelectedItem = "LE-2";
                Assert.False(DialogAnswerer.Get<Button>(wizard, "btnOk").Enabled);
                Assert.False(DialogAnswerer.Get<Button>(wizard, "SetupBtn").Enabled);
                wizard.Close();
            }
            // Closing the wizard disconnects the last tested device too.
            Assert.False(closed.Connected);
        }

        [Fact]
        public void SetupDialogOkChangesTheDeviceAndCancelChangesNothing()
        {
            var data = new PyxisData(PyxisTypes.Pyxis3, "Scope", Guid.NewGuid(), 10, "Default", "/dev/ttyUSB7", true, 45);
            var pyxis = new Pyxis2and3(data);

            PyxisData cancelled;
            // The callback fills and closes the dialog that SetupDialog opens on this thread.
            using (new DialogAnswerer(form =>
            {
                DialogAnswerer.Get<NumericUpDown>(form, "SkyPAOffsetBox").Value = 99;
                DialogAnswerer.Click(form, "cancelBtn");
            }))
                cancelled = pyxis.SetupDialog();
            // Cancel hands back the very same data object and leaves the device's offset at 10.
            Assert.Same(data, cancelled);
            Assert.Equal(10, pyxis.SkyPAOffset);

            PyxisData edited;
            using (new DialogAnswerer(form =>
            {
                DialogAnswerer.Get<ComboBox>(form, "ConnectionBox").Text = "/dev/ttyUSB6";
                DialogAnswerer.Get<NumericUpDown>(form, "SkyPAOffsetBox").Value = 30.5m;
                DialogAnswerer.Get<NumericUpDown>(form, "ParkPositionBox").Value = 90;
                DialogAnswerer.Get<CheckBox>(form, "HomeOnStartBox").Checked = false;
                DialogAnswerer.Click(form, "btnOk");
            }))
                edited = pyxis.SetupDialog();

            // The decimal 30.5m entered in the box comes back as the double 30.5.
            Assert.Equal(new object[] { "/dev/ttyUSB6", 30.5, 90.0, false },
                new object[] { pyxis.SavedSerialPortName, pyxis.SkyPAOffset, pyxis.ParkPosition, pyxis.HomeOnStart });
            // Type, name and instance Guid are carried over from the original data; only the
            // edited fields change.
            Assert.Equal(new object[] { PyxisTypes.Pyxis3, "Scope", data.PyxisInstanceGuid, "/dev/ttyUSB6", 30.5, 90.0, false },
                new object[] { edited.PyxisType, edited.Name, edited.PyxisInstanceGuid, edited.ConnectionData, edited.SkyPAOffset, edited.ParkPosition, edited.HomeOnStart });
        }

        [Fact]
        public void InstanceControlAddsRemovesAndAssignsOnACopy()
        {
            var saved = new SerializableDictionary<Guid, PyxisData>();
            Guid kept = Guid.NewGuid(), removed = Guid.NewGuid();
            saved.TryAdd(kept, new PyxisData(PyxisTypes.PyxisLE, "Kept", kept, 0, "Default", "LE-1", true, 0));
            saved.TryAdd(removed, new PyxisData(PyxisTypes.PyxisLE, "Removed", removed, 0, "Default", "LE-1", true, 0));

            // The control edits a copy, so a cancelled Remove leaves both saved entries in place.
            using (var cancelled = new InstanceControl(saved, kept, "Kept"))
            using (new DialogAnswerer(form =>
            {
                DialogAnswerer.Click(form, "RemoveBtn");
                // With the selected instance removed, OK is disabled.
                Assert.False(DialogAnswerer.Get<Button>(form, "btnOk").Enabled);
                DialogAnswerer.Click(form, "cancelBtn");
            }))
                Assert.Equal(DialogResult.Cancel, cancelled.ShowDialog());
            Assert.Equal(2, saved.Count);

            using (var control = new InstanceControl(saved, removed, "Removed"))
            {
                using (new DialogAnswerer(form =>
                {
                    // NewBtn opens the new instance wizard, which the else branch fills in as a
                    // person would.
                    if (form is InstanceControl)
                    {
                        Assert.Equal("Removed", DialogAnswerer.Get<ListBox>(form, "InstanceList").SelectedItem);
                        DialogAnswerer.Click(form, "RemoveBtn");
                        DialogAnswerer.Get<TextBox>(form, "NewNameBox").Text = "Added";
                        DialogAnswerer.Click(form, "NewBtn");
                        DialogAnswerer.Click(form, "btnOk");
                    }
                    else
                    {
                        CreateLEInstance(form, "LE-1");
                        DialogAnswerer.Click(form, "btnOk");
                    }
                }))
                    Assert.Equal(DialogResult.OK, control.ShowDialog());

                // The saved dictionary still holds two entries; the edited set is read from the
                // control's own dictionary.
                Assert.Equal(2, saved.Count);
                Assert.Equal(new[] { "Added", "Kept" }, control.PyxisDataDictionary.Values.Select(data => data.Name).OrderBy(name => name));
                // The newly added instance becomes the control's selected instance.
                Assert.Equal("Added", control.PyxisDataDictionary[control.pyxisInstanceID].Name);
            }
        }

        [Fact]
        public void SelectorCountsItsClientsAndHandsEachANewDevice()
        {
            var shown = new List<string>();
            Form firstBox = null;
            bool bothOpen = false;
            IPyxis first = null, second = null;
            // A second client calls GetInstance on its own thread while the first one's message is
            // still open.
            var other = new System.Threading.Thread(() => second = PyxisSelector.GetInstance(PyxisTypes.Pyxis2, "Client", 0));
            // The client count is a private static field, so it is read by reflection.
            Func<int> count = () => (int)typeof(PyxisSelector).GetField("connectedClients", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            int before = count();
            using (new DialogAnswerer(form =>
            {
                shown.Add(form.Text);
                if (firstBox == null)
                {
                    // A second client asks while the first one's message is still open.
                    firstBox = form;
                    other.Start();
                    // The timer closes the first box after 3 s, giving the second box time to
                    // appear while the first is still visible.
                    var later = new Timer { Interval = 3000 };
                    later.Tick += (sender, e) => { later.Dispose(); firstBox.Close(); };
                    later.Start();
                }
                else
                {
                    bothOpen = firstBox.Visible;
                    form.Close();
                }
            }))
            {
                first = PyxisSelector.GetInstance(PyxisTypes.Pyxis2, "Client", 0);
                // DoEvents keeps this thread's message loop running while waiting for the other
                // client's thread to finish.
                Wait.Until(() => { Application.DoEvents(); return !other.IsAlive; });
            }
            Assert.True(bothOpen);
            // Each GetInstance call adds one client.
            Assert.Equal(before + 2, count());
            Assert.IsType<Pyxis2and3>(first);
            // Each client gets its own device object.
            Assert.NotSame(first, second);
            Assert.Equal(2, shown.Count);
        }
    }
}
