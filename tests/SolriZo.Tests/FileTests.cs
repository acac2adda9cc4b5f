using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BrimeVan;
using Xunit;

namespace SolriZo.Tests
{
    /// <summary>
    /// Recording, the sniffer's file jobs on the SD card, and files moved to and from the host.
    /// </summary>
    public class FileTests
    {
        /// <summary>
        /// A recording on the card: a 512-byte header, then the bytes 0, 1, 2, ... 255, 0, ...
        /// </summary>
        private static byte[] Recording(string sd, string name, int dataLength)
        {
            byte[] file = new byte[512 + dataLength];
            for (int i = 0; i < 512; i++)
                file[i] = 0xAA;
            for (int i = 0; i < dataLength; i++)
                file[512 + i] = (byte)i;
            File.WriteAllBytes(Path.Combine(sd, name), file);
            return file;
        }

        private static byte[] Data(Configurator c, GardetraTCPReplies end)
        {
            List<byte> data = new List<byte>();
            Frame frame;
            while ((frame = c.Next(f => f.Code == GardetraTCPReplies.GardetraData || f.Code == end, 15000)) != null && frame.Code != end)
                data.AddRange(frame.Data);
            Assert.True(frame != null, "no " + end);
            return data.ToArray();
        }

        [Fact]
        public void StartRecordsToTheCardWhileTheHostShowsItUntilStop()
        {
            using (Configurator c = DeviceTests.Opened())
            {
                c.Send(GardetraTCPCommands.GardetraStart, DeviceTests.Acquisition(300, 0));
                c.Expect(GardetraTCPReplies.GardetraStartOK);
                Assert.Equal(300, BitConverter.ToInt16(c.Expect(GardetraTCPReplies.GardetraHeader).Data, 0));
                byte[] shown = c.Expect(GardetraTCPReplies.GardetraData).Data;

                c.Send(GardetraTCPCommands.GardetraStart, DeviceTests.Acquisition(300, 0));
                Assert.Contains("already acquiring", c.Expect(GardetraTCPReplies.GardetraBusy).Text);
                c.Expect(GardetraTCPReplies.GardetraStopOK);

                c.SendFixed(GardetraTCPCommands.GardetraStop, new byte[] { 1, 44 });
                App.WaitForLog("Data acq stopped.");
                byte[] file = File.ReadAllBytes(Path.Combine(c.Sd, "log00001.bin"));
                Assert.Equal(shown, file.Skip(512).Take(shown.Length));
                c.Send(GardetraTCPCommands.GardetraEventLogRequest);
                string events = c.Expect(GardetraTCPReplies.GardetraEventLog).Text;
                Assert.Contains("Recording started: log00001.bin", events);
                Assert.Contains("Recording stopped: log00001.bin", events);
            }
        }

        [Fact]
        public void CompleteStopsARunningSniffer()
        {
            using (Configurator c = DeviceTests.Opened())
            {
                c.Send(GardetraTCPCommands.GardetraStart, DeviceTests.Acquisition(100, 0));
                c.Expect(GardetraTCPReplies.GardetraHeader);
                c.Send(GardetraTCPCommands.GardetraComplete);
                App.WaitForLog("Sniffer stopped.");
                c.Expect(GardetraTCPReplies.GardetraStopOK);
            }
        }

        [Fact]
        public void DisplayHeaderSendsTheFilesHeaderOnly()
        {
            using (Configurator c = DeviceTests.Opened())
            {
                byte[] file = Recording(c.Sd, "log00004.bin", 3000);
                c.Send(GardetraTCPCommands.GardetraDisplayHeader, Encoding.ASCII.GetBytes("log00004.bin"));
                Assert.Equal(file.Take(512), c.Expect(GardetraTCPReplies.GardetraHeader).Data);
                Assert.Empty(Data(c, GardetraTCPReplies.GardetraEOF));
            }
        }

        [Fact]
        public void GetFileAndDisplayFileSendTheWholeFileThenEof()
        {
            using (Configurator c = DeviceTests.Opened())
            {
                byte[] file = Recording(c.Sd, "log00002.bin", 5000);
                c.Send(GardetraTCPCommands.GARDETRAGetFile, Encoding.ASCII.GetBytes("log00002.bin"));
                Assert.Equal(file.Take(512), c.Expect(GardetraTCPReplies.GardetraHeader).Data);
                Assert.Equal(file.Skip(512), Data(c, GardetraTCPReplies.GardetraEOF));

                c.Send(GardetraTCPCommands.GardetraDisplayFile, Encoding.ASCII.GetBytes("LOG00002.BIN"));
                c.Expect(GardetraTCPReplies.GardetraHeader);
                Assert.Equal(512, c.Expect(GardetraTCPReplies.GardetraStartOK).HeaderLength);
                Assert.Equal(file.Skip(512), Data(c, GardetraTCPReplies.GardetraEOF));
            }
        }

        [Fact]
        public void GetSnapshotSendsPartOfAFile()
        {
            using (Configurator c = DeviceTests.Opened())
            {
                byte[] file = Recording(c.Sd, "log00003.bin", 5000);
                byte[] request = Encoding.ASCII.GetBytes("log00003.bin")
                    .Concat(new byte[] { 0, 0, 0, 100 }).Concat(new byte[] { 0, 0, 0, 200 }).ToArray();
                c.Send(GardetraTCPCommands.GARDETRAGetSnapshot, request);
                c.Expect(GardetraTCPReplies.GardetraHeader);
                c.Expect(GardetraTCPReplies.GardetraStartOK);
                Assert.Equal(file.Skip(612).Take(200), Data(c, GardetraTCPReplies.GardetraEOF));
            }
        }

        [Fact]
        public void DataRequestPullsTheNextBlockOfARunningSniff()
        {
            using (Configurator c = DeviceTests.Opened())
            {
                byte[] file = Recording(c.Sd, "log00005.bin", 300000);
                c.Send(GardetraTCPCommands.GARDETRAGetFile, Encoding.ASCII.GetBytes("log00005.bin"));
                c.Expect(GardetraTCPReplies.GardetraHeader);
                // The header comes at once and the rest on the device's next pass; a streamed
                // block shows the rest has come.
                c.Expect(GardetraTCPReplies.GardetraData);
                c.SendFixed(GardetraTCPCommands.GardetraDataRequest, new byte[] { 0x03, 0xE8, 0, 0, 0, 0 });
                byte[] block = c.Expect(GardetraTCPReplies.GardetraData2).Data;
                Assert.Equal(1000, block.Length);
                Assert.Equal((byte)(block[0] + 1), block[1]);
            }
        }

        [Fact]
        public void SendFileSendsSditempInFramesThenAnEmptyOne()
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "GARDETRA", "sditemp.gardetra");
            byte[] content = Enumerable.Range(0, 70000).Select(i => (byte)(i * 7)).ToArray();
            File.WriteAllBytes(path, content);
            using (Configurator c = new Configurator())
            {
                c.Send(GardetraTCPCommands.GardetraSendFile);
                List<byte> received = new List<byte>();
                Frame frame;
                while ((frame = c.Expect(GardetraTCPReplies.GardetraSendFileData)).Data.Length > 0)
                    received.AddRange(frame.Data);
                Assert.Equal(content, received);
            }
        }

        [Fact]
        public void ReflashDownloadSavesThePiecesAsRtosHex()
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "GARDETRA", "rtos.hex");
            using (Configurator c = new Configurator())
            {
                c.Send(GardetraTCPCommands.GardetraReflashDownload, Encoding.ASCII.GetBytes("START"));
                c.Send(GardetraTCPCommands.GardetraReflashDownload, Encoding.ASCII.GetBytes(":0400000001020304F2\n"));
                c.Send(GardetraTCPCommands.GardetraReflashDownload, Encoding.ASCII.GetBytes(":00000001FF\n"));
                c.Send(GardetraTCPCommands.GardetraReflashDownload, Encoding.ASCII.GetBytes("END"));
                c.Expect(GardetraTCPReplies.GardetraFlashFileComplete);
            }
            Assert.Equal(":0400000001020304F2\n:00000001FF\n", File.ReadAllText(path));
        }
    }
}
