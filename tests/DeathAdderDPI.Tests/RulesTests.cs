using DeathAdderDpi;
using Xunit;

namespace DeathAdderDPI.Tests
{
    public class RulesTests
    {
        [Theory]
        [InlineData(1850, 1900)]   // midpoint rounds away from zero
        [InlineData(1849, 1800)]
        [InlineData(40, 100)]      // below the lower limit
        [InlineData(12345, 10000)] // above the upper limit
        public void ClampSnapsToStepsWithinLimits(int dpi, int expected)
        {
            Assert.Equal(expected, RazerDevice.Clamp(dpi));
        }

        [Theory]
        [InlineData(@"\\?\hid#vid_1532&pid_0043&mi_02#7&3e4f5a6b&0&0000", "interface MI_02")]
        [InlineData(@"\\?\HID#VID_1532&PID_0043&MI_0A#7", "interface MI_10")]
        [InlineData(@"\\?\hid#vid_1532&pid_0043#7&3e4f5a6b", "interface ??")]
        [InlineData(@"\\?\hid#vid_1532&pid_0043&mi_0", "interface ??")]
        public void InterfaceLabelReadsTheHexInterfaceNumber(string path, string expected)
        {
            Assert.Equal(expected, RazerDevice.InterfaceLabel(path));
        }
    }
}
