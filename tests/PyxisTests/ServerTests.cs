using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using CommunicationObjects;
using Jalrobex;
using PyxisInterface;
using RedCorona.Net;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PyxisTests
{
    /// <summary>
    /// A PyxisServer process with its own data folder (the local application data), and a
    /// connection to it that speaks CommObj lines as the driver does.
    /// </summary>
    public sealed class ServerSession : IDisposable
    {
        /// <summary>
        /// Each session gets a fresh folder, so files saved by one test never reach another.
        /// </summary>
        public readonly string DataFolder = Path.Combine(Path.GetTempPath(), "pyxis-" + Guid.NewGuid());
        public readonly Process Server;
        private TcpClient socket;
        private StreamReader reader;
        private StreamWriter writer;
        private uint transactionId;

        public ServerSession(SerializableDictionary<Guid, PyxisData> setups = null)
        {
            // The setups are written before the server starts so that it finds them when it
            // starts.
            if (setups != null)
                Serializer.SerializeObject(setups, Path.Combine(DataFolder, "Jalrobex", "PyxisData", "PyxisDataDictionary.xml"));
            var start = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PyxisServer.exe")) { UseShellExecute = false };
            // Under mono these variables decide where local application data lives, which points
            // the server at DataFolder.
            start.EnvironmentVariables["XDG_DATA_HOME"] = DataFolder;
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = DataFolder;
            // The server process only sees the environment given here, not the one set in this
            // test process.
            start.EnvironmentVariables["PYXISLE_SERIALS"] = "LE-1";
            Server = Process.Start(start);
            // Connecting is retried until the server has started listening on its fixed address
            // and port.
            Wait.Until(() =>
            {
                try { socket = new TcpClient("127.0.0.123", 7000); return true; }
                catch (SocketException) { return false; }
            });
            reader = new StreamReader(socket.GetStream());
            // AutoFlush sends each line at once; without it Exchange would wait on ReadLine for a
            // reply to a message that was never sent.
            writer = new StreamWriter(socket.GetStream()) { AutoFlush = true };
        }

        public Guid DriverId { get; private set; }
        public Guid PyxisId { get; private set; }

        public string DataFile(string name)
        {
            return Path.Combine(DataFolder, "Jalrobex", "PyxisData", name);
        }

        /// <summary>The handshake, naming a live process as the client program.</summary>
        public CommObj Handshake(Process client)
        {
            var hello = new CommObj();
            hello.Command.CommandStr = "Setup Connection";
            // The server identifies the client by its name, process id and start time, so these
            // must belong to a running process.
            hello.Command.Payload = new object[] { client.ProcessName, client.Id.ToString(), client.StartTime.ToString() };
            CommObj reply = Exchange(hello);
            DriverId = reply.DriverID;
            PyxisId = reply.Command.PyxisID;
            return reply;
        }

        public CommObj Send(string command, Guid pyxisId, params object[] payload)
        {
            // Pre-increment makes the first command's transaction id 1.
            var message = new CommObj { DriverID = DriverId, TransactionID = ++transactionId };
            message.Command.PyxisID = pyxisId;
            message.Command.CommandStr = command;
            // A command with no arguments is sent with a null payload.
            message.Command.Payload = payload.Length == 0 ? null : payload;
            return Exchange(message);
        }

        private CommObj Exchange(CommObj message)
        {
            writer.Write(Serializer.SerializeObject(message) + "\n");
            CommObj reply;
            // Lines with another transaction id are skipped until the reply to this message
            // arrives.
            do
                reply = Serializer.DeSerializeObject<CommObj>(reader.ReadLine());
            while (reply.TransactionID != message.TransactionID);
            return reply;
        }

        public void Dispose()
        {
            socket?.Close();
            // The server may already have ended on its own, as the handshake test expects.
            if (!Server.HasExited)
                Server.Kill();
            Server.WaitForExit();
        }
    }

    public class ServerTests
    {
        private static Process StartClientProgram()
        {
            // A long sleep stands as a live client program; its process name is "sleep".
            return Process.Start(new ProcessStartInfo("sleep", "600") { UseShellExecute = false });
        }

        [Fact]
        public void HandshakeGivesANewClientIdsAndTheServerEndsOnceTheClientIsGone()
        {
            using (Process client = StartClientProgram())
            using (Process secondInstance = StartClientProgram())
            using (var session = new ServerSession())
            {
                CommObj reply = session.Handshake(client);

                Assert.Equal("Setup Connection", reply.Command.CommandStr);
                Assert.NotEqual(Guid.Empty, reply.DriverID);
                var saved = Serializer.DeSerializeObjectFromFile<SerializableDictionary<ClientIdentity, ClientGuids>>(session.DataFile("ConnectionDictionary.xml"));
                Assert.Contains(saved, pair => pair.Key.ClientName == "sleep" && pair.Value.ClientId == reply.DriverID);

                // A second instance of the same program that ends first leaves the server running.
                session.Handshake(secondInstance);
                // Ending the second instance of the same program must not end the server within 6
                // s.
                secondInstance.Kill();
                Assert.False(session.Server.WaitForExit(6000));
                client.Kill();
                // Once the last client is gone, the server must end within 15 s.
                Assert.True(session.Server.WaitForExit(15000));
            }
        }

        [Fact]
        public void SavedInstancesAnswerTheirCommands()
        {
            var setups = new SerializableDictionary<Guid, PyxisData>();
            Guid le = Guid.NewGuid(), serial = Guid.NewGuid();
            setups.TryAdd(le, new PyxisData(PyxisTypes.PyxisLE, "LE", le, 0, "Default", "LE-1", true, 0));
            setups.TryAdd(serial, new PyxisData(PyxisTypes.Pyxis3, "Serial", serial, 10, "Default", "/dev/ttyUSB5", true, 0));

            using (var line = new SerialLine("3.5", "/dev/ttyUSB5"))
            using (Process client = StartClientProgram())
            using (var session = new ServerSession(setups))
            {
                session.Handshake(client);
                // The handshake reply names one of the saved instances, not a fixed one.
                Assert.Contains(session.PyxisId, new[] { le, serial });

                foreach (Guid id in new[] { le, serial })
                {
                    Assert.Equal(new object[] { true }, session.Send("Connect", id, true).Command.Payload);
                    Assert.Equal(new object[] { true }, session.Send("Connected", id).Command.Payload);
                    Assert.Equal(new object[] { "Move Started" }, session.Send("MoveAbsolute", id, 90f).Command.Payload);
                    Wait.Until(() => !(bool)session.Send("isMoving", id).Command.Payload[0]);
                    // Position is answered as a float, with each instance's sky offset already
                    // taken into account.
                    Assert.Equal(new object[] { 90f }, session.Send("Position", id).Command.Payload);
                    Assert.Equal(new object[] { setups[id].Name }, session.Send("Name", id).Command.Payload);
                    Assert.Equal(new object[] { false }, session.Send("Connect", id, false).Command.Payload);
                }

                // A command for an unknown instance id gets an Error reply that carries the
                // message and the command name.
                CommObj error = session.Send("Position", Guid.NewGuid());
                Assert.Equal("Error", error.Command.CommandStr);
                Assert.Contains("No instance found", (string)error.Command.Payload[0]);
                Assert.Equal("Position", error.Command.Payload[1]);
            }
        }

        /// <summary>
        /// The server's own message handling, called through reflection on this thread so that the
        /// dialogs it opens can be answered; its replies come back over a loopback socket pair.
        /// </summary>
        [Fact]
        public void SetupDialogSavesTheEditedSetupAndOffersTheInstancesForADeviceWithNoDriver()
        {
            // Here the server code runs inside this process, so the serial list is set in this
            // process's environment.
            Environment.SetEnvironmentVariable("PYXISLE_SERIALS", "LE-1");
            Type server = Type.GetType("PyxisServer.PyxisServer, PyxisServer");
            Func<string, FieldInfo> field = name => server.GetField(name, BindingFlags.NonPublic | BindingFlags.Static);
            // The trailing separator matters because file names are appended to dataPath directly.
            string folder = Path.Combine(Path.GetTempPath(), "pyxis-" + Guid.NewGuid()) + "/";
            Guid le = Guid.NewGuid(), driver = Guid.NewGuid();
            var setups = new SerializableDictionary<Guid, PyxisData>();
            setups.TryAdd(le, new PyxisData(PyxisTypes.PyxisLE, "LE", le, 0, "Default", "LE-1", true, 0));
            Serializer.SerializeObject(setups, folder + "PyxisDataDictionary.xml");
            field("dataPath").SetValue(null, folder);
            // The dictionaries are loaded only after dataPath points at the temporary folder.
            server.GetMethod("loadDictionaries", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);

            // Port 0 picks a free port; ParseMessage writes its replies to the near end, and they
            // are read from the far end.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using (var far = new TcpClient())
            {
                far.Connect((IPEndPoint)listener.LocalEndpoint);
                var near = new ClientInfo(listener.AcceptSocket(), false);
                var replies = new StreamReader(far.GetStream());
                Func<string, Guid, object[], CommObj> send = (command, pyxisId, payload) =>
                {
                    var message = new CommObj { DriverID = driver };
                    message.Command.CommandStr = command;
                    message.Command.PyxisID = pyxisId;
                    message.Command.Payload = payload;
                    // ParseMessage runs synchronously on this thread, so the answerer can fill in
                    // the dialogs it opens.
                    server.GetMethod("ParseMessage", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { near, Serializer.SerializeObject(message) });
                    return Serializer.DeSerializeObject<CommObj>(replies.ReadLine());
                };

                Assert.Equal(new object[] { true }, send("Connect", le, new object[] { true }).Command.Payload);
                using (new DialogAnswerer(form =>
                {
                    DialogAnswerer.Get<NumericUpDown>(form, "SkyPAOffsetBox").Value = 30.5m;
                    DialogAnswerer.Click(form, "btnOk");
                }))
                    Assert.Equal("Setup Dialog", send("Setup Dialog", le, null).Command.CommandStr);
                // OK in the setup dialog writes the edited offset back to the dictionary file.
                Assert.Equal(30.5, Serializer.DeSerializeObjectFromFile<SerializableDictionary<Guid, PyxisData>>(folder + "PyxisDataDictionary.xml")[le].SkyPAOffset);

                var shown = new List<string>();
                using (new DialogAnswerer(form =>
                {
                    shown.Add(form.GetType().Name);
                    DialogAnswerer.Click(form, "cancelBtn");
                }))
                    Assert.Equal("Setup Dialog", send("Setup Dialog", Guid.NewGuid(), null).Command.CommandStr);
                Assert.Equal(new[] { "InstanceControl" }, shown);
                // Cancelling InstanceControl leaves the single instance in place, and it stays
                // connected.
                Assert.Single((IEnumerable)field("PyxisInstanceDictionary").GetValue(null));
                Assert.Equal(new object[] { true }, send("Connected", le, null).Command.Payload);
            }
        }
    }
}
