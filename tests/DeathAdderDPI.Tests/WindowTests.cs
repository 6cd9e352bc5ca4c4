using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DeathAdderDpi;
using Xunit;

namespace DeathAdderDPI.Tests
{
    /// <summary>The window's jobs through MainForm itself (under Xvfb), with the stand-in mouse in this process.</summary>
    public sealed class WindowTests : IDisposable
    {
        readonly Mouse _mouse;
        readonly MainForm _form;

        public WindowTests()
        {
            _mouse = new Mouse();
            Environment.SetEnvironmentVariable("DEATHADDER_MOUSE", _mouse.FileName);
            _form = new MainForm();
            _form.Show();
        }

        public void Dispose()
        {
            _form.Close();
            _form.Dispose();
        }

        T Get<T>(string field)
        {
            return (T)typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_form);
        }

        string Text(string field) { return Get<Control>(field).Text; }

        [Fact]
        public void StartConnectsAndShowsTheMouse()
        {
            Assert.Equal("Firmware v1.05   ·   Serial PM1615H00123456", Text("_subheading"));
            Assert.Equal("1800 DPI", Text("_bigDpi"));
            Assert.Equal(18, Get<TrackBar>("_slider").Value);
            Assert.Equal(1800, Get<NumericUpDown>("_number").Value);
            Assert.Equal("Connected.", Text("_status"));
            Assert.True(Get<Button>("_apply").Enabled);
        }

        [Fact]
        public void ReconnectSaysWhenXAndYDiffer()
        {
            File.AppendAllText(_mouse.FileName, "dpi 3200 1600\n");
            Get<Button>("_reconnect").PerformClick();
            Assert.Equal("Connected. X and Y currently differ (3200 x 1600 DPI); applying will set both.", Text("_status"));
            Assert.Equal("3200 DPI", Text("_bigDpi"));
        }

        [Fact]
        public void SliderAndNumberBoxMirrorEachOtherWithoutWriting()
        {
            Get<TrackBar>("_slider").Value = 35;
            Assert.Equal(3500, Get<NumericUpDown>("_number").Value);
            Assert.Equal("3500 DPI", Text("_bigDpi"));

            Get<NumericUpDown>("_number").Value = 1250;
            Assert.Equal(12, Get<TrackBar>("_slider").Value);
            Assert.Equal("1250 DPI", Text("_bigDpi"));
            Assert.Equal("dpi 1800 1800", _mouse.Dpi);
        }

        [Fact]
        public void PresetAppliesAtOnce()
        {
            Get<FlowLayoutPanel>("_presetRow").Controls.Cast<Button>().Single(b => b.Text == "3200").PerformClick();
            Assert.Equal("dpi 3200 3200", _mouse.Dpi);
            Assert.Equal("3200 DPI applied and saved to the mouse.", Text("_status"));
        }

        [Fact]
        public void ApplySavesOnlyWhenAskedTo()
        {
            Get<NumericUpDown>("_number").Value = 2450;
            Get<Button>("_apply").PerformClick();
            Assert.Equal("dpi 2500 2500", _mouse.Dpi);
            Assert.Equal("2500 DPI applied and saved to the mouse.", Text("_status"));

            Get<CheckBox>("_persist").Checked = false;
            Get<NumericUpDown>("_number").Value = 600;
            Get<Button>("_apply").PerformClick();
            Assert.Equal("dpi 2500 2500", _mouse.Dpi);
            Assert.Equal("600 DPI applied (not saved).", Text("_status"));
            Assert.Equal("600 DPI", Text("_bigDpi"));
        }

        [Fact]
        public void ReconnectWithTheMouseGoneDisablesTheControls()
        {
            File.WriteAllText(_mouse.FileName, "");
            Get<Button>("_reconnect").PerformClick();
            Assert.Equal("Not connected", Text("_subheading"));
            Assert.Equal("No Razer device with VID_1532 PID_0043 is plugged in. Check the cable, then try again.", Text("_status"));
            Assert.False(Get<Button>("_apply").Enabled);
            Assert.False(Get<NumericUpDown>("_number").Enabled);
        }

        [Fact]
        public void ApplyFailingDisconnects()
        {
            File.WriteAllText(_mouse.FileName, "");
            Get<Button>("_apply").PerformClick();
            Assert.Equal("Not connected", Text("_subheading"));
            Assert.StartsWith("Could not send the command to the mouse: ", Text("_status"));
            Assert.False(Get<Button>("_apply").Enabled);
        }
    }
}
