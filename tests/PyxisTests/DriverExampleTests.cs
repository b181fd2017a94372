using System;
using System.Diagnostics;
using System.IO;
using CommunicationObjects;
using Jalrobex;
using PyxisInterface;
using Xunit;

namespace PyxisTests
{
    /// <summary>
    /// Runs examples/RotatorClient/run.sh, the README's start of the driver, and talks to it on its
    /// standard input and output.
    /// </summary>
    public sealed class ExampleRun : IDisposable
    {
        /// <summary>
        /// Each run gets its own folder, so setups and connection files never pass from one test to
        /// another.
        /// </summary>
        public readonly string DataFolder = Path.Combine(Path.GetTempPath(), "pyxis-" + Guid.NewGuid());
        public readonly Process Example;

        public ExampleRun(PyxisData setup)
        {
            var setups = new SerializableDictionary<Guid, PyxisData>();
            setups.TryAdd(setup.PyxisInstanceGuid, setup);
            // XDG_DATA_HOME is set to DataFolder below, so this is the setup file the example
            // finds under Jalrobex/PyxisData. It is written before the example starts.
            Serializer.SerializeObject(setups, Path.Combine(DataFolder, "Jalrobex", "PyxisData", "PyxisDataDictionary.xml"));
            var start = new ProcessStartInfo("bash", Path.Combine(SerialLine.Repository, "examples", "RotatorClient", "run.sh"))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            start.EnvironmentVariables["XDG_DATA_HOME"] = DataFolder;
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = DataFolder;
            start.EnvironmentVariables["PYXIS_PORT"] = "/dev/ttyUSB5";
            Example = Process.Start(start);
            // Standard error is drained so a full pipe cannot stall the example.
            Example.ErrorDataReceived += (sender, e) => { };
            Example.BeginErrorReadLine();
        }

        /// <summary>Sends one command line and gives back the example's answer to it.</summary>
        public string Ask(string command)
        {
            Example.StandardInput.WriteLine(command);
            string line;
            // Lines that start with neither "> " (answer) nor "! " (error) are skipped. A null
            // means the output closed; it is returned, so the caller's comparison fails instead of
            // reading forever.
            do
                line = Example.StandardOutput.ReadLine();
            while (line != null && !line.StartsWith("> ") && !line.StartsWith("! "));
            return line;
        }

        public void AskUntil(string command, string answer)
        {
            // Each try sends the command again.
            Wait.Until(() => Ask(command) == answer);
        }

        public void Dispose()
        {
            // An example that already ended on its own is left alone.
            if (!Example.HasExited)
                Example.Kill();
        }
    }

    public class DriverExampleTests
    {
        private static void RunSession(PyxisData setup, string stepSize)
        {
            using (var run = new ExampleRun(setup))
            {
                // The driver gives its own default name when the server's first answer takes
                // more than its 5 s wait, and keeps the late answer for the next call.
                run.AskUntil("Name", "> " + setup.Name);
                Assert.Equal("> False", run.Ask("Connected"));
                Assert.Equal("> done", run.Ask("Connected true"));
                Assert.Equal("> True", run.Ask("Connected"));

                Assert.Equal("> done", run.Ask("MoveAbsolute 90"));
                run.AskUntil("IsMoving", "> False");
                Assert.Equal("> 90", run.Ask("Position"));
                // 400 is more than a full turn, so the move is refused with an error line, not an
                // exception.
                Assert.StartsWith("! Move - '400' is an invalid value", run.Ask("Move 400"));

                // Home answers with an empty line while homing is still running, so IsHoming reads
                // True at once.
                Assert.Equal("> ", run.Ask("Action Home \"\""));
                Assert.Equal("> True", run.Ask("Action IsHoming \"\""));
                run.AskUntil("Action IsHoming \"\"", "> False");
                Assert.Equal("> 0", run.Ask("Position"));

                Assert.Equal("> done", run.Ask("Reverse true"));
                Assert.Equal("> True", run.Ask("Reverse"));
                Assert.Equal("> " + stepSize, run.Ask("StepSize"));
                Assert.Equal("! The requested action (Dance) is not supported by this driver.", run.Ask("Action Dance \"\""));
                Assert.Equal("! CommandString is not implemented in this driver.", run.Ask("CommandString x true"));
                Assert.Equal("> done", run.Ask("Connected false"));

                // Closing standard input ends the session. The example must exit within 60 s and
                // leave no PyxisServer process behind.
                run.Example.StandardInput.Close();
                Assert.True(run.Example.WaitForExit(60000));
                Assert.Empty(Process.GetProcessesByName("PyxisServer"));
                var clients = Serializer.DeSerializeObjectFromFile<SerializableDictionary<ClientIdentity, ClientGuids>>(
                    Path.Combine(run.DataFolder, "Jalrobex", "PyxisData", "ConnectionDictionary.xml"));
                // The session is recorded under the name "RotatorClient" with instance number 0.
                Assert.Contains(new ClientIdentity("RotatorClient", 0), clients.Keys);
            }
        }

        [Fact]
        public void DriverServesTheLERotator()
        {
            RunSession(new PyxisData(PyxisTypes.PyxisLE, "LE", Guid.NewGuid(), 0, "Default", "LE-1", true, 0), "0.1");
        }

        [Fact]
        public void DriverServesTheSerialRotator()
        {
            // 0.0078125 is 360 / 46080, one step at the 3-inch resolution asserted in
            // Pyxis2and3Tests.
            RunSession(new PyxisData(PyxisTypes.Pyxis3, "Serial", Guid.NewGuid(), 0, "Default", "/dev/ttyUSB5", true, 0), "0.0078125");
        }
    }
}
