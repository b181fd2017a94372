/*
 * Implements an ASCOM IRotatorV2 driver that does no device I/O itself; it forwards each call to a
 * separate PyxisServer process over a TCP socket on a loopback address. Constructing a Rotator
 * launches PyxisServer.exe from the assembly's folder, opens the client socket and sends a "Setup
 * Connection" handshake, whose reply supplies the driver and device ids. Each command is a
 * serialized CommObj with a fresh transaction id, which SendCommand adds to a shared pending set.
 * The socket read callback, ParseMessage, stores the reply payload in a static cache field and
 * removes the id, while the calling thread polls the set in timerLock and then returns the cached
 * value. Errors come back as "Error" messages that timerLock rethrows, and a one-second timer
 * checks that the server process still exists.
 */
using System;
using System.Runtime.InteropServices;

using ASCOM;
using ASCOM.PyxisUniversal;
using ASCOM.DeviceInterface;
using ASCOM.Utilities;
using RedCorona.Net;
using System.Collections.Generic;
using CommunicationObjects;
using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.Timers;
using System.IO;
using System.Threading;
using System.Reflection;

namespace ASCOM.PyxisUniversal
{
    /// <summary>
    /// The COM class id that regasm registers for this class; with no ProgId attribute, COM clients
    /// reach the class by its full type name, which matches ASCOMdriverID.
    /// </summary>
    [Guid("11122d3b-5e34-4fca-833e-c805d991eed7")]
    [ClassInterface(ClassInterfaceType.None)]
    public class Rotator : IRotatorV2
    {

        internal static string comPort;
        /// <summary>
        /// Set from the profile by ReadProfile and copied into tl.Enabled once in the constructor,
        /// so a change only affects objects created afterwards.
        /// </summary>
        internal static bool traceState;
        internal static string ASCOMdriverID = "ASCOM.PyxisUniversal.Rotator";
        private static string driverDescription = "Pyxis Commander";
        internal static string traceStateProfileName = "Trace Level";
        /// <summary>
        /// Used when the profile has no Trace Level entry; Convert.ToBoolean turns it into false.
        /// </summary>
        internal static string traceStateDefault = "false";

        /// <summary>
        /// Every 127.x.x.x address is loopback, so the socket stays on this machine; InitClient
        /// connects to this address and port, where PyxisServer has to be listening.
        /// </summary>
        internal static string host = "127.0.0.123";
        internal static int port = 7000;

        /// <summary>
        /// Both ids start empty and are filled in from the Setup Connection reply; SendCommand
        /// stamps them on every later command.
        /// </summary>
        internal static Guid driverId = Guid.Empty;
        internal static Guid pyxisId = Guid.Empty;
        /// <summary>
        /// Shared command counter. SendCommand increments it before use, so the first command gets
        /// id 1, and 0 stays free for the handshake that InitClient sends.
        /// </summary>
        internal static uint transactionId = 0;
        /// <summary>
        /// Per-instance list of the names that Action accepts; ArrayList.Contains compares strings
        /// exactly, so case matters.
        /// </summary>
        private ArrayList SupportedActionsList;
        /// <summary>
        /// Holds the result of the last Connected reply or setter; it is static, so all Rotator
        /// objects in the process share it.
        /// </summary>
        private static bool connectedState;
        private Util utilities;
        private TraceLogger  tl;

        /// <summary>
        /// One socket shared by all instances; each constructor replaces it through InitClient.
        /// </summary>
        private static RedCorona.Net.ClientInfo ClientConnection;

        /// <summary>
        /// Ids still waiting for a reply. The socket read callback removes them while the caller's
        /// thread polls, so every access takes the collection's own lock.
        /// </summary>
        private static SynchronizedCollection<uint> pendingTransactions = new SynchronizedCollection<uint>();

        /// <summary>
        /// Shared by all instances. The Setup Connection reply starts it, connecting enables it and
        /// disconnecting disables it; while running it calls OnTimedEvent every second.
        /// </summary>
        private static System.Timers.Timer serverWatchTimer = new System.Timers.Timer();
        
        public Rotator()
        {
            SupportedActionsList = new ArrayList();
            SupportedActionsList.Add("Home");
            SupportedActionsList.Add("IsHoming");
            SupportedActionsList.Add("Park");
            SupportedActionsList.Add("Sleep");
            SupportedActionsList.Add("Wake");
            

            // ConstructorLock is an instance field, so this lock only serialises one object's
            // constructor.
            // Two Rotator instances can still each start a server and a client.
            lock (ConstructorLock)
            {
                // Order matters. The server is launched and given time to appear before InitClient
                // connects to it. The timer handler and interval are set before InitClient because
                // the handshake reply starts the timer.
                startServer();
                ReadProfile();
                serverWatchTimer.Elapsed += new ElapsedEventHandler(OnTimedEvent);
                serverWatchTimer.Interval = 1000;
                // Created after ReadProfile, so traceState already holds the profile value when tl
                // is enabled.
                tl = new TraceLogger("", "PyxisUniversal");
                tl.Enabled = traceState;
                tl.LogMessage("Rotator", "Starting initialisation");
                connectedState = false; 
                utilities = new Util(); 
                tl.LogMessage("Rotator", "Completed initialisation");
                InitClient();
            }


            

        }

        /// <summary>
        /// Does nothing until the handshake has set serverOnline; after that, each tick scans all
        /// processes and returns as soon as one named PyxisServer is found.
        /// </summary>
        private void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            if(serverOnline){
                Process[] listProcesses = Process.GetProcesses();
                foreach (Process p in listProcesses)
                {
                    try
                    {
                        if (p.ProcessName == "PyxisServer")
                        {
                            return;
                        }
                    }
                    catch (InvalidOperationException) { } // exited since it was listed
                }

                // Clearing the pending set ends every waiting loop in timerLock. Dropping
                // connectedState makes CheckConnected reject later calls.
                pendingTransactions.Clear();
          
                connectedState = false;
                throw new Exception("Server Failure please recreate driver object");
            }
        }

        /// <summary>
        /// Matches by process name, which has no .exe extension, so any process named PyxisServer
        /// counts, not only the one startServer launched.
        /// </summary>
        private static bool CheckServerState(){
            Process[] listProcesses = Process.GetProcesses();

            foreach (Process p in listProcesses)
            {
                try
                {
                    if (p.ProcessName == "PyxisServer")
                    {
                        return true;
                    }
                }
                catch (InvalidOperationException) { } // exited since it was listed
            }

            return false;
        }



        /// <summary>
        /// Serialises SendCommand, so the id increment, the pending add and the socket send happen
        /// as one step per command across threads.
        /// </summary>
        private static object LockObject = new object();
        private object ConstructorLock = new object();
        /// <summary>
        /// Set by the Setup Connection reply; until then OnTimedEvent skips its process check.
        /// </summary>
        static bool serverOnline = false;
        

        /// <summary>
        /// Starts a new PyxisServer.exe from this assembly's folder on every call, whether or not
        /// one is already running, then waits for it to show up in the process list.
        /// </summary>
        static void startServer()
        {
            try{
                string assemblyFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                string Launch = assemblyFolder + "\\PyxisServer.exe";


                Process server = new Process();
                server.StartInfo.FileName = Launch;
                // If the exe cannot be started, Process.Start throws, and the exception passes out
                // of the Rotator constructor.
                server.Start();

                // Waits 250 ms, then re-checks at most 13 times, sleeping 100 ms before each
                // check: about 1.55 s in all. If the server never appears, the loop simply ends
                // and construction goes on to InitClient.
                int i = 0;
                Thread.Sleep(250);
                while (!CheckServerState())
                {
                    i++;
                    Thread.Sleep(100);
                    if (i > 12) break;
                }
                Thread.Sleep(i);
            }
            catch
            {
                throw;
            }
        }


        static void InitClient()
        {

            ClientConnection = new ClientInfo(Sockets.CreateTCPSocket(host, port), false);
            ClientConnection.MessageType = RedCorona.Net.MessageType.Custom;
            ClientConnection.OnReadMessage += ReadMessage;
            ClientConnection.OnRead += Read;
            // Receiving starts before the handshake is sent, so the reply is handled by Read as
            // soon as it comes in.
            ClientConnection.BeginReceive();
            // Id 0 is marked pending before the send, so the handshake reply's Remove finds it.
            pendingTransactions.Add(0);
            // Every message sent is a serialized CommObj followed by a newline, here and in
            // SendCommand.
            ClientConnection.Send(Serializer.SerializeObject(setupConnection()) + '\n');

            try
            {
                // Waits about five seconds for the handshake. The result is not checked, so after
                // a timeout driverId and pyxisId stay Guid.Empty and serverOnline stays false.
                timerLock(0);
            }
            catch
            {
                throw;
            }
    

        }

        //Private Function to Wait for response from server. request can then see if complete and serve data, Referenced in each Public function call.
        private static bool timerLock(uint transactionId)
        {
            // Polls every 10 ms for at most 500 rounds, roughly five seconds plus overhead.
            // Returns true once ParseMessage removes the id and false on timeout. If an Error
            // reply for the id arrives first, the id and the error entry are removed, and the
            // error's first payload item is thrown as the exception message.
            int timeout = 0;
            while (pendingTransactions.Contains(transactionId) & timeout < 500)
            {
                
                lock (ErrorMessages)
                {
                    if (ErrorMessages.ContainsKey(transactionId))
                    {
                        CommObj errorObj = ErrorMessages.GetValue(transactionId);
                        pendingTransactions.Remove(transactionId);
                        ErrorMessages.RemoveValue(transactionId);
                        throw new Exception((string)errorObj.Command.Payload[0]);
                    }
                }
                timeout++;
                Thread.Sleep(10);
            }
            // Only the Connected getter acts on a false result; every other caller goes on to
            // return its cache field's current value.
            if (pendingTransactions.Contains(transactionId))
            {
                return false;
            }

            return true;
        }

        //Private Function to Wait for response from server. request can then see if complete and serve data, Referenced in each Public function call.
        private static bool timerLockNoTimeout(uint transactionId)
        {
            // Same polling and error handling as timerLock but with no round limit, so it blocks
            // until the server replies or reports an error, or until OnTimedEvent clears the
            // pending set.
            int timeout = 0;
            while (pendingTransactions.Contains(transactionId))
            {

                lock (ErrorMessages)
                {
                    if (ErrorMessages.ContainsKey(transactionId))
                    {
                        CommObj errorObj = ErrorMessages.GetValue(transactionId);
                        pendingTransactions.Remove(transactionId);
                        ErrorMessages.RemoveValue(transactionId);
                        throw new Exception((string)errorObj.Command.Payload[0]);
                    }
                }
                timeout++;
                Thread.Sleep(10);
            }
            if (pendingTransactions.Contains(transactionId))
            {
                return false;
            }

            return true;
        }


        /// <summary>
        /// Builds the handshake with empty ids and transaction 0, since the ids come back in the
        /// reply. It adds the calling process's name, id and start time as strings.
        /// </summary>
        static CommObj setupConnection()
        {
            CommObj infoObj = new CommObj();
            Process currentProcess = Process.GetCurrentProcess();
            infoObj.DriverID = Guid.Empty;
            infoObj.Command.PyxisID = Guid.Empty;
            infoObj.TransactionID = 0;
            infoObj.Command.CommandStr = "Setup Connection";
            infoObj.TimeStamp = System.DateTime.Now;
            infoObj.Command.Payload = new object[3];
            infoObj.Command.Payload[0] = currentProcess.ProcessName;
            infoObj.Command.Payload[1] = currentProcess.Id.ToString();
            infoObj.Command.Payload[2] = currentProcess.StartTime.ToString();
            return infoObj;
        }

        //Read Response from Server
        static void ReadMessage(ClientInfo ci, uint code, byte[] buf, int len)
        {
            byte[] buf2 = new byte[len];
            System.Array.Copy(buf, buf2, len);
        }

        //Read incoming string as CommandObj
        static void Read(ClientInfo ci, string message)
        {
            // Runs in the socket's receive callback, not on the caller's thread, so ParseMessage
            // writes the static caches while the caller is polling.
            CommObj messageObj = Serializer.DeSerializeObject<CommObj>(message);
            ParseMessage(ci, messageObj);
        }

    

        //Called by public functions to send sommands to Server application, Returns transaction ID to function to wait for appropriate response.
        private uint SendCommand(string command, object[] payload)
        {
            lock (LockObject)
            {
                // Incremented under LockObject, so two threads never send the same id.
                transactionId++;

                // Added to the pending set before the send. If the reply came back first,
                // ParseMessage's Remove would find nothing and the caller would wait out the whole
                // timeout.
                pendingTransactions.Add(transactionId);
                CommObj obj = new CommObj();
                obj.DriverID = driverId;
                obj.Command.PyxisID = pyxisId;
                obj.TransactionID = transactionId;
                obj.Command.CommandStr = command;
                obj.TimeStamp = System.DateTime.Now;

                obj.Command.Payload = payload;

                ClientConnection.Send(Serializer.SerializeObject(obj) + '\n');

                // The id is read while the lock is still held, so a concurrent call cannot change
                // the returned value.
                return transactionId;
            }
        }

        /// <summary>
        /// These static caches are written by ParseMessage and read by the public members once
        /// their wait ends; all instances share them.
        /// </summary>
        private static bool isMoving = false;

        /// <summary>
        /// Returned by Name until a Name reply arrives.
        /// </summary>
        private static string name = "Universal Pyxis Driver";
        private static bool isHoming = false;

        /// <summary>
        /// Error replies keyed by transaction id. ParseMessage adds entries while holding a lock on
        /// this object, and timerLock reads and removes them under the same lock.
        /// </summary>
        private static KeyedList<uint, CommObj> ErrorMessages = new KeyedList<uint, CommObj>();

        /// <summary>
        /// Dispatches a reply by its command string. Each case writes the payload into its cache
        /// field before removing the transaction id, so when the waiting caller sees the id gone,
        /// the new value is already in place.
        /// </summary>
        private static void ParseMessage(ClientInfo ci, CommObj messageObj)
        {
            switch (messageObj.Command.CommandStr)
            {

                // The handshake reply stores the ids the server assigned, marks the server online
                // and starts the watch timer.
                case "Setup Connection":
                    driverId = messageObj.DriverID;
                    pyxisId = messageObj.Command.PyxisID;
                    serverOnline = true;
                    serverWatchTimer.Start();
                    pendingTransactions.Remove(messageObj.TransactionID);
                    break;

                case "Setup Dialog":
                    pendingTransactions.Remove(messageObj.TransactionID);
                        
                    break;
 
                case "Name":
                    name = (string)messageObj.Command.Payload[0];
                    pendingTransactions.Remove(messageObj.TransactionID);
                    break;

                case "Connect":
                    pendingTransactions.Remove(messageObj.TransactionID);
                    break;
                case "Move":
                    isMoving = true;
                    pendingTransactions.Remove(messageObj.TransactionID);
                    break;
                case "Position":
                    // These unboxing casts need payload[0] to be exactly a boxed float or bool;
                    // any other type throws InvalidCastException on the receive thread.
                    rotatorPosition = (float)messageObj.Command.Payload[0];
                    pendingTransactions.Remove(messageObj.TransactionID);
                    break;
                case "MoveAbsolute":
                    // The reply sets isMoving to true; a later IsMoving call replaces it with the
                    // value the server reports.
                    isMoving = true;
                    pendingTransactions.Remove(messageObj.TransactionID);
                    break;
                case "Can Reverse":
                    canReverse = (bool)messageObj.Command.Payload[0];
                    pendingTransactions.Remove(messageObj.TransactionID);
                    break;
                case "Halt":
                    isMoving = false;
                    pendingTransactions.Remove(messageObj.TransactionID);
                    break;
                case "GetReverse":
                    isReversed = (bool)messageObj.Command.Payload[0];
                    pendingTransactions.Remove(messageObj.TransactionID);
                    break;
                // The reply carries no value, so isReversed changes only on a later GetReverse.
                case "SetReverse":
                   
                    pendingTransactions.Remove(messageObj.TransactionID);
                    break;
                case "StepSize":
                    stepSize = (float)messageObj.Command.Payload[0];
                    pendingTransactions.Remove(messageObj.TransactionID);
                    break;
                case "isMoving":
                    isMoving = (bool)messageObj.Command.Payload[0];
                    pendingTransactions.Remove(messageObj.TransactionID);
                    break;
                case "TargetPosition":
                    targetPosition = (float)messageObj.Command.Payload[0];
                    pendingTransactions.Remove(messageObj.TransactionID);
                    break;

                case "isHomed":
                    pendingTransactions.Remove(messageObj.TransactionID);
                    break;
                case "Park":
                    pendingTransactions.Remove(messageObj.TransactionID);
                    break;
                case "Home":
                    pendingTransactions.Remove(messageObj.TransactionID);
                    break;
                case "IsHoming":
                    isHoming = (bool)messageObj.Command.Payload[0];
                    pendingTransactions.Remove(messageObj.TransactionID);
                    break;
                case "Connected":
                    // Updates the cached state that IsConnected and CheckConnected read.
                    connectedState = (bool)messageObj.Command.Payload[0];
                    pendingTransactions.Remove(messageObj.TransactionID);
                    break;
                case "Sleep":
                    pendingTransactions.Remove(messageObj.TransactionID);
                    break;
                case "Wake":
                    pendingTransactions.Remove(messageObj.TransactionID);
                    break;
                // Errors do not remove the pending id; the waiting timerLock removes both the id
                // and this entry and then throws.
                case "Error":
                    lock (ErrorMessages)
                        ErrorMessages.Add(new KeyValuePair<uint, CommObj>(messageObj.TransactionID, messageObj));
                    break;

                // Unknown command strings remove nothing, so a caller waiting on one of them times
                // out.
                default:
                    break;
            }
        }

        //
        // PUBLIC COM INTERFACE IRotatorV2 IMPLEMENTATION
        //

        #region Common properties and methods.

        /// <summary>
        /// Asks the server to display its setup dialog and waits until it is closed.
        /// </summary>
        public void SetupDialog()
        {
            // Sends no payload and uses the unbounded wait, so this call blocks until the server
            // answers or reports an error; it is not gated on the connection state.
            uint transactionId = SendCommand("Setup Dialog", null);
            try
            {
                timerLockNoTimeout(transactionId);
            }
            catch
            {
                throw;
            }

            System.Threading.Thread.Sleep(50);
        }

        public ArrayList SupportedActions
        {
            get
            {
                tl.LogMessage("SupportedActions Get", "Returning Supported Actions");
                return SupportedActionsList;
            }
        }

        public string Action(string actionName, string actionParameters)
        {

            // Case-sensitive check against the constructor's list; unknown names fail before
            // anything is sent.
            if (!SupportedActionsList.Contains(actionName))
                throw new ApplicationException("The requested action (" + actionName + ") is not supported by this driver.");

            string ret = "";
            uint transactionId;

            switch (actionName)
            {

                case "IsHoming":
                    // Reading Connected makes its own round trip to the server before the action
                    // command is sent, and each action below does the same.
                    if (!Connected)
                        throw new NotConnectedException("Operation cannot be completed. Device is not connected.");
                    transactionId = SendCommand("IsHoming", null);
                    try
                    {
                        timerLock(transactionId);
                    }
                    catch
                    {
                        throw; 
                    }
                    // isHoming has just been stored by the reply handler; bool.ToString gives
                    // "True" or "False", while the other actions return an empty string.
                    ret = isHoming.ToString();
                    break;

                case "Home":
                    if (!Connected)
                        throw new NotConnectedException("Operation cannot be completed. Device is not connected.");
                    transactionId = SendCommand("Home", null);
                    try
                    {
                        timerLock(transactionId);
                    }
                    catch
                    {
                        throw;
                    }
                    break;

                case "Park":
                    if (!Connected)
                        throw new NotConnectedException("Operation cannot be completed. Device is not connected.");
                    transactionId = SendCommand("Park", null);
                    try
                    {
                        timerLock(transactionId);
                    }
                    catch
                    {
                        throw;
                    }
                    break;

                case "Sleep":
                    if (!Connected)
                        throw new NotConnectedException("Operation cannot be completed. Device is not connected.");
                    transactionId = SendCommand("Sleep", null);
                    try
                    {
                        timerLock(transactionId);
                    }
                    catch
                    {
                        throw;
                    }
                    break;

                case "Wake":
                    if (!Connected)
                        throw new NotConnectedException("Operation cannot be completed. Device is not connected.");
                    transactionId = SendCommand("Wake", null);
                    try
                    {
                        timerLock(transactionId);
                    }
                    catch
                    {
                        throw;
                    }
                    break;


                // Reached only if a name is added to SupportedActionsList without a matching case
                // here.
                default:
                    throw new ApplicationException("A supported action was requested but the driver cannot implement it. Requested Action = "
                                + actionName + " Please contact technical support.");

            }
            return ret;
        }

        public void CommandBlind(string command, bool raw)
        {
            CheckConnected("CommandBlind");
            // CommandString throws whether or not the driver is connected, so callers receive the
            // exception it raises, which names CommandString.
            CommandString(command, raw);
            throw new MethodNotImplementedException("CommandBlind");
        }

        public bool CommandBool(string command, bool raw)
        {
            CheckConnected("CommandBool");
            CommandString(command, raw);
            throw new MethodNotImplementedException("CommandBool");
        }

        public string CommandString(string command, bool raw)
        {
            CheckConnected("CommandString");
            throw new MethodNotImplementedException("CommandString");
        }

        /// <summary>
        /// Deprecated, driver is never supposed to "Dispose()"
        /// </summary>
        public void Dispose()
        {
            // Clean up the tracelogger and util objects, and take this object's handler off the
            // shared server-watch timer
            serverWatchTimer.Elapsed -= OnTimedEvent;
            tl.Enabled = false;
            tl.Dispose();
            tl = null;
            utilities.Dispose();
            utilities = null;
        }

        public bool Connected
        {
            get
            {
                // Logs the cached value from before this query.
                tl.LogMessage("Connected Get", IsConnected.ToString());
                // The reply updates connectedState through ParseMessage, and that is the value the
                // last line returns.
                uint transactionId = SendCommand("Connected", null);
                
                try
                {
                    // On timeout the server is told to disconnect and false is returned;
                    // connectedState itself is left as it was.
                    if (!timerLock(transactionId))
                    {
                        transactionId = SendCommand("Connect", new object[] { false });
                        try
                        {
                            timerLock(transactionId);
                        }
                        catch
                        {
                            throw;
                        }
                        return false;
                    }
                }
                catch (Exception msg)
                {
                    // An error whose text contains "No instance found" counts as not connected;
                    // any other error is rethrown.
                    if (msg.ToString().Contains("No instance found"))
                    {
                        return false;
                    }
                    else
                    {
                        throw;
                    }
                }
                return IsConnected;
            }
            set
            {
                tl.LogMessage("Connected Set", value.ToString());
                // Compares with the cached state, so setting the current value sends nothing.
                if (value == IsConnected)
                    return;

                uint transactionId;
                if (value)
                {
                    transactionId = SendCommand("Connect", new object[] { true });
                    try
                    {
                        timerLock(transactionId);
                       
                        System.Threading.Thread.Sleep(50);
                        serverWatchTimer.Enabled = true;
                    }
                    catch
                    {
                        throw;
                    }

                   

                    // Reads the getter, so the cached state comes from a fresh Connected query
                    // rather than from assuming the connect worked.
                    connectedState = Connected;
                }
                else
                {
                    // Cleared before the request is sent, so CheckConnected rejects calls even if
                    // the disconnect reply never arrives.
                    connectedState = false;
                    tl.LogMessage("Connected Set", "Disconnecting from port " + comPort);
                    transactionId = SendCommand("Connect", new object[] { false });

                    try
                    {
                        timerLock(transactionId);
                    }
                    catch
                    {
                        throw;
                    } 
                    serverWatchTimer.Enabled = false;

                }
            }
        }

        public string Description
        {
            get
            {
                tl.LogMessage("Description Get", driverDescription);
                return driverDescription;
            }
        }

        public string DriverInfo
        {
            get
            {
                Version version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                string driverInfo = "Information about the driver itself. Version: " + String.Format(CultureInfo.InvariantCulture, "{0}.{1}", version.Major, version.Minor);
                tl.LogMessage("DriverInfo Get", driverInfo);
                return driverInfo;
            }
        }

        public string DriverVersion
        {
            get
            {
                Version version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                string driverVersion = String.Format(CultureInfo.InvariantCulture, "{0}.{1}", version.Major, version.Minor);
                tl.LogMessage("DriverVersion Get", driverVersion);
                return driverVersion;
            }
        }

        /// <summary>
        /// The interface version number that this device supports.
        /// </summary>
        public short InterfaceVersion
        {
            get
            {
                tl.LogMessage("InterfaceVersion Get", "2");
                // Returns 2, the interface version of IRotatorV2.
                return Convert.ToInt16("2");
            }
        }

        /// <summary>
        /// A descriptive name for your driver. For a rotator, this typically matches the rotator's name.
        /// </summary>
        public string Name
        {

            get
            {
                // Name and CanReverse do not call CheckConnected, so they query the server even
                // before Connected is set.
                uint transactionId = SendCommand("Name", null);
                try
                {
                    timerLock(transactionId);
                }
                catch
                {
                    throw;
                }

                return name;
            }
        }
        #endregion


        #region IRotator Implementation

        private static bool canReverse = true;
        private static bool isReversed = false;

        public bool CanReverse
        {
            get
            {
                uint transactionId = SendCommand("Can Reverse", null);
                try
                {
                    timerLock(transactionId);
                }
                catch
                {
                    throw;
                }

                return canReverse;
            }
        }

        /// <summary>
        /// Immediately stops any rotator motion.
        /// </summary>
        public void Halt()
        {
            // Reading Position first makes its own round trip and calls CheckConnected. Halt
            // therefore throws NotConnectedException when not connected, and otherwise sends the
            // freshly reported position with the command.
            uint transactionId = SendCommand("Halt", new object[] { Position });
            try
            {
                timerLock(transactionId);
            }
            catch
            {
                throw;
            } 
        }

        public bool IsMoving
        {
            get
            {
                // Every call waits 50 ms before the query is sent, and this getter does not call
                // CheckConnected.
                System.Threading.Thread.Sleep(50);
                uint transactionId = SendCommand("isMoving", null);
                try
                {
                    timerLock(transactionId);
                }
                catch
                {
                    throw;
                } 

                return isMoving;
            }
        }

        /// <summary>
        /// Causes the rotator to move Position degrees relative to the current Position value, both magnitude and direction.
        /// </summary>
        /// <param name="Position">Relative position to move in degrees. Can be positive or negative.</param>
        public void Move(float Position)
        {
            CheckConnected("Move");

            // Both ends are excluded: -360 and 360 are rejected, while -359.99 and 359.99 pass.
            // Move(-90), for example, sends -90 unchanged.
            if (Position <= -360 || Position >= 360)
                throw new InvalidValueException("Move", Position.ToString(), "-359.99 through 359.99");

            uint transactionId = SendCommand("Move", new object[] { Position });
            try
            {
                timerLock(transactionId);
            }
            catch
            {
                throw;
            }

            // Also set locally after the reply; a later IsMoving call replaces it with the
            // server's value.
            isMoving = true;
        }

        /// <summary>
        /// Causes the rotator to move the absolute position of Position degrees.
        /// </summary>
        /// <param name="Position">Absolute position in degrees.</param>
        public void MoveAbsolute(float Position)
        {
            CheckConnected("Move Absolute");
            // 0 is accepted and 360 is not, so a full turn has to be given as 0.
            if (Position < 0 || Position >= 360)
                throw new InvalidValueException("MoveAbsolute", Position.ToString(), "0 through 359.99");

            uint transactionId = SendCommand("MoveAbsolute", new object[] { Position });
            try
            {
                timerLock(transactionId);
            }
            catch
            {
                throw;
            }

            isMoving = true;
        }

        private static float rotatorPosition = 0;

        public float Position
        {
            get
            {
                CheckConnected("Position");
                uint transactionId = SendCommand("Position", null);
                try
                {
                    timerLock(transactionId);
                }
                catch
                {
                    throw;
                }

                return rotatorPosition;
            }
        }

        public bool Reverse
        {
            get
            {
                CheckConnected("Reverse");
                uint transactionId = SendCommand("GetReverse", null);
                try
                {
                    timerLock(transactionId);
                }
                catch
                {
                    throw;
                }

                return isReversed;
            }
            set
            {
                CheckConnected("Reverse");

                uint transactionId = SendCommand("SetReverse", new object[] { value });
                try
                {
                    timerLock(transactionId);
                }
                catch
                {
                    throw;
                }


            }
        }
        #endregion

        private static float stepSize = 1;

        public float StepSize
        {
            get
            {
                CheckConnected("StepSize");
                uint transactionId = SendCommand("StepSize", null);
                try
                {
                    timerLock(transactionId);
                }
                catch
                {
                    throw;
                } 

                return stepSize;
            }
        }

        private static float targetPosition = 0;

        public float TargetPosition
        {
            get
            {
                // Asks the server each time, rather than returning the last argument given to
                // MoveAbsolute.
                CheckConnected("TargetPosition");
                uint transactionId = SendCommand("TargetPosition", null);
                try
                {
                    timerLock(transactionId);
                }
                catch
                {
                    throw;
                } 
                return targetPosition;
            }
        }

        #region ASCOM Registration

        /// <summary>
        /// Register or unregister the driver with the ASCOM Platform.
        /// This is harmless if the driver is already registered/unregistered.
        /// </summary>
        /// <param name="bRegister">If <c>true</c>, registers the driver, otherwise unregisters it.</param>
        private static void RegUnregASCOM(bool bRegister)
        {
            // The Profile is disposed at the end of the using block. DeviceType is set first so
            // that Register and Unregister act on the Rotator entries.
            using (var P = new ASCOM.Utilities.Profile())
            {
                P.DeviceType = "Rotator";
                if (bRegister)
                {
                    P.Register(ASCOMdriverID, driverDescription);
                }
                else
                {
                    P.Unregister(ASCOMdriverID);
                }
            }
        }

        /// <summary>
        /// This function registers the driver with the ASCOM Chooser and
        /// is called automatically whenever this class is registered for COM Interop.
        /// </summary>
        /// <param name="t">Type of the class being registered, not used.</param>
        /// <remarks>
        /// This method typically runs in two distinct situations:
        /// <list type="numbered">
        /// <item>
        /// In Visual Studio, when the project is successfully built.
        /// For this to work correctly, the option <c>Register for COM Interop</c>
        /// must be enabled in the project settings.
        /// </item>
        /// <item>During setup, when the installer registers the assembly for COM Interop.</item>
        /// </list>
        /// This technique should mean that it is never necessary to manually register a driver with ASCOM.
        /// </remarks>
        [ComRegisterFunction]
        public static void RegisterASCOM(Type t)
        {
            // Runs when regasm registers the assembly, as CustomActions does during setup.
            RegUnregASCOM(true);
        }

        /// <summary>
        /// This function unregisters the driver from the ASCOM Chooser and
        /// is called automatically whenever this class is unregistered from COM Interop.
        /// </summary>
        /// <param name="t">Type of the class being registered, not used.</param>
        /// <remarks>
        /// This method typically runs in two distinct situations:
        /// <list type="numbered">
        /// <item>
        /// In Visual Studio, when the project is cleaned or prior to rebuilding.
        /// For this to work correctly, the option <c>Register for COM Interop</c>
        /// must be enabled in the project settings.
        /// </item>
        /// <item>During uninstall, when the installer unregisters the assembly from COM Interop.</item>
        /// </list>
        /// This technique should mean that it is never necessary to manually unregister a driver from ASCOM.
        /// </remarks>
        [ComUnregisterFunction]
        public static void UnregisterASCOM(Type t)
        {
            // Runs when regasm /unregister is run on the assembly, as CustomActions does on
            // uninstall.
            RegUnregASCOM(false);
        }

        #endregion



        #region Private properties and methods

        /// <summary>
        /// Returns true if there is a valid connection to the driver hardware
        /// </summary>
        private bool IsConnected
        {
            get
            {
                // Returns only the cache; unlike Connected, it sends nothing to the server.
                return connectedState;
            }
        }

        /// <summary>
        /// Use this function to throw an exception if we aren't connected to the hardware
        /// </summary>
        /// <param name="message"></param>
        private void CheckConnected(string message)
        {
            // Uses the cached state, so once OnTimedEvent or a disconnect clears it, every member
            // that calls this throws NotConnectedException.
            if (!IsConnected)
            {
                throw new NotConnectedException(message);
            }
        }

        /// <summary>
        /// Read the device configuration from the ASCOM Profile store
        /// </summary>
        internal void ReadProfile()
        {
            using (Profile driverProfile = new Profile())
            {
                driverProfile.DeviceType = "Rotator";
                // GetValue returns the default "false" when no entry exists. Convert.ToBoolean
                // accepts "true" or "false" in any case and throws FormatException for any other
                // text.
                traceState = Convert.ToBoolean(driverProfile.GetValue(ASCOMdriverID, traceStateProfileName, string.Empty, traceStateDefault));
            }
        }

        /// <summary>
        /// Write the device configuration to the  ASCOM  Profile store
        /// </summary>
        internal void WriteProfile()
        {
            using (Profile driverProfile = new Profile())
            {
                driverProfile.DeviceType = "Rotator";
                // bool.ToString writes "True" or "False", which ReadProfile parses back.
                driverProfile.WriteValue(ASCOMdriverID, traceStateProfileName,( traceState.ToString()));
            }
        }

        #endregion
    }
}
