using System;
using System.Collections;
using System.Configuration.Install;
using System.Reflection;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;

namespace ASCOM.PyxisUniversal
{
    [RunInstaller(true)]
    public class CustomActions : Installer
    {
        private IContainer components;

        /// <summary>
        /// Paths to the .NET 4.0 regasm tools: the 32-bit one writes COM registration into the
        /// 32-bit registry view, the 64-bit one into the 64-bit view.
        /// </summary>
        private string base32 = CustomActions.root + "\\Microsoft.NET\\Framework\\v4.0.30319\\regasm.exe";
        private string base64 = CustomActions.root + "\\Microsoft.NET\\Framework64\\v4.0.30319\\regasm.exe";
        private string install = " /codebase ";
        private string uninstall = " /unregister ";
        private string target = "\"" + Assembly.GetExecutingAssembly().Location + "\"";
        private static string root = Environment.ExpandEnvironmentVariables("%systemroot%");

        public CustomActions()
        {

        }

        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);
            // A 64-bit system needs the assembly registered in both views so 32-bit and 64-bit
            // clients can create it. A 32-bit system only has the 32-bit tool.
            if (Environment.Is64BitOperatingSystem)
            {
                
                // Process.Start does not wait, so both regasm runs may still be working when
                // Install returns.
                Process.Start(base32, install + target);
                Process.Start(base64, install + target);
            }
            else
            {
                Process.Start(base32, install + target);
            }
        }

        public override void Uninstall(IDictionary savedState)
        {
            if (Environment.Is64BitOperatingSystem)
            {
                // Unregistration is also started without waiting. The fixed 4000 ms sleep gives
                // regasm time to run before base.Uninstall removes the installed files.
                Process.Start(base64, uninstall + target);
                Process.Start(base32, uninstall + target);
                Thread.Sleep(4000);
                
            }
            else
            {
                Process.Start(base32, uninstall + target);                
                Thread.Sleep(4000);
            }
            base.Uninstall(savedState);
            
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
        }

    }
}
