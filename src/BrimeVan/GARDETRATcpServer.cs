/*
 * Runs a TCP listener that serves one client at a time over a binary command protocol. Each
 * command starts with a 2-byte code, and many are followed by a 2-byte length and a payload. The
 * payload is decoded into shared header, acquisition, snapshot and file-name state, and every
 * completed command is announced through RaiseCommandEvent. Main is the only loop: it reassembles
 * partial socket reads into exactly the byte count the parser asked for and pushes each chunk onto
 * a queue. GetCommand then decides whether the command is complete or how many bytes to read next.
 * Replies travel the other way: the SendToUser overloads encode big-endian values and enqueue
 * them, and Main writes them out. MyUi must be set before Main runs, and Done only takes effect
 * once Main has started.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

using SmartHostApp;
using static SmartHostApp.UsbShared;
using System.Windows.Forms;

namespace BrimeVan
{
    /// <summary>
    /// Summary TCP server for configurator
    /// </summary>
    public class GARDETRATcpServer
    {

        #region Variables

        // Thread port number
        private const Int32 portNum = 6340;

        // boolean values for state control
        private bool _disconnect;
        /// <summary>
        /// Both flags are set through the write-only Disconnect and Done properties. _disconnect
        /// ends the current client session and is cleared again on each accept. _done ends Main's
        /// outer listening loop, but Main resets it to false on entry, so Done set before Main
        /// starts is lost.
        /// </summary>
        private bool _done;

        // Communications queues
        ConcurrentQueue<byte[]> queCommandFromuser;
        /// <summary>
        /// Filled only by Send; Main never reads from this queue.
        /// </summary>
        public ConcurrentQueue<byte[]> queDataToUser;
        /// <summary>
        /// Replies bound for the client; Main writes them out, one entry per pass of the session
        /// loop. This queue and the incoming command queue are both emptied whenever Main goes back
        /// to waiting for a connection, so anything left from a previous client is dropped rather
        /// than sent or parsed.
        /// </summary>
        ConcurrentQueue<byte[]> queReplyToUser;

        /// <summary>
        /// Framing step of the current command, kept between GetCommand calls. 0 means only the
        /// code has been read, 1 means the 2-byte payload length has been queued, and 2 means the
        /// payload has been queued too. GetCommand resets it when a command completes; Main resets
        /// it on every accept.
        /// </summary>
        int iCommandCount = 0;

        /// <summary>
        /// True only while Main holds an accepted client. Two SendToUser overloads check it and
        /// silently drop replies when it is false.
        /// </summary>
        bool _connected = false;

        /// <summary>
        /// Within this class _dataPosition is only ever set to 0, by file and snapshot commands.
        /// _dataLength is 65535 after those and after the stream and stop commands, or the first
        /// two payload bytes of a data request. _FileList is the ASCII payload of the last display,
        /// get-file or delete-file command.
        /// </summary>
        int _dataPosition;
        /// <summary>
        /// Only read here. While it is not Off, Main raises a stream-data event at most every 200
        /// ms.
        /// </summary>
        StreamState _streaming;
        int _dataLength;
        string _FileList;

        /// <summary>
        /// Rebuilt field by field by setConfigInfoArray, whose choice of layout depends on
        /// FirmwareVersion already holding a dotted version string.
        /// </summary>
        public GARDETRAFileHeader2 fileHeader2;
        public GARDETRAAutoStatus AutoStatus;

        /// <summary>
        /// Filled by setAcqParams from the payload of the stream, start and calibration-start
        /// commands.
        /// </summary>
        public acqParams AcqParams;
        public GARDETRAManufacturingData manufacturingData;
        public byte[] Manudata;

        /// <summary>
        /// Time of the last stream-data event. It starts at DateTime.MinValue, so the first event
        /// fires on the first pass after streaming is switched on.
        /// </summary>
        public DateTime timeStream = new DateTime();

        /// <summary>
        /// Returns a boolean value of the connection
        /// </summary>
        public bool connected
        {
            get
            {
                return _connected;
            }
        }

        /// <summary>
        /// Written by Main's read loop. After a partial read it holds the running total for the
        /// chunk rather than that call's own count.
        /// </summary>
        int bytesRead;

        /// <summary>
        /// Set only from the stop command's 2-byte payload. It is passed in every event Main
        /// raises, including stream-data ticks and the Stop/Close pair sent on failure.
        /// </summary>
        short _Samplerate;

        /// <summary>
        /// Filled by the snapshot command: the leading payload bytes become the name, and start and
        /// length come from the payload's last eight bytes.
        /// </summary>
        public FileSnapShot SnapShot;

        #endregion

        #region Properties

        /// <summary>
        /// Settor for ui
        /// </summary>
        public WindowsFormsApplication1.Form1 myUi;

        /// <summary>
        /// Settor for ui
        /// </summary>
        public WindowsFormsApplication1.Form1 MyUi
        {
            get
            {
                return myUi;
            }
            set
            {
                myUi = value;
            }
        }

        #region ViewControl

        /// <summary>
        /// Settor for Disconnect
        /// </summary>
        public bool Disconnect
        {
            set
            {
                _disconnect = value;
            }
        }

        /// <summary>
        /// Settor for Done
        /// </summary>
        public bool Done
        {
            set
            {
                _done = value;
            }
        }

        /// <summary>
        /// Settor/Getter for dataPosition
        /// </summary>
        public int dataPosition
        {
            get
            {
                return _dataPosition;
            }

            set
            {
                _dataPosition = value;
            }
        }

        /// <summary>
        /// Settor/Getter for streaming
        /// </summary>
        public StreamState streaming
        {
            get
            {
                return _streaming;
            }
            set
            {
                _streaming = value;
            }
        }

        /// <summary>
        /// Returns dataLength
        /// </summary>
        public int dataLength
        {
            get
            {
                return _dataLength;
            }
        }

        /// <summary>
        /// Returns FileList
        /// </summary>
        public string FileList
        {
            get
            {
                return _FileList;
            }
        }

        public int Samplerate
        {
            get
            {
                return _Samplerate;
            }
        }
        #endregion

        #endregion

        #region Communication Events

        // Wrap event invocations inside a protected virtual method
        // to allow derived classes to override the event invocation behavior
        protected virtual void OnRaiseCommandEvent(TCPCommandEventArgs e)
        {
            // Make a temporary copy of the event to avoid possibility of
            // a race condition if the last subscriber unsubscribes
            // immediately after the null check and before the event is raised.
            EventHandler<TCPCommandEventArgs> raiseEvent = RaiseCommandEvent;

            // Event will be null if there are no subscribers 
            if (raiseEvent != null)
            {
                // Call to raise the event.
                raiseEvent(this, e);
            }
        }
        /// <summary>
        /// Raised synchronously on Main's listener thread. It fires for every completed command,
        /// for stream-data ticks, and as a Stop then Close pair when a session fails. Handlers run
        /// before Main reads any further, so a slow handler stalls the socket loop.
        /// </summary>
        public event EventHandler<TCPCommandEventArgs> RaiseCommandEvent;

        #endregion

        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        public GARDETRATcpServer()
        {
            // All three queues exist before Main starts, so Send and SendToUser can be called at
            // any time. fileHeader2 gets an empty channel array and fresh nested objects, so they
            // are non-null before setConfigInfoArray runs.
            queCommandFromuser = new ConcurrentQueue<byte[]>();
            queDataToUser = new ConcurrentQueue<byte[]>();
            queReplyToUser = new ConcurrentQueue<byte[]>();


            fileHeader2 = new GARDETRAFileHeader2();

            AutoStatus = new GARDETRAAutoStatus();
            AcqParams = new acqParams();

            fileHeader2.Channel = new GARDETRAChannelInfo2[0];
            fileHeader2.SdCardInfo = new SDISDCardInfo();
            fileHeader2.FileDateTime = new MiriVanRtc();
            fileHeader2.AutoConfig = new GARDETRAAutoConfig();

            manufacturingData = new GARDETRAManufacturingData();
            SnapShot = new FileSnapShot();
        }

        #endregion


        #region Class Methods

        #region Processing Send and Request Methods

        /// <summary>
        /// Method that sends given data to flash file sequentially
        /// </summary>
        /// <param name="commandByte">data array to write</param>
        private void saveFlashFile(byte[] commandByte)
        {
            // Called with each reflash-download payload, and the payload's text decides the
            // action. A 3-byte "END" writes nothing and queues the flash-complete reply. A 5-byte
            // "START" creates or truncates the target file. Any other payload is appended to it as
            // raw bytes, so a download has to begin with START or its chunks land after whatever
            // the file already holds. The target is rtos.hex in a GARDETRA folder under the user's
            // Documents folder.
            string targetPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), @"GARDETRA\rtos.hex");
            FileStream fs;
            if (!Encoding.ASCII.GetString(commandByte).Equals("END") || commandByte.Length != 3)
            {
                if (!Encoding.ASCII.GetString(commandByte).Equals("START") || commandByte.Length != 5)
                {
                    // The file is opened with FileShare.None for just this chunk and closed again,
                    // so nothing stays open between download commands.
                    fs = new FileStream(targetPath, System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.None);
                    BinaryWriter bw = new BinaryWriter(fs);
                    bw.Write(commandByte);
                    bw.Close();
                    fs.Close();
                }
                else
                {
                    fs = new FileStream(targetPath, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None);
                    fs.Close();
                    Debug.WriteLine("Start");
                }
            }
            else
            {
                // Like the other 2-byte replies, this is dropped if no client is connected.
                SendToUser(GardetraTCPReplies.GardetraFlashFileComplete);
                Debug.WriteLine("End");
            }
        }

        /// <summary>
        /// Method to parse and collect the acquisition parameters
        /// </summary>
        /// <param name="commandByte">incoming data array</param>
        public void setAcqParams(byte[] commandByte)
        {
            // Decodes the payload in wire order: sample rate, one byte per ADC flag, desired file
            // size, then X, Y and Z thresholds, then the comment. The fixed sizes of AcqParams'
            // arrays set the field widths. A payload shorter than their sum makes Array.Copy throw
            // ArgumentException. Example: with 3 ADC flags the thresholds end at offset 2+3+4+6 =
            // 15, and the comment starts there.
            byte[] ac_Int16 = new byte[2];
            byte[] ac_Int32 = new byte[4];
            int position = 0;

            Array.Copy(commandByte, position,
                        ac_Int16, 0, 2);
            position += 2;
            // Read in host byte order with no Array.Reverse, unlike every multi-byte field after
            // it.
            AcqParams.sampleRate = BitConverter.ToInt16(ac_Int16, 0);

            Array.Copy(commandByte, position,
                        AcqParams.WhichADCsEnabled, 0, AcqParams.WhichADCsEnabled.Length);
            position += AcqParams.WhichADCsEnabled.Length;

            Array.Copy(commandByte, position,
              ac_Int32, 0, 4);
            position += 4;
            // Reversing turns the big-endian wire bytes into the order BitConverter expects on a
            // little-endian host.
            Array.Reverse(ac_Int32);
            AcqParams.desiredFileSize = BitConverter.ToUInt32(ac_Int32, 0);

            Array.Copy(commandByte, position,
                ac_Int16, 0, 2);
            position += 2;
            Array.Reverse(ac_Int16);
            AcqParams.eventThresholdX = BitConverter.ToUInt16(ac_Int16, 0);

            Array.Copy(commandByte, position,
                ac_Int16, 0, 2);
            position += 2;
            Array.Reverse(ac_Int16);
            AcqParams.eventThresholdY = BitConverter.ToUInt16(ac_Int16, 0);

            Array.Copy(commandByte, position,
                ac_Int16, 0, 2);
            position += 2;
            Array.Reverse(ac_Int16);
            AcqParams.eventThresholdZ = BitConverter.ToUInt16(ac_Int16, 0);


            // The comment fills the whole Comment array and position is not advanced afterwards,
            // so any bytes past it are ignored.
            Array.Copy(commandByte, position,
                       AcqParams.Comment, 0, AcqParams.Comment.Length);
        }

        /// <summary>
        /// Working method to process incoming data, configuration data specifically and update objects
        /// </summary>
        /// <param name="commandByte">incoming configuration data array</param>
        public void setConfigInfoArray(byte[] commandByte)
        {
            // Picks a payload layout from the major.minor part of the firmware version held in
            // fileHeader2 and overwrites the header from the payload. A version not listed falls
            // through the switch, leaving the header and Initialized untouched. All layouts share
            // the prefix of sample rate, ADC flags, file size and thresholds, and all end with
            // three channel records. They differ in device calibration, a GPS byte and the
            // auto-configuration block.
            byte[] ac_Int16 = new byte[2];
            byte[] ac_Double = new byte[8];
            byte[] ac_Int32 = new byte[4];
            int position = 0;

            string Firmversion = "";

            // Example: version text "1.2.5" becomes "1.2". The text must contain a dot, because
            // LastIndexOf returns -1 otherwise and Substring(0, -1) throws
            // ArgumentOutOfRangeException.
            Firmversion = Encoding.ASCII.GetString(fileHeader2.FirmwareVersion);
            Firmversion = Firmversion.Substring(0, Firmversion.LastIndexOf("."));



            switch (Firmversion)
            {
                case "1.0":

                    // Set before any field is read. A payload that throws part way through still
                    // leaves Initialized true with a partly updated header.
                    fileHeader2.Initialized = true;

                    Array.Copy(commandByte, position,
                                ac_Int16, 0, 2);
                    position += 2;
                    // Sample rate is taken in host byte order without reversal, unlike the
                    // big-endian fields that follow.
                    fileHeader2.sampleRate = BitConverter.ToInt16(ac_Int16, 0);

                    Array.Copy(commandByte, position,
                                fileHeader2.WhichADCsEnabled, 0, fileHeader2.WhichADCsEnabled.Length);
                    position += fileHeader2.WhichADCsEnabled.Length;

                    Array.Copy(commandByte, position,
                      ac_Int32, 0, 4);
                    position += 4;
                    Array.Reverse(ac_Int32);
                    fileHeader2.desiredFileSize = BitConverter.ToUInt32(ac_Int32, 0);

                    Array.Copy(commandByte, position,
                        ac_Int16, 0, 2);
                    position += 2;
                    Array.Reverse(ac_Int16);
                    fileHeader2.eventThresholdX = BitConverter.ToUInt16(ac_Int16, 0);

                    Array.Copy(commandByte, position,
                        ac_Int16, 0, 2);
                    position += 2;
                    Array.Reverse(ac_Int16);
                    fileHeader2.eventThresholdY = BitConverter.ToUInt16(ac_Int16, 0);

                    Array.Copy(commandByte, position,
                        ac_Int16, 0, 2);
                    position += 2;
                    Array.Reverse(ac_Int16);
                    fileHeader2.eventThresholdZ = BitConverter.ToUInt16(ac_Int16, 0);



                    // In the 1.0 layout the comment takes the full Comment length, followed by the
                    // battery threshold and the name; no device calibration values are on the
                    // wire.
                    Array.Copy(commandByte, position,
                               fileHeader2.Comment, 0, fileHeader2.Comment.Length);

                    position += fileHeader2.Comment.Length;

                    Array.Copy(commandByte, position,
                        ac_Int16, 0, 2);
                    position += 2;
                    Array.Reverse(ac_Int16);
                    fileHeader2.batteryThreshold = BitConverter.ToUInt16(ac_Int16, 0);

                    Array.Copy(commandByte, position,
                               fileHeader2.Name, 0, fileHeader2.Name.Length);

                    position += fileHeader2.Name.Length;

                    // 1.0 payloads carry no device calibration, so offsets are zeroed and each
                    // scale factor gets the same default that FixScalefactor falls back to.
                    fileHeader2.deviceCalOffsetX = 0.0;
                    fileHeader2.deviceCalOffsetY = 0.0;
                    fileHeader2.deviceCalOffsetZ = 0.0;

                    fileHeader2.deviceCalScaleFactorX = 6553.6;
                    fileHeader2.deviceCalScaleFactorY = 6553.6;
                    fileHeader2.deviceCalScaleFactorZ = 6553.6;

                    // A fresh three-element array replaces the old one, so channel data never
                    // carries over from an earlier configuration.
                    fileHeader2.Channel = new GARDETRAChannelInfo2[3];

                    // Each channel record holds name, model number and serial number at their
                    // array lengths, then offset, scale factor, min and max. The last four are
                    // 8-byte big-endian doubles, 32 bytes per channel.
                    for (int i = 0; i < 3; i++)
                    {
                        fileHeader2.Channel[i] = new GARDETRAChannelInfo2();

                        Array.Copy(commandByte, position,
                                   fileHeader2.Channel[i].Name, 0, fileHeader2.Channel[i].Name.Length);
                        position += fileHeader2.Channel[i].Name.Length;

                        Array.Copy(commandByte, position,
                                   fileHeader2.Channel[i].ModelNumber, 0, fileHeader2.Channel[i].ModelNumber.Length);
                        position += fileHeader2.Channel[i].ModelNumber.Length;

                        Array.Copy(commandByte, position,
                                   fileHeader2.Channel[i].SerialNumber, 0, fileHeader2.Channel[i].SerialNumber.Length);
                        position += fileHeader2.Channel[i].SerialNumber.Length;


                        Array.Copy(commandByte, position,
                                    ac_Double, 0, 8);
                        position += 8;
                        Array.Reverse(ac_Double);
                        fileHeader2.Channel[i].Offset = BitConverter.ToDouble(ac_Double, 0);

                        Array.Copy(commandByte, position,
                             ac_Double, 0, 8);
                        position += 8;
                        Array.Reverse(ac_Double);
                        fileHeader2.Channel[i].ScaleFactor = BitConverter.ToDouble(ac_Double, 0);

                        Array.Copy(commandByte, position,
                             ac_Double, 0, 8);
                        position += 8;
                        Array.Reverse(ac_Double);
                        fileHeader2.Channel[i].Min = BitConverter.ToDouble(ac_Double, 0);

                        Array.Copy(commandByte, position,
                             ac_Double, 0, 8);
                        position += 8;
                        Array.Reverse(ac_Double);
                        fileHeader2.Channel[i].Max = BitConverter.ToDouble(ac_Double, 0);
                    }
                    break;
                // The 1.1 layout adds six big-endian doubles after the name, interleaved as offset
                // then scale factor for X, Y and Z; each scale factor is clamped by
                // FixScalefactor.
                case "1.1":
                    fileHeader2.Initialized = true;
                    Array.Copy(commandByte, position,
                                ac_Int16, 0, 2);
                    position += 2;
                    fileHeader2.sampleRate = BitConverter.ToInt16(ac_Int16, 0);

                    Array.Copy(commandByte, position,
                                fileHeader2.WhichADCsEnabled, 0, fileHeader2.WhichADCsEnabled.Length);
                    position += fileHeader2.WhichADCsEnabled.Length;

                    Array.Copy(commandByte, position,
                      ac_Int32, 0, 4);
                    position += 4;
                    Array.Reverse(ac_Int32);
                    fileHeader2.desiredFileSize = BitConverter.ToUInt32(ac_Int32, 0);

                    Array.Copy(commandByte, position,
                        ac_Int16, 0, 2);
                    position += 2;
                    Array.Reverse(ac_Int16);
                    fileHeader2.eventThresholdX = BitConverter.ToUInt16(ac_Int16, 0);

                    Array.Copy(commandByte, position,
                        ac_Int16, 0, 2);
                    position += 2;
                    Array.Reverse(ac_Int16);
                    fileHeader2.eventThresholdY = BitConverter.ToUInt16(ac_Int16, 0);

                    Array.Copy(commandByte, position,
                        ac_Int16, 0, 2);
                    position += 2;
                    Array.Reverse(ac_Int16);
                    fileHeader2.eventThresholdZ = BitConverter.ToUInt16(ac_Int16, 0);

                    Array.Copy(commandByte, position,
                               fileHeader2.Comment, 0, fileHeader2.Comment.Length);

                    position += fileHeader2.Comment.Length;

                    Array.Copy(commandByte, position,
                        ac_Int16, 0, 2);
                    position += 2;
                    Array.Reverse(ac_Int16);
                    fileHeader2.batteryThreshold = BitConverter.ToUInt16(ac_Int16, 0);

                    Array.Copy(commandByte, position,
                               fileHeader2.Name, 0, fileHeader2.Name.Length);

                    position += fileHeader2.Name.Length;


                    Array.Copy(commandByte, position,
                               ac_Double, 0, 8);
                    position += 8;
                    Array.Reverse(ac_Double);
                    fileHeader2.deviceCalOffsetX = BitConverter.ToDouble(ac_Double, 0);

                    Array.Copy(commandByte, position,
                         ac_Double, 0, 8);
                    position += 8;
                    Array.Reverse(ac_Double);
                    // Example: a received 2000 lies below the accepted range and is stored as
                    // 6553.6, while 8000 is kept as is.
                    fileHeader2.deviceCalScaleFactorX = FixScalefactor(BitConverter.ToDouble(ac_Double, 0));
                    Debug.WriteLine("SetXScale" + fileHeader2.deviceCalScaleFactorX);

                    Array.Copy(commandByte, position,
                         ac_Double, 0, 8);
                    position += 8;
                    Array.Reverse(ac_Double);
                    fileHeader2.deviceCalOffsetY = BitConverter.ToDouble(ac_Double, 0);

                    Array.Copy(commandByte, position,
                         ac_Double, 0, 8);
                    position += 8;
                    Array.Reverse(ac_Double);
                    fileHeader2.deviceCalScaleFactorY = FixScalefactor(BitConverter.ToDouble(ac_Double, 0));

                    Array.Copy(commandByte, position,
                         ac_Double, 0, 8);
                    position += 8;
                    Array.Reverse(ac_Double);
                    fileHeader2.deviceCalOffsetZ = BitConverter.ToDouble(ac_Double, 0);

                    Array.Copy(commandByte, position,
                         ac_Double, 0, 8);
                    position += 8;
                    Array.Reverse(ac_Double);
                    fileHeader2.deviceCalScaleFactorZ = FixScalefactor(BitConverter.ToDouble(ac_Double, 0));


                    fileHeader2.Channel = new GARDETRAChannelInfo2[3];

                    for (int i = 0; i < 3; i++)
                    {
                        fileHeader2.Channel[i] = new GARDETRAChannelInfo2();

                        Array.Copy(commandByte, position,
                                   fileHeader2.Channel[i].Name, 0, fileHeader2.Channel[i].Name.Length);
                        position += fileHeader2.Channel[i].Name.Length;

                        Array.Copy(commandByte, position,
                                   fileHeader2.Channel[i].ModelNumber, 0, fileHeader2.Channel[i].ModelNumber.Length);
                        position += fileHeader2.Channel[i].ModelNumber.Length;

                        Array.Copy(commandByte, position,
                                   fileHeader2.Channel[i].SerialNumber, 0, fileHeader2.Channel[i].SerialNumber.Length);
                        position += fileHeader2.Channel[i].SerialNumber.Length;


                        Array.Copy(commandByte, position,
                                    ac_Double, 0, 8);
                        position += 8;
                        Array.Reverse(ac_Double);
                        fileHeader2.Channel[i].Offset = BitConverter.ToDouble(ac_Double, 0);

                        Array.Copy(commandByte, position,
                             ac_Double, 0, 8);
                        position += 8;
                        Array.Reverse(ac_Double);
                        fileHeader2.Channel[i].ScaleFactor = BitConverter.ToDouble(ac_Double, 0);

                        Array.Copy(commandByte, position,
                             ac_Double, 0, 8);
                        position += 8;
                        Array.Reverse(ac_Double);
                        fileHeader2.Channel[i].Min = BitConverter.ToDouble(ac_Double, 0);

                        Array.Copy(commandByte, position,
                             ac_Double, 0, 8);
                        position += 8;
                        Array.Reverse(ac_Double);
                        fileHeader2.Channel[i].Max = BitConverter.ToDouble(ac_Double, 0);
                    }
                    break;
                // 1.2 and 1.3 share one layout: the 1.1 fields with a GPS enable byte before the
                // comment, plus an auto-configuration block at a fixed offset.
                case "1.2":
                case "1.3":
                    fileHeader2.Initialized = true;
                    Array.Copy(commandByte, position,
                                ac_Int16, 0, 2);
                    position += 2;
                    fileHeader2.sampleRate = BitConverter.ToInt16(ac_Int16, 0);

                    Array.Copy(commandByte, position,
                                fileHeader2.WhichADCsEnabled, 0, fileHeader2.WhichADCsEnabled.Length);
                    position += fileHeader2.WhichADCsEnabled.Length;

                    Array.Copy(commandByte, position,
                      ac_Int32, 0, 4);
                    position += 4;
                    Array.Reverse(ac_Int32);
                    fileHeader2.desiredFileSize = BitConverter.ToUInt32(ac_Int32, 0);

                    Array.Copy(commandByte, position,
                        ac_Int16, 0, 2);
                    position += 2;
                    Array.Reverse(ac_Int16);
                    fileHeader2.eventThresholdX = BitConverter.ToUInt16(ac_Int16, 0);

                    Array.Copy(commandByte, position,
                        ac_Int16, 0, 2);
                    position += 2;
                    Array.Reverse(ac_Int16);
                    fileHeader2.eventThresholdY = BitConverter.ToUInt16(ac_Int16, 0);

                    Array.Copy(commandByte, position,
                        ac_Int16, 0, 2);
                    position += 2;
                    Array.Reverse(ac_Int16);
                    fileHeader2.eventThresholdZ = BitConverter.ToUInt16(ac_Int16, 0);



                    // The GPS byte is taken out of the comment's room. The comment is copied one
                    // byte short, so everything after it sits at the same offsets as in 1.1, and
                    // the comment's last byte keeps whatever value it held before.
                    fileHeader2.GPSEnabled = commandByte[position++];

                    Array.Copy(commandByte, position,
                               fileHeader2.Comment, 0, fileHeader2.Comment.Length - 1);

                    position += fileHeader2.Comment.Length - 1;

                    Array.Copy(commandByte, position,
                        ac_Int16, 0, 2);
                    position += 2;
                    Array.Reverse(ac_Int16);
                    fileHeader2.batteryThreshold = BitConverter.ToUInt16(ac_Int16, 0);

                    Array.Copy(commandByte, position,
                               fileHeader2.Name, 0, fileHeader2.Name.Length);

                    position += fileHeader2.Name.Length;


                    Array.Copy(commandByte, position,
                               ac_Double, 0, 8);
                    position += 8;
                    Array.Reverse(ac_Double);
                    fileHeader2.deviceCalOffsetX = BitConverter.ToDouble(ac_Double, 0);

                    Array.Copy(commandByte, position,
                         ac_Double, 0, 8);
                    position += 8;
                    Array.Reverse(ac_Double);
                    fileHeader2.deviceCalScaleFactorX = FixScalefactor(BitConverter.ToDouble(ac_Double, 0));
                    Debug.WriteLine("SetXScale" + fileHeader2.deviceCalScaleFactorX);

                    Array.Copy(commandByte, position,
                         ac_Double, 0, 8);
                    position += 8;
                    Array.Reverse(ac_Double);
                    fileHeader2.deviceCalOffsetY = BitConverter.ToDouble(ac_Double, 0);

                    Array.Copy(commandByte, position,
                         ac_Double, 0, 8);
                    position += 8;
                    Array.Reverse(ac_Double);
                    fileHeader2.deviceCalScaleFactorY = FixScalefactor(BitConverter.ToDouble(ac_Double, 0));

                    Array.Copy(commandByte, position,
                         ac_Double, 0, 8);
                    position += 8;
                    Array.Reverse(ac_Double);
                    fileHeader2.deviceCalOffsetZ = BitConverter.ToDouble(ac_Double, 0);

                    Array.Copy(commandByte, position,
                         ac_Double, 0, 8);
                    position += 8;
                    Array.Reverse(ac_Double);
                    fileHeader2.deviceCalScaleFactorZ = FixScalefactor(BitConverter.ToDouble(ac_Double, 0));


                    fileHeader2.Channel = new GARDETRAChannelInfo2[3];

                    for (int i = 0; i < 3; i++)
                    {
                        fileHeader2.Channel[i] = new GARDETRAChannelInfo2();

                        Array.Copy(commandByte, position,
                                   fileHeader2.Channel[i].Name, 0, fileHeader2.Channel[i].Name.Length);
                        position += fileHeader2.Channel[i].Name.Length;

                        Array.Copy(commandByte, position,
                                   fileHeader2.Channel[i].ModelNumber, 0, fileHeader2.Channel[i].ModelNumber.Length);
                        position += fileHeader2.Channel[i].ModelNumber.Length;

                        Array.Copy(commandByte, position,
                                   fileHeader2.Channel[i].SerialNumber, 0, fileHeader2.Channel[i].SerialNumber.Length);
                        position += fileHeader2.Channel[i].SerialNumber.Length;


                        Array.Copy(commandByte, position,
                                    ac_Double, 0, 8);
                        position += 8;
                        Array.Reverse(ac_Double);
                        fileHeader2.Channel[i].Offset = BitConverter.ToDouble(ac_Double, 0);

                        Array.Copy(commandByte, position,
                             ac_Double, 0, 8);
                        position += 8;
                        Array.Reverse(ac_Double);
                        fileHeader2.Channel[i].ScaleFactor = BitConverter.ToDouble(ac_Double, 0);

                        Array.Copy(commandByte, position,
                             ac_Double, 0, 8);
                        position += 8;
                        Array.Reverse(ac_Double);
                        fileHeader2.Channel[i].Min = BitConverter.ToDouble(ac_Double, 0);

                        Array.Copy(commandByte, position,
                             ac_Double, 0, 8);
                        position += 8;
                        Array.Reverse(ac_Double);
                        fileHeader2.Channel[i].Max = BitConverter.ToDouble(ac_Double, 0);
                    }

                    // The auto-configuration block always starts at payload offset 512, wherever
                    // the channel records ended. The payload therefore needs at least 518 bytes
                    // plus 16 per entry.
                    position = 512;

                    Array.Copy(commandByte, position, ac_Int16, 0, 2);
                    position += 2;

                    Array.Reverse(ac_Int16);
                    // Big-endian entry count that sizes AutoParams directly; a count of 0 gives an
                    // empty array and only the timestamp is read.
                    UInt16 count = BitConverter.ToUInt16(ac_Int16, 0);

                    fileHeader2.AutoConfig.count = count;
                    fileHeader2.AutoConfig.AutoParams = new GARDETRAAutoParams[count];

                    Array.Copy(commandByte, position, ac_Int32, 0, 4);
                    position += 4;
                    Array.Reverse(ac_Int32);
                    fileHeader2.AutoConfig.AutoParmTimeStamp = BitConverter.ToUInt32(ac_Int32, 0);

                    // Each entry is 16 bytes. It holds a status byte and a big-endian year, then
                    // month, day of month, day of week, hour, minute and second bytes. Then come a
                    // 4-byte big-endian file size, a repeat-count byte and a 2-byte big-endian
                    // repeat interval. Example: count 3 reads entries at offsets 518, 534 and 550,
                    // ending at 566.
                    for (int i = 0; i < count; i++)
                    {
                        fileHeader2.AutoConfig.AutoParams[i] = new GARDETRAAutoParams();
                        fileHeader2.AutoConfig.AutoParams[i].Time = new MiriVanRtc();

                        fileHeader2.AutoConfig.AutoParams[i].Status = commandByte[position++];
                        Array.Copy(commandByte, position, ac_Int16, 0, 2);
                        position += 2;
                        Array.Reverse(ac_Int16);
                        fileHeader2.AutoConfig.AutoParams[i].Time.year = BitConverter.ToInt16(ac_Int16, 0);
                        fileHeader2.AutoConfig.AutoParams[i].Time.month = commandByte[position++];
                        fileHeader2.AutoConfig.AutoParams[i].Time.mday = commandByte[position++];
                        fileHeader2.AutoConfig.AutoParams[i].Time.wday = commandByte[position++];
                        fileHeader2.AutoConfig.AutoParams[i].Time.hour = commandByte[position++];
                        fileHeader2.AutoConfig.AutoParams[i].Time.min = commandByte[position++];
                        fileHeader2.AutoConfig.AutoParams[i].Time.sec = commandByte[position++];


                        Array.Copy(commandByte, position, ac_Int32, 0, 4);
                        position += 4;
                        Array.Reverse(ac_Int32);
                        fileHeader2.AutoConfig.AutoParams[i].DesiredFileSize = BitConverter.ToUInt32(ac_Int32, 0);

                        fileHeader2.AutoConfig.AutoParams[i].nTimesToRepeat = commandByte[position++];

                        Array.Copy(commandByte, position, ac_Int16, 0, 2);
                        position += 2;
                        Array.Reverse(ac_Int16);
                        fileHeader2.AutoConfig.AutoParams[i].RepeatInterval = BitConverter.ToUInt16(ac_Int16, 0);

                    }

                    break;
            }
        }

        /// <summary>
        /// Keeps a scale factor within 3276.8 to 13107.2, boundaries included, and returns 6553.6
        /// for anything outside that range. A NaN fails both comparisons and is returned unchanged.
        /// </summary>
        private double FixScalefactor(double Scale)
        {
            if (Scale < 3276.8 || Scale > 13107.2)
            {
                return 6553.6;
            }
            else
            {
                return Scale;
            }
        }

        /// <summary>
        /// Method for FW 1.1 testing.
        /// </summary>
        public void setFakeConfigInfoArray()
        {

            // The local is fixed at 0, so the single case always runs. It fills fileHeader2 with
            // fixed test values and mirrors them into AcqParams, without reading any payload or
            // the firmware version.
            short FirmwareVersion = 0;

            switch (FirmwareVersion)
            {
                case 0:
                    fileHeader2.Initialized = true;

                    fileHeader2.sampleRate = 10000;

                    fileHeader2.WhichADCsEnabled[0] = 1;
                    fileHeader2.WhichADCsEnabled[1] = 1;
                    fileHeader2.WhichADCsEnabled[2] = 1;

                    // 16 MiB minus one, i.e. 16,777,215.
                    fileHeader2.desiredFileSize = (1024 * 1024 * 16) - 1;

                    fileHeader2.eventThresholdX = 0x00;
                    fileHeader2.eventThresholdY = 0x00;
                    fileHeader2.eventThresholdZ = 0x00;

                    fileHeader2.batteryThreshold = 0xFFFF;

                    // Replaces Name with a new array the length of this padded text.
                    fileHeader2.Name = System.Text.Encoding.ASCII.GetBytes("FACTORY         ");

                    fileHeader2.Channel = new GARDETRAChannelInfo2[3];

                    // Channels are created with default contents; none of their fields are set
                    // here.
                    for (int i = 0; i < 3; i++)
                    {
                        fileHeader2.Channel[i] = new GARDETRAChannelInfo2();
                    }

                    AcqParams.sampleRate = fileHeader2.sampleRate;
                    // Array assignment shares the reference: AcqParams.WhichADCsEnabled and
                    // AcqParams.Comment become the header's own arrays, so a later write through
                    // either side shows in both.
                    AcqParams.WhichADCsEnabled = fileHeader2.WhichADCsEnabled;
                    AcqParams.desiredFileSize = fileHeader2.desiredFileSize;
                    AcqParams.eventThresholdX = 0;
                    AcqParams.eventThresholdY = 0;
                    AcqParams.eventThresholdZ = 0;
                    AcqParams.Comment = fileHeader2.Comment;

                    break;
            }


        }

        /// <summary>
        /// Method to queue up data requested to be send from connected client
        /// </summary>
        /// <param name="SendArray">byte array with data</param>
        /// <returns>integer return value with status</returns>
        public int Send(byte[] SendArray)
        {
            // Only enqueues. The return value is always 0 and says nothing about delivery.
            queDataToUser.Enqueue(SendArray);
            return 0;   // allow proper closing in case of error or require retransmit
        }

        /// <summary>
        /// Method queuing the command about to be sent back to the client
        /// </summary>
        /// <param name="sdicomm">GardetraTCPReplies byte to user</param>
        /// <returns>boolean return value</returns>
        public bool SendToUser(GardetraTCPReplies sdicomm)
        {
            // Encodes the reply code as two big-endian bytes, e.g. 0x0102 goes out as 01 02. It is
            // queued only while a client is connected and dropped otherwise; the result is always
            // true.
            byte[] ac_Int16 = new byte[2];

            if (_connected)
            {
                ac_Int16 = BitConverter.GetBytes((UInt16)sdicomm);
                Array.Reverse(ac_Int16);
                queReplyToUser.Enqueue(ac_Int16);
            }
            return true;   // allow proper closing in case of error or require retransmit
        }

        /// <summary>
        /// Method queuing an array to be sent to the user
        /// </summary>
        /// <param name="data">byte array to send to the user</param>
        /// <returns>Boolean return value</returns>
        public bool SendToUser(byte[] data)
        {
            // Queues the array as is, with no length prefix or reply code added, and drops it when
            // no client is connected; it always returns true.
            if (_connected)
            {
                queReplyToUser.Enqueue(data);
            }
            return true;   // allow proper closing in case of error or require retransmit
        }

        /// <summary>
        /// Work overload method to parse and resend data gathered from a stream
        /// </summary>
        /// <param name="sdicomm">TCP status enum value</param>
        /// <param name="sdStatus">Status object to retrieve status data from</param>
        /// <returns>Boolean return value</returns>
        public bool SendToUser(GardetraTCPReplies sdicomm, MiriVanStatus sdStatus)
        {
            // Builds one status message and queues it without checking _connected, unlike the
            // other overloads. The incoming sdicomm is ignored: it becomes StatusRequestOK when
            // the supervisor state is HAPPY and StatusError otherwise. Enum states are sent as the
            // ASCII text of their names, each behind a 2-byte big-endian length.
            Encoding ascii = Encoding.ASCII;
            byte[] ac_Int16 = new byte[2];
            int position = 0;
            int i;

            // The first pass sizes the buffer: each pipe status name plus its 2-byte length
            // prefix. Example: state HAPPY and two pipes whose names are 4 and 6 characters give
            // position 14 and an array of 17 + 5 + 14 = 36 bytes. The 17 fixed bytes are reply
            // code, sampling rate and state length at 2 each, 4 for free space, 2 for battery,
            // three ADC characters and a 2-byte pipe count.
            for (i = 0; i < sdStatus.numberPipes; i++)
            {
                position += sdStatus.pipeStatus[i].ToString().Length + 2;
            }

            byte[] data = new byte[17 + sdStatus.superStatus.ToString().Length + position];   // header plus room for string

            if (sdStatus.superStatus == SupervisorStateEnum.HAPPY)
            {
                sdicomm = GardetraTCPReplies.GardetraStatusRequestOK;
            }
            else
            {
                sdicomm = GardetraTCPReplies.GardetraStatusError;
            }

            // From here position is the write offset into data.
            position = 0;

            ac_Int16 = BitConverter.GetBytes((UInt16)sdicomm);
            Array.Reverse(ac_Int16);
            Array.Copy(ac_Int16, 0, data, position, 2);
            position += 2;

            ac_Int16 = BitConverter.GetBytes((UInt16)sdStatus.samplingHz);
            Array.Reverse(ac_Int16);
            Array.Copy(ac_Int16, 0, data, position, 2);
            position += 2;

            ac_Int16 = BitConverter.GetBytes((UInt16)(sdStatus.superStatus.ToString().Length));
            Array.Reverse(ac_Int16);
            Array.Copy(ac_Int16, 0, data, position, 2);
            position += 2;

            Array.Copy(Encoding.ASCII.GetBytes(sdStatus.superStatus.ToString()), 0, data, position, sdStatus.superStatus.ToString().Length);
            position += sdStatus.superStatus.ToString().Length;

            ac_Int16 = BitConverter.GetBytes((sdStatus.kbFree));
            Array.Reverse(ac_Int16);
            Array.Copy(ac_Int16, 0, data, position, 4);
            position += 4;

            ac_Int16 = BitConverter.GetBytes((UInt16)sdStatus.mvExtBat);
            Array.Reverse(ac_Int16);
            Array.Copy(ac_Int16, 0, data, position, 2);
            position += 2;

            // The three low bits of adcs become ASCII '1' or '0' characters, bit 0 first; e.g.
            // adcs 5 yields "101".
            if ((sdStatus.adcs & 0x01) == 0x01)
            {
                Array.Copy(Encoding.ASCII.GetBytes("1"), 0, data, position++, 1);
            }
            else
            {
                Array.Copy(Encoding.ASCII.GetBytes("0"), 0, data, position++, 1);
            }

            if ((sdStatus.adcs & 0x02) == 0x02)
            {
                Array.Copy(Encoding.ASCII.GetBytes("1"), 0, data, position++, 1);
            }
            else
            {
                Array.Copy(Encoding.ASCII.GetBytes("0"), 0, data, position++, 1);
            }

            if ((sdStatus.adcs & 0x04) == 0x04)
            {
                Array.Copy(Encoding.ASCII.GetBytes("1"), 0, data, position++, 1);
            }
            else
            {
                Array.Copy(Encoding.ASCII.GetBytes("0"), 0, data, position++, 1);
            }

            // Now go through the array of pipe status bytes

            ac_Int16 = BitConverter.GetBytes((UInt16)sdStatus.numberPipes);
            // Pipe count, then each pipe as length and name. The same numberPipes drives the
            // sizing pass, so the writes fill data exactly.
            Array.Reverse(ac_Int16);
            Array.Copy(ac_Int16, 0, data, position, 2);
            position += 2;

            for (i = 0; i < sdStatus.numberPipes; i++)  // header overhead plus all the returns
            {
                ac_Int16 = BitConverter.GetBytes((UInt16)sdStatus.pipeStatus[i].ToString().Length);
                Array.Reverse(ac_Int16);
                Array.Copy(ac_Int16, 0, data, position, 2);  // length of array
                position += 2;

                Array.Copy(Encoding.ASCII.GetBytes(sdStatus.pipeStatus[i].ToString()), 0, data, position, sdStatus.pipeStatus[i].ToString().Length);
                position += sdStatus.pipeStatus[i].ToString().Length;
            }

            queReplyToUser.Enqueue(data);

            return true;   // allow proper closing in case of error or require retransmit
        }


        #endregion

        #region Main Thread - Command Parser

        /// <summary>
        /// Function to gather a full command in the queue for processing.
        /// Keeps the current command until its full data is present.
        /// </summary>
        /// <param name="currentCmd">current command value</param>
        /// <param name="nextlength">next amount of data to capture</param>
        /// <returns>enum type of command</returns>
        public GardetraTCPCommands GetCommand(ref GardetraTCPCommands currentCmd, ref int nextlength)
        {
            // Called by Main after each complete chunk is queued, and works as a small state
            // machine over currentCmd and iCommandCount. With no command in progress it dequeues a
            // 2-byte big-endian code. Codes without a payload return at once. Length-prefixed
            // codes return GardetraNone twice: first asking Main for the 2-byte length, then
            // peeking that length and asking for that many payload bytes. The third call dequeues
            // length and payload, decodes the payload and returns the command. An empty queue
            // returns GardetraNone with state unchanged.
            byte[] data;
            byte[] ac_Int16 = new byte[2];
            byte[] ac_Int32 = new byte[4];

                // no partial command is on the stack and there is a command waiting
                if (queCommandFromuser.Count > 0)
                {
                    if (currentCmd == GardetraTCPCommands.GardetraNone)
                    {
                        // Main reads exactly 2 bytes whenever no command is in progress, so this
                        // chunk is the whole code.
                        queCommandFromuser.TryDequeue(out ac_Int16);
                        Array.Reverse(ac_Int16);
                        // Example: wire bytes 00 05 reverse to 05 00 and decode as command value
                        // 5.
                        currentCmd = (GardetraTCPCommands)BitConverter.ToInt16(ac_Int16, 0);
                        if (currentCmd != GardetraTCPCommands.GardetraKeepAlive)
                        {
                            // Keep-alive commands are left out of the debug trace.
                            Debug.WriteLine("CMD " + currentCmd);
                        }
                        iCommandCount = 0;
                    }

                    switch (currentCmd) // based on that command, grab "n" number of data bytes
                {

                    case GardetraTCPCommands.GardetraOpen:
                    case GardetraTCPCommands.GardetraClose:
                    case GardetraTCPCommands.GardetraStatusRequest:
                    case GardetraTCPCommands.GardetraConfigRequest:
                    case GardetraTCPCommands.GardetraDeviceListRequest:
                    case GardetraTCPCommands.GardetraSendFile:
                    case GardetraTCPCommands.GardetraErrorLogRequest:
                    case GardetraTCPCommands.GardetraWarningLogRequest:
                    case GardetraTCPCommands.GardetraEventLogRequest:
                    case GardetraTCPCommands.GardetraClearLogs:
                    case GardetraTCPCommands.GardetraGetAllLogs:
                    case GardetraTCPCommands.GardetraReflash:
                    case GardetraTCPCommands.GardetraKeepAlive:
                    case GardetraTCPCommands.GardetraGetDir:
                    case GardetraTCPCommands.GardetraSilentConfigReq:
                        // These commands have no payload and are complete as soon as the code
                        // arrives.
                        iCommandCount = 0;
                        return currentCmd;
                    case GardetraTCPCommands.GardetraComplete:
                        iCommandCount = 0;
                        return currentCmd;
                    case GardetraTCPCommands.GardetraReflashDownload:
                        // Same three-step framing as the other length-prefixed commands. Example:
                        // after the code Main reads 00 40, the peek decodes 64, and Main then
                        // reads 64 bytes. The next call dequeues both chunks and hands the 64
                        // bytes to saveFlashFile.
                        if (iCommandCount == 0)
                        {
                            iCommandCount++;
                            nextlength = 2;  // two bytes are next
                            return GardetraTCPCommands.GardetraNone;
                        }
                        else if (iCommandCount == 1)
                        {
                            iCommandCount++;
                            // Peek rather than dequeue: the length chunk stays at the head of the
                            // queue and is only removed in the final step, just before the
                            // payload.
                            queCommandFromuser.TryPeek(out ac_Int16);
                            Array.Reverse(ac_Int16);
                            // The length is decoded as a signed 16-bit value, so usable payload
                            // lengths are below 32768.
                            nextlength = BitConverter.ToInt16(ac_Int16, 0);
                            return GardetraTCPCommands.GardetraNone;
                        }
                        queCommandFromuser.TryDequeue(out ac_Int16);
                        queCommandFromuser.TryDequeue(out data);

                        iCommandCount = 0;
                        saveFlashFile(data);
                        return currentCmd;
                    case GardetraTCPCommands.GardetraConfigSend:
                    case GardetraTCPCommands.GardetraUpdate:
                        if (iCommandCount == 0)
                        {
                            iCommandCount++;
                            nextlength = 2;  // two bytes are next
                            return GardetraTCPCommands.GardetraNone;
                        }
                        else if (iCommandCount == 1)
                        {
                            iCommandCount++;
                            queCommandFromuser.TryPeek(out ac_Int16);
                            Array.Reverse(ac_Int16);
                            nextlength = BitConverter.ToInt16(ac_Int16, 0);
                            return GardetraTCPCommands.GardetraNone;
                        }
                        queCommandFromuser.TryDequeue(out ac_Int16);
                        queCommandFromuser.TryDequeue(out data);

                        iCommandCount = 0;
                        // The whole payload goes to setConfigInfoArray, which needs
                        // fileHeader2.FirmwareVersion set beforehand.
                        setConfigInfoArray(data);
                        return currentCmd;

                    case GardetraTCPCommands.GARDETRAGetSnapshot:
                        // Data position and length are reset on every step of this command, not
                        // only when it completes.
                        _dataPosition = 0;
                        _dataLength = 65535;
                        if (iCommandCount == 0)
                        {
                            iCommandCount++;
                            nextlength = 2;  // two bytes are next
                            return GardetraTCPCommands.GardetraNone;
                        }
                        else if (iCommandCount == 1)
                        {
                            iCommandCount++;
                            queCommandFromuser.TryPeek(out ac_Int16);
                            Array.Reverse(ac_Int16);
                            nextlength = BitConverter.ToInt16(ac_Int16, 0);
                            return GardetraTCPCommands.GardetraNone;
                        }



                        queCommandFromuser.TryDequeue(out ac_Int16);
                        queCommandFromuser.TryDequeue(out data);

                        iCommandCount = 0;
                        // The payload is a file name followed by two big-endian 4-byte values.
                        // Example: a 20-byte payload copies 12 name bytes and reads start from
                        // bytes 12–15 and length from 16–19. The name part must fit
                        // SnapShot.FileName, and a payload under 8 bytes makes the copy length
                        // negative, so Array.Copy throws.
                        Array.Copy(data, 0, SnapShot.FileName, 0, data.Length - 8);			// FileName
                        Array.Copy(data, data.Length - 8, ac_Int32, 0, 4);		    // start;
                        Array.Reverse(ac_Int32);
                        SnapShot.Start = BitConverter.ToUInt32(ac_Int32, 0);						// start;	
                        Array.Copy(data, data.Length - 4, ac_Int32, 0, 4);		    // length;
                        Array.Reverse(ac_Int32);
                        SnapShot.Length = BitConverter.ToUInt32(ac_Int32, 0);

                        return currentCmd;

                    case GardetraTCPCommands.GardetraDisplayFile:
                    case GardetraTCPCommands.GardetraDisplayHeader:
                    case GardetraTCPCommands.GARDETRAGetFile:
                        // Display-file, display-header and get-file share framing and reset data
                        // position and length on every step.
                        _dataPosition = 0;
                        _dataLength = 65535;
                        if (iCommandCount == 0)
                        {
                            iCommandCount++;
                            nextlength = 2;  // two bytes are next
                            return GardetraTCPCommands.GardetraNone;
                        }
                        else if (iCommandCount == 1)
                        {
                            iCommandCount++;
                            queCommandFromuser.TryPeek(out ac_Int16);
                            Array.Reverse(ac_Int16);
                            nextlength = BitConverter.ToInt16(ac_Int16, 0);
                            return GardetraTCPCommands.GardetraNone;
                        }

                        queCommandFromuser.TryDequeue(out ac_Int16);
                        queCommandFromuser.TryDequeue(out data);

                        iCommandCount = 0;
                        // The payload is kept whole as one ASCII string; nothing here splits it
                        // into names.
                        _FileList = Encoding.ASCII.GetString(data);

                        return currentCmd;

                    case GardetraTCPCommands.GardetraDelFile:
                        if (iCommandCount == 0)
                        {
                            iCommandCount++;
                            nextlength = 2;  // two bytes are next
                            return GardetraTCPCommands.GardetraNone;
                        }
                        else if (iCommandCount == 1)
                        {
                            iCommandCount++;
                            queCommandFromuser.TryPeek(out ac_Int16);
                            Array.Reverse(ac_Int16);
                            nextlength = BitConverter.ToInt16(ac_Int16, 0);
                            return GardetraTCPCommands.GardetraNone;
                        }

                        queCommandFromuser.TryDequeue(out ac_Int16);
                        queCommandFromuser.TryDequeue(out data);

                        iCommandCount = 0;
                        // Delete-file reuses FileList for its target, overwriting any earlier
                        // list.
                        _FileList = Encoding.ASCII.GetString(data);
                        return currentCmd;
                    case GardetraTCPCommands.GardetraDataRequest:
                        // A fixed 6-byte payload with no length prefix: Main reads all six bytes
                        // after the code, and the next call decodes them.
                        if (iCommandCount == 0)
                        {
                            iCommandCount++;
                            nextlength = 6;  // four bytes to read (offset for 2 in each buffer)
                            return GardetraTCPCommands.GardetraNone;
                        }
                        iCommandCount = 0;
                        queCommandFromuser.TryDequeue(out data);
                        Array.Copy(data, 0, ac_Int16, 0, 2);
                        Array.Reverse(ac_Int16);
                        // The first two bytes, big-endian, become _dataLength, e.g. 01 00 gives
                        // 256.
                        _dataLength = BitConverter.ToUInt16(ac_Int16, 0);
                        Array.Copy(data, 2, ac_Int32, 0, 4);
                        Array.Reverse(ac_Int32);

                        return currentCmd;
                    case GardetraTCPCommands.GardetraStream:
                    case GardetraTCPCommands.GardetraStart:
                    case GardetraTCPCommands.GardetraStartCalibration:
                        if (iCommandCount == 0)
                        {
                            // Set once when the code arrives. The payload then follows the usual
                            // length-prefixed framing and is decoded by setAcqParams.
                            _dataLength = 65535;
                            iCommandCount++;
                            nextlength = 2;  // two bytes are next
                            return GardetraTCPCommands.GardetraNone;
                        }
                        else if (iCommandCount == 1)
                        {
                            iCommandCount++;
                            queCommandFromuser.TryPeek(out ac_Int16);
                            Array.Reverse(ac_Int16);
                            nextlength = BitConverter.ToInt16(ac_Int16, 0);
                            return GardetraTCPCommands.GardetraNone;
                        }
                        queCommandFromuser.TryDequeue(out ac_Int16);
                        queCommandFromuser.TryDequeue(out data);

                        setAcqParams(data);

                        iCommandCount = 0;
                        return currentCmd;
                    case GardetraTCPCommands.GardetraStop:

                        if (currentCmd != GardetraTCPCommands.GardetraStop)
                        {
                            _dataPosition = 0;
                        }
                        // Stop carries a fixed 2-byte payload with no length prefix, and
                        // _dataLength is reset to 65535 on both steps.
                        _dataLength = 65535;
                        // Stopping doesn't really have a state because it's just one command that can do a lot of formats
                        // so we'll assume the stop command which then gets 2 bytes following for sample rate

                        if (iCommandCount == 0)
                        {
                            iCommandCount++;
                            nextlength = 2;  // two bytes are next, sample rate
                            return GardetraTCPCommands.GardetraNone;
                        }

                        iCommandCount = 0;
                        queCommandFromuser.TryDequeue(out data);
                        // The whole 2-byte chunk is reversed in place, so the rate is big-endian
                        // on the wire, e.g. 03 E8 gives 1000.
                        Array.Reverse(data);
                        _Samplerate = BitConverter.ToInt16(data, 0);

                        return currentCmd;
                    default:
                        // Unknown codes are dropped: state resets, and Main's next 2 bytes are
                        // read as a fresh command code.
                        iCommandCount = 0;
                        currentCmd = GardetraTCPCommands.GardetraNone;
                        return GardetraTCPCommands.GardetraNone;
                }
                }
            // Reached only when the command queue is empty.
            return GardetraTCPCommands.GardetraNone;
        }

        #endregion

        #region Main Thread Loop

        /// <summary>
        /// Main thread to handle parsing commands, sending and recieving data
        /// </summary>
        public void Main()
        {
            // Listener thread body. It accepts one client at a time on portNum and serves it until
            // Disconnect is set, the client drops or a pass fails. It then polls for the next
            // connection every 50 ms, until Done is set. myUi is used on every pass, so it must be
            // set first. An exception outside a session lands in the outer handlers, which stop
            // the listener and return.
            DateTime lastTraffic = new DateTime();
            _done = false;
            Thread.CurrentThread.Name = "Listener";

            TcpListener server = new TcpListener(IPAddress.Any, portNum);
            byte[] data;
            byte[] partData = new byte[2];
            int partTotal = 0;
            byte[] checkData = new byte[2];
            int nextlength;

            // Every command starts with a 2-byte code. nextlength is always the exact size of the
            // next chunk GetCommand wants.
            nextlength = 2;  // read 2 bytes for FIRST command

            int totalbytes;

            byte[] queData = new byte[65550];

            GardetraTCPCommands currentCmd = GardetraTCPCommands.GardetraNone;

            // Enter the listening loop.

            try
            {
                // Start throws if the port cannot be bound. The exception lands in the outer
                // catch, and Main returns without listening.
                server.Start();

                bool bAccepted;
                bAccepted = false;

                while (_done == false)
                {
                    // True means the waiting-state cleanup has already run. It is cleared on each
                    // accept, so the queues are emptied again once that client leaves.
                    if (!bAccepted)
                    {
                        bAccepted = true;
                        _connected = false;
                        Debug.Write("Waiting for connection...");

                        // This is where we will clear out the queue when we're waiting for a connection
                        while (queCommandFromuser.Count > 0)
                        {
                            // Leftover commands and replies from the previous client are discarded
                            // so they are neither parsed nor sent to the next one.
                            queCommandFromuser.TryDequeue(out checkData);
                        }
                        while (queReplyToUser.Count > 0)
                        {
                            queReplyToUser.TryDequeue(out checkData);
                        }
                    }

                    totalbytes = 0;

                    myUi.UpdateLEDUser(false);

                    // Pending polls without blocking, so Done is still checked every 50 ms while
                    // no client is waiting.
                    if (server.Pending())
                    {
                        myUi.UpdateLEDUser(true);

                        // All framing state is reset so a half-read command from the last session
                        // cannot shift the new client's byte stream.
                        _disconnect = false;
                        bAccepted = false;
                        nextlength = 2;  // two bytes are next for FIRST command
                        currentCmd = GardetraTCPCommands.GardetraNone;
                        iCommandCount = 0;
                        partTotal = 0;

                        TcpClient client = server.AcceptTcpClient();
                        Debug.WriteLine("Connection accepted.");
                        NetworkStream stream = client.GetStream(); // Get a stream object for reading and writing

                        myUi.UpdateThis("TCP Connection accepted from " + client.Client.RemoteEndPoint.ToString());

                        _connected = true;

                        lastTraffic = System.DateTime.Now;

                        // Session loop, roughly one pass every 5 ms. Each pass raises a
                        // stream-data tick if due, writes at most one queued reply, reads all
                        // available input, then sends a heartbeat if the connection has been idle.
                        while ((_disconnect == false) && client.Connected)
                        {
                            try
                            {
                                GC.Collect();
                                // While streaming is on, a GardetraStreamData event goes out at
                                // most once per 200 ms, carrying the current sample rate.
                                if (streaming != StreamState.Off && (DateTime.Now - timeStream).TotalMilliseconds > 200)
                                {
                                    OnRaiseCommandEvent(new TCPCommandEventArgs(GardetraTCPCommands.GardetraStreamData, _Samplerate));
                                    timeStream = System.DateTime.Now;
                                }
                                if (queReplyToUser.Count > 0)
                                {
                                    lastTraffic = System.DateTime.Now;
                                    // Only one reply is written per pass, so a backlog of n
                                    // replies takes at least n passes to drain.
                                    if (queReplyToUser.TryDequeue(out queData))
                                    {
                                        stream.Write(queData, 0, queData.Length);
                                        stream.Flush();
                                    }

                                }
                                while (stream.DataAvailable)  // what the server received
                                {
                                    lastTraffic = System.DateTime.Now;
                                    // A new buffer for every read, because a completed buffer is
                                    // handed to the command queue and must not be reused.
                                    data = new byte[nextlength];
                                    try
                                    {
                                        // Asks only for the bytes still missing from a partial
                                        // chunk, so one read never runs into the next chunk.
                                        bytesRead = stream.Read(data, 0, nextlength - partTotal);  // bytes read from the network
                                        Debug.WriteLine("BR " + bytesRead);
                                        // Partial-read reassembly. Example: nextlength 100 and the
                                        // first read gets 60, which go into partData with
                                        // partTotal 60. The next read asks for 40 and gets 40,
                                        // partTotal reaches 100, and all 100 bytes are copied back
                                        // into data for queuing.
                                        if (bytesRead != nextlength)
                                        {
                                            if (partTotal == 0)
                                            {
                                                // partData is sized only at the start of a chunk and
                                                // reused while partTotal is above zero.
                                                partData = new byte[nextlength];
                                            }
                                            Debug.WriteLine("cl " + nextlength + " bR " + bytesRead);
                                            Array.Copy(data, 0, partData, partTotal, bytesRead);
                                            partTotal += bytesRead;
                                            bytesRead = partTotal;
                                            Array.Copy(partData, data, bytesRead);
                                        }

                                        //			check for a command array -- from the DEVICE into the USERS queue

                                        if (bytesRead == nextlength)  // if we got what we wanted we can pass on all to a queue (although the command means we know how big)
                                        {
                                            // Every queued chunk is exactly nextlength bytes,
                                            // which is the alignment GetCommand relies on.
                                            partTotal = 0;

                                            queCommandFromuser.Enqueue(data);
                                            // if there's a command ready - and not between partial commands
                                            GardetraTCPCommands nextCommand = GetCommand(ref currentCmd, ref nextlength);
                                            // A non-None result means a whole command has been
                                            // decoded. Subscribers are told which one, and framing
                                            // resets to expect a new 2-byte code.
                                            if (nextCommand != GardetraTCPCommands.GardetraNone)
                                            {
                                                OnRaiseCommandEvent(new TCPCommandEventArgs(nextCommand, _Samplerate));   // tell someone to go unstack the queue
                                                currentCmd = GardetraTCPCommands.GardetraNone;  // reset for next command
                                                nextlength = 2;  // two bytes are next for FIRST command
                                                Debug.WriteLine("Samplerate " + _Samplerate);
                                            }
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        // A failed read ends the session. Subscribers get Stop
                                        // then Close, and break leaves the read loop; with the
                                        // client closed, the session loop ends too.
                                        stream.Close();
                                        client.Close();
                                        _connected = false;
                                        OnRaiseCommandEvent(new TCPCommandEventArgs(GardetraTCPCommands.GardetraStop, _Samplerate));
                                        OnRaiseCommandEvent(new TCPCommandEventArgs(GardetraTCPCommands.GardetraClose, _Samplerate));
                                        Debug.WriteLine(e.ToString());
                                        break;  // the stream is closed
                                    }

                                }  // there's something to read
                                   // send a "heartbeat to the client for keep alive"
                                if ((DateTime.Now - lastTraffic).TotalMilliseconds > 2000)
                                {
                                    // After 2 s without traffic in either direction, two zero
                                    // bytes are written. lastTraffic is updated, so while idle
                                    // this repeats every 2 s.
                                    lastTraffic = System.DateTime.Now;
                                    checkData = BitConverter.GetBytes((ushort)0);

                                    stream.Write(checkData, 0, 2);
                                }
                                Thread.Sleep(5);  // give it a break
                            }
                            catch (ThreadAbortException e)
                            {
                                // An abort caught within a pass closes the client and raises Stop
                                // then Close, the same as a read error.
                                Debug.WriteLine("Thread - caught ThreadAbortException {0}", e.Message);
                                stream.Close();
                                client.Close();
                                _connected = false;
                                OnRaiseCommandEvent(new TCPCommandEventArgs(GardetraTCPCommands.GardetraStop, _Samplerate));
                                OnRaiseCommandEvent(new TCPCommandEventArgs(GardetraTCPCommands.GardetraClose, _Samplerate));
                            }
                            catch (Exception ex)
                            {
                                // Any other failure within a pass, including a failed heartbeat or
                                // reply write, ends the session the same way.
                                Debug.WriteLine("First " + ex.ToString());
                                stream.Close();
                                client.Close();
                                _connected = false;
                                OnRaiseCommandEvent(new TCPCommandEventArgs(GardetraTCPCommands.GardetraStop, _Samplerate));
                                OnRaiseCommandEvent(new TCPCommandEventArgs(GardetraTCPCommands.GardetraClose, _Samplerate));
                            }

                            Thread.Yield();
                        }
                        // Reached on Disconnect or when the client is gone. The closes here cover
                        // the Disconnect exit, where nothing has closed the socket yet. With
                        // _connected false, two SendToUser overloads drop replies until the next
                        // accept.
                        myUi.UpdateThis("TCP Connection Closed");
                        Debug.WriteLine("Client Closed");
                        Debug.WriteLine("Total Bytes: " + totalbytes);

                        // Close everything.
                        stream.Close();
                        client.Close();
                        _connected = false;

                    }
                    // Poll interval between connection checks, and pause after each session ends.
                    Thread.Sleep(50);
                }
            }
            catch (ThreadAbortException e)
            {
                // An abort outside a session stops the listener and Main returns; listening again
                // needs a new call to Main.
                Debug.WriteLine("Thread - caught ThreadAbortException {0}", e.Message);
                server.Stop();
                _connected = false;
            }
            catch (Exception ex)
            {
                // Any other failure outside a session, including a null myUi, stops the listener
                // the same way.
                Debug.WriteLine("Second " + ex.ToString());
                server.Stop();
                _connected = false;
            }
            // Reached when Done ends the loop, and also after either outer handler.
            server.Stop();
        }
        #endregion
        #endregion
    }
}
