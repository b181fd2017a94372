/*
 * Registers this assembly for COM when the setup runs, by starting the .NET 4 regasm tool with
 * /codebase, and unregisters it with /unregister on uninstall. On 64-bit Windows both the
 * Framework and Framework64 copies of regasm run, so the class is registered in both the 32-bit
 * and 64-bit registry views. On 32-bit Windows only the Framework copy runs. The tool paths are
 * built from %systemroot%, and the target is this assembly's own location, in quotes.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.Reflection;
using System.ComponentModel;
using System.Diagnostics;

namespace ASCOM.PyxisUniversal
{
    /// <summary>
    /// RunInstaller(true) marks this class as one that installer tools and setup custom actions
    /// should create and run.
    /// </summary>
    [RunInstaller(true)]
    public class CustomActions : Installer
    {
        private IContainer components;

        private string regasm32 = CustomActions.root + "\\Microsoft.NET\\Framework\\v4.0.30319\\regasm.exe";
        private string regasm64 = CustomActions.root + "\\Microsoft.NET\\Framework64\\v4.0.30319\\regasm.exe";
        /// <summary>
        /// The spaces around each switch keep it apart from the quoted target when the two strings
        /// are joined into one argument line.
        /// </summary>
        private string install = " /codebase ";
        private string uninstall = " /unregister ";
        /// <summary>
        /// The path is quoted so that a folder name with spaces reaches regasm as a single
        /// argument.
        /// </summary>
        private string target = "\"" + Assembly.GetExecutingAssembly().Location + "\"";
        /// <summary>
        /// Static, so it is already set when the instance field initializers above read it to build
        /// the regasm paths.
        /// </summary>
        private static string root = Environment.ExpandEnvironmentVariables("%systemroot%");

        public CustomActions()
        {

        }

        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);
            if (Environment.Is64BitOperatingSystem)
            {
                
                // Each regasm run is waited for, so Install returns only once both have registered.
                RunRegasm(regasm32, install + target);
                RunRegasm(regasm64, install + target);
            }
            else
            {
                RunRegasm(regasm32, install + target);
            }
        }

        public override void Uninstall(IDictionary savedState)
        {
            if (Environment.Is64BitOperatingSystem)
            {
                // Unregistration is also waited for, so base.Uninstall removes the installed files
                // only after regasm has run.
                RunRegasm(regasm64, uninstall + target);
                // Unregistration runs in the reverse order of Install: the 64-bit copy first, then
                // the 32-bit one.
                RunRegasm(regasm32, uninstall + target);
                
            }
            else
            {
                RunRegasm(regasm32, uninstall + target);                
            }
            base.Uninstall(savedState);
            
        }

        /// <summary>
        /// Runs one regasm and waits for it to end; a failed run fails the install or uninstall.
        /// </summary>
        private static void RunRegasm(string tool, string arguments)
        {
            using (Process regasm = Process.Start(tool, arguments))
            {
                regasm.WaitForExit();
                if (regasm.ExitCode != 0)
                    throw new InstallException(tool + arguments + " failed with exit code " + regasm.ExitCode);
            }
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
