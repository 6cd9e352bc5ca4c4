using Xunit;

namespace DeathAdderDPI.Tests
{
    /// <summary>The typed commands, run as child processes against the stand-in mouse.</summary>
    public class CommandTests
    {
        [Theory]
        [InlineData("help")]
        [InlineData("/?")]
        public void HelpPrintsUsage(string word)
        {
            var run = new Mouse().Run(word);
            Assert.Equal(0, run.Code);
            Assert.Contains("DeathAdderDPI.exe set <x> <y>", run.Output);
        }

        [Fact]
        public void ListShowsEveryRazerInterface()
        {
            var run = new Mouse().Run("list");
            Assert.Equal(0, run.Code);
            Assert.Contains(@"VID_1532 PID_0043  feature report   0 bytes  \\?\hid#vid_1532&pid_0043&mi_00#", run.Output);
            Assert.Contains(@"VID_1532 PID_0043  feature report   9 bytes  \\?\hid#vid_1532&pid_0043&mi_01", run.Output);
            Assert.Contains(@"VID_1532 PID_0043  feature report  91 bytes  \\?\hid#vid_1532&pid_0043&mi_02#", run.Output);
        }

        [Fact]
        public void ListWithNoMouseSaysSoAndFails()
        {
            var run = Mouse.Without("interface ").Run("list");
            Assert.Equal(1, run.Code);
            Assert.Contains("No Razer (VID_1532) HID interfaces found.", run.Output);
        }

        [Fact]
        public void GetPrintsTheStoredDpi()
        {
            var run = new Mouse(line => line.StartsWith("dpi") ? "dpi 3200 1600" : line).Run("dpi");
            Assert.Equal(0, run.Code);
            Assert.Equal("3200 x 1600 DPI", run.Output.Trim());
        }

        [Fact]
        public void SetClampsWithANoteSavesAndReadsBack()
        {
            var mouse = new Mouse();
            var run = mouse.Run("set", "850");
            Assert.Equal(0, run.Code);
            Assert.Contains("so 850 DPI becomes 900 DPI.", run.Output);
            Assert.Contains("DPI set to 900 DPI and saved to the mouse.", run.Output);
            Assert.Equal("dpi 900 900", mouse.Dpi);
            Assert.Equal("900 DPI", mouse.Run("get").Output.Trim());
        }

        [Fact]
        public void SetVolatileLeavesTheStoredDpi()
        {
            var mouse = new Mouse();
            var run = mouse.Run("set", "400", "3200", "--volatile");
            Assert.Equal(0, run.Code);
            Assert.Contains("DPI set to 400 x 3200 DPI (not saved", run.Output);
            Assert.DoesNotContain("Note:", run.Output);
            Assert.Equal("dpi 1800 1800", mouse.Dpi);
        }

        [Theory]
        [InlineData("set", "\"set\" needs a DPI value")]
        [InlineData("set 1800 fast", "\"fast\" is not a number.")]
        public void SetWithoutANumberFails(string args, string message)
        {
            var mouse = new Mouse();
            var run = mouse.Run(args);
            Assert.Equal(2, run.Code);
            Assert.Contains(message, run.Error);
            Assert.Equal("dpi 1800 1800", mouse.Dpi);
        }

        [Fact]
        public void InfoShowsDeviceFirmwareSerialDpiAndPath()
        {
            var run = new Mouse().Run("info");
            Assert.Equal(0, run.Code);
            Assert.Contains("Device    Razer DeathAdder Chroma (VID_1532 PID_0043)", run.Output);
            Assert.Contains("Firmware  v1.05", run.Output);
            Assert.Contains("Serial    PM1615H00123456", run.Output);
            Assert.Contains("DPI       1800 DPI", run.Output);
            Assert.Contains(@"HID path  \\?\hid#vid_1532&pid_0043&mi_02#", run.Output);
        }

        [Fact]
        public void UnknownCommandPrintsUsageAndFails()
        {
            var run = new Mouse().Run("speed");
            Assert.Equal(2, run.Code);
            Assert.Contains("Unknown command \"speed\".", run.Error);
            Assert.Contains("Usage:", run.Output);
        }

        [Fact]
        public void NoMouseIsAnError()
        {
            var run = Mouse.Without("interface ").Run("get");
            Assert.Equal(1, run.Code);
            Assert.StartsWith("Error: No Razer device with VID_1532 PID_0043 is plugged in.", run.Error);
        }

        [Fact]
        public void NoInterfaceWithTheRazerReportIsAnError()
        {
            var run = Mouse.Without("&mi_02").Run("info");
            Assert.Equal(1, run.Code);
            Assert.StartsWith("Error: Found the device, but none of its HID interfaces exposes the 90-byte Razer feature report.", run.Error);
        }

        [Fact]
        public void NoInterfaceAnsweringIsAnError()
        {
            var run = new Mouse(line => line.Contains("&mi_02") ? line + " noaccess" : line).Run("get");
            Assert.Equal(1, run.Code);
            Assert.StartsWith("Error: Found the mouse, but no interface answered the Razer protocol:", run.Error);
            Assert.Contains("interface MI_02 -> Could not send the command to the mouse:", run.Error);
        }
    }
}
