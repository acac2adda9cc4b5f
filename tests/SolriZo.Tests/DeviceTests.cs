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
    /// The configurator's device commands, carried out by Form1 on the device stand-in.
    /// </summary>
    public class DeviceTests
    {
        /// <summary>
        /// Acquisition parameters as the configurator sends them: rate (little-endian), three
        /// channel flags, file size, three thresholds, comment.
        /// </summary>
        public static byte[] Acquisition(short hz, uint fileSize)
        {
            byte[] data = new byte[115];
            BitConverter.GetBytes(hz).CopyTo(data, 0);
            data[2] = data[3] = data[4] = 1;
            Enumerable.Reverse(BitConverter.GetBytes(fileSize)).ToArray().CopyTo(data, 5);
            return data;
        }

        /// <summary>
        /// A configurator that has opened the device on a new SD card folder, or on this one.
        /// </summary>
        internal static Configurator Opened(string sd = null)
        {
            Configurator c = new Configurator(sd ?? Configurator.NewCard());
            c.Send(GardetraTCPCommands.GardetraOpen);
            c.Expect(GardetraTCPReplies.GardetraTimeSet);
            return c;
        }

        [Fact]
        public void OpenSendsModelSerialFirmwareAndSetsTheClockThenCloseDisconnects()
        {
            using (Configurator c = new Configurator())
            {
                c.Send(GardetraTCPCommands.GardetraOpen);
                Frame open = c.Expect(GardetraTCPReplies.GardetraOpenOK);
                Assert.Equal("3340", Encoding.ASCII.GetString(open.Data, 0, 16).TrimEnd('\0'));
                Assert.Equal("GL0001", Encoding.ASCII.GetString(open.Data, 16, 16).TrimEnd('\0'));
                Assert.Equal("1.3.0", Encoding.ASCII.GetString(open.Data, 32, 16).TrimEnd('\0'));
                Frame time = c.Expect(GardetraTCPReplies.GardetraTimeSet);
                Assert.StartsWith(DateTime.Now.ToLongDateString(), time.Text);
                App.WaitForLog("Device time/date is set.");
                Assert.Equal("3340", App.Field<TextBox>("txtModelDisplay").Text);
                Assert.Equal("GL0001", App.Field<TextBox>("txtSerialDisplay").Text);
                Assert.Equal("1.3.0", App.Field<TextBox>("txtVersion").Text);
                Assert.Same(App.Field<PictureBox>("ledGREEN").Image, App.Field<PictureBox>("ledDevice").Image);
            }
            App.WaitForLog("Disconnected from G-LOGGER");
            Assert.Same(App.Field<PictureBox>("ledRED").Image, App.Field<PictureBox>("ledDevice").Image);
        }

        [Fact]
        public void OpenWithoutDeviceSendsTheStatusAsMessageThenOpenFail()
        {
            using (Configurator c = new Configurator(null))
            {
                c.Send(GardetraTCPCommands.GardetraOpen);
                Frame message = c.Expect(GardetraTCPReplies.GardetraMessage);
                Assert.StartsWith("Couldn't open specified device.", message.Text);
                c.Expect(GardetraTCPReplies.GardetraOpenFail);
            }
        }

        [Fact]
        public void StatusRequestSendsTheStatusFrameAndFailsOnceUnplugged()
        {
            using (Configurator c = Opened())
            {
                c.Send(GardetraTCPCommands.GardetraStatusRequest);
                Frame status = c.Expect(GardetraTCPReplies.GardetraStatusRequestOK);
                Assert.Equal(100, status.SamplingHz);
                Assert.Equal("HAPPY", status.Supervisor);
                Assert.Equal("111", status.Channels);
                Assert.Equal(2u * 1024 * 1024, status.KbFree);
                Assert.Empty(status.Pipes);

                Environment.SetEnvironmentVariable("GLOGGER_SD", null);
                c.Send(GardetraTCPCommands.GardetraStatusRequest);
                c.Expect(GardetraTCPReplies.GardetraStatusRequestFail);
            }
        }

        [Fact]
        public void LogsAreSentEachAndAllAndClearedBackToTheirHeadings()
        {
            using (Configurator c = Opened())
            {
                c.Send(GardetraTCPCommands.GardetraErrorLogRequest);
                Assert.Equal("ERROR LOG:\r\n", c.Expect(GardetraTCPReplies.GardetraErrorLog).Text);
                c.Send(GardetraTCPCommands.GardetraWarningLogRequest);
                Assert.Equal("WARNING LOG:\r\n", c.Expect(GardetraTCPReplies.GardetraWarningLog).Text);
                c.Send(GardetraTCPCommands.GardetraEventLogRequest);
                Assert.Contains("Clock set", c.Expect(GardetraTCPReplies.GardetraEventLog).Text);

                c.Send(GardetraTCPCommands.GardetraClearLogs);
                c.Expect(GardetraTCPReplies.GardetraClearLogOK);
                c.Send(GardetraTCPCommands.GardetraGetAllLogs);
                c.Expect(GardetraTCPReplies.GardetraErrorLog);
                c.Expect(GardetraTCPReplies.GardetraWarningLog);
                Assert.Equal("EVENT LOG:\r\n", c.Expect(GardetraTCPReplies.GardetraEventLog).Text);
                c.Expect(GardetraTCPReplies.GardetraStatusRequestOK);

                Environment.SetEnvironmentVariable("GLOGGER_SD", null);
                c.Send(GardetraTCPCommands.GardetraClearLogs);
                c.Expect(GardetraTCPReplies.GardetraClearLogFail);
            }
        }

        [Fact]
        public void GetDirListsTheCardAndDelFileRemovesTheNamedFiles()
        {
            using (Configurator c = Opened())
            {
                File.WriteAllBytes(Path.Combine(c.Sd, "a.bin"), new byte[2048]);
                File.WriteAllBytes(Path.Combine(c.Sd, "b.bin"), new byte[10]);
                File.WriteAllBytes(Path.Combine(c.Sd, "c.bin"), new byte[10]);
                c.Send(GardetraTCPCommands.GardetraGetDir);
                Frame dir = c.Expect(GardetraTCPReplies.GardetraGetDirOK);
                string[] lines = dir.Text.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                Assert.Equal(3, lines.Length);
                Assert.Matches(@"^\d\d/\d\d/\d\d \d\d:\d\d[ap] 2048 - a\.bin $", lines[0]);

                c.Send(GardetraTCPCommands.GardetraDelFile, Encoding.ASCII.GetBytes("a.bin  c.bin"));
                dir = c.Expect(GardetraTCPReplies.GardetraGetDirOK);
                Assert.EndsWith("10 - b.bin \n", dir.Text);
                Assert.Single(dir.Text.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
                Assert.Equal(new[] { "b.bin" }, Directory.GetFiles(c.Sd).Select(Path.GetFileName));
                c.Send(GardetraTCPCommands.GardetraEventLogRequest);
                Assert.Contains("File deleted: c.bin", c.Expect(GardetraTCPReplies.GardetraEventLog).Text);
            }
        }

        [Fact]
        public void StreamSendsLiveSamplesUntilStop()
        {
            using (Configurator c = Opened())
            {
                c.Send(GardetraTCPCommands.GardetraStream, Acquisition(200, 0));
                Assert.Equal(512, c.Expect(GardetraTCPReplies.GardetraStartOK).HeaderLength);
                Assert.Equal(200, BitConverter.ToInt16(c.Expect(GardetraTCPReplies.GardetraHeader).Data, 0));
                byte[] samples = c.Expect(GardetraTCPReplies.GardetraData).Data;
                Assert.Equal(new byte[] { 0, 0, 0, 0, 0, 0, 1, 0, 1, 0, 1, 0 }, samples.Take(12));

                c.SendFixed(GardetraTCPCommands.GardetraStop, new byte[] { 0, 200 });
                c.Expect(GardetraTCPReplies.GardetraStopOK);
                App.WaitForLog("Data acq stopped.");

                c.Send(GardetraTCPCommands.GardetraStartCalibration, Acquisition(100, 0));
                c.Expect(GardetraTCPReplies.GardetraCalStartOK);
                c.Expect(GardetraTCPReplies.GardetraData);
                c.SendFixed(GardetraTCPCommands.GardetraStop, new byte[] { 0, 100 });
                c.Expect(GardetraTCPReplies.GardetraStopOK);
            }
        }
    }
}
