// Stand-in for the G-LOGGER device on the far side of the LibUsbDotNet stand-in: a plain device
// written from what UsbComm sends and what it parses back. It is plugged in while the environment
// variable GLOGGER_SD names an existing folder, which is its SD card.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using LibUsbDotNet.Main;

namespace LibUsbDotNet
{
    internal class GLoggerDevice
    {
        private const int VendorId = 0x287E;
        private const int ProductId = 0x3330;
        private const int HeaderSize = 512;
        private const int ListChunk = 0x0F00;
        private const long CardBytes = 2L * 1024 * 1024 * 1024;
        private const uint Follow = 0xFFFFFFFF;

        private static GLoggerDevice plugged;

        private readonly object sync = new object();
        private readonly string sd;

        private bool bootloader;
        private DateTime resetAt;
        private bool engaged;
        private bool chunksCame;
        private uint reflashBytes;
        private bool reflashReported;

        private TimeSpan clockOffset = TimeSpan.Zero;
        private readonly StringBuilder[] logs = { new StringBuilder(), new StringBuilder(), new StringBuilder() };
        private static readonly string[] logHeadings = { "ERROR LOG:\r\n", "WARNING LOG:\r\n", "EVENT LOG:\r\n" };
        private readonly Dictionary<int, byte[]> flash = new Dictionary<int, byte[]>();

        private short samplingHz = 100;
        private byte adcMask = 7;
        private byte[] acqParams = new byte[0];

        private string recordPath;
        private uint recordLimit;
        private DateTime recordStart;
        private long recordSamples;

        private bool streaming;
        private DateTime streamStart;
        private long streamSamples;

        private string sniffPath;
        private long sniffPosition;
        private long sniffEnd;

        private readonly Queue<byte> bulk = new Queue<byte>();
        private string listing = "";

        private GLoggerDevice(string sdFolder)
        {
            sd = sdFolder;
            ClearLogs();
            byte[] manufacturing = new byte[HeaderSize];
            Encoding.ASCII.GetBytes("GAR3340").CopyTo(manufacturing, 0);
            Encoding.ASCII.GetBytes("GL0001").CopyTo(manufacturing, 3 + 16);
            flash[FlashKey(0x94, 0)] = manufacturing;
        }

        /// <summary>
        /// The device with these ids, while GLOGGER_SD names a folder; the same device as long as
        /// the folder stays the same.
        /// </summary>
        public static GLoggerDevice Find(UsbDeviceFinder finder)
        {
            string sdFolder = Environment.GetEnvironmentVariable("GLOGGER_SD");
            if (finder.Vid != VendorId || finder.Pid != ProductId || string.IsNullOrEmpty(sdFolder) || !Directory.Exists(sdFolder))
                return null;
            lock (typeof(GLoggerDevice))
            {
                if (plugged == null || plugged.sd != sdFolder)
                {
                    plugged = new GLoggerDevice(sdFolder);
                    new Thread(plugged.Run) { IsBackground = true, Name = "G-LOGGER" }.Start();
                }
                return plugged;
            }
        }

        public string Manufacturer { get { return "GARDETRA"; } }

        public string Serial { get { return "GL0001"; } }

        /// <summary>
        /// "GLOGGER" in the bootloader, "G-LOGGER" in the user application.
        /// </summary>
        public string Product
        {
            get
            {
                lock (sync)
                {
                    LeaveIdleBootloader();
                    return bootloader ? "GLOGGER" : "G-LOGGER";
                }
            }
        }

        /// <summary>
        /// Unless it is engaged within 2 s, the bootloader starts the user application.
        /// </summary>
        private void LeaveIdleBootloader()
        {
            if (bootloader && !engaged && (DateTime.Now - resetAt).TotalMilliseconds > 2000)
                bootloader = false;
        }

        /// <summary>
        /// A handle was closed: once the reflash has been reported, the new user application runs.
        /// </summary>
        public void Closed()
        {
            lock (sync)
            {
                if (bootloader && reflashReported)
                {
                    bootloader = false;
                    Log(2, "User application reflashed, " + reflashBytes + " bytes");
                }
            }
        }

        public int ReadBulk(byte[] buffer, int count)
        {
            lock (sync)
            {
                int n = 0;
                while (n < count && bulk.Count > 0)
                    buffer[n++] = bulk.Dequeue();
                return n;
            }
        }

        public void FlushBulk()
        {
            lock (sync)
            {
                bulk.Clear();
            }
        }

        /// <summary>
        /// Answers one control transfer. Returns false for a request it does not know.
        /// </summary>
        public bool Control(UsbSetupPacket setup, byte[] buffer, int length, out int transferred)
        {
            lock (sync)
            {
                transferred = 0;
                // Unplugged: GLOGGER_SD no longer names this card.
                if (Environment.GetEnvironmentVariable("GLOGGER_SD") != sd || !Directory.Exists(sd))
                    return false;
                LeaveIdleBootloader();
                byte[] data = new byte[Math.Max(0, length)];
                if ((setup.RequestType & (byte)UsbCtrlFlags.Direction_In) == 0)
                    Array.Copy(buffer, data, length);
                byte[] reply = bootloader ? Bootloader(setup.Request, data) : UserApplication(setup.Request, setup.Value, data);
                if (reply == null)
                    return false;
                if ((setup.RequestType & (byte)UsbCtrlFlags.Direction_In) != 0)
                {
                    transferred = Math.Min(length, reply.Length);
                    Array.Copy(reply, buffer, transferred);
                }
                else
                {
                    transferred = length;
                }
                return true;
            }
        }

        private byte[] Bootloader(byte request, byte[] data)
        {
            switch (request)
            {
                case 0x90: // engage
                    engaged = true;
                    return new byte[0];
                case 0x91: // erase the user application
                    reflashBytes = 0;
                    chunksCame = false;
                    return new byte[0];
                case 0x92: // next chunk
                    reflashBytes += (uint)data.Length;
                    chunksCame = true;
                    return new byte[0];
                case 0x93: // reflash state, bytes received and a message
                    byte[] status = new byte[5 + 150];
                    status[0] = (byte)(chunksCame ? 2 : engaged ? 1 : 0);
                    BitConverter.GetBytes(reflashBytes).CopyTo(status, 1);
                    Encoding.ASCII.GetBytes("Received " + reflashBytes + " bytes").CopyTo(status, 5);
                    reflashReported = chunksCame;
                    return status;
                default:
                    return null;
            }
        }

        private byte[] UserApplication(byte request, short value, byte[] data)
        {
            switch (request)
            {
                case 0x71: // start recording
                    if (data.Length < 9)
                        return null;
                    SetParameters(data);
                    int number = Directory.GetFiles(sd, "log*.bin").Select(f => ParseNumber(f)).DefaultIfEmpty(0).Max() + 1;
                    recordPath = Path.Combine(sd, "log" + number.ToString("00000") + ".bin");
                    recordLimit = (uint)(data[5] << 24 | data[6] << 16 | data[7] << 8 | data[8]);
                    recordStart = DateTime.Now;
                    recordSamples = 0;
                    File.WriteAllBytes(recordPath, Header());
                    Log(2, "Recording started: " + Path.GetFileName(recordPath));
                    return new byte[0];
                case 0x72: // stop recording and streaming
                    StopRecording();
                    streaming = false;
                    return new byte[0];
                case 0x73: // status
                    byte[] status = new byte[0x30];
                    BitConverter.GetBytes(samplingHz).CopyTo(status, 0);
                    status[2] = adcMask;
                    status[3] = 0; // HAPPY
                    BitConverter.GetBytes((uint)(FreeBytes() / 1024)).CopyTo(status, 4);
                    BitConverter.GetBytes((short)3700).CopyTo(status, 8);
                    status[10] = (byte)(recordPath != null ? 1 : 0);
                    status[11] = 0; // PIPE_RUNNING
                    return status;
                case 0x74: // firmware version, zero padded
                    byte[] version = new byte[16];
                    Encoding.ASCII.GetBytes("1.3.0").CopyTo(version, 0);
                    return version;
                case 0x75:
                    ClearLogs();
                    return new byte[0];
                case 0x76:
                case 0x77:
                case 0x78:
                    return Encoding.ASCII.GetBytes(logs[request - 0x76].ToString() + "\0");
                case 0x79: // read the clock: year (little-endian), month, day, weekday, hour, minute, second
                    DateTime now = DateTime.Now + clockOffset;
                    return new byte[] { (byte)now.Year, (byte)(now.Year >> 8), (byte)now.Month, (byte)now.Day, (byte)now.DayOfWeek, (byte)now.Hour, (byte)now.Minute, (byte)now.Second };
                case 0x80: // set the clock
                    if (data.Length < 8)
                        return null;
                    clockOffset = new DateTime(data[0] | data[1] << 8, data[2], data[3], data[5], data[6], data[7]) - DateTime.Now;
                    Log(2, "Clock set");
                    return new byte[0];
                case 0x81:
                case 0x87:
                case 0x93: // read a flash block as written, erased flash where never written
                    byte[] block;
                    if (!flash.TryGetValue(FlashKey(request + 1, value), out block))
                        block = Enumerable.Repeat((byte)0xFF, HeaderSize).ToArray();
                    return block;
                case 0x82: // configuration
                case 0x88: // schedule blocks 0 to 3
                case 0x94: // manufacturing data
                    flash[FlashKey(request, value)] = data;
                    return new byte[0];
                case 0x83: // start the sniffer: offset, zero-terminated name, count
                    if (data.Length < 21)
                        return null;
                    string name = Encoding.ASCII.GetString(data, 4, 13).Split('\0')[0];
                    sniffPath = name == "latest.bin" ? recordPath ?? Directory.GetFiles(sd, "log*.bin").OrderBy(f => ParseNumber(f)).LastOrDefault()
                                                     : FindFile(name);
                    if (sniffPath != null)
                    {
                        byte[] header = new byte[HeaderSize];
                        using (FileStream fs = new FileStream(sniffPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            fs.Read(header, 0, HeaderSize);
                        Send(header);
                        uint count = BitConverter.ToUInt32(data, 17);
                        sniffPosition = HeaderSize + BitConverter.ToUInt32(data, 0);
                        sniffEnd = count == Follow ? long.MaxValue : sniffPosition + count;
                    }
                    return new byte[0];
                case 0x84:
                    sniffPath = null;
                    return new byte[0];
                case 0x85: // stream live samples
                    SetParameters(data);
                    Send(Header());
                    streaming = true;
                    streamStart = DateTime.Now;
                    streamSamples = 0;
                    return new byte[0];
                case 0x86:
                    streaming = false;
                    return new byte[0];
                case 0x90: // start a listing of a folder
                    string folder = Path.Combine(sd, Encoding.ASCII.GetString(data).TrimEnd('\0'));
                    if (!Directory.Exists(folder))
                        return null;
                    listing = List(folder);
                    return new byte[0];
                case 0x91: // next chunk of the listing, whole lines, "..." while more follow
                    int size = 0, next;
                    while ((next = listing.IndexOf('\n', size) + 1) > 0 && next + (next < listing.Length ? 3 : 0) <= ListChunk)
                        size = next;
                    string chunk = listing.Substring(0, size);
                    listing = listing.Substring(size);
                    return Encoding.ASCII.GetBytes(listing.Length > 0 ? chunk + "..." : chunk);
                case 0x92: // delete a file
                    string path = FindFile(Encoding.ASCII.GetString(data).TrimEnd('\0'));
                    if (path == null)
                        return null;
                    File.Delete(path);
                    Log(2, "File deleted: " + Path.GetFileName(path));
                    return new byte[0];
                case 0xa0: // reset
                case 0xb0: // jump to the bootloader
                    StopRecording();
                    streaming = false;
                    sniffPath = null;
                    bootloader = true;
                    engaged = false;
                    chunksCame = false;
                    reflashReported = false;
                    resetAt = DateTime.Now;
                    return new byte[0];
                case 0xa1:
                    Log(2, "Clock test started");
                    return new byte[0];
                case 0xa2:
                    Log(2, "Clock test stopped");
                    return new byte[0];
                default:
                    return null;
            }
        }

        /// <summary>
        /// Takes the acquisition parameters as Form1.getAcqParams lays them out: sampling rate
        /// (little-endian), one byte for each of the three channels, then the rest.
        /// </summary>
        private void SetParameters(byte[] data)
        {
            acqParams = data;
            samplingHz = BitConverter.ToInt16(data, 0);
            adcMask = 0;
            for (int i = 0; i < 3; i++)
                if (data[2 + i] != 0)
                    adcMask |= (byte)(1 << i);
        }

        private byte[] Header()
        {
            byte[] header = new byte[HeaderSize];
            Array.Copy(acqParams, header, Math.Min(acqParams.Length, HeaderSize));
            return header;
        }

        /// <summary>
        /// Samples from the counter first to first + count - 1, 2 bytes little-endian for each
        /// enabled channel.
        /// </summary>
        private byte[] Samples(long first, long count)
        {
            int channels = Enumerable.Range(0, 3).Count(i => (adcMask & (1 << i)) != 0);
            byte[] samples = new byte[count * channels * 2];
            int n = 0;
            for (long s = first; s < first + count; s++)
                for (int c = 0; c < channels; c++)
                {
                    samples[n++] = (byte)s;
                    samples[n++] = (byte)(s >> 8);
                }
            return samples;
        }

        private void StopRecording()
        {
            if (recordPath != null)
                Log(2, "Recording stopped: " + Path.GetFileName(recordPath));
            recordPath = null;
        }

        private void Send(byte[] data)
        {
            foreach (byte b in data)
                bulk.Enqueue(b);
        }

        /// <summary>
        /// Records, streams and follows the sniffed file, until another device takes its place.
        /// </summary>
        private void Run()
        {
            while (plugged == this)
            {
                lock (sync)
                {
                    if (recordPath != null)
                    {
                        long due = (long)((DateTime.Now - recordStart).TotalSeconds * samplingHz);
                        using (FileStream fs = new FileStream(recordPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                        {
                            byte[] samples = Samples(recordSamples, due - recordSamples);
                            fs.Write(samples, 0, samples.Length);
                            recordSamples = due;
                            if (recordLimit > 0 && fs.Length >= recordLimit)
                                StopRecording();
                        }
                    }
                    if (streaming)
                    {
                        long due = (long)((DateTime.Now - streamStart).TotalSeconds * samplingHz);
                        Send(Samples(streamSamples, due - streamSamples));
                        streamSamples = due;
                    }
                    if (sniffPath != null && File.Exists(sniffPath))
                    {
                        using (FileStream fs = new FileStream(sniffPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            long end = Math.Min(fs.Length, sniffEnd);
                            if (end > sniffPosition)
                            {
                                byte[] part = new byte[end - sniffPosition];
                                fs.Position = sniffPosition;
                                fs.Read(part, 0, part.Length);
                                Send(part);
                                sniffPosition = end;
                            }
                            if (sniffPosition >= sniffEnd || (sniffPath != recordPath && sniffPosition >= fs.Length))
                                sniffPath = null;
                        }
                    }
                }
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// A DOS-style listing: a line for each folder and file, then "N Files, M bytes free".
        /// </summary>
        private string List(string folder)
        {
            StringBuilder text = new StringBuilder();
            foreach (string dir in Directory.GetDirectories(folder).OrderBy(d => d))
                text.Append(Stamp(Directory.GetLastWriteTime(dir)) + "       <DIR>          " + Path.GetFileName(dir) + "\r\n");
            FileInfo[] files = new DirectoryInfo(folder).GetFiles().OrderBy(f => f.Name).ToArray();
            foreach (FileInfo file in files)
                text.Append(Stamp(file.LastWriteTime) + file.Length.ToString().PadLeft(18) + " " + file.Name.ToLower() + "\r\n");
            text.Append(files.Length + " Files, " + FreeBytes() + " bytes free\r\n");
            return text.ToString();
        }

        /// <summary>
        /// The card's file with this name, found as its listing shows it (ignoring case), or null.
        /// </summary>
        private string FindFile(string name)
        {
            return Directory.GetFiles(sd).FirstOrDefault(f => string.Equals(Path.GetFileName(f), name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The card's size less the files in its top folder.
        /// </summary>
        private long FreeBytes()
        {
            return CardBytes - new DirectoryInfo(sd).GetFiles().Sum(f => f.Length);
        }

        /// <summary>
        /// A flash block is kept under its write request, and a schedule block under its number too.
        /// </summary>
        private static int FlashKey(int writeRequest, short value)
        {
            return writeRequest << 8 | (writeRequest == 0x88 ? value & 3 : 0);
        }

        private static string Stamp(DateTime time)
        {
            return time.ToString("MM/dd/yy hh:mm", System.Globalization.CultureInfo.InvariantCulture) + (time.Hour < 12 ? "a" : "p");
        }

        private static int ParseNumber(string path)
        {
            int number;
            return int.TryParse(Path.GetFileNameWithoutExtension(path).Substring(3), out number) ? number : 0;
        }

        private void ClearLogs()
        {
            for (int i = 0; i < logs.Length; i++)
                logs[i].Clear().Append(logHeadings[i]);
        }

        private void Log(int log, string line)
        {
            logs[log].Append((DateTime.Now + clockOffset).ToString("MM/dd/yy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + " " + line + "\r\n");
        }
    }
}
