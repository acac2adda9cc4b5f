using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using BrimeVan;
using Xunit;

namespace SolriZo.Tests
{
    /// <summary>
    /// The window's buttons, through Form1's own handlers, with the device stand-in.
    /// </summary>
    public class ButtonTests
    {
        private static string Plug()
        {
            string sd = Configurator.NewCard();
            Environment.SetEnvironmentVariable("GLOGGER_SD", sd);
            App.ClearLog();
            return sd;
        }

        /// <summary>
        /// The device's event log, read through the configurator after the buttons were used.
        /// </summary>
        private static string EventLog(string sd)
        {
            using (Configurator c = DeviceTests.Opened(sd))
            {
                c.Send(GardetraTCPCommands.GardetraEventLogRequest);
                return c.Expect(GardetraTCPReplies.GardetraEventLog).Text;
            }
        }

        [Fact]
        public void TestDeviceShowsTheDeviceAndPasses()
        {
            Plug();
            App.Click("btnTest_Click");
            Assert.Contains("User application for G-LOGGER detected", App.Log);
            Assert.Contains("Sampling Rate:  100 Hz.", App.Log);
            Assert.Contains("Device time/date is set.", App.Log);
            Assert.Contains("Test Complete - Test PASSED.", App.Log);
            Assert.Equal("3340", App.Field<TextBox>("txtModelDisplay").Text);
            Assert.Equal("1.3.0", App.Field<TextBox>("txtVersion").Text);
        }

        [Fact]
        public void TestDeviceWaitsForTheUserApplicationAfterTheBootloader()
        {
            Plug();
            SmartHostApp.UsbComm usb = new SmartHostApp.UsbComm();
            SmartHostApp.DeviceInfo info = new SmartHostApp.DeviceInfo();
            Assert.True(usb.openSmartSensor(ref info));
            Assert.True(usb.writeCommand(SmartHostApp.UsbShared.MiriVanDeviceCommands.USB_RESET_DEVICE, 0));
            usb.closeSmartSensor();
            App.Click("btnTest_Click");
            Assert.Contains("GLOGGER detected", App.Log);
            Assert.Contains("Looking for user application.", App.Log);
            Assert.Contains("Test Complete - Test PASSED.", App.Log);
        }

        [Fact]
        public void TestDeviceWithoutDeviceFails()
        {
            Environment.SetEnvironmentVariable("GLOGGER_SD", null);
            App.ClearLog();
            App.Click("btnTest_Click");
            Assert.Contains("No device detected", App.Log);
            Assert.Contains("Test Complete - Test FAILED.", App.Log);
        }

        [Fact]
        public void ButtonsAreRefusedWhileAConfiguratorIsConnected()
        {
            using (Configurator c = new Configurator())
            {
                App.Click("btnTest_Click");
                App.Click("reflashButton_Click");
                Assert.Contains("Device test not allowed while connected to remote application.", App.Log);
                Assert.Contains("Local reflash not allowed while connected to remote application.", App.Log);
            }
        }

        [Fact]
        public void SetModelAndSerialWritesThemToTheDevice()
        {
            string sd = Plug();
            App.Form.Invoke(new Action(() =>
            {
                App.Field<ComboBox>("cboModels").Text = "3330";
                App.Field<TextBox>("txtSerialSet").Text = "SN4242";
            }));
            App.Click("btnSetModelAndSerial_Click");
            Assert.Contains("Programming Model and Serial Number Complete.", App.Log);
            Assert.Equal("3330", App.Field<TextBox>("txtModelDisplay").Text);
            Assert.Equal("SN4242", App.Field<TextBox>("txtSerialDisplay").Text);
            using (Configurator c = new Configurator(sd))
            {
                c.Send(GardetraTCPCommands.GardetraOpen);
                Frame open = c.Expect(GardetraTCPReplies.GardetraOpenOK);
                Assert.Equal("SN4242", Encoding.ASCII.GetString(open.Data, 16, 16).TrimEnd('\0'));
            }
        }

        [Fact]
        public void OscTestStartsAndStopsTheDevicesClockTest()
        {
            string sd = Plug();
            App.Click("btnStartRTC_Click");
            App.WaitForLog("Test started");
            App.Click("btnStopRTC_Click");
            App.WaitForLog("Test stopped");
            string events = EventLog(sd);
            Assert.True(events.IndexOf("Clock test started") < events.IndexOf("Clock test stopped"), events);
        }

        [Fact]
        public void ReflashSendsTheDecryptedFirmwareAndRestoresTheDevice()
        {
            string sd = Plug();
            string[] lines = { ":020000020000FC", ":10700000000102030405060708090A0B0C0D0E0F08", ":00000001FF" };
            string app = HexTests.Encrypted(lines);

            App.Answer(null, app);
            App.Click("reflashButton_Click");
            App.WaitForLog("User App Reprogrammed successfully!", 30000);
            App.WaitForLog("Reflash Complete", 30000);
            // Each line goes out with its '\n', and the chunk with its closing 0.
            Assert.Contains("User application reflashed, " + (lines.Sum(l => l.Length + 1) + 1) + " bytes", EventLog(sd));
        }

        [Fact]
        public void ReflashRefusesAFileThatFailsTheCheck()
        {
            Plug();
            string app = HexTests.Encrypted(":10701000101112131415161718191A1B1C1D1E1FF8");

            App.Answer(null, app);
            App.Click("reflashButton_Click");
            App.WaitForLog("Reflash File Error InvalidAddressSequence");
            Assert.DoesNotContain("Reprogramming", App.Log);
        }
    }
}
