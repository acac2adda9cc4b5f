/*
 * Test client for the program's TCP server on port 6340. The constructor points the GLOGGER_SD
 * variable at an SD card folder, makes sure the window and its server are running, connects, and
 * waits for the log to show the connection. Send, SendFixed and Write put big-endian commands on
 * the stream. Expect and Next read bytes into the shared received buffer, and Parse cuts whole
 * frames off its front, so every reply lands in Frames in order. Dispose sends Close and waits for
 * the server to log the disconnect before clearing the variable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using BrimeVan;
using Xunit;

namespace SolriZo.Tests
{
    /// <summary>
    /// One reply from the server: its code and what follows it.
    /// </summary>
    class Frame
    {
        /// <summary>
        /// Read from the first two bytes, high byte first; a code the switch in Parse does not list
        /// gives a frame of just those two bytes.
        /// </summary>
        public GardetraTCPReplies Code;
        /// <summary>
        /// Stays empty unless the reply carries bytes.
        /// </summary>
        public byte[] Data = new byte[0];
        public uint KbFree;
        /// <summary>
        /// Set only for StartOK and CalStartOK.
        /// </summary>
        public int HeaderLength;
        public int SamplingHz;
        public string Supervisor;
        public string Channels;
        public List<string> Pipes = new List<string>();

        /// <summary>
        /// Decodes Data as ASCII.
        /// </summary>
        public string Text { get { return Encoding.ASCII.GetString(Data); } }
    }

    /// <summary>
    /// A configurator on port 6340, speaking the server's wire format, with the device stand-in
    /// plugged in on a new SD card folder (or unplugged).
    /// </summary>
    class Configurator : IDisposable
    {
        private readonly TcpClient client;
        private readonly NetworkStream stream;
        /// <summary>
        /// Bytes read from the stream but not yet parsed; a partial frame waits here until the rest
        /// arrives.
        /// </summary>
        private readonly List<byte> received = new List<byte>();
        /// <summary>
        /// Every parsed frame, matched or not, so Expect can list what came instead when it fails.
        /// </summary>
        public readonly List<Frame> Frames = new List<Frame>();
        public readonly string Sd;

        public Configurator() : this(NewCard())
        {
        }

        /// <summary>
        /// Connects with the device plugged in on this SD card folder, or unplugged for null.
        /// </summary>
        public Configurator(string sd)
        {
            Sd = sd;
            // Set before connecting so it is in place for this session; the variable is
            // process-wide, and setting it to null removes it.
            Environment.SetEnvironmentVariable("GLOGGER_SD", Sd);
            // Touching App.Form starts the window and its server on first use and waits for both.
            App.Form.ToString();
            // Clearing first means WaitForLog matches this connection's message and not one left
            // by an earlier test.
            App.ClearLog();
            client = new TcpClient("127.0.0.1", 6340);
            stream = client.GetStream();
            App.WaitForLog("TCP Connection accepted from");
        }

        /// <summary>
        /// A new, empty SD card folder.
        /// </summary>
        public static string NewCard()
        {
            // The "N" format gives 32 hex digits without dashes, so each card gets its own folder.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sd-" + Guid.NewGuid().ToString("N"))).FullName;
        }

        public void Send(GardetraTCPCommands command)
        {
            Write(Big((ushort)command));
        }

        /// <summary>
        /// A command with data: its 2-byte length, then the data.
        /// </summary>
        public void Send(GardetraTCPCommands command, byte[] data)
        {
            // For 3 bytes of data this writes the code's two bytes, then 00 03, then the data.
            Write(Big((ushort)command).Concat(Big((ushort)data.Length)).Concat(data).ToArray());
        }

        /// <summary>
        /// A command whose data has a fixed length and no length field (DataRequest, Stop).
        /// </summary>
        public void SendFixed(GardetraTCPCommands command, byte[] data)
        {
            Write(Big((ushort)command).Concat(data).ToArray());
        }

        public void Write(byte[] bytes)
        {
            stream.Write(bytes, 0, bytes.Length);
        }

        public static byte[] Big(ushort value)
        {
            // High byte first: Big(0x1234) gives { 0x12, 0x34 }.
            return new[] { (byte)(value >> 8), (byte)value };
        }

        /// <summary>
        /// Reads frames until one with this code comes, and returns it.
        /// </summary>
        public Frame Expect(GardetraTCPReplies code, int milliseconds = 15000)
        {
            Frame frame = Next(f => f.Code == code, milliseconds);
            Assert.True(frame != null, "no " + code + " among " + string.Join(" ", Frames.Select(f => f.Code)) + "\n" + App.Log);
            return frame;
        }

        public Frame Next(Func<Frame, bool> match, int milliseconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            byte[] buffer = new byte[65536];
            while (watch.ElapsedMilliseconds < milliseconds)
            {
                // Parsing before reading returns frames already buffered without waiting on the
                // socket.
                Frame frame = Parse();
                if (frame == null)
                {
                    // Reading only when DataAvailable keeps Read from blocking, so the timeout is
                    // honoured.
                    if (stream.DataAvailable)
                        received.AddRange(buffer.Take(stream.Read(buffer, 0, buffer.Length)));
                    else
                        System.Threading.Thread.Sleep(10);
                    continue;
                }
                Frames.Add(frame);
                // Frames that do not match are consumed and skipped, but stay in Frames.
                if (match(frame))
                    return frame;
            }
            // On timeout, any partial frame stays in received for the next call.
            return null;
        }

        /// <summary>
        /// Takes one whole frame from what has been received, or returns null.
        /// </summary>
        private Frame Parse()
        {
            // at starts just past the reply code; has(n) asks whether n more bytes have arrived
            // after at.
            int at = 2;
            Func<int, bool> has = n => received.Count >= at + n;
            // A 2-byte length and that many bytes after it.
            Func<bool> hasField = () => has(2) && has(2 + (received[at] << 8 | received[at + 1]));
            // Reads a big-endian 16-bit word and moves past it.
            Func<int> word = () => { int w = received[at] << 8 | received[at + 1]; at += 2; return w; };
            Func<int, byte[]> take = n => { byte[] b = received.Skip(at).Take(n).ToArray(); at += n; return b; };
            if (!has(0))
                return null;
            Frame frame = new Frame { Code = (GardetraTCPReplies)(received[0] << 8 | received[1]) };
            switch (frame.Code)
            {
                case GardetraTCPReplies.GardetraOpenOK:
                    // OpenOK carries a fixed 48 bytes with no length field.
                    if (!has(48)) return null;
                    frame.Data = take(48);
                    break;
                case GardetraTCPReplies.GardetraStartOK:
                case GardetraTCPReplies.GardetraCalStartOK:
                    if (!has(2)) return null;
                    frame.HeaderLength = word();
                    break;
                case GardetraTCPReplies.GardetraGetDirOK:
                    if (!has(6)) return null;
                    // Two words, high first, read left to right: 0x0001 then 0x0002 gives 65538.
                    frame.KbFree = (uint)(word() << 16 | word());
                    if (!hasField()) return null;
                    frame.Data = take(word());
                    break;
                case GardetraTCPReplies.GardetraStatusRequestOK:
                case GardetraTCPReplies.GardetraStatusError:
                    if (!has(4)) return null;
                    frame.SamplingHz = word();
                    int length = word();
                    // After the sampling and length words, the fixed part is the supervisor text
                    // plus 4 bytes of free space, 2 skipped, 3 channel bytes and a 2-byte pipe
                    // count: length + 11.
                    if (!has(length + 11)) return null;
                    frame.Supervisor = Encoding.ASCII.GetString(take(length));
                    frame.KbFree = (uint)(word() << 16 | word());
                    // This word is read and discarded.
                    word();
                    frame.Channels = Encoding.ASCII.GetString(take(3));
                    int pipes = word();
                    for (int i = 0; i < pipes; i++)
                    {
                        if (!hasField()) return null;
                        frame.Pipes.Add(Encoding.ASCII.GetString(take(word())));
                    }
                    break;
                case GardetraTCPReplies.GardetraData:
                case GardetraTCPReplies.GardetraData2:
                case GardetraTCPReplies.GardetraHeader:
                case GardetraTCPReplies.GardetraConfigRequestOK:
                case GardetraTCPReplies.GARDETRASilentConfigReqOK:
                case GardetraTCPReplies.GardetraSendFileData:
                case GardetraTCPReplies.GardetraTimeSet:
                case GardetraTCPReplies.GardetraErrorLog:
                case GardetraTCPReplies.GardetraWarningLog:
                case GardetraTCPReplies.GardetraEventLog:
                case GardetraTCPReplies.GardetraMessage:
                case GardetraTCPReplies.GardetraBusy:
                    // Each of these replies is one length-prefixed field.
                    if (!hasField()) return null;
                    frame.Data = take(word());
                    break;
            }
            // Bytes are removed only once a whole frame has been read; every early null leaves
            // received untouched, so the next call starts over at byte 0 with more data.
            received.RemoveRange(0, at);
            return frame;
        }


        /// <summary>
        /// Sends Close, which ends the session, and waits for the server to drop the connection.
        /// </summary>
        public void Dispose()
        {
            try
            {
                // An IOException here is ignored, since the connection may already be gone.
                Send(GardetraTCPCommands.GardetraClose);
            }
            catch (IOException)
            {
            }
            // Waiting for the close keeps the next test from connecting while this session is
            // still ending.
            App.WaitForLog("TCP Connection Closed");
            client.Close();
            Environment.SetEnvironmentVariable("GLOGGER_SD", null);
        }
    }
}
