using System;
using System.Windows.Forms;

namespace PyxisServer
{
  static class Program
  {
    /// <summary>
    /// Starts the server and runs the message loop until OnTimedEvent ends it.
    /// </summary>
    [STAThread]
    static void Main()
    {
      new PyxisServer();
      Application.Run();
    }
  }
}
