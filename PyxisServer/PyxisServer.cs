/*
 * Runs a TCP command server on a loopback address that lets local client programs share devices:
 * each client sends one serialized CommObj per line, and each reply echoes the request's driver
 * id, device id, transaction id and command. A first message with an empty DriverID is a handshake
 * carrying a program name and process id. GetDriverGUID turns that handshake into a lasting client
 * Guid and an assigned device Guid, stored in ConnectionDictionary. Later messages are dispatched
 * by command string in ParseMessage to the driver object for Command.PyxisID in
 * PyxisInstanceDictionary, which loadDictionaries builds from the stored setups in
 * PyxisDataDictionary. Setup dialogs can replace those setups and reassign a client's device,
 * after which the XML files are rewritten and the dictionaries reloaded. A five-second timer exits
 * the application once a client has connected and none is still running.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using RedCorona;
using RedCorona.Net;
using System.Windows.Forms;
using PyxisInterface;
using CommunicationObjects;
using System.Threading;
using System.Diagnostics;
using Jalrobex;
using System.Timers;
using ASCOM.PyxisUniversal;
namespace PyxisServer
{
  class PyxisServer
  {
    /// <summary>
    /// Listener created in the constructor; SendToAllClients broadcasts through it, and
    /// OnTimedEvent closes it on exit.
    /// </summary>
    private static Server PyxisInterfaceServer;
    /// <summary>
    /// Maps a client identity (program name plus instance number) to its client Guid and assigned
    /// device Guid. It is saved to ConnectionDictionary.xml whenever a new client is added or a
    /// setup dialog changes a client's device, so a returning program gets the same Guids.
    /// </summary>
    private static SerializableDictionary<ClientIdentity, ClientGuids> ConnectionDictionary =
      new SerializableDictionary<ClientIdentity, ClientGuids>();
    /// <summary>
    /// Stored setup for each device, keyed by device Guid and saved to PyxisDataDictionary.xml. Its
    /// keys decide which driver objects loadDictionaries creates.
    /// </summary>
    private static SerializableDictionary<Guid, PyxisData> PyxisDataDictionary =
      new SerializableDictionary<Guid, PyxisData>();
    /// <summary>
    /// Live driver objects keyed by device Guid. They are never written to disk; loadDictionaries
    /// adds one for each stored setup that has none yet.
    /// </summary>
    private static KeyedList<Guid, IPyxis> PyxisInstanceDictionary =
           new KeyedList<Guid, IPyxis>();
    /// <summary>
    /// Folder for both XML files, under the user's local application data folder; the trailing
    /// backslash lets a file name be appended directly.
    /// </summary>
    private static string dataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Jalrobex\\PyxisData\\";
    private static string connectionDictionaryName = "ConnectionDictionary.xml";
    private static string pyxisDataDictionaryName = "PyxisDataDictionary.xml";
    /// <summary>
    /// Error text sent when a command names a device Guid that has no driver object, including
    /// devices whose type loadDictionaries does not map to a driver.
    /// </summary>
    private static string InstanceNotFoundWarning = "No instance found, Check your instance settings";
    private static bool ClientHasConnected = false;
    private static System.Timers.Timer clientMonitor = new System.Timers.Timer();
    /// <summary>
    /// Each process id sent in a handshake mapped to its program name, so that every instance of a
    /// program is recorded. AllClientsClosed uses it to tell a live client from an unrelated process
    /// with the same name.
    /// </summary>
    private static ExtendedBindingList<int, string> connClients = new ExtendedBindingList<int, string>();
    /// <summary>
    /// Set true by each handshake and false just before the timer shuts the application down.
    /// </summary>
    public static bool isRunning = false;
    public PyxisServer()
    {
      // Standard settings upgrade: Upgrade copies values kept by an earlier install, and clearing
      // the flag and saving stops that copy from repeating on later starts.
      if (global::PyxisServer.Properties.Settings.Default.UpgradeRequired)
      {
        global::PyxisServer.Properties.Settings.Default.Upgrade();
        global::PyxisServer.Properties.Settings.Default.UpgradeRequired = false;
        global::PyxisServer.Properties.Settings.Default.Save();
      }
      // The dictionaries and driver objects are built before the listener exists, so the first
      // command from any client already finds its device.
      loadDictionaries();
      PyxisInterfaceServer = new Server(7000, null, IPAddress.Parse("127.0.0.123"));
      PyxisInterfaceServer.ClientReady += connect;
      clientMonitor.Elapsed += new ElapsedEventHandler(OnTimedEvent);
      // Five seconds, in milliseconds; this sets how long after the last client exits the server
      // lingers.
      clientMonitor.Interval = 5 * 1000;
      clientMonitor.Start();
    }
    /// <summary>
    /// Runs on a timer thread. The server never exits before at least one client has completed a
    /// handshake, since ClientHasConnected is set only in SetupConnection. Without that flag, a
    /// server started ahead of its clients would quit within five seconds.
    /// </summary>
    private void OnTimedEvent(object source, ElapsedEventArgs e)
    {
      if (ClientHasConnected && (AllClientsClosed()))
      {
        isRunning = false;
        // The listener is closed before Application.Exit so no further commands are dispatched
        // while the message loops shut down.
        PyxisInterfaceServer.Close();
        Application.Exit();
      }
    }
    /// <summary>
    /// True when no known client is still running. A process counts only if both its name and its
    /// id match what one of that program's handshakes recorded. An empty ConnectionDictionary also
    /// yields true.
    /// </summary>
    private static bool AllClientsClosed()
    {
      Process[] allProcesses = Process.GetProcesses();
      foreach (ClientIdentity client in ConnectionDictionary.Keys)
      {
        foreach (Process proc in allProcesses)
        {
          try
          {
            if (proc.ProcessName == client.ClientName && connClients.TryGetValue(proc.Id) == client.ClientName) return false;
          }
          catch (InvalidOperationException) { } // exited since it was listed
        }
      }
      return true;
    }
    /// <summary>
    /// Reloads both dictionaries from their files and brings the default-device setting and the
    /// driver objects in line with them. A missing or unreadable file is ignored, so that
    /// dictionary keeps its current contents: empty at first start, the in-memory state on a later
    /// reload.
    /// </summary>
    private static void loadDictionaries()
    {
      try
      {
        ConnectionDictionary = Serializer.DeSerializeObjectFromFile<SerializableDictionary<ClientIdentity, ClientGuids>>(dataPath + connectionDictionaryName);
      }
      catch { }
      try
      {
        PyxisDataDictionary = Serializer.DeSerializeObjectFromFile<SerializableDictionary<Guid, PyxisData>>(dataPath + pyxisDataDictionaryName);
      }
      catch { }
      // When the default Guid no longer names a stored device, the last key in enumeration order
      // becomes the default. For example, with stored keys A and B and a default naming a deleted
      // device, B and B's name are saved as the new defaults. With no stored devices the setting
      // is left unchanged.
      if (!PyxisDataDictionary.ContainsKey(new Guid(global::PyxisServer.Properties.Settings.Default.DefaultGuid)) && PyxisDataDictionary.Count > 0)
      {
        Guid firstGuid = new Guid();
        foreach (Guid pGuid in PyxisDataDictionary.Keys)
        {
          firstGuid = pGuid;
        }
        global::PyxisServer.Properties.Settings.Default.DefaultGuid = firstGuid.ToString();
        PyxisData defPyxis = new PyxisData();
        // TryGetValue overwrites defPyxis, so the object built on the previous line is only a
        // placeholder.
        PyxisDataDictionary.TryGetValue(firstGuid, out defPyxis);
        global::PyxisServer.Properties.Settings.Default.DefaultName = defPyxis.Name;
        global::PyxisServer.Properties.Settings.Default.Save();
      }
      // Any client whose assigned device is no longer stored is pointed at the default device.
      // This changes only the in-memory ConnectionDictionary; the file is rewritten later, by a
      // setup dialog that assigns a different device or when a new client is added.
      foreach (ClientIdentity key in ConnectionDictionary.Keys)
      {
        ClientGuids Ids = new ClientGuids();
        ConnectionDictionary.TryGetValue(key, out Ids);
        if (!(PyxisDataDictionary.ContainsKey(Ids.PyxisId)))
        {
          ClientGuids updatedGuids = Ids;
          updatedGuids.PyxisId = new Guid(global::PyxisServer.Properties.Settings.Default.DefaultGuid);
          ConnectionDictionary.TryUpdate(key, updatedGuids, Ids);
        }
      }
      {
        PyxisData p = new PyxisData();
        foreach (Guid key in PyxisDataDictionary.Keys)
        {
          // A device that already has a driver keeps it, with its connection and clients, when the
          // dictionaries are loaded again after a setup dialog.
          if (!PyxisInstanceDictionary.ContainsKey(key))
          {
            PyxisDataDictionary.TryGetValue(key, out p);
            // Pyxis2 and Pyxis3 share the Pyxis2and3 driver and PyxisLE gets PyxisLEWrapper; any
            // other type gets no driver, so commands for it are answered with
            // InstanceNotFoundWarning.
            switch (p.PyxisType)
            {

              case PyxisTypes.Pyxis2:
                PyxisInstanceDictionary.Add(new KeyValuePair<Guid, IPyxis>(key, new PyxisInterface.PyxisDevices.Pyxis2and3.Pyxis2and3(p)));
                break;
              case PyxisTypes.Pyxis3:
                PyxisInstanceDictionary.Add(new KeyValuePair<Guid, IPyxis>(key, new PyxisInterface.PyxisDevices.Pyxis2and3.Pyxis2and3(p)));
                break;
              case PyxisTypes.PyxisLE:
                PyxisInstanceDictionary.Add(new KeyValuePair<Guid, IPyxis>(key, new PyxisInterface.PyxisDevices.PyxisLE.PyxisLEWrapper(p)));
                break;
              default:
                break;
            }
          }
        }
      }
    }
    /// <summary>
    /// Called by the server for each accepted client: line mode makes each incoming text line
    /// arrive at Read, which is why every reply built in SendMessage ends in '\n'. Returning true
    /// keeps the client.
    /// </summary>
    private static bool connect(Server serv, ClientInfo new_client)
    {
      new_client.MessageType = MessageType.Line;
      new_client.OnReadMessage += ReadMessage;
      new_client.OnRead += Read;
      return true;
    }
    /// <summary>
    /// Handles coded byte messages: logs the code as eight hex digits and the content, then sends
    /// the same code and bytes back to the sender.
    /// </summary>
    private static void ReadMessage(ClientInfo ci, uint code, byte[] buf, int len)
    {
      Console.WriteLine("Message, code " + code.ToString("X8") + ", content:");
      byte[] messageContent = new byte[len];
      Array.Copy(buf, messageContent, len);
      Console.WriteLine("  " + ByteBuilder.FormatParameter(new Parameter(messageContent, (byte)4)));
      ci.SendMessage(code, buf, (byte)0, len);
    }
    private static void Read(ClientInfo ci, string message)
    {
      ParseMessage(ci, message);
    }
    /// <summary>
    /// The line is deserialized before the try block, so a line that is not a valid CommObj throws
    /// out of this method rather than producing an Error reply. Inside the try, any exception not
    /// caught by a case is logged and answered with an Error reply.
    /// </summary>
    private static void ParseMessage(ClientInfo ci, string message)
    {
      CommObj commMessage = Serializer.DeSerializeObject<CommObj>(message);
      Console.WriteLine(ci.ID + " DriverID " + commMessage.Command);
      // An empty DriverID marks a handshake; every other message must carry the client Guid that
      // the handshake returned.
      if (commMessage.DriverID == Guid.Empty)
      {
        SetupConnection(ci, commMessage);
      }
      else
      {
        DriverHasPyxis();
        try
        {
          // Command strings must match exactly, including case and spaces; an unknown string
          // matches no case and gets no reply.
          switch (commMessage.Command.CommandStr)
          {
            // A handshake command that arrives with a driver id already set is only logged and
            // gets no reply.
            case "Setup Connection":
              Console.WriteLine(ci.ID + " " + message);
              break;
            case "Setup Dialog":
              // curDriver stays "None" when the requested device is not stored: TryGetValue leaves
              // curPyxis null, and the NullReferenceException from reading its Name is swallowed.
              string curDriver = "None";
              try
              {
                PyxisData curPyxis = null;
                PyxisDataDictionary.TryGetValue(commMessage.Command.PyxisID, out curPyxis);
                curDriver = curPyxis.Name;
              }
              catch { }
              // With no stored devices, the instance dialog is shown so the first device can be
              // set up.
              if (PyxisDataDictionary.Count == 0)
              {
                using (InstanceControl newInstance = new InstanceControl(PyxisDataDictionary, commMessage.Command.PyxisID, curDriver))
                {
                  try
                  {
                    DialogResult newResult = newInstance.ShowDialog();
                    if (newResult == DialogResult.OK)
                    {
                      // On OK, the dialog's edited dictionary replaces the stored one and is
                      // saved, and every ConnectionDictionary entry for this client is pointed at
                      // the device chosen in the dialog.
                      PyxisDataDictionary = newInstance.PyxisDataDictionary;
                      Serializer.SerializeObject(PyxisDataDictionary, dataPath + pyxisDataDictionaryName);
                      foreach (KeyValuePair<ClientIdentity, ClientGuids> item in ConnectionDictionary)
                      {
                        if (item.Value.ClientId == commMessage.DriverID)
                        {
                          ClientIdentity key = item.Key;
                          ConnectionDictionary.TryUpdate(key, new ClientGuids(commMessage.DriverID, newInstance.pyxisInstanceID), item.Value);
                        }
                        // ConnectionDictionary is saved only when the chosen device differs from
                        // the requested one; the check runs inside the loop, so it writes the file
                        // once per entry.
                        if (commMessage.Command.PyxisID != newInstance.pyxisInstanceID) { Serializer.SerializeObject(ConnectionDictionary, dataPath + connectionDictionaryName); }
                      }
                    }
                    // Runs after OK or Cancel alike, rereading both files and creating drivers for
                    // any newly added devices.
                    loadDictionaries();
                  }
                  catch (Exception ex)
                  {
                    EventLogger.LogMessage(ex);
                    SendErrorMessage(ci, ex.Message, commMessage);
                    // This break leaves the switch, so the client gets only the Error reply and
                    // not the normal one after the dialog.
                    break;
                  }
                }
              }
              else if(PyxisInstanceDictionary.ContainsKey(commMessage.Command.PyxisID) && PyxisInstanceDictionary.GetValue(commMessage.Command.PyxisID).ConnectedClients.Contains(commMessage.DriverID) && PyxisInstanceDictionary.GetValue(commMessage.Command.PyxisID).Connected)
              {
                // Reached when this client is connected to a live, connected device: that driver's
                // own SetupDialog is shown instead of the instance dialog.
                PyxisData pd = PyxisDataDictionary[commMessage.Command.PyxisID];
                bool Reconnect = false;
                // Pyxis2 and Pyxis3 drivers are disconnected while their dialog is open and
                // reconnected afterwards; PyxisLE stays connected throughout.
                if (pd.PyxisType == PyxisTypes.Pyxis2 || pd.PyxisType == PyxisTypes.Pyxis3)
                {
                  PyxisInstanceDictionary.GetValue(commMessage.Command.PyxisID).Connected = false;
                  Reconnect = true;
                }
                // The setup returned by the dialog replaces the stored one, in memory and in the
                // setup file.
                PyxisDataDictionary.TryUpdate(commMessage.Command.PyxisID, PyxisInstanceDictionary.GetValue(commMessage.Command.PyxisID).SetupDialog(), pd);
                Serializer.SerializeObject(PyxisDataDictionary, dataPath + pyxisDataDictionaryName);
                if(Reconnect) PyxisInstanceDictionary.GetValue(commMessage.Command.PyxisID).Connected = true;
              }
              else
              {
                // Reached when the device has no driver, this client is not among its clients, or
                // the device is not connected; the same instance-dialog steps as for an empty
                // dictionary follow.
                using (InstanceControl newInstance = new InstanceControl(PyxisDataDictionary, commMessage.Command.PyxisID, curDriver))
                {
                  try
                  {
                    DialogResult newResult = newInstance.ShowDialog();
                    if (newResult == DialogResult.OK)
                    {
                      PyxisDataDictionary = newInstance.PyxisDataDictionary;
                      Serializer.SerializeObject(PyxisDataDictionary, dataPath + pyxisDataDictionaryName);
                      foreach (KeyValuePair<ClientIdentity, ClientGuids> item in ConnectionDictionary)
                      {
                        if (item.Value.ClientId == commMessage.DriverID)
                        {
                          ClientIdentity key = item.Key;
                          ConnectionDictionary.TryUpdate(key, new ClientGuids(commMessage.DriverID, newInstance.pyxisInstanceID), item.Value);
                        }
                        if (commMessage.Command.PyxisID != newInstance.pyxisInstanceID) { Serializer.SerializeObject(ConnectionDictionary, dataPath + connectionDictionaryName); }
                      }
                    }
                    loadDictionaries();
                  }
                  catch (Exception ex)
                  {
                    EventLogger.LogMessage(ex);
                    SendErrorMessage(ci, ex.Message, commMessage);
                    break;
                  }
                }
              }
              // Success reply has a null payload and echoes the PyxisID from the request, even
              // when the dialog chose a different device.
              SendMessage(ci, commMessage.DriverID, commMessage.Command.PyxisID, commMessage.TransactionID, commMessage.Command.CommandStr, null);
              break;
            case "Name":
              Console.WriteLine(ci.ID + " DriverID " + commMessage.Command);
              if (PyxisInstanceDictionary.ContainsKey(commMessage.Command.PyxisID))
              {
                try
                {
                  SendMessage(ci, commMessage.DriverID, commMessage.Command.PyxisID, commMessage.TransactionID, commMessage.Command.CommandStr, new object[] { PyxisInstanceDictionary.GetValue(commMessage.Command.PyxisID).Name });
                }
                catch (System.Exception possibleErrorEx)
                {
                  EventLogger.LogMessage(possibleErrorEx);
                  SendErrorMessage(ci, possibleErrorEx.Message, commMessage);
                }
              }
              else SendErrorMessage(ci, InstanceNotFoundWarning, commMessage);
              break;
            case "Connect":
              if (PyxisInstanceDictionary.ContainsKey(commMessage.Command.PyxisID))
              {
                IPyxis currPyxis = PyxisInstanceDictionary.GetValue(commMessage.Command.PyxisID);
                try
                {
                  // Payload[0] must be a boxed bool: true asks to join the device, false asks to
                  // leave. A missing or differently typed payload throws and is answered with an
                  // Error reply.
                  if ((bool)commMessage.Command.Payload[0]) //If request is from client to connect
                  {
                    // ConnectedClients records which client Guids are using this device; a client
                    // that asks twice is listed once.
                    if (!PyxisInstanceDictionary.GetValue(commMessage.Command.PyxisID).ConnectedClients.Contains(commMessage.DriverID))
                    {
                      try
                      {
                        PyxisInstanceDictionary.GetValue(commMessage.Command.PyxisID).ConnectedClients.Add(commMessage.DriverID);
                      }
                      catch (Exception ex)
                      {
                        EventLogger.LogMessage(ex);
                      }
                    }
                    // The device is connected only when it is not already; after setting Connected
                    // it waits 50 ms and reads it back. If it is still false, the client gets an
                    // "Unable to Connect" error and then the normal reply carrying false.
                    if (!PyxisInstanceDictionary.GetValue(commMessage.Command.PyxisID).Connected)
                    {
                      PyxisInstanceDictionary.GetValue(commMessage.Command.PyxisID).Connected = true;
                      Thread.Sleep(50);
                      if (!PyxisInstanceDictionary.GetValue(commMessage.Command.PyxisID).Connected) { SendErrorMessage(ci, "Unable to Connect", commMessage); }
                    }
                  }
                  else
                  {
                    if (PyxisInstanceDictionary.GetValue(commMessage.Command.PyxisID).ConnectedClients.Contains(commMessage.DriverID))
                    {
                      PyxisInstanceDictionary.GetValue(commMessage.Command.PyxisID).ConnectedClients.Remove(commMessage.DriverID);
                    }
                    // A device is disconnected only when its last client leaves. Example: with
                    // clients A and B, B leaving drops the count to 1 and the device stays
                    // connected; A leaving then drops it to 0 and Connected is set false.
                    if (PyxisInstanceDictionary.GetValue(commMessage.Command.PyxisID).Connected && PyxisInstanceDictionary.GetValue(commMessage.Command.PyxisID).ConnectedClients.Count == 0)
                    {
                      PyxisInstanceDictionary.GetValue(commMessage.Command.PyxisID).Connected = false;
                    }
                  }
                  // The reply carries the device's Connected state, which after a leave can still
                  // be true because other clients remain.
                  SendMessage(ci, commMessage.DriverID, commMessage.Command.PyxisID, commMessage.TransactionID, commMessage.Command.CommandStr, new object[] { PyxisInstanceDictionary.GetValue(commMessage.Command.PyxisID).Connected });
                }
                catch (System.Exception possibleErrorEx)
                {
                  EventLogger.LogMessage(possibleErrorEx);
                  SendErrorMessage(ci, possibleErrorEx.Message, commMessage);
                }
              }
              else SendErrorMessage(ci, InstanceNotFoundWarning, commMessage);
              break;
            case "Move":
              if (PyxisInstanceDictionary.ContainsKey(commMessage.Command.PyxisID))
              {
                try
                {
                  // Unboxing to float succeeds only when the payload is a boxed float; a boxed
                  // double or int throws InvalidCastException and the client gets an Error reply.
                  // The reply is sent as soon as Move returns, so clients poll isMoving to follow
                  // the motion.
                  PyxisInstanceDictionary.GetValue(commMessage.Command.PyxisID).Move((float)commMessage.Command.Payload[0]);
                  SendMessage(ci, commMessage.DriverID, commMessage.Command.PyxisID, commMessage.TransactionID, commMessage.Command.CommandStr, new object[] { "Move Started" });
                }
                catch (System.Exception possibleErrorEx)
                {
                  EventLogger.LogMessage(possibleErrorEx);
                  SendErrorMessage(ci, possibleErrorEx.Message, commMessage);
                }
              }
              else SendErrorMessage(ci, InstanceNotFoundWarning, commMessage);
              break;
            case "Position":
              if (PyxisInstanceDictionary.ContainsKey(commMessage.Command.PyxisID))
              {
                try
                {
                  SendMessage(ci, commMessage.DriverID, commMessage.Command.PyxisID, commMessage.TransactionID, commMessage.Command.CommandStr, new object[] { PyxisInstanceDictionary.GetValue(commMessage.Command.PyxisID).Position });
                }
                catch (System.Exception possibleErrorEx)
                {
                  EventLogger.LogMessage(possibleErrorEx);
                  SendErrorMessage(ci, possibleErrorEx.Message, commMessage);
                }
              }
              else SendErrorMessage(ci, InstanceNotFoundWarning, commMessage);
              break;
            case "MoveAbsolute":
             if (PyxisInstanceDictionary.ContainsKey(commMessage.Command.PyxisID))
              {
                try
                {
                  // Same float unboxing rule as Move; the reply comes when MoveAbsolute returns.
                  PyxisInstanceDictionary.GetValue(commMessage.Command.PyxisID).MoveAbsolute((float)commMessage.Command.Payload[0]);
                  SendMessage(ci, commMessage.DriverID, commMessage.Command.PyxisID, commMessage.TransactionID, commMessage.Command.CommandStr, new object[] { "Move Started" });
                }
                catch (System.Exception possibleErrorEx)
                {
                  EventLogger.LogMessage(possibleErrorEx);
                  SendErrorMessage(ci, possibleErrorEx.Message, commMessage);
                }
              }
              else SendErrorMessage(ci, InstanceNotFoundWarning, commMessage);
              break;
            case "Can Reverse":
              if (PyxisInstanceDictionary.ContainsKey(commMessage.Command.PyxisID))
              {
                try
                {
                  SendMessage(ci, commMessage.DriverID, commMessage.Command.PyxisID, commMessage.TransactionID, commMessage.Command.CommandStr, new object[] { PyxisInstanceDictionary.GetValue(commMessage.Command.PyxisID).CanReverse});
                }
                catch (System.Exception possibleErrorEx)
                {
                  EventLogger.LogMessage(possibleErrorEx);
                  SendErrorMessage(ci, possibleErrorEx.Message, commMessage);
                }
              }
              else SendErrorMessage(ci, InstanceNotFoundWarning, commMessage);
              break;
            case "Halt":
              if (PyxisInstanceDictionary.ContainsKey(commMessage.Command.PyxisID))
              {
                try
                {
                  // The reply text is the same string that Move and MoveAbsolute send.
                  PyxisInstanceDictionary.GetValue(commMessage.Command.PyxisID).Halt();
                  SendMessage(ci, commMessage.DriverID, commMessage.Command.PyxisID, commMessage.TransactionID, commMessage.Command.CommandStr, new object[] { "Move Started" });
                }
                catch (System.Exception possibleErrorEx)
                {
                  EventLogger.LogMessage(possibleErrorEx);
                  SendErrorMessage(ci, possibleErrorEx.Message, commMessage);
                }
              }
              else SendErrorMessage(ci, InstanceNotFoundWarning, commMessage);
              break;
            case "SetReverse":
              if (PyxisInstanceDictionary.ContainsKey(commMessage.Command.PyxisID))
              {
                try
                {
                  // Payload[0] must be a boxed bool; otherwise the unboxing throws and an Error
                  // reply is sent.
                  PyxisInstanceDictionary.GetValue(commMessage.Command.PyxisID).Reverse = (bool)commMessage.Command.Payload[0];
                  SendMessage(ci, commMessage.DriverID, commMessage.Command.PyxisID, commMessage.TransactionID, commMessage.Command.CommandStr, new object[] { "Reverse Set" });
                }
                catch (System.Exception possibleErrorEx)
                {
                  EventLogger.LogMessage(possibleErrorEx);
                  SendErrorMessage(ci, possibleErrorEx.Message, commMessage);
                }
              }
              else SendErrorMessage(ci, InstanceNotFoundWarning, commMessage);
              break;
            case "GetReverse":
              if (PyxisInstanceDictionary.ContainsKey(commMessage.Command.PyxisID))
              {
                try
                {
                  SendMessage(ci, commMessage.DriverID, commMessage.Command.PyxisID, commMessage.TransactionID, commMessage.Command.CommandStr, new object[] {PyxisInstanceDictionary.GetValue(commMessage.Command.PyxisID).Reverse});
                }
                catch (System.Exception possibleErrorEx)
                {
                  EventLogger.LogMessage(possibleErrorEx);
                  SendErrorMessage(ci, possibleErrorEx.Message, commMessage);
                }
              }
              else SendErrorMessage(ci, InstanceNotFoundWarning, commMessage);
              break;
            case "StepSize":
              if (PyxisInstanceDictionary.ContainsKey(commMessage.Command.PyxisID))
              {
                try
                {
                  SendMessage(ci, commMessage.DriverID, commMessage.Command.PyxisID, commMessage.TransactionID, commMessage.Command.CommandStr, new object[] { PyxisInstanceDictionary.GetValue(commMessage.Command.PyxisID).StepSize });
                }
                catch (System.Exception possibleErrorEx)
                {
                  EventLogger.LogMessage(possibleErrorEx);
                  SendErrorMessage(ci, possibleErrorEx.Message, commMessage);
                }
              }
              else SendErrorMessage(ci, InstanceNotFoundWarning, commMessage);
              break;
            case "isMoving":
              if (PyxisInstanceDictionary.ContainsKey(commMessage.Command.PyxisID))
              {
                try
                {
                  SendMessage(ci, commMessage.DriverID, commMessage.Command.PyxisID, commMessage.TransactionID, commMessage.Command.CommandStr, new object[] { PyxisInstanceDictionary.GetValue(commMessage.Command.PyxisID).IsMoving });
                }
                catch (System.Exception possibleErrorEx)
                {
                  EventLogger.LogMessage(possibleErrorEx);
                  SendErrorMessage(ci, possibleErrorEx.Message, commMessage);
                }
              }
              else SendErrorMessage(ci, InstanceNotFoundWarning, commMessage);
              break;
            case "TargetPosition":
              if (PyxisInstanceDictionary.ContainsKey(commMessage.Command.PyxisID))
              {
                try
                {
                  SendMessage(ci, commMessage.DriverID, commMessage.Command.PyxisID, commMessage.TransactionID, commMessage.Command.CommandStr, new object[] { PyxisInstanceDictionary.GetValue(commMessage.Command.PyxisID).TargetPosition });
                }
                catch (System.Exception possibleErrorEx)
                {
                  EventLogger.LogMessage(possibleErrorEx);
                  SendErrorMessage(ci, possibleErrorEx.Message, commMessage);
                }
              }
              else SendErrorMessage(ci, InstanceNotFoundWarning, commMessage);
              break;
            case "Connected":
              if (PyxisInstanceDictionary.ContainsKey(commMessage.Command.PyxisID))
              {
                try
                {
                  // True only when this client has joined through Connect and the device is
                  // connected; a client that never joined sees false even while another client
                  // keeps the device connected.
                  SendMessage(ci, commMessage.DriverID, commMessage.Command.PyxisID, commMessage.TransactionID, commMessage.Command.CommandStr, new object[] { PyxisInstanceDictionary.GetValue(commMessage.Command.PyxisID).ConnectedClients.Contains(commMessage.DriverID) && PyxisInstanceDictionary.GetValue(commMessage.Command.PyxisID).Connected });
                }
                catch (System.Exception possibleErrorEx)
                {
                  EventLogger.LogMessage(possibleErrorEx);
                  SendErrorMessage(ci, possibleErrorEx.Message, commMessage);
                }
              }
              else SendErrorMessage(ci, InstanceNotFoundWarning, commMessage);
              break;
            case "Home":
              Console.WriteLine(ci.ID + " DriverID " + commMessage.Command);
              if (PyxisInstanceDictionary.ContainsKey(commMessage.Command.PyxisID))
              {
                // The driver call sits outside the inner try, so its exceptions reach the outer
                // catch, which also logs them and sends an Error reply.
                PyxisInstanceDictionary.GetValue(commMessage.Command.PyxisID).Home();
                try
                {
                  SendMessage(ci, commMessage.DriverID, commMessage.Command.PyxisID, commMessage.TransactionID, commMessage.Command.CommandStr, null);
                }
                catch (System.Exception possibleErrorEx)
                {
                  EventLogger.LogMessage(possibleErrorEx);
                  SendErrorMessage(ci, possibleErrorEx.Message, commMessage);
                }
              }
              else SendErrorMessage(ci, InstanceNotFoundWarning, commMessage);
              break;
            case "IsHoming":
              Console.WriteLine(ci.ID + " DriverID " + commMessage.Command);
              if (PyxisInstanceDictionary.ContainsKey(commMessage.Command.PyxisID))
              {
                try
                {
                  SendMessage(ci, commMessage.DriverID, commMessage.Command.PyxisID, commMessage.TransactionID, commMessage.Command.CommandStr, new object[] { PyxisInstanceDictionary.GetValue(commMessage.Command.PyxisID).IsHoming });
                }
                catch (System.Exception possibleErrorEx)
                {
                  EventLogger.LogMessage(possibleErrorEx);
                  SendErrorMessage(ci, possibleErrorEx.Message, commMessage);
                }
              }
              else SendErrorMessage(ci, InstanceNotFoundWarning, commMessage);
              break;
            case "Park":
              Console.WriteLine(ci.ID + " DriverID " + commMessage.Command);
              if (PyxisInstanceDictionary.ContainsKey(commMessage.Command.PyxisID))
              {
                // As with Home, exceptions from Park are handled by the outer catch; success gets
                // a reply with a null payload.
                PyxisInstanceDictionary.GetValue(commMessage.Command.PyxisID).Park();
                try
                {
                  SendMessage(ci, commMessage.DriverID, commMessage.Command.PyxisID, commMessage.TransactionID, commMessage.Command.CommandStr, null);
                }
                catch (System.Exception possibleErrorEx)
                {
                  EventLogger.LogMessage(possibleErrorEx);
                  SendErrorMessage(ci, possibleErrorEx.Message, commMessage);
                }
              }
              else SendErrorMessage(ci, InstanceNotFoundWarning, commMessage);
              break;
            case "Sleep":
              Console.WriteLine(ci.ID + " DriverID " + commMessage.Command);
              if (PyxisInstanceDictionary.ContainsKey(commMessage.Command.PyxisID))
              {
                // Same handling as Park: driver exceptions go to the outer catch, and success gets
                // a reply with a null payload.
                PyxisInstanceDictionary.GetValue(commMessage.Command.PyxisID).PutToSleep();
                try
                {
                  SendMessage(ci, commMessage.DriverID, commMessage.Command.PyxisID, commMessage.TransactionID, commMessage.Command.CommandStr, null);
                }
                catch (System.Exception possibleErrorEx)
                {
                  EventLogger.LogMessage(possibleErrorEx);
                  SendErrorMessage(ci, possibleErrorEx.Message, commMessage);
                }
              }
              else SendErrorMessage(ci, InstanceNotFoundWarning, commMessage);
              break;
            case "Wake":
              Console.WriteLine(ci.ID + " DriverID " + commMessage.Command);
              if (PyxisInstanceDictionary.ContainsKey(commMessage.Command.PyxisID))
              {
                // Same handling as Park: driver exceptions go to the outer catch, and success gets
                // a reply with a null payload.
                PyxisInstanceDictionary.GetValue(commMessage.Command.PyxisID).Wake();
                try
                {
                  SendMessage(ci, commMessage.DriverID, commMessage.Command.PyxisID, commMessage.TransactionID, commMessage.Command.CommandStr, null);
                }
                catch (System.Exception possibleErrorEx)
                {
                  EventLogger.LogMessage(possibleErrorEx);
                  SendErrorMessage(ci, possibleErrorEx.Message, commMessage);
                }
              }
              else SendErrorMessage(ci, InstanceNotFoundWarning, commMessage);
              break;
          }
        }
        catch (Exception ex)
        {
          EventLogger.LogMessage(ex);
          SendErrorMessage(ci, ex.Message, commMessage);
        }
      }
    }
    private static bool DriverHasPyxis()
    {
      return true;
    }
    /// <summary>
    /// Answers a handshake with the client's Guid and assigned device Guid under the command "Setup
    /// Connection" and transaction id 0. Only after this first reply does the timer begin checking
    /// for closed clients.
    /// </summary>
    private static void SetupConnection(ClientInfo ci, CommObj StartConnection)
    {
      CommObj returnComm = new CommObj();
      ClientGuids Ids = GetDriverGUID(StartConnection.Command.Payload);
      returnComm.DriverID = Ids.ClientId;
      returnComm.Command.PyxisID = Ids.PyxisId;
      returnComm.TransactionID = 0;
      returnComm.Command.CommandStr = "Setup Connection";
      returnComm.TimeStamp = DateTime.Now;
      returnComm.Command.Payload = null;
      ci.Send(Serializer.SerializeObject<CommObj>(returnComm) + '\n');
      ClientHasConnected = true; isRunning = true;
    }
    /// <summary>
    /// Builds the reply envelope stamped with the current time and sends it as one
    /// newline-terminated line; a null payload is sent as null.
    /// </summary>
    private static void SendMessage(ClientInfo ci, Guid driverId, Guid pyxisId, uint transactionId, string command, object[] payload)
    {
      CommObj returnComm = new CommObj();
      returnComm.DriverID = driverId;
      returnComm.Command.PyxisID = pyxisId;
      returnComm.TransactionID = transactionId;
      returnComm.Command.CommandStr = command;
      returnComm.TimeStamp = DateTime.Now;
      returnComm.Command.Payload = payload;
      ci.Send(Serializer.SerializeObject<CommObj>(returnComm) + '\n');
    }
    /// <summary>
    /// ClientData[0] is the program name and ClientData[1] its process id. InstanceMethods turns
    /// these into an instance number, so two copies of the same program get separate identities,
    /// each keeping its own Guids across restarts.
    /// </summary>
    private static ClientGuids GetDriverGUID(object[] ClientData)
    {
      int progInstNum = InstanceMethods.GetProgramInstanceNumber(Convert.ToString(ClientData[0]), Convert.ToInt32(ClientData[1]));
      ClientIdentity id = new ClientIdentity(Convert.ToString(ClientData[0]), progInstNum);
      ClientGuids g = new ClientGuids(Guid.Empty, Guid.Empty);
      try
      {
        // The process id is recorded for AllClientsClosed; any exception from this add is ignored,
        // so the handshake still completes.
        connClients.Add(new KeyValuePair<int, string>(Convert.ToInt32(ClientData[1]), Convert.ToString(ClientData[0])));
      }
      catch { }
      if (ConnectionDictionary.Keys.Contains(new ClientIdentity(Convert.ToString(ClientData[0]), progInstNum)))
      {
        // A known identity gets back the Guids stored for it, including a device reassigned by
        // loadDictionaries.
        ConnectionDictionary.TryGetValue(id, out g);
      }
      else
      {
        // A new identity gets a fresh client Guid and the default device, and the dictionary is
        // saved at once so the pairing survives a restart.
        g.ClientId = Guid.NewGuid();
        g.PyxisId = GetPyxisId(g.ClientId);
        ConnectionDictionary.TryAdd(id, g);
        Serializer.SerializeObject(ConnectionDictionary, dataPath + connectionDictionaryName);
        
      }
      return g;
    }
    /// <summary>
    /// Error replies keep the request's ids and transaction id, use "Error" as the command, and
    /// carry the message followed by the failed command string.
    /// </summary>
    private static void SendErrorMessage(ClientInfo ci, string message, CommObj messageObj)
    {
      SendMessage(ci, messageObj.DriverID, messageObj.Command.PyxisID, messageObj.TransactionID, "Error", new object[] { message, messageObj.Command.CommandStr });
    }
    /// <summary>
    /// Sends the serialized message to every connected client through the server's Broadcast, as
    /// UTF-8 bytes with no trailing newline added.
    /// </summary>
    private static void SendToAllClients(CommObj CommMessage)
    {
      PyxisInterfaceServer.Broadcast(Encoding.UTF8.GetBytes(Serializer.SerializeObject<CommObj>(CommMessage)));
    }
    /// <summary>
    /// Every new client is assigned the default device from settings, whatever Guid is passed in.
    /// Guid.Parse throws FormatException when the setting is not a valid Guid.
    /// </summary>
    private static Guid GetPyxisId(Guid clientGuid)
    {
        return Guid.Parse(global::PyxisServer.Properties.Settings.Default.DefaultGuid);
    }
  }
}
