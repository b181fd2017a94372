using System.EnterpriseServices;
using System.Collections.Generic;
using PyxisInterface.PyxisDevices.Pyxis2and3;
using System;
using System.Runtime.InteropServices;

namespace PyxisInterface
{
    /// <summary>
    /// Exposes the class and its members to COM clients through a dual interface, so late-bound
    /// scripting and early-bound callers can both reach it.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public sealed class PyxisSelector : ServicedComponent
    {
        private static List<IPyxis> PyxisList = new List<IPyxis>();
        private static int connectedClients = 0;

        public static IPyxis GetInstance(PyxisTypes pyxisType, string programId, int instanceNumber)
        {
            // Serializes callers so the counter increment is not lost when clients connect at
            // once; the message box is shown outside the lock, so it holds up only its own caller.
            int clientNumber;
            lock (typeof(IPyxis))
            {
                clientNumber = ++connectedClients;
            }
            // Blocks the calling thread until the message box is dismissed.
            System.Windows.Forms.MessageBox.Show(clientNumber + Environment.NewLine + programId);
            // Each call returns a new device object; nothing is shared between clients or
            // added to PyxisList.
            return new Pyxis2and3(new PyxisData());
        }

        private int GetPyxisInstanceNumber(PyxisTypes pyxisType, string programId, int instanceNumber)
        {
            return 0;
        }
    }
}
