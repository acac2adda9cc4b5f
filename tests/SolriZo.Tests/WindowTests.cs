/*
 * Drives the running Form1 through the App helpers: the More/Less toggle and the form height,
 * Simulation Mode answering commands sent over a Configurator connection with the waveform picked
 * by radio buttons, Encrypt producing an .app file that reflash and crypto read back, and the
 * private parseDir called through reflection. Control properties are read or set through Invoke,
 * so the work runs on the form's UI thread. App.Answer supplies the file the next clicked handler
 * uses, and App.WaitForLog waits for the log line the handler writes.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using BrimeVan;
using WindowsFormsApplication1;
using Xunit;

namespace SolriZo.Tests
{
    /// <summary>
    /// More/Less, the hidden factory controls Simulation Mode and Encrypt, and Form1.parseDir.
    /// </summary>
    public class WindowTests
    {
        [Fact]
        public void MoreAndLessSwitchTheLayout()
        {
            Form1 form = App.Form;
            Button more = App.Field<Button>("btnMore");
            // Height is read on the UI thread; Less must restore exactly this value, and More must
            // add over 100 pixels.
            int shortHeight = (int)form.Invoke(new Func<int>(() => form.Height));
            Assert.Equal("More", more.Text);
            App.Click("btnMore_Click");
            Assert.Equal("Less", more.Text);
            int longHeight = (int)form.Invoke(new Func<int>(() => form.Height));
            Assert.True(longHeight > shortHeight + 100, shortHeight + " " + longHeight);
            App.Click("btnMore_Click");
            Assert.Equal("More", more.Text);
            Assert.Equal(shortHeight, (int)form.Invoke(new Func<int>(() => form.Height)));
        }

        /// <summary>
        /// Checks the radio button whose field name is given, on the UI thread, to pick the
        /// simulated waveform.
        /// </summary>
        private static void Choose(string waveform)
        {
            App.Form.Invoke(new Action(() => App.Field<RadioButton>(waveform).Checked = true));
        }

        /// <summary>
        /// Reads count consecutive 16-bit values from the start of data, two bytes each, so data
        /// must hold at least 2 × count bytes or BitConverter throws.
        /// </summary>
        private static short[] Samples(byte[] data, int count)
        {
            return Enumerable.Range(0, count).Select(i => BitConverter.ToInt16(data, 2 * i)).ToArray();
        }

        [Fact]
        public void SimulationModeAnswersFromUsbCommsOwnWaveforms()
        {
            // Simulator mode is switched back off in finally, so later tests run against the
            // normal path even if an assertion fails.
            App.Form.Invoke(new Action(() => App.Field<CheckBox>("chkSimulator").Checked = true));
            try
            {
                // Simulation has no flash to save, so Reflash goes on to check the file.
                App.ClearLog();
                App.Answer(null, HexTests.Encrypted(":10701000101112131415161718191A1B1C1D1E1FF8"));
                App.Click("reflashButton_Click");
                App.WaitForLog("Reflash File Error InvalidAddressSequence");

                using (Configurator c = new Configurator(null))
                {
                    c.Send(GardetraTCPCommands.GardetraOpen);
                    Frame open = c.Expect(GardetraTCPReplies.GardetraOpenOK);
                    // The Open reply's data is ASCII padded with NULs, which are trimmed before
                    // comparing with the simulated identity.
                    Assert.Equal("3330 SIMULATED  1234567890ABCDEF1.1.SIM ", Encoding.ASCII.GetString(open.Data).TrimEnd('\0'));
                    App.WaitForLog("Connected to Simulation");

                    Choose("rbPlus");
                    c.Send(GardetraTCPCommands.GARDETRAGetFile, Encoding.ASCII.GetBytes("any.bin"));
                    // With rbPlus every sample is the same positive constant, in both the
                    // 256-sample header and the 100-sample data block; rbMinus gives its negation.
                    Assert.All(Samples(c.Expect(GardetraTCPReplies.GardetraHeader).Data, 256), s => Assert.Equal(27852, s));
                    Assert.All(Samples(c.Expect(GardetraTCPReplies.GardetraData).Data, 100), s => Assert.Equal(27852, s));
                    c.SendFixed(GardetraTCPCommands.GardetraStop, new byte[] { 0, 100 });
                    c.Expect(GardetraTCPReplies.GardetraStopOK);

                    Choose("rbMinus");
                    c.Send(GardetraTCPCommands.GARDETRAGetFile, Encoding.ASCII.GetBytes("any.bin"));
                    Assert.All(Samples(c.Expect(GardetraTCPReplies.GardetraHeader).Data, 256), s => Assert.Equal(-27852, s));
                    c.SendFixed(GardetraTCPCommands.GardetraStop, new byte[] { 0, 100 });
                    c.Expect(GardetraTCPReplies.GardetraStopOK);

                    // The sine takes its channels from the last Stream or Start and its rate from
                    // the last Stop; the simulated status always has a pipe running.
                    Choose("rbSINEWAVE");
                    c.Send(GardetraTCPCommands.GardetraStream, DeviceTests.Acquisition(100, 0));
                    c.Expect(GardetraTCPReplies.GardetraBusy);
                    c.Send(GardetraTCPCommands.GARDETRAGetFile, Encoding.ASCII.GetBytes("any.bin"));
                    short[] sine = Samples(c.Expect(GardetraTCPReplies.GardetraHeader).Data, 6);
                    // Only five of the six samples read are compared: indices 0 to 2 are 0, then
                    // 26214 × sin(2π·k/100) for k = 1 and 2, each truncated toward zero by the
                    // cast to short.
                    Assert.Equal(new short[] { 0, 0, 0, (short)(26214 * Math.Sin(2 * Math.PI / 100)), (short)(26214 * Math.Sin(4 * Math.PI / 100)) }, sine.Take(5));
                    c.SendFixed(GardetraTCPCommands.GardetraStop, new byte[] { 0, 100 });
                    c.Expect(GardetraTCPReplies.GardetraStopOK);
                }
            }
            finally
            {
                App.Form.Invoke(new Action(() => App.Field<CheckBox>("chkSimulator").Checked = false));
            }
        }

        [Fact]
        public void EncryptWritesTheAppFileThatTheReflashReadsBack()
        {
            // A short random name keeps runs from clashing in the temp folder; the .app file is
            // written beside it.
            string hex = Path.Combine(Path.GetTempPath(), "enc" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".hex");
            // Three Intel HEX records: an extended segment address, one 16-byte data record and
            // the end-of-file record.
            string[] lines = { ":020000020000FC", ":10700000000102030405060708090A0B0C0D0E0F08", ":00000001FF" };
            File.WriteAllLines(hex, lines);
            App.Answer(null, hex);
            App.Click("btnEncrypt_Click");

            string app = Path.ChangeExtension(hex, ".app");
            // The .app bytes must differ from the .hex bytes, yet checkHexFile, called with true,
            // still finds the records valid.
            Assert.NotEqual(File.ReadAllBytes(hex), File.ReadAllBytes(app));
            Assert.Equal(reflash.HexRecordStatus.OK, reflash.checkHexFile(app, true));
            solriZo.crypto crypto = new solriZo.crypto();
            // Decrypting with the key generated for the .app path gives back the original lines;
            // empty entries are dropped, so a trailing newline adds none.
            using (StreamReader reader = crypto.DecryptFile(app, crypto.GenerateKey(app)))
                Assert.Equal(lines, reader.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>
        /// Calls the private parseDir on the live form instance.
        /// </summary>
        private static string ParseDir(string listing)
        {
            return (string)typeof(Form1).GetMethod("parseDir", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(App.Form, new object[] { listing });
        }

        [Fact]
        public void ParseDirCleansEachLineAndDropsTheSummary()
        {
            // Space runs collapse to one, a " - " goes before the name, each line ends in " \n"
            // instead of "\r\n", and the "Files, bytes free" summary line is dropped.
            Assert.Equal("12/08/10 05:10p 14845 - main~76.bin \n12/08/10 04:42p <DIR> - SCSI \n",
                ParseDir("12/08/10 05:10p             14845 main~76.bin\r\n12/08/10 04:42p       <DIR>          SCSI\r\n2 Files, 1000 bytes free\r\n"));
            // A line not in listing form passes through unchanged, "\r\n" included.
            Assert.Equal("SD card not present\r\n", ParseDir("SD card not present\r\n"));
            Assert.Equal("", ParseDir("0 Files, 1000 bytes free\r\n"));
        }
    }
}
