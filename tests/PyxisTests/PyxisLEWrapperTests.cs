using System;
using PyxisInterface;
using PyxisInterface.PyxisDevices.PyxisLE;
using Xunit;

namespace PyxisTests
{
    public class PyxisLEWrapperTests
    {
        static PyxisLEWrapperTests()
        {
            // The serial list is set before any wrapper is built, so LE-2 counts as attached and
            // LE-9 does not.
            Environment.SetEnvironmentVariable("PYXISLE_SERIALS", "LE-1,LE-2");
        }

        [Fact]
        public void WrapperTurnsTheAttachedRotatorInSkyPositions()
        {
            var wrapper = new PyxisLEWrapper(new PyxisData(PyxisTypes.PyxisLE, "LE", Guid.NewGuid(), 30, "Default", "LE-2", true, 200));
            wrapper.Connected = true;
            try
            {
                Assert.Equal("LE", wrapper.Name);
                wrapper.MoveAbsolute(10);
                Assert.True(wrapper.IsMoving);
                Assert.Equal(10, wrapper.TargetPosition, 3);
                Wait.Until(() => !wrapper.IsMoving);
                Assert.Equal(10, wrapper.Position, 3);

                wrapper.Park();
                Wait.Until(() => !wrapper.IsMoving);
                // Positions here are sky positions: park position 200 plus sky offset 30 gives
                // 230.
                Assert.Equal(230, wrapper.Position, 3);

                wrapper.MoveAbsolute(100);
                // Going from 230 down to 100 passes below 200, so the halt lands strictly between
                // the two ends.
                Wait.Until(() => wrapper.Position < 200);
                wrapper.Halt();
                Assert.False(wrapper.IsMoving);
                float halted = wrapper.Position;
                Assert.InRange(halted, 101, 199);

                wrapper.Move(-20);
                Wait.Until(() => !wrapper.IsMoving);
                // A relative move wraps at 360: a halt at 150 moved by -20 gives (150 + 340) % 360
                // = 130.
                Assert.Equal((halted + 340) % 360, wrapper.Position, 3);

                wrapper.Reverse = true;
                Assert.True(wrapper.Reverse);
                Assert.Throws<ApplicationException>(() => wrapper.MoveAbsolute(360));
                Assert.Throws<ApplicationException>(() => wrapper.Move(-360));
            }
            finally
            {
                wrapper.Home();
                Wait.Until(() => !wrapper.IsHoming);
                wrapper.Connected = false;
            }
            Assert.False(wrapper.Connected);
            // Reading the position after disconnecting throws, so this stays outside the try.
            Assert.Throws<ApplicationException>(() => wrapper.Position);
        }

        [Fact]
        public void ASerialNumberThatIsNotAttachedCannotConnect()
        {
            var wrapper = new PyxisLEWrapper(new PyxisData(PyxisTypes.PyxisLE, "LE", Guid.NewGuid(), 0, "Default", "LE-9", true, 0));
            Assert.Throws<ApplicationException>(() => wrapper.Connected = true);
            Assert.False(wrapper.Connected);
        }
    }
}
