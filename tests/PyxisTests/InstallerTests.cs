using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace PyxisTests
{
    public class InstallerTests
    {
        /// <summary>
        /// This folder is set as XDG_DATA_HOME, so the profile store lands at ASCOM/Profile.txt
        /// inside it.
        /// </summary>
        private readonly string dataFolder = Path.Combine(Path.GetTempPath(), "pyxis-" + Guid.NewGuid());

        private int Run(string program, string arguments)
        {
            var start = new ProcessStartInfo(program, arguments)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.Combine(SerialLine.Repository, "ASCOM.PyxisUniversal", "bin", "Debug", "net48")
            };
            start.EnvironmentVariables["XDG_DATA_HOME"] = dataFolder;
            start.EnvironmentVariables["systemroot"] = Path.Combine(SerialLine.Repository, "stubs", "regasm", "bin", "systemroot");
            using (Process process = Process.Start(start))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        [Fact]
        public void InstallRegistersTheDriverWithASCOMAndUninstallRemovesIt()
        {
            string store = Path.Combine(dataFolder, "ASCOM", "Profile.txt");

            Assert.Equal(0, Run("mono", "/usr/lib/mono/4.5/installutil.exe ASCOM.PyxisUniversal.dll"));
            // Registration can finish after installutil exits, so the test waits for the profile
            // entry and then for no regasm.exe to remain. pgrep exits nonzero when nothing
            // matches.
            Wait.Until(() => File.Exists(store) && File.ReadAllText(store).Contains(@"Rotator\ASCOM.PyxisUniversal.Rotator\\=Pyxis Commander"));
            Wait.Until(() => Run("pgrep", "-f regasm.exe") != 0);

            // Uninstall is called directly, with a null saved state.
            Assert.Equal(0, Run("csharp", "-r:System.Configuration.Install -r:./ASCOM.PyxisUniversal.dll -e \"new ASCOM.PyxisUniversal.CustomActions().Uninstall(null);\""));
            Assert.DoesNotContain("ASCOM.PyxisUniversal.Rotator", File.ReadAllText(store));
        }
    }
}
