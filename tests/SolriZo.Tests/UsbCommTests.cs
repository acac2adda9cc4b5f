/*
 * Checks three UsbComm behaviours: the sniffer's file type follows the name given to
 * FileNameToSniff, the static data rate scales with the number of enabled channels, and a
 * directory listing arrives in chunks. The listing test builds a card with Configurator.NewCard
 * and points GLOGGER_SD at it. It then opens the device and calls initListDir before getList and
 * listDir.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using SmartHostApp;
using Xunit;

namespace SolriZo.Tests
{
    /// <summary>
    /// UsbComm's rules for the sniffed file's type, the data rate, and the listing's chunks.
    /// </summary>
    public class UsbCommTests
    {
        /// <summary>
        /// Reads a non-public field by name, whether instance or static; pass null as the owner for
        /// a static field, as the data-rate test does.
        /// </summary>
        private static object Get(object owner, string field)
        {
            return typeof(UsbComm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).GetValue(owner);
        }

        [Fact]
        public void FileNameToSniffTakesTheTypeFromTheExtension()
        {
            UsbComm usb = new UsbComm();
            usb.FileNameToSniff = "RUN1.EVT";
            Assert.Equal(UsbComm.FileTypeEnum.EVT, Get(usb, "snifferFileType"));
            usb.FileNameToSniff = "abc";
            // A name with no extension still leaves EVT, so this holds whether EVT is the fallback
            // or the earlier value is kept.
            Assert.Equal(UsbComm.FileTypeEnum.EVT, Get(usb, "snifferFileType"));
            usb.FileNameToSniff = "x.gps";
            Assert.Equal(UsbComm.FileTypeEnum.GPS, Get(usb, "snifferFileType"));
            usb.FileNameToSniff = "latest.bin";
            Assert.Equal(UsbComm.FileTypeEnum.BIN, Get(usb, "snifferFileType"));
        }

        [Fact]
        public void SetDataRateCountsTheEnabledChannels()
        {
            UsbComm usb = new UsbComm();
            // The expected values fit rate × enabled channels × 2: 100 × 2 × 2 = 400, 100 × 3 × 2
            // = 600, and no enabled channels gives 0 at any rate.
            usb.setDataRate(100, new byte[] { 1, 0, 1 });
            Assert.Equal(400, Get(null, "dataRate"));
            usb.setDataRate(1000, new byte[] { 0, 0, 0 });
            Assert.Equal(0, Get(null, "dataRate"));
            usb.setDataRate(100, new byte[] { 1, 1, 1 });
            Assert.Equal(600, Get(null, "dataRate"));
        }

        [Fact]
        public void GetListReadsChunksUntilOneLacksTheDots()
        {
            string sd = Configurator.NewCard();
            // File sizes run from 0 to 149 bytes, and the zero-padded names make alphabetical
            // order match index order, which the check on names relies on.
            for (int i = 0; i < 150; i++)
                File.WriteAllBytes(Path.Combine(sd, "file" + i.ToString("000") + ".bin"), new byte[i]);
            // The finally block clears this again so later tests do not see the card.
            Environment.SetEnvironmentVariable("GLOGGER_SD", sd);
            try
            {
                UsbComm usb = new UsbComm();
                DeviceInfo info = new DeviceInfo();
                Assert.True(usb.openSmartSensor(ref info));
                Assert.True(usb.initListDir(""));
                List<string> none = null;
                string text = "";
                List<string> results = new List<string>();
                // Each getList call appends to text; every result before the final "listDir OK"
                // must be "continue".
                for (string r = ""; r != "listDir OK"; )
                    results.Add(r = usb.getList(ref none, ref text));
                Assert.True(results.Count > 1);
                Assert.All(results.Take(results.Count - 1), r => Assert.Equal("continue", r));
                Assert.DoesNotContain("...", text);
                // 150 file lines plus one more non-blank line, with no chunk marker left behind.
                Assert.Equal(151, text.Split('\n').Count(l => l.Trim() != ""));

                List<string> names = new List<string>();
                Assert.True(usb.listDir("", ref names, ref text));
                Assert.Equal(Enumerable.Range(0, 150).Select(i => "file" + i.ToString("000") + ".bin"), names);
                usb.closeSmartSensor();
            }
            finally
            {
                Environment.SetEnvironmentVariable("GLOGGER_SD", null);
            }
        }
    }
}
