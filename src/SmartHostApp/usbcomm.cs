using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using LibUsbDotNet;
using LibUsbDotNet.Main;
using static SmartHostApp.UsbShared;

namespace SmartHostApp
{
    public class UsbComm
    {
        private const Int32 GARDETRAVenderId = 0x287E;
        private const Int32 GARDETRAProductId = 0x3330;
        private const int bulkInterface = 0;  //we only have one bulk interface index

        UsbDevice mUsbDevice;

        // Data bytes received from smart sensor
        private static ConcurrentQueue<byte> dataQueue;
        static int uSampleRate;
        public int KeepaliveFailCount = 0;
        public int QueLength { get { return dataQueue.Count; } }
        private long _headerlength;
        public long HeaderLength { get { return _headerlength; } }
        private static DateTime timeStampDataRx = DateTime.Now;
        private BrimeVan.GARDETRATcpServer _SolriZo;
        public BrimeVan.GARDETRATcpServer SolriZo { set { _SolriZo = value; } }
        public Boolean IsOpen { get { return mUsbDevice.IsOpen; } }
        private ConcurrentQueue<byte[]> _queDataToUser;
        public ConcurrentQueue<byte[]>  queDataToUser { get { return _queDataToUser; } set { _queDataToUser = value; } }
        bool isStopped = false;
        public bool IsStopped { get { return isStopped; } set { isStopped = value; } }
        bool isEventFile = false;
        public bool IsEventFile { set { isEventFile = value; } }
        /// <summary>
        /// Besides sizing the read buffer, this value is reset to its maximum at the start of every
        /// streamer read.
        /// </summary>
        UInt32 nBytesToRx = 0xffffffff;    // nBytesToRx is only used to determine buffer size
        public UInt32 NBytesToRx        //for Sniffer mode only
        {
            set
            {
                nBytesToRx = value;
                System.Diagnostics.Debug.WriteLine("Bytes to Rx: " + value);
            }
        }
        UsbComm.DataMode datamode;
        public UsbComm.DataMode dataMode { set { datamode = value; } }
        UsbComm.SimulationMode _Simulate;
        public UsbComm.SimulationMode Simulate { get { return _Simulate; } set { _Simulate = value; } }
        byte[] _whichADCsEnabled = new byte[3];
        public byte[] WhichADCsEnabled { set { _whichADCsEnabled = value; } }
        string dirName = "";
        public string DirName { set { dirName = value; } }
        string fileName = "";
        public string FileName { set { fileName = value; } }

        /// <summary>
        /// These statics are shared by every instance and are changed only by setDataRate. With the
        /// defaults, 100 Hz × 6 bytes gives 600 bytes/s.
        /// </summary>
        static short samplingHz = 100;    // in user WS or in flash
        static byte nAdcsEnabled = 3;    // in flash
        static byte nBytesPerAdc = 2;  // in flash, or always 2?
        static short nBytesPerSampleSet = 6;  // nEnabledAdcs * nBytesPerAdc
        static int dataRate = 600;    // number of data bytes / second

        /// <summary>
        /// This recomputes the static rate fields that eventReadEndpoint uses to size its read
        /// buffer. Example: myHz 100 with whichAdcsDesired {1,0,1} gives 2 ADCs, 4 bytes per set
        /// and 400 bytes/s. whichAdcsDesired must hold at least 3 entries.
        /// </summary>
        public void setDataRate(short myHz, byte[] whichAdcsDesired)
        {
            samplingHz = myHz;
            nAdcsEnabled = 0;
            for (int i = 0; i < 3; i++)
            {
                if (whichAdcsDesired[i] != 0)
                    nAdcsEnabled++;
            }
            // Each enabled ADC adds nBytesPerAdc bytes (2) to one sample set. With no ADCs enabled
            // the set size and dataRate are both 0.
            nBytesPerSampleSet = (short)(nAdcsEnabled * nBytesPerAdc);
            dataRate = samplingHz * nBytesPerSampleSet;
            System.Diagnostics.Debug.WriteLine("samplingHz " + samplingHz + " nBytesPerSampleSet" + nBytesPerSampleSet);
        }

        FileTypeEnum snifferFileType = FileTypeEnum.BIN;
        public FileTypeEnum SnifferFileType { set { snifferFileType = value; } }
        string fileNameToSniff = "latest.bin";
        /// <summary>
        /// The file type is taken from the last three characters of the name, compared without
        /// regard to case. "RUN1.EVT" gives EVT, "x.gps" gives GPS, and anything else gives BIN. A
        /// name of 3 characters or fewer leaves the previous type unchanged.
        /// </summary>
        public string FileNameToSniff
        {
            set
            {
                fileNameToSniff = value;
                if(fileNameToSniff.Length > 3)
                {
                    string fileExt = fileNameToSniff.Substring(fileNameToSniff.Length - 3, 3).ToLower();
                    if (fileExt == "evt")
                        SnifferFileType = FileTypeEnum.EVT;
                    else if (fileExt == "gps")
                        SnifferFileType = FileTypeEnum.GPS;
                    else
                        SnifferFileType = FileTypeEnum.BIN;
                }
            }
        }
        public UsbComm() // constructor 
        {
        }

        //////////////////////////////////////////////////////
        // 
        //  Function:  testSmartSensor()
        // 
        //  Parameters:   ref DeviceInfo deviceInfo
        // 
        //  Return Value:  always true.
        // 
        //  Description:  Called only  at bootup -- and we kill it as soon as we discover the sensor
        //               then reinit it just in time before we use it.
        //////////////////////////////////////////////////////
        public bool testSmartSensor(ref DeviceInfo deviceInfo)
        {
            UsbDeviceFinder MyUsbFinder = new UsbDeviceFinder(GARDETRAVenderId, GARDETRAProductId);
            mUsbDevice = UsbDevice.OpenUsbDevice(MyUsbFinder);

            if (mUsbDevice != null)
            {
                deviceInfo.sensorDetected = "Yes";
                deviceInfo.vender = mUsbDevice.Info.ManufacturerString;
                deviceInfo.product = mUsbDevice.Info.ProductString;
                deviceInfo.serial = mUsbDevice.Info.SerialString;
                // The device is closed straight after its strings are read, so a later
                // openSmartSensor starts from a closed handle.
                closeSmartSensor();
                return true;
            }
            else
            {
                deviceInfo.sensorDetected = "No";
                deviceInfo.vender = "";
                deviceInfo.product = "";
                deviceInfo.serial = "";
                return true;
            }
        } // end of testSmartSensor()

        //////////////////////////////////////////////////////
        // 
        //  Function:  openSmartSensor(deviceInfo)
        // 
        //  Parameters: ref DeviceInfo deviceInfo
        // 
        //  Return Value:  true if the device was opened
        // 
        //  Description: Look for our specific device then open it if found
        //////////////////////////////////////////////////////
        public bool openSmartSensor(ref DeviceInfo deviceInfo)
        {
            // In any simulation mode no USB device is opened, so mUsbDevice stays null. Methods
            // without their own simulation branch would then fail when they touch it.
            if (_Simulate != SimulationMode.SimOFF)
            {
                deviceInfo.product = "Simulation";
                return true;
            }
            UsbDeviceFinder MyUsbFinder = new UsbDeviceFinder(GARDETRAVenderId, GARDETRAProductId);
            mUsbDevice = UsbDevice.OpenUsbDevice(MyUsbFinder);

            if (mUsbDevice != null)
            {
                deviceInfo.sensorDetected = "Yes";
                deviceInfo.vender = mUsbDevice.Info.ManufacturerString;
                deviceInfo.product = mUsbDevice.Info.ProductString;
                deviceInfo.serial = mUsbDevice.Info.SerialString;

                // An empty manufacturer string is treated as a failed descriptor read, and the
                // open is abandoned and the handle closed before any configuration is set.
                if (deviceInfo.vender == "")
                {
                    deviceInfo.status = "Error: Couldn't read device info.";
                    closeSmartSensor();
                    return false;
                }
                // If this is a "whole" usb device (libusb-win32, linux libusb)
                // it will have an IUsbDevice interface. If not (WinUSB) the 
                // variable will be null indicating this is an interface of a 
                // device.
                IUsbDevice wholeUsbDevice = mUsbDevice as IUsbDevice;
                if (!ReferenceEquals(wholeUsbDevice, null))
                {
                    // This is a "whole" USB device. Before it can be used, 
                    // the desired configuration and interface must be selected.

                    // Select config #1
                    wholeUsbDevice.SetConfiguration(1);

                    // Claim interface #0.
                    bool ifClaimed;
                    ifClaimed = wholeUsbDevice.ClaimInterface(bulkInterface);

                    if (!ifClaimed)
                    {
                        deviceInfo.status = "Error: Couldn't claim interface #" + bulkInterface;
                        closeSmartSensor();
                        return false;
                    }
                }
                else
                {
                    // Device not supporting setting a 
                    // configuration.
                    deviceInfo.status = "Error: Device doesn't support setting config and interface.";
                    closeSmartSensor();
                    return false;
                }
            }
            else
            {
                deviceInfo.sensorDetected = "No";
                deviceInfo.status = "Couldn't open specified device.\r\nMake sure device is connected to USB port.";
                return false;
            }
            // Only a device reporting "G-LOGGER" is kept open. Any other product with the same IDs
            // is closed and reported as not detected.
            if (deviceInfo.product == "G-LOGGER")
            {
                deviceInfo.status = "Success: set config and claimed interface.";
                return true;
            }
            else
            {
                deviceInfo.sensorDetected = "No";
                deviceInfo.status = "Couldn't open specified device.";
                closeSmartSensor();
                return false;
            }
        } // end of openSmartSensor

        //////////////////////////////////////////////////////
        // 
        //			Function:  engageBootloader
        // 
        //			Parameters:   firmInterfaceVer ("major.minor")
        // 
        //			Return Value:  true if the bootloader answered
        // 
        //			Description: resets the device into its bootloader and reopens it
        //////////////////////////////////////////////////////
        public bool engageBootloader(string firmInterfaceVer)
        {
            bool results = false;
            UsbDeviceFinder MyUsbFinder = new UsbDeviceFinder(GARDETRAVenderId, GARDETRAProductId);
            // firmInterfaceVer must contain a '.' with digits on both sides, as in "1.2". Without
            // a dot, Substring receives a length of -1 and throws before any command is sent.
            uint firmMajor = Convert.ToUInt32(firmInterfaceVer.Substring(0, firmInterfaceVer.IndexOf(".")));
            uint firmMinor = Convert.ToUInt32(firmInterfaceVer.Substring(firmInterfaceVer.IndexOf(".") + 1));

            // Versions up to and including 1.2 are reset, later ones are told to jump to the bootloader
            if (firmMajor < 1 || (firmMajor == 1 && firmMinor <= 2))
            {
                writeCommand(MiriVanDeviceCommands.USB_RESET_DEVICE, 0x0000);
            }
            else
            {
                writeCommand(MiriVanDeviceCommands.USB_JUMP_TO_BOOTLOADER, 0x0000);
            }

            DateTime timestamp = DateTime.Now;
            // For up to 2 s the handle is closed and reopened until a device reporting this
            // product string accepts config 1 and the interface claim. Each pass closes the handle
            // first, so a handle that failed to claim is never left open.
            while ((DateTime.Now - timestamp).TotalMilliseconds < 2000)
            {
                closeSmartSensor();
                mUsbDevice = UsbDevice.OpenUsbDevice(MyUsbFinder);
                if (mUsbDevice != null)
                {
                    if (mUsbDevice.Info.ProductString == "GLOGGER")
                    {
                        IUsbDevice wholeUsbDevice = mUsbDevice as IUsbDevice;
                        if (!ReferenceEquals(wholeUsbDevice, null))
                        {
                            // This is a "whole" USB device. Before it can be used, 
                            // the desired configuration and interface must be selected.

                            // Select config #1
                            wholeUsbDevice.SetConfiguration(1);

                            // Claim interface #0.
                            if (wholeUsbDevice.ClaimInterface(bulkInterface))
                            {
                                results = true;
                                break;
                            }
                        }
                    }
                }
            }
            if (results)
            {
                results = false;
                timestamp = DateTime.Now;
                // Success also requires the reopened device to accept a command within a further 2
                // s. This is retried back to back with no sleep in between.
                while ((DateTime.Now - timestamp).TotalMilliseconds < 2000)
                {
                    if (writeCommand(MiriVanDeviceCommands.UsbInitGetSdDir, 0x0000))
                    {
                        results = true;
                        break;
                    }
                }
            }
            return results;
        }

        //////////////////////////////////////////////////////
        // 
        //  Function:  closeSmartSensor()
        // 
        //  Parameters:   none
        // 
        //  Return Value:  none
        // 
        //  Description:  This function is called to shutdown acquistion, and to close 
        //                 down the DAS USB connection up front right away
        //////////////////////////////////////////////////////
        public void closeSmartSensor()
        {
            if (mUsbDevice != null)
            {
                // The handle is cleared only when it was open. A device object that is not open is
                // left assigned, and IsOpen keeps reading it.
                if (mUsbDevice.IsOpen)
                {
                    // If this is a "whole" usb device (libusb-win32, linux libusb-1.0)
                    // it exposes an IUsbDevice interface. If not (WinUSB) the 
                    // 'wholeUsbDevice' variable will be null indicating this is 
                    // an interface of a device; it does not require or support 
                    // configuration and interface selection.
                    IUsbDevice wholeUsbDevice = mUsbDevice as IUsbDevice;
                    if (!ReferenceEquals(wholeUsbDevice, null))
                    {
                        // Release interface #0.
                        wholeUsbDevice.ReleaseInterface(bulkInterface);
                    }

                    // The interface is released before Close because the claim was made on this
                    // same handle.
                    mUsbDevice.Close();
                    mUsbDevice = null;
                }
            }
        }//---------- end of closeSmartSensor()

        //////////////////////////////////////////////////////
        // 
        // Function:  eventReadEndpoint()
        // 
        // Parameters:   readType
        // 
        // Return Value:  none.
        // 
        // Description:  Called at GO (Start Streaming) to acquire the data
        //////////////////////////////////////////////////////
        public void eventReadEndpoint(ReadType readType)
        {
            isStopped = false;
            int bufferSize;
            switch (_Simulate)
            {
                case SimulationMode.SimOFF:
                    // Streaming has no fixed length, so the byte count is set to the all-ones
                    // maximum. This keeps the buffer size from being shrunk by a count left over
                    // from an earlier sniff.
                    if (readType == ReadType.Streamer)
                        NBytesToRx = 0xffffffff;
                    bufferSize = 4096;
                    System.Diagnostics.Debug.WriteLine("datarate "+dataRate);
                    // Buffer size follows the byte rate so that each read completes in roughly a
                    // quarter second or less. For example, 100 Hz with 3 ADCs gives 600 bytes/s,
                    // which selects 512; 3000 bytes/s selects 2048. Event and GPS files, rates
                    // under 512 bytes/s, and sniffs shorter than 4096 bytes all drop to 64, so
                    // small transfers are not held back waiting for a large buffer to fill.
                    if ((dataRate < 512) || snifferFileType == FileTypeEnum.EVT || snifferFileType == FileTypeEnum.GPS || (nBytesToRx < bufferSize))
                        bufferSize = 64;
                    else if (dataRate < 2048)
                        bufferSize = 512;
                    else if (dataRate < 4096)
                        bufferSize = 2048;
                    else
                        bufferSize = 4096;
                    System.Diagnostics.Debug.WriteLine("BufferSize " + bufferSize);

                    // SET THE ENDPOINT READER HERE
                    // including GC priority
                    UsbEndpointReader usbEndpointReader = mUsbDevice.OpenEndpointReader(ReadEndpointID.Ep02, bufferSize);
                    usbEndpointReader.ReadBufferSize = bufferSize;
                    // Low-latency GC mode holds while the pipe is read; the earlier mode is
                    // restored once the reader is detached.
                    System.Runtime.GCLatencyMode latencyMode = System.Runtime.GCSettings.LatencyMode;
                    System.Runtime.GCSettings.LatencyMode = System.Runtime.GCLatencyMode.LowLatency;
                    System.Diagnostics.Debug.Print(DateTime.Now.ToString() + DateTime.Now.Millisecond.ToString() + " eventReadEndpoint");

                    usbEndpointReader.DataReceived += new EventHandler<EndpointDataEventArgs>(EndPointData_Rx);
                    usbEndpointReader.Flush();
                    usbEndpointReader.DataReceivedEnabled = true;

                    // Wait for 3 seconds of no more data flowing before ending pipe
                    timeStampDataRx = DateTime.Now;
                    // The loop ends after 3 s with no new data, because EndPointData_Rx refreshes
                    // timeStampDataRx on every chunk, or when another thread sets IsStopped. An
                    // idle pipe therefore still costs at least 3 s before shutdown.
                    while (((DateTime.Now - timeStampDataRx).TotalMilliseconds < 3000) && !isStopped)
                    {
                        System.Threading.Thread.Sleep(200);
                    } // end of while data still rx'ing, not stopped
                    // Reaching this point with isStopped false means the pipe went quiet on its
                    // own. The device is told to stop, and isStopped records whether that command
                    // was accepted.
                    if (!isStopped)
                    {
                        if (datamode == DataMode.Aquisition)
                        {
                            //stop pipe here
                            isStopped = writeCommand(MiriVanDeviceCommands.USB_STOP_PIPE, 0x0000);
                            System.Threading.Thread.Sleep(1000);
                            _SolriZo.SendToUser(BrimeVan.GardetraTCPReplies.GardetraStartFail);

                        }
                        else
                        {
                            //stop sniffer here
                            if (readType == ReadType.Sniffer)
                            {
                                isStopped = writeCommand(MiriVanDeviceCommands.USB_STOP_DATA_SNIFFER, 0x0000);
                            }
                            else
                            {
                                isStopped = writeCommand(MiriVanDeviceCommands.UsbStopStreamer, 0x0000);
                            }
                            System.Threading.Thread.Sleep(1000);
                        }
                    } // end of if we havn't been stopped...
                    // If we stop because pipe is empty, tell the page (and if we are streaming)
                    // This can occur if :
                    //  - We pull all data
                    //  - We have a connection failure
                    //  - It is in sneaker mode and is getting connected/disconnected 
                    //     (which causes treamStartError)
                    if (datamode == DataMode.Aquisition)
                    {
                        _SolriZo.SendToUser(BrimeVan.GardetraTCPReplies.GardetraStopOK);
                    }
                    else
                    {
                        _SolriZo.SendToUser(BrimeVan.GardetraTCPReplies.GardetraEOF);
                        _SolriZo.streaming = BrimeVan.StreamState.Ending;

                    }
                    System.Threading.Thread.Sleep(1000);
                    // Delivery is disabled and the handler is detached only after the final reply
                    // and a 1 s pause. This lets any late chunks still reach the queue.
                    usbEndpointReader.DataReceivedEnabled = false;
                    usbEndpointReader.DataReceived -= new EventHandler<EndpointDataEventArgs>(EndPointData_Rx);
                    System.Runtime.GCSettings.LatencyMode = latencyMode;

                    break;

                case SimulationMode.SimSINEWave:
                    Byte[] sample;
                    int sampleSize, tempSampleSize;// this is bytes per sample times car
                    int K, L;
                    double W;
                    sample = new Byte[2];
                    sampleSize = 0;
                    tempSampleSize = 0;
                    L = 0;
                    W = 0.0;
                    // W is one cycle per second in radians per sample. At uSampleRate 100, W is
                    // about 0.0628. Channel 0 runs at 1 cycle/s, channel 1 at 2, and channel 2
                    // sums odd multiples of 3 cycles/s with 1/n weights.
                    W = (2.0d * Math.PI) / uSampleRate;
                    // calculate sample size & not nessisarily in order
                    tempSampleSize = 0;
                    for (L = 0; L < 3; L++)
                    {
                        if (_whichADCsEnabled[L] != 0)
                        {
                            tempSampleSize += 2; // we need two bytes for each enable
                        }
                    }
                    // One second of samples is generated per pass. Example: 100 samples/s with all
                    // 3 channels enabled gives 600 bytes. Channels are packed in order 0, 1, 2,
                    // skipping disabled ones, so each slot is tempSampleSize bytes wide.
                    byte[] ramByteData = new byte[uSampleRate * tempSampleSize];
                    while (!isStopped)
                    {

                        for (L = 0; L < uSampleRate; L++)    //uSampleRate is 1 sec samples..
                        {
                            sampleSize = 0;
                            if (_whichADCsEnabled[0] != 0)//start 
                            {
                                sample = BitConverter.GetBytes((Int16)(26214 * Math.Sin((double)L * W)));  // arbitrary amplitude
                                Array.Copy(sample, 0, ramByteData, L * tempSampleSize, 2);
                                sampleSize += 2;
                            }// end 
                            if (_whichADCsEnabled[1] != 0) //aty
                            {
                                sample = BitConverter.GetBytes((Int16)(26214 * Math.Sin((double)L * 2 * W)));
                                Array.Copy(sample, 0, ramByteData, L * tempSampleSize + sampleSize, 2);
                                sampleSize += 2;
                            }// end aty
                            if (_whichADCsEnabled[2] != 0) //atz
                            {
                                // The weighted harmonic sum can exceed 1 in magnitude, and its
                                // product with 26214 is then narrowed into Int16.
                                sample = BitConverter.GetBytes((Int16)(26214
                                    *(Math.Sin((double)L*3.0*W)+Math.Sin(9.0*(double)L*W)/3.0
                                    +Math.Sin(15.0*(double)L*W)/5.0+Math.Sin(21.0*(double)L*W)/7.0
                                    +Math.Sin(27*(double)L*W)/9.0)));
                                Array.Copy(sample, 0, ramByteData, L * tempSampleSize + sampleSize, 2);
                            }// end atz
                        }   // for L  
                        // transfer data to the queue
                        for (K = 0; K < ramByteData.Length; K++)
                        {
                            dataQueue.Enqueue(ramByteData[K]);
                        }       // got full block of bytes
                        // Pushing one second of data and then sleeping 1 s keeps the simulated
                        // rate near real time. isStopped is checked only once per pass.
                        System.Threading.Thread.Sleep(1000);    // throttle one second
                    }   // while !isStopped

                    _SolriZo.SendToUser(BrimeVan.GardetraTCPReplies.GardetraStopOK);

                    break; //end of -SimSINEWave
                case SimulationMode.SimPlus1G:

                    int Z, J;
                    int buffSize = 60000;
                    byte[] ramByteData1 = new byte[buffSize];
                    byte[] tempdata1 = new byte[2];
                    while (!isStopped)
                    {
                        // 10000 sets of three channels at 2 bytes each fill exactly the 60000-byte
                        // buffer, which is enqueued once per second.
                        for (Z = 0; Z < 10000; Z++)
                        {
                            // This constant is the raw count these simulations use for +1 g on
                            // every axis.
                            tempdata1 = BitConverter.GetBytes((Int16)27852); //1 g
                            Array.Copy(tempdata1, 0, ramByteData1, Z * 6, 2);
                            tempdata1 = BitConverter.GetBytes((Int16)27852);
                            Array.Copy(tempdata1, 0, ramByteData1, (Z * 6) + 2, 2);
                            tempdata1 = BitConverter.GetBytes((Int16)27852);
                            Array.Copy(tempdata1, 0, ramByteData1, (Z * 6) + 4, 2);
                        }
                        for (J = 0; J < buffSize; J++)
                        {
                            dataQueue.Enqueue(ramByteData1[J]);
                        }
                        System.Threading.Thread.Sleep(1000);
                    }
                    _SolriZo.SendToUser(BrimeVan.GardetraTCPReplies.GardetraStopOK);

                    break;
                case SimulationMode.SimMinus1G:

                    int T;
                    int buffSize1 = 60000;
                    byte[] ramByteData2 = new byte[buffSize1];
                    byte[] tempdata2 = new byte[2];
                    while (!isStopped)
                    {
                        for (T = 0; T < 10000; T++)
                        {
                            // This constant is the raw count these simulations use for -1 g on
                            // every axis.
                            tempdata2 = BitConverter.GetBytes((Int16)(-27852)); //-1 g
                            Array.Copy(tempdata2, 0, ramByteData2, T * 6, 2);
                            tempdata2 = BitConverter.GetBytes((Int16)(-27852));
                            Array.Copy(tempdata2, 0, ramByteData2, (T * 6) + 2, 2);
                            tempdata2 = BitConverter.GetBytes((Int16)(-27852));
                            Array.Copy(tempdata2, 0, ramByteData2, (T * 6) + 4, 2);
                        }
                        for (K = 0; K < buffSize1; K++)
                        {
                            dataQueue.Enqueue(ramByteData2[K]);
                        }
                        System.Threading.Thread.Sleep(1000);
                    }
                    _SolriZo.SendToUser(BrimeVan.GardetraTCPReplies.GardetraStopOK);

                    break;
            }//switch simulation
        } // end of eventReadEndpoint


        //////////////////////////////////////////////////////
        // 
		// EndPointData_Rx
		// 
		// Parameters:   sender, e
		// 
		// Return Value: none
		// 
		// Description:
        //    We get data here in chunks and place them in a queue as they arrive
        //////////////////////////////////////////////////////
        private void EndPointData_Rx(object sender, EndpointDataEventArgs e)
        {
            // Only the first e.Count bytes of the buffer are valid for this chunk. Enqueueing them
            // one at a time keeps the device's byte order for readers on other threads.
            for (int i = 0; i < e.Count; i++)
            {
                dataQueue.Enqueue(e.Buffer[i]);
            }
            // Refreshing the timestamp is what keeps eventReadEndpoint's 3 s idle wait from
            // expiring while data is still arriving.
            timeStampDataRx = DateTime.Now;
        } // end of EndpointData_Rx

        //////////////////////////////////////////////////////
        // 
        //  lessthan7f
        // 
        //  Parameters: byte
        // 
        //  Return Value: Boolean
        // 
        //  Description:  returns true/false if byte is/is not less than 0x80
        //////////////////////////////////////////////////////
        private Boolean lessthan7f(byte b)
        {
            return b < 0x80;
        }
        /// <summary>
        /// This function is used in host communication (for reading a section of the data pipe ((for configuration, and the like))
        /// </summary>
        /// <param name="dataSize">How much to read from the data pipe</param>
        /// <param name="dataPosition">not used</param>
        /// <param name="dataArray">Where to put it</param>
        /// <returns>How many bytes we got</returns>
        public int ReadBinFile(int dataSize, int dataPosition, ref byte[] dataArray)
        {
            int readSize, i;
            // A single 250 ms wait gives a short pause in the data a chance to refill the queue
            // before 0 is returned.
            if (dataQueue.Count == 0)
            {
                System.Threading.Thread.Sleep(250);
            }
            if (dataQueue.Count >= 1)
            {
                // Up to dataSize bytes are taken, limited to what is queued now. dataArray must
                // hold at least that many bytes.
                if (dataSize >= dataQueue.Count)
                    readSize = dataQueue.Count;
                else
                    readSize = dataSize;
                System.Diagnostics.Debug.WriteLine("datasize " + readSize + " dataArraysize " + dataArray.Length + "queue " + dataQueue.Count);
                for (i = 0; i < readSize; i++)
                {
                    dataQueue.TryDequeue(out dataArray[i]);
                }
                System.Diagnostics.Debug.WriteLine("return " + readSize);
                return readSize;
            }
            else
            {
                System.Diagnostics.Debug.WriteLine(" return 0");
                return 0; //can't read from an empty 
            }
        }
        /// <summary>
        /// Reads like ReadBinFile but without the wait. When the whole queue is taken, it is cut
        /// down to a multiple of 6 so a 3-channel sample set is never split; for example, 20 queued
        /// bytes with dataSize 30 returns 18. If dataSize is smaller than the queue, it is used as
        /// given.
        /// </summary>
        public int ReadBinFile6(int dataSize, int dataPosition, ref byte[] dataArray)
        {
            int readSize, i;
            if (dataQueue.Count >= 1)
            {
                if (dataSize >= dataQueue.Count)
                    readSize = dataQueue.Count - (dataQueue.Count % 6);
                else
                    readSize = dataSize;
                System.Diagnostics.Debug.WriteLine("datasize " + readSize + " dataArraysize " + dataArray.Length + "queue " + dataQueue.Count);
                for (i = 0; i < readSize; i++)
                {
                    dataQueue.TryDequeue(out dataArray[i]);
                }
                System.Diagnostics.Debug.WriteLine("return " + readSize);
                return readSize;
            }
            else
            {
                System.Diagnostics.Debug.WriteLine(" return 0");
                return 0; //can't read from an empty 
            }
        }

        /// <summary>
        /// It is possible for the data pipe to come and go as we watch the file.
        /// It isn't opened until just before we pull data.
        /// </summary>
        /// <param name="dataArray">to put the 512 types a header</param>
        /// <returns>zero if we can't get 512, else 512</returns>
        public int ReadBinFileHeader(ref byte[] dataArray)
        {
            int i;
            System.Diagnostics.Debug.WriteLine("dq " + dataQueue.Count);
            DateTime ts = DateTime.Now;
            // Waits up to 5 s for a full 512-byte header. Bytes are taken only once all 512 are
            // present, so a partial header stays queued and 0 is returned.
            while (dataQueue.Count < 512 && (DateTime.Now - ts).TotalMilliseconds < 5000)
            {
                System.Threading.Thread.Sleep(100);
            }
            System.Diagnostics.Debug.WriteLine("dq2 " + dataQueue.Count);
            if (dataQueue.Count >= 512)
            {
                for (i = 0; i < 512; i++)
                {
                    dataQueue.TryDequeue(out dataArray[i]);
                }
                return 512;
            }
            else
                return 0;

        }


        //////////////////////////////////////////////////////
        // 
        //  CreatBinFile()
        // 
        //  Parameters:  sampleRate
        // 
        //  Return Value:  true
        // 
        //  Description: initializes our in memory date queue
        //////////////////////////////////////////////////////
        public Boolean CreatBinFile(short sampleRate)
        {
            // uSampleRate is static and sets the length of one second of simulated sine data.
            uSampleRate = sampleRate;

            System.Diagnostics.Debug.WriteLine("Open");
            // Replacing the queue drops any bytes still waiting from an earlier run.
            dataQueue = new System.Collections.Concurrent.ConcurrentQueue<byte>();

            _headerlength = 512;
            return true;
        } // end of CreatBinFile()

        //////////////////////////////////////////////////////
        // 
		// writeCommand()
		// 
		// Parameters:  bRequest, setupValue
		// 
		// Return Value: true if the control transfer succeeded
		// 
		// Description:  Writes a command without data to the smart sensor
        //////////////////////////////////////////////////////
        public Boolean writeCommand(MiriVanDeviceCommands bRequest, short setupValue)
        {
            Boolean results = false;
            // In simulation every command reports success without touching USB.
            if (_Simulate != SimulationMode.SimOFF)
                return true;
            UsbCtrlFlags requestType;

            requestType = UsbCtrlFlags.RequestType_Vendor | UsbCtrlFlags.Direction_Out | UsbCtrlFlags.Recipient_Endpoint;
            // Only the low byte of the command enum reaches bRequest. setupValue is sent as
            // wValue, and the second short as wIndex.
            short bReq = (byte)bRequest;	                  // this defines what is expected from device (the command)
            short wValue_LSB = (setupValue);// 0 if nothing
            short wValue_MSB = 0;
            short wLength = 0;  //any parameteres received or to be sent back define this
            UsbSetupPacket usbSetupPacket = new UsbSetupPacket((byte)requestType, (byte)bReq, wValue_LSB, wValue_MSB, wLength);

            int bytesTransfer = 0;
            byte[] xferBuffer = new byte[bytesTransfer];


            int bytesTransferred = 0;
            if (mUsbDevice == null)
            {
                results = false;
            }
            else
            {
                if (mUsbDevice.ControlTransfer(ref usbSetupPacket, xferBuffer, bytesTransfer, out bytesTransferred))
                {
                    results = true;
                    // A successful transfer resets KeepaliveFailCount; failures are left for
                    // callers to count.
                    KeepaliveFailCount = 0;
                }
            }
            return results;
        } // end of writeCommand


		//////////////////////////////////////////////////////
		// 
		// writeStartAcq()
		// 
		// Parameters:  usbCommand, acqParmarray
		// 
		// Return Value:  true if all bytes were sent
		// 
		// Description:  
		//////////////////////////////////////////////////////
		public bool writeStartAcq(  MiriVanDeviceCommands usbCommand, 
											ref byte[] acqParmarray)
		{
			bool results = false;
			if (_Simulate != SimulationMode.SimOFF)
				return true;
            UsbCtrlFlags requestType;
			requestType = UsbCtrlFlags.RequestType_Vendor | UsbCtrlFlags.Direction_Out | UsbCtrlFlags.Recipient_Endpoint;
			short bReq = (short)usbCommand;
			short wValue_LSB = 0; //port is always zero apparently
			short wValue_MSB = 0;
			short wLength = (short)acqParmarray.Length;
			UsbSetupPacket usbSetupPacket = new UsbSetupPacket((byte)requestType, (byte)bReq, wValue_MSB, wValue_LSB, wLength); 

			int transferLength = wLength; 
			byte[] xferBuffer = new byte[transferLength];

            int bytesTransferred = 0;            
			if (mUsbDevice.ControlTransfer(ref usbSetupPacket, acqParmarray, transferLength, out bytesTransferred))
			{
				results = true;

			}
			// A short write is treated as failure even when the control transfer itself reported
			// success.
			if(bytesTransferred < wLength)
			{
				results = false;
			}
			return results;
              
		}// end of writeStartAcq


        //////////////////////////////////////////////////////
        // 
        //  getVersion()
        // 
        //  Parameters:    ref byte[] dataBuff  -- where to put the string
        // 
        //  Return Value:  Boolean result
        // 
        //  Description:  wrapper for control transfer used for reading the version
        //////////////////////////////////////////////////////
        public Boolean getVersion(ref byte[] dataBuff)
        {
            Boolean results = false;
            UsbCtrlFlags requestType;
            int x = 0;
            if (_Simulate != SimulationMode.SimOFF)
            {
                // Just build a string
                x = 0;
                // The simulated version string fills 8 bytes, so dataBuff must hold at least 8.
                dataBuff[x++] = (byte)'1';
                dataBuff[x++] = (byte)'.';
                dataBuff[x++] = (byte)'1';
                dataBuff[x++] = (byte)'.';
                dataBuff[x++] = (byte)'S';
                dataBuff[x++] = (byte)'I';
                dataBuff[x++] = (byte)'M';
                dataBuff[x++] = (byte)' ';
                return true;
            }
            // The reply is read into dataBuff, and its length sets wLength. The number of bytes
            // actually returned is not passed back.
            requestType = UsbCtrlFlags.RequestType_Vendor | UsbCtrlFlags.Direction_In | UsbCtrlFlags.Recipient_Endpoint;
            short bReq = (short)MiriVanDeviceCommands.UsbGetVersion;	// 0x74
            short wValue_LSB = 0;
            short wValue_MSB = 0;
            short wLength = (short)dataBuff.Length;
            UsbSetupPacket usbSetupPacket = new UsbSetupPacket((byte)requestType, (byte)bReq, wValue_MSB, wValue_LSB, wLength);

            int transferLength = wLength;

            int bytesTransferred = 0;
            if (mUsbDevice.ControlTransfer(ref usbSetupPacket, dataBuff, transferLength,
                          out bytesTransferred) == true) // transfer rx'd
            {
                results = true;
                KeepaliveFailCount = 0;
            }
            return results;

        } // end of getVersion


        //////////////////////////////////////////////////////
        // 
        // getSdStatus
        // 
        // Parameters:  ref MiriVanStatus sdStatus
        // 
        // Return Value:   bool true/false
        // 
        // Description:  reads the device status block
        //////////////////////////////////////////////////////
        public Boolean getSdStatus(ref MiriVanStatus sdStatus)
        {
            Boolean results = false;
            UsbCtrlFlags requestType;

            if (_Simulate != SimulationMode.SimOFF)
            {
                sdStatus.superStatus = SupervisorStateEnum.HAPPY;
                sdStatus.adcs = 0x07;
                sdStatus.numberPipes = 2;
                sdStatus.kbFree = 1000000;
                sdStatus.pipeStatus[0] = PipelineStateEnum.PIPE_STOPPED;
                sdStatus.pipeStatus[1] = PipelineStateEnum.PIPE_RUNNING;
                sdStatus.samplingHz = 10000;
                return true;
            }
            requestType = UsbCtrlFlags.RequestType_Vendor | UsbCtrlFlags.Direction_In | UsbCtrlFlags.Recipient_Endpoint;
            short bReq = (short)MiriVanDeviceCommands.USB_GET_STATUS;	// 0x73
            short wValue_LSB = 0;
            short wValue_MSB = 0;
            // Reads a 48-byte status block. Its layout is: bytes 0-1 sampling Hz (LE), byte 2 ADC
            // mask, byte 3 supervisor state, bytes 4-7 KB free (LE), bytes 8-9 external battery mV
            // (LE), byte 10 pipe count, and pipe states from byte 11 on.
            short wLength = 0x30;
            UsbSetupPacket usbSetupPacket = new UsbSetupPacket((byte)requestType, (byte)bReq, wValue_MSB, wValue_LSB, wLength);

            int transferLength = wLength;
            byte[] dataBuff = new byte[transferLength];

            int bytesTransferred = 0;
            int buffIndex;
            if (mUsbDevice.ControlTransfer(ref usbSetupPacket, dataBuff, transferLength,
                          out bytesTransferred) == true) // transfer rx'd
            {
                results = true;
                buffIndex = 0;
                // Example: bytes 0xE8 0x03 give 1000 Hz. A value of zero or less marks the block
                // invalid, but the rest is still parsed.
                sdStatus.samplingHz = (short)((dataBuff[buffIndex + 1] << 8) | dataBuff[buffIndex]);
                if (sdStatus.samplingHz <= 0)
                {
                    results = false;
                }

                buffIndex = 2;
                sdStatus.adcs = dataBuff[buffIndex];

                buffIndex = 3;
                sdStatus.superStatus = (SupervisorStateEnum)dataBuff[buffIndex];

                buffIndex = 4;
                // Example: bytes 10 27 00 00 (hex) give 10000 KB free.
                sdStatus.kbFree = (UInt32)(dataBuff[buffIndex] + (dataBuff[buffIndex + 1] * 256)
                                  + (dataBuff[buffIndex + 2] * 65536)
                                  + (dataBuff[buffIndex + 3] * 65536 * 256));

                buffIndex = 8;
                sdStatus.mvExtBat = (short)((dataBuff[buffIndex + 1] << 8) | dataBuff[buffIndex]);

                buffIndex = 10;
                sdStatus.numberPipes = dataBuff[buffIndex];
                // More than 6 pipes is treated as a corrupt block, and the pipe states are then
                // not read.
                if (sdStatus.numberPipes > 6)
                {
                    results = false;
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine("Numpipes " + sdStatus.numberPipes);
                    for (int i = 0; i < sdStatus.numberPipes; i++)
                    {
                        buffIndex = 0x0b + i;
                        System.Diagnostics.Debug.WriteLine("buffIndex " + buffIndex + " " + i );
                        sdStatus.pipeStatus[i] = (PipelineStateEnum)dataBuff[buffIndex];
                    }
                    // setup the boolean results for this response
                    byte[] whichADCsEnabled = new byte[3];
                    for (byte i = 0; i < 3; i++)
                    {
                        // Bit i of the ADC mask enables ADC i; for example, 0x05 enables ADCs 0
                        // and 2.
                        if ((sdStatus.adcs & (1 << i)) == (1 << i))
                            whichADCsEnabled[i] = 1;
                    }
                }
            }
            if (!results)
                System.Diagnostics.Debug.WriteLine("oops");
            return results;


        } // end of getSdStatus



        //////////////////////////////////////////////////////
        // 
        // getSdStatus
        // 
        // Parameters:    ref MiriVanReflashStatus sdStatus
        // 
        // Return Value:   bool true/false
        // 
        // Description:  gets reflash status from usb data pipe instead of writing command to the status pipe
        //////////////////////////////////////////////////////
        public Boolean getSdStatus(ref MiriVanReflashStatus sdStatus)
        {
            Boolean results = false;
            UsbCtrlFlags requestType;
            if (_Simulate != SimulationMode.SimOFF)
            {
                sdStatus.reflashState = ReflashStateEnum.DONE_REFLASHING;
                sdStatus.nBytesRxdTotal = 12345;
                return true;
            }
            requestType = UsbCtrlFlags.RequestType_Vendor | UsbCtrlFlags.Direction_In | UsbCtrlFlags.Recipient_Endpoint;
            short bReq = (short)MiriVanDeviceCommands.GetSdReflashStatus;	// 0x93
            short wValue_LSB = 0;
            short wValue_MSB = 0;
            // Asks for 200 bytes: byte 0 is the state, bytes 1-4 are the total received (LE), and
            // from byte 5 comes a zero-terminated message of up to 150 characters.
            short wLength = 200;// this is the amount of data we try to read back from the HB
            UsbSetupPacket usbSetupPacket = new UsbSetupPacket((byte)requestType, (byte)bReq, wValue_MSB, wValue_LSB, wLength);

            int transferLength = wLength;
            byte[] dataBuff = new byte[transferLength];

            int bytesTransferred = 0;
            int buffIndex;
            if (mUsbDevice.ControlTransfer(ref usbSetupPacket, dataBuff, transferLength,
                          out bytesTransferred) == true) // transfer rx'd
            {
                results = true;

            }
            // The fields are parsed even when the transfer failed. In that case they come from the
            // zero-filled buffer.
            buffIndex = 0;
            sdStatus.reflashState = (ReflashStateEnum)dataBuff[buffIndex];
            // Only state values 0-4 are accepted as valid.
            if ((int)sdStatus.reflashState < 0 || (int)sdStatus.reflashState >= 5)
            {
                results = false;
            }

            buffIndex = 1;
            sdStatus.nBytesRxdTotal = (UInt32)(((dataBuff[buffIndex + 3] & 0xff) << 24)
                                        | ((dataBuff[buffIndex + 2] & 0xff) << 16)
                                        | ((dataBuff[buffIndex + 1] & 0xff) << 8)
                                        | (dataBuff[buffIndex] & 0xff));

            // Return the message of up to 150 characters, ended by a zero
            sdStatus.lastMsg = "";  
            buffIndex = 5;
            for (int i = 0; i < 150; i++)
            {
                if (dataBuff[buffIndex] == 0)
                    break;
                sdStatus.lastMsg += Convert.ToChar(dataBuff[buffIndex++]);
            }

            return results;
        } // end of getSdStatus




        //////////////////////////////////////////////////////
        // 
        // sendNextFlashChunk
		// 
		// Parameters:  dataBuff, chunkSize
		// 
		// Return Value:  true if the whole chunk was sent
		// 
		// Description:  
        //////////////////////////////////////////////////////
        public Boolean sendNextFlashChunk(ref byte[] dataBuff, short chunkSize)
        {
            Boolean results = false;
            if (_Simulate != SimulationMode.SimOFF)
                return true;
            UsbCtrlFlags requestType;

            requestType = UsbCtrlFlags.RequestType_Vendor | UsbCtrlFlags.Direction_Out | UsbCtrlFlags.Recipient_Endpoint;

            short bReq = (short)MiriVanDeviceCommands.NextChunkUserApp;
            short wValue_LSB = 0; //port is always zero apparently
            short wValue_MSB = 0;
            short wLength = (short)chunkSize;
            UsbSetupPacket usbSetupPacket = new UsbSetupPacket((byte)requestType, (byte)bReq, wValue_MSB, wValue_LSB, wLength);
            int transferLength = wLength;
            int bytesTransferred = 0;

            if (mUsbDevice.ControlTransfer(ref usbSetupPacket, dataBuff, transferLength,
              out bytesTransferred) == true) // transfer rx'd
            {
                results = true;

            }
            // A chunk counts as sent only if all chunkSize bytes went out. dataBuff must hold at
            // least chunkSize bytes.
            if (bytesTransferred < wLength)
            {
                results = false;
            }
            return results;

        } // end of sendNextFlashChunk


        //////////////////////////////////////////////////////
        // 
        //  getRtc
        // 
        //  Parameters:   ref MiriVanRtc deviceTime
        // 
        //  Return Value:  bool  true/false
        // 
        //  Description:  converts the byte array into year,month,day etc.
        //////////////////////////////////////////////////////
        public bool getRtc(ref MiriVanRtc deviceTime)
        {
            Boolean results = false;
            // In simulation the device clock is the computer's.
            if (_Simulate != SimulationMode.SimOFF)
            {
                DateTime now = DateTime.Now;
                deviceTime.year = (Int16)now.Year;
                deviceTime.month = (byte)now.Month;
                deviceTime.mday = (byte)now.Day;
                deviceTime.wday = (byte)now.DayOfWeek;
                deviceTime.hour = (byte)now.Hour;
                deviceTime.min = (byte)now.Minute;
                deviceTime.sec = (byte)now.Second;
                return true;
            }
            UsbCtrlFlags requestType;

            requestType = UsbCtrlFlags.RequestType_Vendor | UsbCtrlFlags.Direction_In | UsbCtrlFlags.Recipient_Endpoint;
            short bReq = (short)MiriVanDeviceCommands.USB_GET_RTC;	// 0x79
            short wValue_LSB = 0;
            short wValue_MSB = 0;
            // Reads 8 bytes: year (LE), month, day of month, weekday, hour, minute and second. A
            // short read returns false and leaves deviceTime untouched.
            short wLength = 8;
            UsbSetupPacket usbSetupPacket = new UsbSetupPacket((byte)requestType, (byte)bReq, wValue_MSB, wValue_LSB, wLength);

            int transferLength = wLength;
            byte[] dataBuff = new byte[transferLength];


            int bytesTransferred = 0;
            int buffIndex;
            if (mUsbDevice.ControlTransfer(ref usbSetupPacket, dataBuff, transferLength,
                          out bytesTransferred) == true) // transfer rx'd
            {
                results = true;

            }
            if (bytesTransferred < wLength)
            {
                results = false;
                return results;
            }
            buffIndex = 0;
            deviceTime.year = (Int16)((dataBuff[buffIndex + 1] << 8) | dataBuff[buffIndex]);

            buffIndex = 2;
            deviceTime.month = (byte)dataBuff[buffIndex];

            buffIndex = 3;
            deviceTime.mday = (byte)dataBuff[buffIndex];

            buffIndex = 4;
            deviceTime.wday = (byte)dataBuff[buffIndex];

            buffIndex = 5;
            deviceTime.hour = (byte)dataBuff[buffIndex];

            buffIndex = 6;
            deviceTime.min = (byte)dataBuff[buffIndex];

            buffIndex = 7;
            deviceTime.sec = (byte)dataBuff[buffIndex];

            return results;
        } // end of getRtc


        //////////////////////////////////////////////////////
        // 
		// setRtc
		// 
		// Parameters:   ref MiriVanRtc deviceTime
		// 
		// Return Value: bool true/false
		// 
		// Description: Takes year, month, day,etc. input and converts them into a byte 
        //      array to shoot up to the USB.
        //////////////////////////////////////////////////////
       public bool setRtc(ref MiriVanRtc deviceTime)
        {
            Boolean results = false;
            if (_Simulate != SimulationMode.SimOFF)
                return true;
            UsbCtrlFlags requestType;

            requestType = UsbCtrlFlags.RequestType_Vendor | UsbCtrlFlags.Direction_Out | UsbCtrlFlags.Recipient_Endpoint;
            short bReq = (short)MiriVanDeviceCommands.USB_SET_RTC;	// 0x80
            short wValue_LSB = 0;	  // this is a buffer pipe index.  always 0 AFAIK
            short wValue_MSB = 0;
            short wLength = 8;
            UsbSetupPacket usbSetupPacket = new UsbSetupPacket((byte)requestType, (byte)bReq, wValue_MSB, wValue_LSB, wLength);

            int transferLength = wLength;
            byte[] dataBuff = new byte[transferLength];

            // prepare the byte array with current data before xferring
            dataBuff[0] = (byte)((deviceTime.year & 0xFF));         // year is little endian
            dataBuff[1] = (byte)((deviceTime.year & 0xFF00)>>8);
            dataBuff[2] = (byte)(deviceTime.month);
            dataBuff[3] = (byte)(deviceTime.mday);
            dataBuff[4] = (byte)(deviceTime.wday);
            dataBuff[5] = (byte)(deviceTime.hour);
            dataBuff[6] = (byte)(deviceTime.min);
            dataBuff[7] = (byte)(deviceTime.sec);

            int bytesTransferred = 0;

            if (mUsbDevice.ControlTransfer(ref usbSetupPacket, dataBuff, transferLength, out bytesTransferred) == true) // transfer rx'd
            {
                results = true;

            }
            if (bytesTransferred < wLength)
            {
                results = false;
            }
            return results;


        } // end of setRtc


        //////////////////////////////////////////////////////
        // 
        //  getSdLog
        // 
        //  Parameters:   logRequest, ref string logString
        // 
        //  Return Value:  true if the log was read
        // 
        //  Description:  Calls a control transfer into the device to retrieve 
        //          the designated log
        //////////////////////////////////////////////////////
        public Boolean getSdLog(MiriVanDeviceCommands logRequest, ref string logString)
        {
            Boolean results = false;
            if (_Simulate != SimulationMode.SimOFF)
            {
                logString = "Phony "+ logRequest.ToString() + " Data.";
                return true;
            }
            UsbCtrlFlags requestType;

            requestType = UsbCtrlFlags.RequestType_Vendor | UsbCtrlFlags.Direction_In | UsbCtrlFlags.Recipient_Endpoint;
            short bReq = (short)(logRequest);
            short wValue_LSB = 0;
            short wValue_MSB = 0;
            // Reads up to 0xFA0 (4000) bytes. The log text ends at the first zero byte or at the
            // end of the buffer.
            short wLength = 0xFA0;
            UsbSetupPacket usbSetupPacket = new UsbSetupPacket((byte)requestType, (byte)bReq, wValue_MSB, wValue_LSB, wLength);

            int transferLength = wLength;
            byte[] xferBuffer = new byte[transferLength];

            int buffIndex;
            int bytesTransfer;
            if (mUsbDevice.ControlTransfer(ref usbSetupPacket, xferBuffer, transferLength,
                          out bytesTransfer) == true) // transfer rx'd
            {
                results = true;
                logString = "";
                for (buffIndex = 0; buffIndex < transferLength; buffIndex++)
                {
                    if (xferBuffer[buffIndex] == 0) break;
                    logString += (char)xferBuffer[buffIndex];
                }
                Console.WriteLine();
                Console.Write(logString);
            }
            return results;
        } // end of getSdLog


        //////////////////////////////////////////////////////
        // 
        //  readFlash
        // 
        //  Parameters:   bRequest, setupValue, ref byte[] dBuff
        // 
        //  Return Value:  true if the flash block was read
        // 
        //  Description:  
        //////////////////////////////////////////////////////
        public Boolean readFlash(short bRequest,	 // & 0xff
            short setupValue, ref byte[] dBuff)
        {
            Boolean results = false;
            // Simulation has no flash to read, so dBuff is left as it was.
            if (_Simulate != SimulationMode.SimOFF)
                return false;
            UsbCtrlFlags requestType;
            requestType = UsbCtrlFlags.RequestType_Vendor | 
                    UsbCtrlFlags.Direction_In | UsbCtrlFlags.Recipient_Endpoint;
            short wValue_MSB = 0;
            // Flash is moved in 512-byte blocks. setupValue goes out as wValue, which selects the
            // block.
            short wValue_LSB = 512;
            short bReq = (short)bRequest;	            
            short wLength = (short)wValue_LSB;    
            UsbSetupPacket usbSetupPacket = new UsbSetupPacket((byte)requestType, (byte)bReq, setupValue, wValue_MSB, wLength);
            int transferLength = wLength;
            byte[] xferBuffer = new byte[transferLength];

            int bytesTransfer = 0;
            // Up to 3 attempts are made, 200 ms apart. On failure dBuff is left as it was.
            int retries = 3; // number of retries before giving up
            do
            {
                if (mUsbDevice.ControlTransfer(ref usbSetupPacket, xferBuffer, transferLength,
                              out bytesTransfer) == true) // transfer rx'd
                {
                    byte[] tempdata = new byte[wValue_LSB];
                    // The first 3 bytes of the reply are skipped; the remaining 509 bytes are
                    // placed at the start of a new 512-byte dBuff, and its last 3 bytes are zero.
                    Array.Copy(xferBuffer, 3, tempdata, 0, wValue_LSB - 3);
                    dBuff = new byte[wValue_LSB];
                    Array.Copy(tempdata, dBuff, wValue_LSB);
                    results = true;
                }
                else
                {
                    System.Threading.Thread.Sleep(200);
                    System.Diagnostics.Debug.WriteLine("Retry "+ retries);
                }
            } while (!results && (--retries > 0));
            return results;
        } // end of readFlash


        //////////////////////////////////////////////////////
        // 
        //  writeFlash
        // 
        //  Parameters:   usbReqParam, setupValue, dataBuff
        // 
        //  Return Value:  true if all bytes were sent
        // 
        //  Description:  
        //////////////////////////////////////////////////////
       public Boolean writeFlash(short usbReqParam,//  & 0xff
                                   short setupValue, byte[] dataBuff)
        {
            Boolean results = false;
            if (_Simulate != SimulationMode.SimOFF)
                return true;
            UsbCtrlFlags requestType;

            requestType = UsbCtrlFlags.RequestType_Vendor | 
                            UsbCtrlFlags.Direction_Out | UsbCtrlFlags.Recipient_Endpoint;
            
            short bReq = (usbReqParam);			  
            short wValue_LSB = 0; //port is always zero apparently
            short wValue_MSB = 0;
            // Every write sends a full 512-byte block; setupValue is the wValue.
            short wLength = (short)512;
            UsbSetupPacket usbSetupPacket = new UsbSetupPacket((byte)requestType, (byte)bReq, setupValue, wValue_LSB, wLength); 
            int transferLength = wLength; 
            byte[] xferBuffer = new byte[wLength];

            if(bReq == (byte)MiriVanDeviceCommands.USB_WRITE_FLASH)
            {
                if(dataBuff.Length != 0)        // silly check
                {
                    xferBuffer = new byte[wLength];//512
                    byte[] sdiaStr = new byte[3];
                    sdiaStr = Encoding.ASCII.GetBytes("GARDETRA");  // "GARDETRA" goes in the first three bytes of xferBuffer
                    Array.Copy(sdiaStr, 0, xferBuffer, 0, 3);
                    // Copy dataBuff (the data to send to bootloader) into xferBuff (the USB data going to the device
                    Array.Copy(dataBuff, 0, xferBuffer, 3, dataBuff.Length - 3);
                }
            }
            else if( bReq == (byte)MiriVanDeviceCommands.UsbWriteAutopilot)
            {
                if (dataBuff.Length != 0)        // silly check
                {
                    xferBuffer = new byte[wLength];//512
                    // After the 3-byte prefix the rest of the block is filled with 0xFF; any
                    // dataBuff is then copied in from byte 3 onward. dataBuff may be at most 509
                    // bytes.
                    for (int i = 3; i < wLength; i++)             // fill the header with peculiar old values
                        xferBuffer[i] = 0xFF;
                    byte[] sdiaStr = new byte[3];
                    sdiaStr = Encoding.ASCII.GetBytes("GARDETRA");  // "GARDETRA" goes in the first three bytes of xferBuffer
                    Array.Copy(sdiaStr, 0, xferBuffer, 0, 3);
                    // Copy dataBuff (the data to send to bootloader) into xferBuff (the USB data going to the device
                    Array.Copy(dataBuff, 0, xferBuffer, 3, dataBuff.Length);
                }
                else
                {
                    xferBuffer = new byte[wLength];//512
                    for(int i = 3; i < wLength; i++)             // fill the header with peculiar values
                        xferBuffer[i] = 0xFF;
                    byte[] sdiaStr = new byte[3];
                    sdiaStr = Encoding.ASCII.GetBytes("GARDETRA");  // "GARDETRA" goes in the first three bytes of xferBuffer
                    Array.Copy(sdiaStr, 0, xferBuffer, 0, 3);
                }
            }
            else if (bReq == (byte)MiriVanDeviceCommands.UsbWriteManufFlash)
            {
                if (dataBuff != null)
                {
                    xferBuffer = new byte[wLength];//512
                    byte[] sdiaStr = new byte[3];
                    sdiaStr = Encoding.ASCII.GetBytes("GARDETRA");  // "GARDETRA" goes in the first three bytes of xferBuffer
                    Array.Copy(sdiaStr, 0, xferBuffer, 0, 3);
                    // Copy dataBuff (the data to send to bootloader) into xferBuff (the USB data going to the device
                    Array.Copy(dataBuff, 0, xferBuffer, 3, dataBuff.Length - 3);
                }
            }

            int bytesTransferred = 0;
            System.Diagnostics.Debug.WriteLine("bRequest "+ bReq);
            if(mUsbDevice.ControlTransfer(ref usbSetupPacket, xferBuffer, transferLength,
                  out bytesTransferred) == true) // transfer rx'd
            {
                results = true;

            }
            // A short write is treated as failure even when the transfer call succeeded.
            if(bytesTransferred < wLength)
            {
                results = false;
            }
            return results;


        } // end of writeFlash


        //////////////////////////////////////////////////////
        // 
        // writeStartSniffer
        // 
        // Parameters:  Filename, dataOffset, nBytesToRxParam
        // 
        // Return Value:  true if all bytes were sent
        // 
        // Description:  
        //////////////////////////////////////////////////////
        public bool writeStartSniffer(string HeaderName)
        {
            // An offset and count of 0 are sent as given; how the device treats them is up to the
            // device.
            return writeStartSniffer(HeaderName, 0,0);
        }
        public bool writeStartSniffer()
        {
            // The all-ones count of 0xFFFFFFFF asks for the whole file from offset 0.
            return writeStartSniffer("latest.bin", 0,0xffffffff);
        }

        /// <summary>
        /// Sends a 21-byte payload: bytes 0-3 are dataOffset (little-endian), then the lower-cased
        /// file name, zero padding up to byte 16, and bytes 17-20 are nBytesToRxParam
        /// (little-endian). The name must be at most 13 characters and ASCII; a longer name makes
        /// the copy throw.
        /// </summary>
        public bool writeStartSniffer(string Filename, UInt32 dataOffset, UInt32 nBytesToRxParam)
        {
            bool results = false;
            if (_Simulate != SimulationMode.SimOFF)
            {
                return true;
            }
            UsbCtrlFlags requestType;

            requestType = UsbCtrlFlags.RequestType_Vendor | UsbCtrlFlags.Direction_Out | UsbCtrlFlags.Recipient_Endpoint;
            short bReq = (Byte)MiriVanDeviceCommands.USB_START_DATA_SNIFFER;
            short wValue_LSB = 0; //port is always zero apparently
            short wValue_MSB = 0;
            short wLength = 12 + 9;
            // Setting FileNameToSniff also picks the file type, which eventReadEndpoint uses to
            // choose its buffer size.
            FileNameToSniff = Filename;


            UsbSetupPacket usbSetupPacket = new UsbSetupPacket((byte)requestType, (byte)bReq, wValue_MSB, wValue_LSB, wLength); 

            int transferLength = wLength; 
            byte[] xferBuffer = new byte[transferLength];

            int bytesTransferred = 0;
            int ctr = 0;


            xferBuffer[ctr++] = (byte)((dataOffset & 0x000000ff) >> 0);
            xferBuffer[ctr++] = (byte)((dataOffset & 0x0000ff00) >> 8);
            xferBuffer[ctr++] = (byte)((dataOffset & 0x00ff0000) >> 16);
            xferBuffer[ctr++] = (byte)((dataOffset & 0xff000000) >> 24);
            Array.Copy(Encoding.ASCII.GetBytes(Filename.ToLower()), 0, xferBuffer, ctr, Filename.Length);

            ctr += Filename.Length;

            // The zero fill stops 4 bytes before the end to leave room for the byte count.
            // Example: the name "latest.bin" fills bytes 4-13, and bytes 14-16 are zeroed.
            while (ctr < (transferLength - 4))
            {
                xferBuffer[ctr++] = 0;// null out rest of filename, was spaces before 
            }
            // This is stored so that eventReadEndpoint can choose a 64-byte buffer for sniffs
            // shorter than 4096 bytes.
            NBytesToRx = nBytesToRxParam;
            xferBuffer[ctr++] = (byte)((nBytesToRxParam & 0x000000ff) >> 0);// it's just a source register request count 
            xferBuffer[ctr++] = (byte)((nBytesToRxParam & 0x0000ff00) >> 8);
            xferBuffer[ctr++] = (byte)((nBytesToRxParam & 0x00ff0000) >> 16);
            xferBuffer[ctr++] = (byte)((nBytesToRxParam & 0xff000000) >> 24);

            if (mUsbDevice.ControlTransfer(ref usbSetupPacket, xferBuffer, transferLength,
                      out bytesTransferred) == true) // transfer rx'd
            {
                results = true;
            }
            if (bytesTransferred < wLength)
            {
                results = false;
            }
            return results;

        } // end of writeStartSniffer



        //////////////////////////////////////////////////////
        // 
        //  listDir
        //  Parameters:   myPath, listAll, myDirList
        //          a path name to list from (myPath)
        //          and a reference to where to stick the file and directory
        //              names when they come down the pike.
        //  Return Value:     returns results to if the USB device connected.
        // 
        //  Description:  uses the device which has been presumably connected with openSmartSensor()
        //         initializes the list directory
        //         issues several getList() commands(which are essentially a poll)
        //  poll until we dont get any more of the "..." that mean 
        //                 there are more list chunks
        //////////////////////////////////////////////////////
        public bool listDir(string myPath, ref List<string> listAll, ref string myDirList)
        {
            bool results = false;
            string innerResults = "initListDir failed";
            if (_Simulate != SimulationMode.SimOFF)
            {
                myDirList = "SD Card Simulated";
                return true;
            }

            // initListDir is tried up to 4 times, 200 ms apart. If every attempt fails, no chunks
            // are read and false is returned.
            for (int retries = 0; retries < 4; retries++)
            { //1
                if (initListDir(myPath))
                {
                    results = true;
                    break;
                }
                else
                {
                    System.Threading.Thread.Sleep(200);
                }
            } //1
            if (results == true)
            {
                int i = 0;

                Console.Write(Environment.NewLine);
                // At most 10 chunks are read, with 300 ms between them, so a listing longer than
                // 10 chunks is cut short without any error.
                do
                {
                    if (i > 0)
                    {
                        System.Threading.Thread.Sleep(300);
                    }
                    innerResults = getList(ref listAll, ref myDirList);
                    i++;
                } while (innerResults == "continue" && i < 10);
                Console.Write(Environment.NewLine);
            }
            return results;
        }  // close listDir

        /// <summary>
        /// reads the next chunk of a directory listing
        /// </summary>
        /// <param name="listAll">receives the file names, or null to get the raw text</param>
        /// <param name="myDirList">receives the raw text when listAll is null</param>
        /// <returns>"continue" if more chunks follow</returns>
        public string getList(ref List<string> listAll, ref string myDirList)
        {
            string results = "getList failed";

            UsbCtrlFlags requestType;
            short _wValue_LSB = 0;
            short _wValue_MSB = 0;
            short _wLength = 0x0F00;

            if (mUsbDevice != null)
            {
                // 0xC0 is a vendor request read device-to-host and addressed to the device.
                // UsbGetSdDir fetches the next listing chunk after initListDir.
                requestType = (UsbCtrlFlags)0xC0;
                short bReq = (short)MiriVanDeviceCommands.UsbGetSdDir;
                UsbSetupPacket usbSetupPacket = new UsbSetupPacket((byte)requestType, (byte)bReq, _wValue_MSB, _wValue_LSB, _wLength);
                int transferLength = 0x0F00;
                int bytesTransferred = 0;

                byte[] xferBuffer = new byte[4096];
                mUsbDevice.ControlTransfer(ref usbSetupPacket, xferBuffer, transferLength, out bytesTransferred);
                if (bytesTransferred > 0)
                {
                    string chunkText = "";
                    for (int i = 0; i < bytesTransferred; i++)
                    {
                        chunkText += (char)xferBuffer[i];
                    }

                    // A chunk ending in "..." means the device has more to send. The dots are
                    // trimmed so they do not become part of the last file name.
                    if (chunkText.EndsWith("..."))
                    {
                        results = "continue"; // there is more.
                        chunkText = chunkText.TrimEnd('.');
                    }

                    else
                    {
                        results = "listDir OK";
                    }

                    if (listAll != null)
                    {
                        char[] separator = { '\n' };
                        string[] tempArray = chunkText.Split(separator, StringSplitOptions.RemoveEmptyEntries);
                        int lineCount;
                        separator[0] = ' ';//we are looking for spaces this time -- and we expect only one per line.
                        lineCount = tempArray.Length;
                        // A final line containing "Files," is a summary rather than an entry and
                        // is skipped. Each remaining line yields its last space-separated token
                        // with any '\r' removed; for example "  1234 DATA.BIN\r" gives "DATA.BIN".
                        // A chunk made only of separators leaves tempArray empty and adds nothing.
                        if (lineCount > 0 && tempArray[lineCount - 1].Contains("Files,"))
                            lineCount--;
                        for (int i = 0; i < lineCount; i++)
                        {
                            string[] tempArray2 = tempArray[i].Split(separator, StringSplitOptions.RemoveEmptyEntries);//findfilenames
                            int lastField = tempArray2.Length - 1;
                            // This writes the shared fileName field, so after a listing the field
                            // holds the last name listed.
                            fileName = tempArray2[lastField].TrimEnd('\r');

                            listAll.Add(fileName);
                        }// for each filename...

                    }//not null
                    else
                    {
                        Console.Write(chunkText);
                        myDirList = myDirList + chunkText;
                    }
                }
            }// not nulll
            return results;
        }  // 


        /////////////////////////////////////////////////////////
        // 
        //  Function:  initListDir()
        // 
        //  Parameters:   string myPath
        // 
        //  Return Value:  bool true/false
        // 
        //  Description:  initializes directory for a listing
        /////////////////////////////////////////////////////////
        public bool initListDir(string myPath)
        {
            byte request = (byte)MiriVanDeviceCommands.UsbInitGetSdDir; // 0x90 at this point
            return usbCommandWithString(myPath, request);
        } // end of InitListDir()


        //////////////////////////////////////////////////////
        // 
        //  Function:  usbCommandWithString()
        // 
        //  Parameters:   string data and byte myRequest
        // 
        //  Return Value:  bool true/false
        // 
        //  Description:  sends a command with a null terminated string to the device
        //////////////////////////////////////////////////////
        public bool usbCommandWithString(string myPath, byte myRequest)
        {
            bool results = false;

            UsbCtrlFlags requestType;
            short _wValue_LSB = 0;
            short _wValue_MSB = 0;
            short _wLength = (short)myPath.Length;
            myPath += (char)0;
            _wLength++;//add for a null to terminate the name string
            // The buffer is the path plus one terminating zero byte; for example "LOG" is sent as
            // 4 bytes. Each char is cast straight to a byte, so only ASCII paths are represented
            // faithfully.
            byte[] originalBuffer = new byte[_wLength];
            for (int i = 0; i < _wLength; i++)
            {
                originalBuffer[i] = (byte)myPath[i];
            }

            UsbSetupPacket usbSetupPacket;
            if (mUsbDevice != null)
            {
                requestType = UsbCtrlFlags.RequestType_Vendor | UsbCtrlFlags.Direction_Out | UsbCtrlFlags.Recipient_Endpoint;
                short bReq = (short)myRequest;
                usbSetupPacket = new UsbSetupPacket((byte)requestType, (byte)bReq, _wValue_MSB, _wValue_LSB, _wLength);

                int bytesTransferred = 0;
                if (mUsbDevice.ControlTransfer(ref usbSetupPacket, originalBuffer, _wLength, out bytesTransferred))
                {
                    // A short transfer counts as failure, so the device always receives either the
                    // whole terminated name or the caller sees false.
                    if (bytesTransferred == _wLength)
                    {
                        results = true;
                    }
                }
            }
            return results;
        } // end of usbCommandWithString


        //////////////////////////////////////////////////////
        // 
        //  Function:  rmSdFile()
        // 
        //  Parameters:  empty string ("") means delete all the files present
        // 
        //  Return Value:  None
        // 
        //  Description:  
        //////////////////////////////////////////////////////
        public void rmSdFile(string myPath)
        {
            byte myRequest = (byte)MiriVanDeviceCommands.UsbRmSdFile;
            // An empty path means "delete every entry in the root". Each name is retried up to 10
            // times, waiting 150 ms after the first two failures and 400 ms after the later ones.
            if (myPath == "")
            {// first delete all files in root
                bool results = true;
                List<string> rootList = new List<string>();
                string dummy = "";
                listDir("", ref rootList, ref dummy);
                // An empty or failed listing leaves nothing to delete, so the method returns
                // without sending any remove commands.
                if (rootList.Count <= 0)
                    return;
                for (int i = 0; i < rootList.Count; i++)
                {
                    bool ok = false;
                    for (int retries = 0; retries < 10; retries++)
                    {
                        ok = usbCommandWithString(rootList[i], myRequest);
                        if (ok)
                            break;
                        int howLongToWait = 150;
                        if (retries > 1)
                            howLongToWait = 400;
                        System.Threading.Thread.Sleep(howLongToWait);

                    }//1
                    results = results && ok;
                    if (!ok)
                        Console.Write("COULDN'T DELETE ");
                    else
                        Console.Write("Deleting ");
                    Console.Write(rootList[i] + Environment.NewLine);
                }
                // The root is listed a second time so the number actually removed can be counted.
                // Example: 8 entries before and 2 after gives "Deleted 6 of 8".
                List<string> newSdDir = new List<string>();
                listDir("", ref newSdDir, ref dummy);
                string summary = "";
                if (newSdDir.Count == 0)
                    summary = "Deleted all " + rootList.Count + " items in root dir";
                else
                    summary = "Deleted " + (rootList.Count - newSdDir.Count) +
                        " of " + rootList.Count + " items in root dir. See warning log for details.";

            }
            else
            {
                // A single named file is retried up to 5 times, using the same 150/400 ms backoff.
                // A final failure is not reported to the caller.
                for (int retries = 0; retries < 5; retries++)
                {
                    if (usbCommandWithString(myPath, myRequest)) // delete the file now
                    {
                        break;
                    }
                    else
                    {
                        int howLongToWait = 150;
                        if (retries > 1)
                            howLongToWait = 400;
                        System.Threading.Thread.Sleep(howLongToWait);

                    }
                }//



            }
        }
        public enum DataMode
        {
            Aquisition = 0,
            File,
        }

        public enum SimulationMode
        {
            SimOFF = 0,
            SimSINEWave,
            SimPlus1G,
            SimMinus1G,
        }

        public enum FileTypeEnum
        {
            BIN = 0,
            EVT,
            GPS,
        }
        public enum ReadType
        {
            Sniffer = 0,
            Streamer,
        }
        public enum OpenType
        {
            Normal = 0,
            Reflash,
        }
    }
}
