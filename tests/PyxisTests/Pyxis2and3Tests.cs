using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using PyxisInterface;
using PyxisInterface.PyxisDevices.Pyxis2and3;
using Xunit;

namespace PyxisTests
{
    /// <summary>
    /// Starts the serial stand-in (stubs/PyxisSerial/line.sh) with a firmware version on a port.
    /// </summary>
    public sealed class SerialLine : IDisposable
    {
        public readonly string Port;

        public SerialLine(string version, string port)
        {
            Port = Run(version, port);
        }

        public static string Repository
        {
            get
            {
                string folder = AppDomain.CurrentDomain.BaseDirectory;
                // This walks up from the test binaries to the folder holding PyxisRotator.sln.
                // BaseDirectory ends with a separator, so the first step only drops that.
                while (!File.Exists(Path.Combine(folder, "PyxisRotator.sln")))
                    folder = Path.GetDirectoryName(folder);
                return folder;
            }
        }

        public Pyxis2and3 Connect(double skyPAOffset = 0)
        {
            var pyxis = new Pyxis2and3(new PyxisData(PyxisTypes.Pyxis3, "Serial", Guid.NewGuid(), skyPAOffset, "Default", Port, true, 45));
            pyxis.Connected = true;
            return pyxis;
        }

        public void Dispose()
        {
            // "stop" in place of a version ends the line on that port.
            Run("stop", Port);
        }

        private static string Run(string version, string port)
        {
            // The script's trimmed output, not the port asked for, becomes Port.
            var start = new ProcessStartInfo("bash", Path.Combine(Repository, "stubs", "PyxisSerial", "line.sh") + " " + version + " " + port)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (Process line = Process.Start(start))
            {
                // Output is read to the end before WaitForExit, so a full pipe cannot hold up the
                // script.
                string printed = line.StandardOutput.ReadToEnd().Trim();
                line.WaitForExit();
                return printed;
            }
        }
    }

    public static class Wait
    {
        public static void Until(Func<bool> condition, int seconds = 20)
        {
            var watch = Stopwatch.StartNew();
            // The condition is checked before the clock, so one that is already true returns at
            // once. Otherwise it is polled every 20 ms until the limit (20 s by default) fails the
            // test.
            while (!condition())
            {
                Assert.True(watch.Elapsed.TotalSeconds < seconds, "timed out waiting");
                Thread.Sleep(20);
            }
        }
    }

    /// <summary>
    /// Three serial stand-ins: a high-res 3 inch (3.5), a high-res 2 inch (2.04) and an old
    /// low-res device that gives no version.
    /// </summary>
    public sealed class SerialLines : IDisposable
    {
        /// <summary>
        /// One fixture serves every test in the class, so each test must leave its device idle and
        /// disconnected. Use does that.
        /// </summary>
        public readonly SerialLine ThreeInch = new SerialLine("3.5", "/dev/ttyUSB7");
        public readonly SerialLine TwoInch = new SerialLine("2.04", "/dev/ttyUSB6");
        public readonly SerialLine LowRes = new SerialLine("none", "/dev/ttyUSB8");

        public void Dispose()
        {
            ThreeInch.Dispose();
            TwoInch.Dispose();
            LowRes.Dispose();
        }
    }

    public class Pyxis2and3Tests : IClassFixture<SerialLines>
    {
        private readonly SerialLines lines;

        public Pyxis2and3Tests(SerialLines lines)
        {
            this.lines = lines;
        }

        private static void Use(SerialLine line, Action<Pyxis2and3> job, double skyPAOffset = 0)
        {
            Pyxis2and3 pyxis = line.Connect(skyPAOffset);
            try
            {
                // Homing sets Position to the sky offset (20 after Home with offset 20), so a
                // device left elsewhere is brought back before the job.
                if (pyxis.Position != skyPAOffset)
                {
                    pyxis.Home();
                    Wait.Until(() => !pyxis.IsHoming);
                }
                job(pyxis);
            }
            finally
            {
                // This runs after a failed job too, so the next test finds the line idle before it
                // is disconnected.
                Wait.Until(() => !pyxis.IsMoving && !pyxis.IsHoming);
                pyxis.Connected = false;
            }
        }

        [Fact]
        public void ConnectReadsFirmwareModelHaltSupportAndDirection()
        {
            Use(lines.ThreeInch, pyxis =>
            {
                Assert.True(pyxis.Connected);
                // 46080 steps per turn on the 3-inch. The 2-inch step is 360 / 5280 (about 0.068).
                // The low-res step is a whole degree, and its version reads "V.old".
                Assert.Equal(new object[] { "3.5", Pyxis2and3.DeviceTypes.ThreeInch, true, true, true, 46080 },
                    new object[] { pyxis.FirmwareVersion, pyxis.DeviceType, pyxis.IsHighRes, pyxis.CanHalt, pyxis.CanReadStepTime, pyxis.Resolution });
            });
            Use(lines.TwoInch, pyxis =>
                Assert.Equal(new object[] { Pyxis2and3.DeviceTypes.TwoInch, true, true, true, 360f / 5280 },
                    new object[] { pyxis.DeviceType, pyxis.IsHighRes, pyxis.CanHalt, pyxis.CanReadStepTime, pyxis.StepSize }));
            Use(lines.LowRes, pyxis =>
                Assert.Equal(new object[] { "V.old", Pyxis2and3.DeviceTypes.TwoInch, false, false, 1f },
                    new object[] { pyxis.FirmwareVersion, pyxis.DeviceType, pyxis.IsHighRes, pyxis.CanHalt, pyxis.StepSize }));
        }

        [Fact]
        public void MoveAbsoluteAndMoveTurnToSkyPositionsAndRaiseTheirEvents()
        {
            Use(lines.ThreeInch, pyxis =>
            {
                bool started = false, completed = false;
                pyxis.MotionStarted += (sender, e) => started = true;
                pyxis.MotionCompleted += (sender, e) => completed = true;

                pyxis.MoveAbsolute(100);
                Assert.True(pyxis.IsMoving);
                Assert.Equal(100, pyxis.TargetPosition, 2);
                Wait.Until(() => pyxis.Position > 20);
                // A reading taken during the move must lie between the 20 already passed and the
                // target.
                Assert.InRange(pyxis.Position, 20, 101);
                Wait.Until(() => !pyxis.IsMoving);
                Assert.Equal(100, pyxis.Position, 2);
                Wait.Until(() => started && completed);

                pyxis.Move(-120);
                Wait.Until(() => !pyxis.IsMoving);
                // A move of -120 from 100 ends at -20, which wraps to 340.
                Assert.Equal(340, pyxis.Position, 2);
            }, 10);
        }

        [Fact]
        public void LowResDevicesMoveInWholeDegreesAndTakeTheSentinelPositions()
        {
            Use(lines.LowRes, pyxis =>
            {
                pyxis.MoveAbsolute(45.7f);
                Wait.Until(() => !pyxis.IsMoving);
                // Low-res positions are whole degrees: 45.7 ends at 45, truncated, not rounded.
                Assert.Equal(45, pyxis.Position);
                // Of these negative values, -12345 is refused with this message, -12346 and -12347
                // are accepted, and -1 throws.
                Assert.Equal("Jalrobex Pyxis2 - MoveAbsolute", Assert.Throws<ApplicationException>(() => pyxis.MoveAbsolute(-12345)).Message);
                pyxis.MoveAbsolute(-12346);
                pyxis.MoveAbsolute(-12347);
                Assert.ThrowsAny<Exception>(() => pyxis.MoveAbsolute(-1));
            });
        }

        [Fact]
        public void HomeAndParkGoToTheirPositions()
        {
            Use(lines.ThreeInch, pyxis =>
            {
                pyxis.Park();
                Wait.Until(() => !pyxis.IsMoving);
                // The park position 45 from Connect's setup, plus the offset of 20.
                Assert.Equal(45 + 20, pyxis.Position, 2);

                pyxis.Home();
                Assert.True(pyxis.IsHoming);
                // Position reads 0 while homing and reaches the offset only when homing ends.
                Assert.Equal(0, pyxis.Position);
                Wait.Until(() => !pyxis.IsHoming);
                Assert.Equal(20, pyxis.Position, 2);
            }, 20);
        }

        [Fact]
        public void HaltStopsAMoveWhereItIs()
        {
            Use(lines.ThreeInch, pyxis =>
            {
                bool halted = false;
                pyxis.MotionHalted += (sender, e) => halted = true;
                pyxis.MoveAbsolute(170);
                // The stand-in turns 170 degrees in about 2 s; its bursts of steps leave the
                // counted estimate of Position stale, so the halt is timed instead.
                Thread.Sleep(300);
                pyxis.Halt();
                Wait.Until(() => !pyxis.IsMoving);
                Wait.Until(() => halted);
                // A halt leaves the rotator strictly between start and target.
                Assert.InRange(pyxis.Position, 0.1, 169.9);
                pyxis.RedefineSkyPAOffset(0);
                // Calling the halted point 0 moves the offset back by as much as Position was. For
                // example, halted at 60 gives an offset of -60.
                Assert.InRange(pyxis.SkyPAOffset, -169.9, -0.1);

                // A halt with nothing moving leaves the next move alone.
                pyxis.Halt();
                pyxis.MoveAbsolute(10);
                Wait.Until(() => !pyxis.IsMoving);
                Assert.Equal(10, pyxis.Position, 2);
            });
        }

        [Fact]
        public void SleepAndWake()
        {
            Use(lines.ThreeInch, pyxis =>
            {
                pyxis.PutToSleep();
                Assert.Equal(Pyxis2and3.DeviceStates.Sleep, pyxis.CurrentDeviceState);
                pyxis.Wake();
                Assert.Equal(Pyxis2and3.DeviceStates.Connected, pyxis.CurrentDeviceState);
            });
        }

        [Fact]
        public void ReverseSetsTheDirectionFlagForEachModel()
        {
            Use(lines.ThreeInch, pyxis =>
            {
                pyxis.Reverse = false;
                Assert.False(pyxis.Reverse);
                pyxis.Reverse = true;
                Assert.True(pyxis.Reverse);
            });
            Use(lines.TwoInch, pyxis =>
            {
                pyxis.Reverse = true;
                Assert.True(pyxis.Reverse);
                pyxis.Reverse = false;
                Assert.False(pyxis.Reverse);
            });
        }

        [Fact]
        public void StepTimeIsSetReadAndRestored()
        {
            Use(lines.ThreeInch, pyxis =>
            {
                pyxis.SetStepTime(5);
                Assert.Equal(5, pyxis.ReadStepTime());
                pyxis.RestoreDeviceDefaults();
                // Restoring defaults brings the step time back to 3. 13 is outside the accepted
                // range.
                Assert.Equal(3, pyxis.ReadStepTime());
                Assert.Throws<ArgumentOutOfRangeException>(() => pyxis.SetStepTime(13));
            });
        }

        [Fact]
        public void HomeOnStartIsForThreeInchDevicesOnly()
        {
            Use(lines.ThreeInch, pyxis =>
            {
                pyxis.SetHomeOnStart(false);
                Assert.False(pyxis.HomeOnStart);
            });
            // The 2-inch device refuses the setting with an ApplicationException.
            Use(lines.TwoInch, pyxis => Assert.Throws<ApplicationException>(() => pyxis.SetHomeOnStart(false)));
        }

        [Fact]
        public void RedefineSkyPAOffsetAndDerotate1Step()
        {
            Use(lines.ThreeInch, pyxis =>
            {
                pyxis.RedefineSkyPAOffset(30);
                Assert.Equal(30, pyxis.SkyPAOffset);
                pyxis.Derotate1Step(false);
                pyxis.RedefineSkyPAOffset(30);
                // One step back lowers the offset by 360 / 46080 = 0.0078125.
                Assert.Equal(30 - 360.0 / 46080, pyxis.SkyPAOffset, 6);
            });
            Use(lines.LowRes, pyxis =>
            {
                pyxis.RedefineSkyPAOffset(30.6);
                // The low-res offset is truncated to whole degrees: 30.6 gives 30.
                Assert.Equal(30, pyxis.SkyPAOffset);
            });
        }

        [Fact]
        public void CommandsNeedAConnectedDeviceAndValidValues()
        {
            var pyxis = new Pyxis2and3(new PyxisData());
            // A device that was never connected refuses commands with an ApplicationException.
            Assert.Throws<ApplicationException>(() => pyxis.MoveAbsolute(90));
            Assert.Throws<ApplicationException>(() => pyxis.Home());
            Assert.Throws<ApplicationException>(() => pyxis.SetHomeOnStart(true));
            // 360 is refused even when connected.
            Use(lines.ThreeInch, connected => Assert.ThrowsAny<Exception>(() => connected.MoveAbsolute(360)));
        }

        [Fact]
        public void CalculateNewOffsetTakesTheShortestWay()
        {
            var pyxis = new Pyxis2and3(new PyxisData());
            // The result is the signed shortest turn: 350 to 10 is +20, and 10 to 350 is -20. 400
            // counts as 40, giving 30. Exactly 180 stays +180.
            Assert.Equal(20, pyxis.calculateNewOffset(350, 10));
            Assert.Equal(-20, pyxis.calculateNewOffset(10, 350));
            Assert.Equal(30, pyxis.calculateNewOffset(10, 400));
            Assert.Equal(180, pyxis.calculateNewOffset(0, 180));
        }

        [Fact]
        public void SetMoveDirectionNeverCrosses180()
        {
            var pyxis = new Pyxis2and3(new PyxisData());
            Func<double, double, int> direction = (tp, cp) =>
            {
                pyxis.setMoveDirection(tp, cp);
                return DialogAnswerer.Get<int>(pyxis, "mGuessDirection");
            };
            // 10 to 90 is 80 degrees and goes CCW. 10 to 200 is 190 and goes CW the other way, so
            // no move passes 180.
            Assert.Equal(Pyxis2and3.CCW, direction(90, 10));
            Assert.Equal(Pyxis2and3.CW, direction(200, 10));
            Assert.Equal(Pyxis2and3.CW, direction(10, 90));
            Assert.Equal(Pyxis2and3.CCW, direction(10, 200));
            // Equal target and current positions throw.
            Assert.Throws<ApplicationException>(() => pyxis.setMoveDirection(5, 5));
        }
    }
}
