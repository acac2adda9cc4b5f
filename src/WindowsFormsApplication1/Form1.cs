/*
 * Runs a desktop host that starts a TCP server on its own thread and turns each command a client
 * sends into USB calls on a data-logging device, then sends the results back. Commands come in
 * through CommandEventHandler, which switches on the command code and builds replies as a 2-byte
 * big-endian reply code, a 2-byte big-endian length and a payload. Code running off the UI thread
 * changes controls only through the Update* wrappers, which marshal with Control.Invoke. State
 * shared across handlers includes usbComm, deviceInfo, the static usbStat baseline, the
 * updatePending flag and TcpServer's stream position fields. Local buttons for testing, reflashing
 * and programming the device refuse to run while a remote client is connected.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;


using System.Net;
using System.Net.Sockets;

using System.Text;
using System.Linq;
using System.Diagnostics;

using SmartHostApp;
using LibUsbDotNet;

using static SmartHostApp.UsbShared;
using BrimeVan;


namespace WindowsFormsApplication1
{
    

    /// <summary>
    /// Main window that also owns the USB link, the TCP server and the background workers. Anything
    /// that runs off the UI thread must use the Update* wrappers rather than touching controls,
    /// because only those marshal through Invoke.
    /// </summary>
    public class Form1 : Form
    {
        // create a thread for calling the TCP Server.'
        // 10/28/2010 Made these private.
        private Thread tcpThread;
        /// <summary>
        /// Stays null until Form1_Load calls server_start, so every command handler and button that
        /// uses it depends on Load having run first. It holds the configuration header, acquisition
        /// parameters, manufacturing data and stream position that the command handler reads and
        /// writes.
        /// </summary>
        private GARDETRATcpServer TcpServer;

        
        
        /// <summary>
        /// Holds the product string from the last successful open. The close command checks it for
        /// empty before logging which device was disconnected, then clears it.
        /// </summary>
        private string DeviceName = "";
        /// <summary>
        /// Set by the config-send command when the device reports open pipes, so that the write is
        /// deferred. The keep-alive handler performs the write once a status read shows no pipes
        /// open. The open, close and config-request commands clear it, which drops any write still
        /// waiting.
        /// </summary>
        private bool updatePending = false;
        // Called by a TCP thread to change the GUI from the main task.'
        #region threading helpers
        private string ReflashFile = "";

        // create a delegate and a method to call it.'
        #region enums
        public delegate void UpdateTextNoFormatHandler(string mymessage);
        /// <summary>
        /// Each delegate matches the signature of one private setter below, so the public wrappers
        /// can hand that setter to Control.Invoke with a one-element argument array.
        /// </summary>
        public delegate void UpdateTextHandler(string mymessage);
        public delegate void UpdateTextModel(string mymessage);
        public delegate void UpdateTextSerial(string mymessage);
        public delegate void UpdateTextVersion(string mymessage);
        public delegate void chkSimulateHandler(bool newstate);
        public delegate void updLEDHandler(bool newstate);
        #endregion enums    

        /// <summary>
        /// Changes the simulator checkbox's Enabled state. The close command reaches it through
        /// UpdateCheckbox with true.
        /// </summary>
        private void chkSimulate(bool newstate)
        {
            // Enabled only controls whether the user can toggle the box.
            // chkSimulator_CheckedChanged, which applies the simulation mode, still runs whenever
            // Checked changes.
            chkSimulator.Enabled = newstate;
        }

        /// <summary>
        /// Swaps the device LED to the picture held by one of two hidden picture boxes. ledGREEN
        /// and ledRED exist only to supply these two images.
        /// </summary>
        private void updateDeviceLED(bool newstate)
        {
            if (newstate)
            {
                this.ledDevice.Image = this.ledGREEN.Image;
            }
            else
            {
                this.ledDevice.Image = this.ledRED.Image;
            }
            // Refresh repaints right away, so the new colour shows even while the UI thread stays
            // busy in a long button handler such as btnTest_Click.
            this.ledDevice.Refresh();
        }

        /// <summary>
        /// Same image swap as updateDeviceLED, applied to the user-side LED. It is reached through
        /// UpdateLEDUser.
        /// </summary>
        private void updateUserLED(bool newstate)
        {
            if (newstate)
            {
                this.ledGUI.Image = this.ledGREEN.Image;
            }
            else
            {
                this.ledGUI.Image = this.ledRED.Image;
            }
            // Without this repaint, the change would wait until the UI thread returned to its
            // message loop.
            this.ledGUI.Refresh();
        }   

        /// <summary>
        /// Appends raw text with no timestamp and no line break. The reflash and test loops use it
        /// to print progress dots and dashes on the current line.
        /// </summary>
        private void UpdateTextNoFormat(string mymessage)
        {
            this.textBoxStatus.AppendText(mymessage);
        }

        /// <summary>
        /// The model, serial and version setters replace their box's text outright, unlike the
        /// status log, which only grows.
        /// </summary>
        private void UpdateModelDisplay(string mymessage)
        {
            this.txtModelDisplay.Text = mymessage;
        }

        private void UpdateSerialDisplay(string mymessage)
        {
            this.txtSerialDisplay.Text = mymessage;
        }
        // 8/25/2010 Version display update in GUI.'
        private void UpdateVersionDisplay(string mymessage)
        {
            // Reached through UpdateVersion. DisplayVersion calls that wrapper with the version
            // text cut off at its first zero byte.
            this.txtVersion.Text = mymessage;
        }
        #endregion threading helpers

        // 8/25/2010 Message display in GUI.'
        private void UpdateText(string mymessage)
        {
            // Each message becomes one line that starts with the local date and time and ends with
            // CRLF. Messages that contain their own CRLF pairs span several lines, and each of
            // those lines counts toward the cap below.
            this.textBoxStatus.AppendText(DateTime.Now.ToString() + " " + mymessage + "\r\n");

            // Lines splits the text on line breaks. Because the text ends with CRLF, the last
            // entry is usually empty.
            string[] tempArray = this.textBoxStatus.Lines;
            // Caps the log. Once Lines has more than 110 entries, entries 0 to 9 are dropped and
            // the rest are written back. For example, 111 entries leave entries 10 to 110, so the
            // cut happens again about every ten messages.
            if (tempArray.Length > 110)
            {
                // The box is cleared and refilled with AppendText, which leaves the caret at the
                // end, so the view stays scrolled to the newest line.
                this.textBoxStatus.Text = "";
                for (int i = 10; i < tempArray.Length; i++)
                {
                    // Each kept entry is rewritten with its own CRLF, which restores the line
                    // breaks that Split removed.
                    this.textBoxStatus.AppendText(tempArray[i] + "\r\n");
                }
            }
        }

        // Since we want to be able to respond to both the TCP Cient and USB.
        // We may want to set up references to some of these methods.  however
        // lets first try these cross threaded.  Actually it may be a better idea
        // since the parameters we are using for messages are a bit different.


        public BackgroundWorker USBCommBackgroundWorker = new BackgroundWorker();
        /// <summary>
        /// Second worker, wired in the constructor to backgroundWorker2_DoWork. Its argument is the
        /// directory path to list.
        /// </summary>
        public BackgroundWorker backgroundWorker2 = new BackgroundWorker();

        /// <summary>
        /// Filled by openSmartSensor and testSmartSensor. Its status string is reused as the text
        /// shown to the user and sent to the client during open failures and the reflash sequence.
        /// </summary>
        private DeviceInfo deviceInfo = new DeviceInfo();
        /// <summary>
        /// The single USB link used by the UI handlers, the TCP command handler and both background
        /// workers. Its IsStopped flag is how the form ends a running read.
        /// </summary>
        public UsbComm usbComm = new UsbComm();

        /// <summary>
        /// Holds the last status read from the device; getStatus compares each new read against it
        /// to set StatusChanged, and GardetraGetDirectory sends its kbFree.
        /// </summary>
        private static MiriVanStatus usbStat = new MiriVanStatus();
        
        /// <summary>
        /// Builds the controls, makes sure the working folder exists and attaches the worker
        /// handlers. The TCP server starts later, in Form1_Load, so no command can arrive while the
        /// constructor runs.
        /// </summary>
        public Form1()
        {
            // Get the name of this thread so we can tell where exceptions are raised from later.
            Thread.CurrentThread.Name = "Form1";

            // This needs to stay here.
            InitializeComponent();
            
            // Here we setup the GUI.
            UpdateText("Startup");

            // Makes sure the GARDETRA folder exists under My Documents; the file dialogs and
            // sditemp.gardetra all live there. CreateDirectory does nothing if it is already
            // there.
            DirectoryInfo appCreate = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "GARDETRA"));
            #region threading helpers
            // Delegate method for handling background threads for the device interface.
            USBCommBackgroundWorker.DoWork +=
                new DoWorkEventHandler(USBCommBackgroundWorker_DoWork);
            // ReflashBackgroundWorker is created inside InitializeComponent, so this line must
            // stay after that call. The worker has no completion handler, so its DoWork reports
            // success or failure itself.
            ReflashBackgroundWorker.DoWork += new DoWorkEventHandler(ReflashBackgroundWorker_DoWork);

            // Completed methods.
            USBCommBackgroundWorker.RunWorkerCompleted +=
          new RunWorkerCompletedEventHandler(
          USBCommBackgroundWorker_RunWorkerCompleted);
            // Test thread .
            backgroundWorker2.DoWork +=
                new DoWorkEventHandler(backgroundWorker2_DoWork);
            // The completion handler for this worker is empty. Any result has to be used inside
            // DoWork.
            backgroundWorker2.RunWorkerCompleted +=
                new RunWorkerCompletedEventHandler(backgroundWorker2_RunWorkerCompleted);
            

            #endregion threading helpers

        }
            // Function prototypes go here.
            #region Function Prototypes



            // Here are a few helper functions to:
            // update the Gui from threads different than the GUI thread.
            // without having to wrap the call in a Invoke.
            #region Helper Function Documentation
            /// <summary>
            /// Updates the thisNoFormat.
            /// </summary>
            /// <param name="myString">My string.</param>
            #endregion
            public void UpdateThisNoFormat(string myString)
            {
                // Control.Invoke blocks the calling thread until the UI thread has run the setter.
                // When called on the UI thread itself, it runs the setter directly.
                Form1.UpdateTextNoFormatHandler myDelegate =
                new Form1.UpdateTextNoFormatHandler(UpdateTextNoFormat);
                // Invoke takes the arguments as an object array in the same order as the
                // delegate's parameters.
                object[] invokeParams = new object[] { myString };
                // If the UI thread is itself waiting on the calling thread, this call cannot
                // finish. So a UI-thread handler must not block on work that calls these wrappers.
                this.Invoke(myDelegate, invokeParams);
            }

            #region Helper Function Documentation
            /// <summary>
            /// Updates the this.
            /// </summary>
            /// <param name="myString">My string.</param>
            #endregion
            public void UpdateThis(string myString)
            {
                // Timestamped variant. Because of this wrapper, the line cap in UpdateText always
                // runs on the UI thread, even when the server thread or a worker logs.
                Form1.UpdateTextHandler myDelegate =
                new Form1.UpdateTextHandler(UpdateText);
                object[] invokeParams = new object[] { myString };
                this.Invoke(myDelegate, invokeParams);
            }

            #region Helper Function Documentation
            /// <summary>
            /// Updates the model.
            /// </summary>
            /// <param name="myString">My string.</param>
            #endregion
            public void UpdateModel(string myString)
            {
                // Used by ReadModelandSerial to show the model text, which stops at the first zero
                // byte.
                Form1.UpdateTextModel myDelegate =
                new Form1.UpdateTextModel(UpdateModelDisplay);
                object[] invokeParams = new object[] { myString };
                this.Invoke(myDelegate, invokeParams);
            }

            #region Helper Function Documentation
            /// <summary>
            /// Updates the serial.
            /// </summary>
            /// <param name="myString">My string.</param>
            #endregion
            public void UpdateSerial(string myString)
            {
                // Serial counterpart of UpdateModel. Its text also stops at the first zero byte.
                Form1.UpdateTextSerial myDelegate =
                new Form1.UpdateTextSerial(UpdateSerialDisplay);
                object[] invokeParams = new object[] { myString };
                this.Invoke(myDelegate, invokeParams);
            }

            #region Helper Function Documentation
            /// <summary>
            /// Updates the version.
            /// </summary>
            /// <param name="myString">My string.</param>
            #endregion
            public void UpdateVersion(string myString)
            {
                // Used by DisplayVersion. The UI thread writes the box after the device has been
                // queried elsewhere.
                Form1.UpdateTextVersion myDelegate =
                new Form1.UpdateTextVersion(UpdateVersionDisplay);
                object[] invokeParams = new object[] { myString };
                this.Invoke(myDelegate, invokeParams);
            }

            /// <summary>
            /// Updates the checkbox.
            /// </summary>
            /// <param name="newstate">if set to <c>true</c> [newstate].</param>
            private void UpdateCheckbox(bool newstate)
            {
                // Lets the close command re-enable the simulator checkbox from off the UI thread.
                Form1.chkSimulateHandler myDelegate =
                   new Form1.chkSimulateHandler(chkSimulate);
                    object[] invokeParams = new object[] { newstate };
                    this.Invoke(myDelegate, invokeParams);
            }
            /// <summary>
            /// Updates the LED device.
            /// </summary>
            /// <param name="newstate">if set to <c>true</c> [newstate].</param>
            public void UpdateLEDDevice(bool newstate)
            {
                // Called from the open, keep-alive, reflash and test paths. True shows the green
                // image and false the red one.
                Form1.updLEDHandler myDelegate =
                   new Form1.updLEDHandler(updateDeviceLED);
                object[] invokeParams = new object[] { newstate };
                this.Invoke(myDelegate, invokeParams);
            }
            /// <summary>
            /// Updates the LED user.
            /// </summary>
            /// <param name="newstate">if set to <c>true</c> [newstate].</param>
            public void UpdateLEDUser(bool newstate)
            {
                // Mirror of UpdateLEDDevice for the user LED.
                Form1.updLEDHandler myDelegate =
                   new Form1.updLEDHandler(updateUserLED);
                object[] invokeParams = new object[] { newstate };
                this.Invoke(myDelegate, invokeParams);
            }



            // - This is where we package the data...
            // A header.'
            // 
            // and the data.'
            // 
            // then move all that out through the queue.'
            // 

            public bool getManufacturingData(GARDETRAManufacturingData manuData, ref byte[] configArray)
            {
               // This gets what is needed plus a little extra for further expansion.
                int configArrayLength = 512;

                // Initialize a position indicator for our filling of the configArray.
                int configIndex = 0;

                // Initialize the configArray.
                configArray = new byte[configArrayLength];

                // Copy the Model number.
                Array.Copy(manuData.ModelNumber, 0, configArray, configIndex, manuData.ModelNumber.Length);
                // The model bytes fill the start of the fresh 512-byte buffer and the serial bytes
                // follow directly. The rest stays zero. ReadModelandSerial reads the serial back
                // from offset ModelNumber.Length, which matches this layout.
                configIndex += manuData.ModelNumber.Length;

                // Serial Number
                Array.Copy(manuData.SerialNumber, 0, configArray, configIndex, manuData.SerialNumber.Length);
                configIndex += manuData.SerialNumber.Length;

                // Always returns true. The ref array is always replaced, so a caller's earlier
                // buffer is never reused. btnSetModelAndSerial_Click writes the result to the
                // manufacturing flash block.
                return true;

            }

            /// <summary>
            /// Packs the acquisition settings into a fresh 115-byte buffer that writeStartAcq
            /// sends. The order is a 2-byte sample rate, the ADC enable bytes, a 4-byte file size,
            /// three 2-byte thresholds and then the comment. Bytes after the comment stay zero.
            /// Always returns true.
            /// </summary>
            public bool getAcqParams(BrimeVan.acqParams acqParams, ref byte[] acqParmArray)
            { // This gets what is needed plus a little extra for further expansion.
                // With a 3-byte ADC field, the fixed fields take 2 + 3 + 4 + 6 = 15 bytes, which
                // leaves 100 bytes for the comment. A longer comment would not fit, and Array.Copy
                // would throw.
                int acqParmArrayLength = 115;

                // Initialize a position indicator for our filling of the configArray.
                int acqParmIndex = 0;

                // Configure a temporary array for handling none byte types as byte arrays.
                byte[] temp = new byte[2];

                // Initialize the configArray.
                acqParmArray = new byte[acqParmArrayLength];

                // The index restarts at zero. Every field below is placed at the running offset,
                // so changing one field's width shifts all the fields after it.
                acqParmIndex = 0;


                // Sample rate.
                temp = BitConverter.GetBytes((System.UInt16)acqParams.sampleRate);

                // The sample rate is copied in host byte order with no Array.Reverse, so on a
                // little-endian machine it goes out low byte first. Every other multi-byte field
                // is reversed to big-endian.
                Array.Copy(temp, 0, acqParmArray, acqParmIndex, 2);

                acqParmIndex += 2;

                // Which ADCs
                Array.Copy(acqParams.WhichADCsEnabled, 0, acqParmArray, acqParmIndex, acqParams.WhichADCsEnabled.Length);
                // The offset moves by however many ADC bytes there are. With 3 ADC bytes, the file
                // size starts at offset 5.
                acqParmIndex += acqParams.WhichADCsEnabled.Length;

                // Desired File size.
                temp = BitConverter.GetBytes(acqParams.desiredFileSize);
                // BitConverter gives host-order bytes. Reversing them turns the file size into
                // big-endian, and the copy takes all 4.
                Array.Reverse(temp);
                Array.Copy(temp, 0, acqParmArray, acqParmIndex, 4);
                acqParmIndex += 4;


                // Event Thresholds.
                temp = BitConverter.GetBytes(acqParams.eventThresholdX);
                // Only 2 bytes are copied after the reverse, so this relies on the threshold
                // fields being 2-byte types. A wider type would put its high-order bytes here
                // instead.
                Array.Reverse(temp);
                Array.Copy(temp, 0, acqParmArray, acqParmIndex, 2);
                acqParmIndex += 2;

                temp = BitConverter.GetBytes(acqParams.eventThresholdY);
                Array.Reverse(temp);
                Array.Copy(temp, 0, acqParmArray, acqParmIndex, 2);
                acqParmIndex += 2;


                temp = BitConverter.GetBytes(acqParams.eventThresholdZ);
                Array.Reverse(temp);
                Array.Copy(temp, 0, acqParmArray, acqParmIndex, 2);
                acqParmIndex += 2;

                // File Name Comment.
                Array.Copy(acqParams.Comment, 0, acqParmArray, acqParmIndex, acqParams.Comment.Length);

                // The index is not advanced after the comment because nothing follows it in this
                // buffer.
                return true;
            }


            #endregion Function Prototypes													  
            #region Process Mgmt
            /// <summary>
            /// Serialises a configuration header into the byte layout of the flash config block.
            /// The layout is chosen by the first two parts of the firmware version. For 1.2 and 1.3
            /// it also builds autoArray from the schedule records. Returns false only when the
            /// header is not initialised. An unknown version returns true with an all-zero 512-byte
            /// configArray and leaves autoArray untouched.
            /// </summary>
            public bool getConfigInfoArray(BrimeVan.GARDETRAFileHeader2 config, ref byte[] configArray, ref byte[] autoArray)
            {

                // This gets what is needed plus a little extra for further expansion.
            
                int configArrayLength, configIndex,channel;
                byte[] temp = new byte[2];
                string version;
                // Returning here, before anything is allocated, leaves both ref arrays exactly as
                // the caller passed them. Callers that ignore the result then work with their own
                // starting arrays.
                if (!config.Initialized)
                    return false;

                // The buffer is always 512 bytes whatever the version, so callers that use
                // configArray.Length see 512 even when fewer bytes were filled.
                configArrayLength = 512;
                configIndex = 0;
                channel = 0;
                temp = new byte[2];

                // Initialize the configArray.
                configArray = new byte[configArrayLength];
                configIndex= 0;
                version = "";
                


                // The version bytes are decoded as ASCII. Zero padding stays in the string but
                // sits after the last dot, so the Substring below removes it. For example, "1.2.7"
                // followed by zeros becomes "1.2". A version with no dot gives LastIndexOf -1, and
                // Substring then throws.
                version = System.Text.Encoding.ASCII.GetString(config.FirmwareVersion);
                version = version.Substring(0, version.LastIndexOf("."));  // Only need the first X.X

                // Every case writes the same leading fields. The cases differ only in the GPS
                // byte, the comment length, the device calibration block and the schedule array.
                switch (version)
                {
                    // Layout for 1.0: sample rate, ADC bytes, file size, three thresholds,
                    // comment, battery threshold, name prefix, then three channel records. It has
                    // no GPS byte and no device calibration block.
                    case "1.0":

                        // Host order again, matching getAcqParams, so the sample rate is the one
                        // field not made big-endian.
                        temp = BitConverter.GetBytes((System.UInt16)config.sampleRate);
                        Array.Copy(temp, 0, configArray, configIndex, 2);
                        configIndex += 2;

                        Array.Copy(config.WhichADCsEnabled, 0, configArray, configIndex, config.WhichADCsEnabled.Length);
                        configIndex += config.WhichADCsEnabled.Length;


                        temp = BitConverter.GetBytes(config.desiredFileSize);
                        Array.Reverse(temp);
                        Array.Copy(temp, 0, configArray, configIndex, 4);
                        configIndex += 4;

                        // Threshold Values.

                        temp = BitConverter.GetBytes(config.eventThresholdX);
                        Array.Reverse(temp);
                        Array.Copy(temp, 0, configArray, configIndex, 2);
                        configIndex += 2;


                        temp = BitConverter.GetBytes(config.eventThresholdY);
                        Array.Reverse(temp);
                        Array.Copy(temp, 0, configArray, configIndex, 2);
                        configIndex += 2;


                        temp = BitConverter.GetBytes(config.eventThresholdZ);
                        Array.Reverse(temp);
                        Array.Copy(temp, 0, configArray, configIndex, 2);
                        // After the thresholds the index is 2 + ADC bytes + 4 + 6, which is 15
                        // with 3 ADC bytes. In this layout the GPS flag is cleared on the header
                        // object but gets no byte, so the comment follows directly.
                        configIndex += 2;

                        // GPS Enabled.
                        config.GPSEnabled = 0;

                        // Comment.
                        Array.Copy(config.Comment, 0, configArray, configIndex, config.Comment.Length);
                        // The whole comment array is written here. The 1.2 and 1.3 layout drops
                        // its last byte instead.
                        configIndex += config.Comment.Length;

                        // Battery Threshold.
                        temp = BitConverter.GetBytes(config.batteryThreshold);
                        // The battery threshold is written as 2 big-endian bytes. This again
                        // relies on a 2-byte source type, as with the thresholds.
                        Array.Reverse(temp);
                        Array.Copy(temp, 0, configArray, configIndex, 2);
                        configIndex += 2;


                        // File name Prefix.
                        Array.Copy(config.Name, 0, configArray, configIndex, config.Name.Length);
                        // The name prefix is copied at its full array length, so its size sets
                        // where the channel records begin.
                        configIndex += config.Name.Length;


                        // Sensor Info below.



                        for (channel = 0; channel < 3; channel++)
                        {	
                            // Name
                            Array.Copy(config.Channel[channel].Name, 0, configArray, configIndex, config.Channel[channel].Name.Length);
                            // Each of the three channels adds its name, model and serial bytes,
                            // then four 8-byte big-endian doubles: offset, scale factor, min and
                            // max. One channel therefore takes its three byte-field lengths plus
                            // 32 bytes.
                            configIndex += config.Channel[channel].Name.Length;

                            // Model
                            Array.Copy(config.Channel[channel].ModelNumber, 0, configArray, configIndex, config.Channel[channel].ModelNumber.Length);
                            configIndex += config.Channel[channel].ModelNumber.Length;


                            // Serial
                            Array.Copy(config.Channel[channel].SerialNumber, 0, configArray, configIndex, config.Channel[channel].SerialNumber.Length);
                            configIndex += config.Channel[channel].SerialNumber.Length;



                            //Offset
                            temp = BitConverter.GetBytes((double)config.Channel[channel].Offset);
                            // The cast to double picks the 8-byte BitConverter overload whatever
                            // the field's own type, so each value always takes exactly 8 bytes.
                            Array.Reverse(temp);
                            Array.Copy(temp, 0, configArray, configIndex, 8);
                            configIndex += 8;

                            //ScaleFactor
                            temp = BitConverter.GetBytes((double)config.Channel[channel].ScaleFactor);
                            Array.Reverse(temp);
                            Array.Copy(temp, 0, configArray, configIndex, 8);
                            configIndex += 8;


                            //Min
                            temp = BitConverter.GetBytes((double)config.Channel[channel].Min);
                            Array.Reverse(temp);
                            Array.Copy(temp, 0, configArray, configIndex, 8);
                            configIndex += 8;



                            //Max
                            temp = BitConverter.GetBytes((double)config.Channel[channel].Max);
                            Array.Reverse(temp);
                            Array.Copy(temp, 0, configArray, configIndex, 8);
                            configIndex += 8;




                        }
                        // Start sending data;
                        break;
                    // Layout for 1.1: the 1.0 layout plus six big-endian doubles of device
                    // calibration between the name prefix and the channels. These are offset then
                    // scale factor for X, Y and Z, 48 bytes in all.
                    case "1.1":
                        // GLOGGER_VERSION 10, data was packed differently
                        // Sample Rate
                        // Start sending data;
                        temp = BitConverter.GetBytes((System.UInt16)config.sampleRate);

                        Array.Copy(temp, 0, configArray, configIndex, 2);
                        configIndex += 2;

                        Array.Copy(config.WhichADCsEnabled, 0, configArray, configIndex, config.WhichADCsEnabled.Length);
                        configIndex += config.WhichADCsEnabled.Length;


                        temp = BitConverter.GetBytes(config.desiredFileSize);
                        Array.Reverse(temp);
                        Array.Copy(temp, 0, configArray, configIndex, 4);
                        configIndex += 4;

                        // Threshold Values.

                        temp = BitConverter.GetBytes(config.eventThresholdX);
                        Array.Reverse(temp);
                        Array.Copy(temp, 0, configArray, configIndex, 2);
                        configIndex += 2;


                        temp = BitConverter.GetBytes(config.eventThresholdY);
                        Array.Reverse(temp);
                        Array.Copy(temp, 0, configArray, configIndex, 2);
                        configIndex += 2;


                        temp = BitConverter.GetBytes(config.eventThresholdZ);
                        Array.Reverse(temp);
                        Array.Copy(temp, 0, configArray, configIndex, 2);
                        configIndex += 2;

                        // GPS Enabled.
                        config.GPSEnabled = 0;

                        // Comment.
                        Array.Copy(config.Comment, 0, configArray, configIndex, config.Comment.Length);
                        configIndex += config.Comment.Length;

                        // Battery Threshold.
                        temp = BitConverter.GetBytes(config.batteryThreshold);
                        Array.Reverse(temp);
                        Array.Copy(temp, 0, configArray, configIndex, 2);
                        configIndex += 2;


                        // File name Prefix.
                        Array.Copy(config.Name, 0, configArray, configIndex, config.Name.Length);
                        configIndex += config.Name.Length;

                        // Device Cal Offset, Scale
                        temp = BitConverter.GetBytes((double)config.deviceCalOffsetX);
                        Array.Reverse(temp);
                        Array.Copy(temp, 0, configArray, configIndex, 8);
                        configIndex += 8;


                        // Debug output only. It does not change the buffer.
                        Debug.WriteLine("XScale " + config.deviceCalScaleFactorX);
                        // The scale factor follows its own axis's offset, so the block reads
                        // offset X, scale X, offset Y, scale Y, offset Z, scale Z.
                        temp = BitConverter.GetBytes((double)config.deviceCalScaleFactorX);
                        Array.Reverse(temp);
                        Array.Copy(temp, 0, configArray, configIndex, 8);
                        configIndex += 8;

                        temp = BitConverter.GetBytes((double)config.deviceCalOffsetY);
                        Array.Reverse(temp);
                        Array.Copy(temp, 0, configArray, configIndex, 8);
                        configIndex += 8;

                        temp = BitConverter.GetBytes((double)config.deviceCalScaleFactorY);
                        Array.Reverse(temp);
                        Array.Copy(temp, 0, configArray, configIndex, 8);
                        configIndex += 8;

                        temp = BitConverter.GetBytes((double)config.deviceCalOffsetZ);
                        Array.Reverse(temp);
                        Array.Copy(temp, 0, configArray, configIndex, 8);
                        configIndex += 8;

                        temp = BitConverter.GetBytes((double)config.deviceCalScaleFactorZ);
                        Array.Reverse(temp);
                        Array.Copy(temp, 0, configArray, configIndex, 8);
                        configIndex += 8;

                        // Sensor Info below.

                        for (channel = 0; channel < 3; channel++)
                        {	
                            // Name
                            Array.Copy(config.Channel[channel].Name, 0, configArray, configIndex, config.Channel[channel].Name.Length);
                            // The channel records are the same as in 1.0. They start 48 bytes
                            // later because of the calibration block.
                            configIndex += config.Channel[channel].Name.Length;

                            // Model
                            Array.Copy(config.Channel[channel].ModelNumber, 0, configArray, configIndex, config.Channel[channel].ModelNumber.Length);
                            configIndex += config.Channel[channel].ModelNumber.Length;


                            // Serial
                            Array.Copy(config.Channel[channel].SerialNumber, 0, configArray, configIndex, config.Channel[channel].SerialNumber.Length);
                            configIndex += config.Channel[channel].SerialNumber.Length;



                            //Offset
                            temp = BitConverter.GetBytes((double)config.Channel[channel].Offset);
                            Array.Reverse(temp);
                            Array.Copy(temp, 0, configArray, configIndex, 8);
                            configIndex += 8;

                            //ScaleFactor
                            temp = BitConverter.GetBytes((double)config.Channel[channel].ScaleFactor);
                            Array.Reverse(temp);
                            Array.Copy(temp, 0, configArray, configIndex, 8);
                            configIndex += 8;


                            //Min
                            temp = BitConverter.GetBytes((double)config.Channel[channel].Min);
                            Array.Reverse(temp);
                            Array.Copy(temp, 0, configArray, configIndex, 8);
                            configIndex += 8;



                            //Max
                            temp = BitConverter.GetBytes((double)config.Channel[channel].Max);
                            Array.Reverse(temp);
                            Array.Copy(temp, 0, configArray, configIndex, 8);
                            configIndex += 8;


                        }
                        break;
                    // 1.2 and 1.3 share one layout: a GPS byte after the thresholds, the comment
                    // minus its last byte, the calibration block, the channels, and then the
                    // schedule array in autoArray.
                    case "1.2":
                    case "1.3":
                        // Start sending data;
                        temp = BitConverter.GetBytes((System.UInt16)config.sampleRate);

                        Array.Copy(temp, 0, configArray, configIndex, 2);
                        configIndex += 2;

                        Array.Copy(config.WhichADCsEnabled, 0, configArray, configIndex, config.WhichADCsEnabled.Length);
                        configIndex += config.WhichADCsEnabled.Length;


                        temp = BitConverter.GetBytes(config.desiredFileSize);
                        Array.Reverse(temp);
                        Array.Copy(temp, 0, configArray, configIndex, 4);
                        configIndex += 4;

                        // Threshold Values.

                        temp = BitConverter.GetBytes(config.eventThresholdX);
                        Array.Reverse(temp);
                        Array.Copy(temp, 0, configArray, configIndex, 2);
                        configIndex += 2;


                        temp = BitConverter.GetBytes(config.eventThresholdY);
                        Array.Reverse(temp);
                        Array.Copy(temp, 0, configArray, configIndex, 2);
                        configIndex += 2;


                        temp = BitConverter.GetBytes(config.eventThresholdZ);
                        Array.Reverse(temp);
                        Array.Copy(temp, 0, configArray, configIndex, 2);
                        configIndex += 2;

                        // GPS Enabled.
                        configArray[configIndex++] = config.GPSEnabled;

                        // Comment.
                        Array.Copy(config.Comment, 0, configArray, configIndex, config.Comment.Length - 1);
                        // The comment's final byte is left out, so with the added GPS byte the
                        // following fields sit at the same offsets as in the 1.1 layout.
                        configIndex += config.Comment.Length - 1;

                        // Battery Threshold.
                        temp = BitConverter.GetBytes(config.batteryThreshold);
                        Array.Reverse(temp);
                        Array.Copy(temp, 0, configArray, configIndex, 2);
                        configIndex += 2;


                        // File name Prefix.
                        Array.Copy(config.Name, 0, configArray, configIndex, config.Name.Length);
                        // The name prefix lands where 1.1 puts it, because the GPS byte and the
                        // shortened comment cancel out.
                        configIndex += config.Name.Length;

                        // Device Cal Offset, Scale
                        temp = BitConverter.GetBytes((double)config.deviceCalOffsetX);
                        Array.Reverse(temp);
                        Array.Copy(temp, 0, configArray, configIndex, 8);
                        configIndex += 8;

                        Debug.WriteLine("XScale " + config.deviceCalScaleFactorX);
                        temp = BitConverter.GetBytes((double)config.deviceCalScaleFactorX);
                        Array.Reverse(temp);
                        Array.Copy(temp, 0, configArray, configIndex, 8);
                        configIndex += 8;

                        temp = BitConverter.GetBytes((double)config.deviceCalOffsetY);
                        Array.Reverse(temp);
                        Array.Copy(temp, 0, configArray, configIndex, 8);
                        configIndex += 8;

                        temp = BitConverter.GetBytes((double)config.deviceCalScaleFactorY);
                        Array.Reverse(temp);
                        Array.Copy(temp, 0, configArray, configIndex, 8);
                        configIndex += 8;

                        temp = BitConverter.GetBytes((double)config.deviceCalOffsetZ);
                        Array.Reverse(temp);
                        Array.Copy(temp, 0, configArray, configIndex, 8);
                        configIndex += 8;

                        temp = BitConverter.GetBytes((double)config.deviceCalScaleFactorZ);
                        Array.Reverse(temp);
                        Array.Copy(temp, 0, configArray, configIndex, 8);
                        // After the six calibration doubles, the index has moved 48 bytes, as in
                        // 1.1.
                        configIndex += 8;

                        // Sensor Info below.

                        for (channel = 0; channel < 3; channel++)
                        {	
                            // Name
                            Array.Copy(config.Channel[channel].Name, 0, configArray, configIndex, config.Channel[channel].Name.Length);
                            configIndex += config.Channel[channel].Name.Length;

                            // Model
                            Array.Copy(config.Channel[channel].ModelNumber, 0, configArray, configIndex, config.Channel[channel].ModelNumber.Length);
                            configIndex += config.Channel[channel].ModelNumber.Length;


                            // Serial
                            Array.Copy(config.Channel[channel].SerialNumber, 0, configArray, configIndex, config.Channel[channel].SerialNumber.Length);
                            configIndex += config.Channel[channel].SerialNumber.Length;



                            //Offset
                            temp = BitConverter.GetBytes((double)config.Channel[channel].Offset);
                            Array.Reverse(temp);
                            Array.Copy(temp, 0, configArray, configIndex, 8);
                            configIndex += 8;

                            //ScaleFactor
                            temp = BitConverter.GetBytes((double)config.Channel[channel].ScaleFactor);
                            Array.Reverse(temp);
                            Array.Copy(temp, 0, configArray, configIndex, 8);
                            configIndex += 8;


                            //Min
                            temp = BitConverter.GetBytes((double)config.Channel[channel].Min);
                            Array.Reverse(temp);
                            Array.Copy(temp, 0, configArray, configIndex, 8);
                            configIndex += 8;



                            //Max
                            temp = BitConverter.GetBytes((double)config.Channel[channel].Max);
                            Array.Reverse(temp);
                            Array.Copy(temp, 0, configArray, configIndex, 8);
                            configIndex += 8;


                        }

                        {
                            {
                                // autoArray is sized from the record array, not from the count
                                // field. It holds 6 header bytes (a 2-byte count and a 4-byte
                                // timestamp) plus 16 bytes per record, so 3 records give 54 bytes
                                // and no records give 6.
                                int autoCount = config.AutoConfig.AutoParams.Count();
                                autoArray = new byte[autoCount * 16 + 6];

                                // From here, configIndex is reused as the write position inside
                                // autoArray. configArray is already complete.
                                configIndex = 0;
                                // The header count comes from AutoConfig.count, while the loop
                                // below runs over every entry of AutoParams. A reader relies on
                                // the two agreeing.
                                temp = BitConverter.GetBytes((System.UInt16)config.AutoConfig.count);
                                Array.Reverse(temp);
                                Array.Copy(temp, 0, autoArray, configIndex, 2);
                                configIndex += 2;

                                // The timestamp takes 4 big-endian bytes at offsets 2 to 5. The
                                // keep-alive and config-send paths later copy these exact bytes
                                // into offset 501 of flash block 0.
                                temp = BitConverter.GetBytes(config.AutoConfig.AutoParmTimeStamp);
                                Array.Reverse(temp);
                                Array.Copy(temp, 0, autoArray, configIndex, 4);
                                configIndex += 4;



                                // The records start at offset 6. Record i begins at 6 + 16 × i, so
                                // the third record starts at 38.
                                for (int i = 0; i < autoCount; i++)
                                {
                                    // Each record holds a status byte, the year in host order, six
                                    // one-byte date and time fields, a 4-byte big-endian file
                                    // size, a repeat count and a 2-byte big-endian interval, 16
                                    // bytes in all.
                                    autoArray[configIndex++] = config.AutoConfig.AutoParams[i].Status;

                                    //year
                                    temp = BitConverter.GetBytes((System.UInt16)config.AutoConfig.AutoParams[i].Time.year);
                                    // The year is the one multi-byte record field written without
                                    // a reverse, so it is little-endian on a little-endian host.
                                    Array.Copy(temp, 0, autoArray, configIndex, 2);
                                    configIndex += 2;

                                    //month
                                    autoArray[configIndex++] = config.AutoConfig.AutoParams[i].Time.month;

                                    //mday
                                    autoArray[configIndex++] = config.AutoConfig.AutoParams[i].Time.mday;

                                    //wday
                                    autoArray[configIndex++] = config.AutoConfig.AutoParams[i].Time.wday;


                                    //hour
                                    autoArray[configIndex++] = config.AutoConfig.AutoParams[i].Time.hour;


                                    //min
                                    autoArray[configIndex++] = config.AutoConfig.AutoParams[i].Time.min;

                                    //sec
                                    autoArray[configIndex++] = config.AutoConfig.AutoParams[i].Time.sec;


                                    // The file size is big-endian and takes bytes 9 to 12 of the
                                    // record.
                                    temp = BitConverter.GetBytes(config.AutoConfig.AutoParams[i].DesiredFileSize);
                                    Array.Reverse(temp);
                                    Array.Copy(temp, 0, autoArray, configIndex, 4);
                                    configIndex += 4;

                                    //nTimesToRepeat
                                    autoArray[configIndex++] = config.AutoConfig.AutoParams[i].nTimesToRepeat;

                                    //RepeatInterval
                                    temp = BitConverter.GetBytes(config.AutoConfig.AutoParams[i].RepeatInterval);
                                    Array.Reverse(temp);
                                    // The interval takes the record's last 2 bytes, 14 and 15.
                                    // This assumes a 2-byte RepeatInterval.
                                    Array.Copy(temp, 0, autoArray, configIndex, 2);

                                    configIndex += 2;
                                }
                            }
                        }


                        break;
                    // An unrecognised version leaves configArray all zeros and autoArray as passed
                    // in. The method still returns true.
                    default:
                        break;


                }


                return true;
                
            }
            /// <summary>
            /// Commands the event handler.
            /// </summary>
            /// <param name="src">The SRC.</param>
            /// <param name="e">The <see cref="BrimeVan.TCPCommandEventArgs" /> instance containing the event data.</param>
            private void CommandEventHandler(object src, BrimeVan.TCPCommandEventArgs e)
            {
                // Dispatches one client command. Most replies are framed by hand as a 2-byte
                // big-endian reply code, a 2-byte big-endian payload length and the payload.
                // Replies that carry a status object use the SendToUser overload that takes one.
                byte[] reply;
                byte[] temp;
                byte[] data;
                string tempStr;
                
                byte[] flashConfig  = new byte[0];
                byte[] flashConfig2 = new byte[0];
                byte[] emptyBlock   = new byte[0];
                // Work buffer for one schedule flash block. Up to 496 record bytes (31 records of
                // 16) go at the start, the timestamp goes at offsets 501 to 504 of block 0 only,
                // and every other byte is 0xFF.
                byte[] flashBlock   = new byte[509];

			
                MiriVanStatus mystat;

                // Both flags are filled by getStatus. StatusChanged compares against usbStat, and
                // IsDeviceBusy is true when the device reports any open pipes.
                bool StatusChanged, IsDeviceBusy;


                //******
            
                StatusChanged=false;
                // The two-argument getStatus overload never changes IsDeviceBusy, so it stays
                // false in cases that use that overload.
                IsDeviceBusy=false;

                // Initialize some variables.
                mystat = new MiriVanStatus();

                byte[] acqParmArray;
			
                // Each case runs on whatever thread raises the command event, so it logs through
                // UpdateThis and the other Invoke wrappers.
                switch (e.iCommand)
                {
                    // The clear-logs command: a device failure goes back to the client as the
                    // clear-log fail reply.
                    case GardetraTCPCommands.GardetraClearLogs:

                        // A device failure goes back to the client as GardetraClearLogFail.
                        if (usbComm.writeCommand(MiriVanDeviceCommands.USB_CLEAR_LOGS, 0)) //If we can successfully communicate with the device
                        {
                            UpdateThis("Clear Logs OK.");
                            TcpServer.SendToUser(GardetraTCPReplies.GardetraClearLogOK);
                        }
                        else
                        {
                            UpdateThis("Error: Couldn't Clear Logs.");
                            TcpServer.SendToUser(GardetraTCPReplies.GardetraClearLogFail);
                        }
                        break;

                    // Sends the three logs as separate frames in the order error, warning, event,
                    // then a status frame if the status read succeeds. A failed log read sends
                    // nothing for that log, so the client can receive fewer frames than it
                    // expects.
                    case GardetraTCPCommands.GardetraGetAllLogs:
                        GetAndReportErrorLog();
                        
                        GetAndReportWarningLog();
                        
                        GetAndReportEventLog();

                        // Complete:
                        // Once the getSdLog is complete, we should send the log back through the queue.'
                        UpdateThis("StatusRequest");
                        // Only a successful status read is reported. A failed read sends no status
                        // frame for this command.
                        if (getStatus(mystat, ref StatusChanged))
                        {
                            TcpServer.SendToUser(GardetraTCPReplies.GardetraStatusRequestOK, mystat);
                            UpdateStatus(mystat);
                        }


                        // Once the status request is complete, we should send the log back through the queue.'
                        break;

                    // Reads and sends only the error log. A failed read is logged locally and the
                    // client gets no reply.
                    case GardetraTCPCommands.GardetraErrorLogRequest:
                    
                        // Report without clearing.
                        
                        GetAndReportErrorLog();

                        break;

                    // Warning-log counterpart of the error-log request.
                    case GardetraTCPCommands.GardetraWarningLogRequest:

                        // Report without clearing.
                        
                        GetAndReportWarningLog();

                        break;

                    // Event-log counterpart of the error-log request.
                    case GardetraTCPCommands.GardetraEventLogRequest:
                    
                        // Report without clearing.
                        
                        GetAndReportEventLog();

                        break;

                    // The open command closes any earlier session, then retries opening until
                    // three seconds have passed since this point. The first successful open ends
                    // the loop, whether or not the status turns out healthy.
                    case GardetraTCPCommands.GardetraOpen:

                        // Start timing.
                        DateTime myTime = DateTime.Now;
                        // Records whether any open succeeded. The fail reply after the loop
                        // depends on it.
                        bool sentOpenReturn = false;

                        // Closing first makes sure the retry loop always starts from a fresh open,
                        // even if a session was left open.
                        usbComm.closeSmartSensor();
                        // A configuration write deferred in an earlier session is dropped, so it
                        // cannot be applied to the device opened now.
                        updatePending = false;
                        // Changes the remembered status that getStatus compares new reads against,
                        // before this session's first read.
                        usbStat.numberPipes = 5;
                        // Try to talk to the sensor for 3 seconds.
                        do
                        {
                            // Try to open.
                            if (usbComm.openSmartSensor(ref deviceInfo))
                            {
                                // Set as soon as the open succeeds, so an unhealthy status below
                                // still counts as opened and no open-fail reply is sent.
                                sentOpenReturn = true;
                                // Device Name.
                                DeviceName = deviceInfo.product;
                                // Update the GUI with some info.
                                UpdateThis("Connected to " + DeviceName);

                                // Get the status.  if an error, report it.
                                if (getStatus(mystat, ref StatusChanged, ref IsDeviceBusy) && (mystat.superStatus != SupervisorStateEnum.HAPPY))
                                {
                                    // A supervisor state other than HAPPY gets a status-error
                                    // frame and skips the model, version and clock steps. The
                                    // device stays open.
                                    TcpServer.SendToUser(GardetraTCPReplies.GardetraStatusError, mystat);
                                    UpdateStatus(mystat);
                                }
                                else
                                {
                                    // Send the Model and Serial Number
                                    reply = new byte[2];

                                    // Open reply: a 2-byte code, then 32 bytes of model and serial
                                    // from ReadModelandSerial at offset 2, then 16 bytes of
                                    // firmware version at offset 34. 2 + 32 + 16 = 50, and unlike
                                    // most replies it has no length field.
                                    byte[] reply2 = new byte[50];


                                    reply = BitConverter.GetBytes((System.UInt16)GardetraTCPReplies.GardetraOpenOK);
                                    Array.Reverse(reply);
                                    Array.Copy(reply, 0, reply2, 0, 2);

                                    reply = new byte[32];

                                    // In simulation mode this writes fixed text. Otherwise it
                                    // fills the buffer only if the manufacturing read succeeds,
                                    // and leaves it zeroed if the read fails.
                                    ReadModelandSerial(ref reply);

                                    Array.Copy(reply, 0, reply2, 2, 32);


                                    // Get the firmware version.
                                    // a bit of a hack to reuse a function here but it does work.
                                    usbComm.getVersion(ref TcpServer.fileHeader2.FirmwareVersion);

                                    // Copies 16 bytes, so FirmwareVersion must hold at least 16.
                                    // getConfigInfoArray later reads the same array to choose its
                                    // layout.
                                    Array.Copy(TcpServer.fileHeader2.FirmwareVersion, 0, reply2, 34, 16);

                                    // Shows the version on the form unless simulation is on.
                                    DisplayVersion(ref TcpServer.fileHeader2.FirmwareVersion);
                                    // The device information frame goes out before the clock is
                                    // set. The time frame below is a second, separate message.
                                    TcpServer.SendToUser(reply2);

                                    // Send the date and time.
                                    DateTime now = new DateTime();
                                    // The device clock is set to local time, and the client
                                    // receives that same moment back as text.
                                    now = DateTime.Now;

                                    // Set the RTC in the device with the computers time.  No adjustment for Time zones.'
                                    setRtc(now);


                                    // The time frame is 4 header bytes plus the date, a space and
                                    // the time, so 5 + date length + time length. A 20-character
                                    // date and an 11-character time give 36 bytes.
                                    reply2 = new byte[5 + now.ToLongDateString().Length + now.ToLongTimeString().Length];

                                    reply = new byte[2];
                                    reply = BitConverter.GetBytes((System.UInt16)GardetraTCPReplies.GardetraTimeSet);
                                    Array.Reverse(reply);
                                    Array.Copy(reply, 0, reply2, 0, 2);

                                    
                                    tempStr = now.ToLongDateString()
                                             + " "
                                             + now.ToLongTimeString();

                                    // The length field counts characters. It equals the ASCII byte
                                    // count because GetBytes emits one byte per character and
                                    // turns non-ASCII characters into '?'.
                                    reply = BitConverter.GetBytes((System.UInt16)tempStr.Length);
                                    Array.Reverse(reply);
                                    Array.Copy(reply, 0, reply2, 2, 2);


                                    reply = new byte[Encoding.ASCII.GetByteCount(tempStr)];
                                    reply = Encoding.ASCII.GetBytes(tempStr);
                                    Array.Copy(reply, 0, reply2, 4, reply.Length);

                                    TcpServer.SendToUser(reply2);
                                    // The device LED turns green only on the healthy path. An
                                    // unhealthy open leaves it as it was.
                                    UpdateLEDDevice(true);

                                }
                                // Exit the do.
                                break;
                            }
                        }
                            // Wait 3 seconds here to allow for the device to boot.
                        while ((DateTime.Now - myTime).TotalMilliseconds < 3000);
                        // If open for loop failed, this will tell us.
                        if (!sentOpenReturn)
                        {
                            // deviceInfo.status carries the reason the last open attempt gave. It
                            // is logged locally and also sent to the client as a text message
                            // before the fail code.
                            UpdateThis(deviceInfo.status);
                            SendMessage(deviceInfo.status);
                            TcpServer.SendToUser(GardetraTCPReplies.GardetraOpenFail);
                            UpdateLEDDevice(false);
                        }

                        mystat.kbFree = (uint)0xFFFFFFFF ; // Signals new read and reporting of free space.
                        break;

                    // The close command clears any deferred write, re-enables the simulator
                    // checkbox, closes USB, flags the server to disconnect and turns the device
                    // LED red.
                    case GardetraTCPCommands.GardetraClose:
                        // update device, update user folder
                        updatePending = false;
                        UpdateCheckbox(true);
                        // Check to see if this should be the device.
                        if (DeviceName != "")
                        {
                            // Update the GUI with some info.
                            UpdateThis("Disconnected from " + DeviceName);  // Maybe state which device.
                        }

                        DeviceName = "";
                        usbComm.closeSmartSensor();
                        // This flag tells the server to drop the client. The server's own loop
                        // acts on it.
                        TcpServer.Disconnect   = true;
                        UpdateLEDDevice(false);
                        break;

                    // Sends the temporary data file from the working folder to the client in
                    // frames of up to 65535 bytes. Each frame carries the send-file-data code and
                    // a 2-byte length. After the data, one zero-length frame marks the end, unless
                    // the last read returned nothing.
                    case GardetraTCPCommands.GardetraSendFile:
                        // Send the configuration.

                        // Here we get the config data..

                        // Open the file for reading.
                        // Get the length of the file.
                        // Convert that into a 4 byte array big endian.
                        // Put the file length and then the file in the array.
                        // Send.
                        // Loop.

                        FileStream fs = new FileStream(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "GARDETRA\\"+ @"sditemp.gardetra"), FileMode.Open, FileAccess.Read);
                        // The file's length is taken separately from FileInfo. The loop below runs
                        // until the bytes read add up to exactly this length.
                        FileInfo fi = new FileInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "GARDETRA\\" + @"sditemp.gardetra"));
                        int length = (int)fi.Length;
                        byte[] tmpArray = BitConverter.GetBytes(length);
                        reply = new byte[2];
                        byte[] myarray = new byte[65536];
                        int n = 0;
                        // sumN accumulates the bytes read. n keeps the size of the last read for
                        // the end-marker check.
                        int sumN = 0;
                        while (sumN != length)
                        {

                            // Each read is capped at 65535 so the chunk length fits the 2-byte
                            // length field. A 100000-byte file goes out as 65535 and then 34465.
                            n = fs.Read(myarray, 0, 65535);
                            sumN += n;
                            // Tell the controller how many bytes are coming (size of the file.)
                            temp = new byte[n + 4];
                            // Each data frame is 4 header bytes plus the n bytes just read.
                            reply = BitConverter.GetBytes((System.UInt16)GardetraTCPReplies.GardetraSendFileData);
                            // Reply is some kind of access code.
                            Array.Reverse(reply);

                            Array.Copy(reply, 0, temp, 0, 2);

                            reply = BitConverter.GetBytes((System.UInt16)n);
                            // Reply is some kind of access code.
                            Array.Reverse(reply);
                            Array.Copy(reply, 0, temp, 2, 2);

                            Array.Copy(myarray, 0, temp, 4, n);
                            TcpServer.SendToUser(temp);
                        }
                        // The stream is closed only on this path. An exception inside the loop
                        // leaves it open.
                        fs.Close();

                        // An empty file never enters the loop, so n stays 0 and no frames at all
                        // are sent, not even the end marker.
                        if (n != 0)
                        {
                            temp = new byte[4];
                            reply = BitConverter.GetBytes((System.UInt16)GardetraTCPReplies.GardetraSendFileData);
                            // Reply is some kind of access code.
                            Array.Reverse(reply);

                            Array.Copy(reply, 0, temp, 0, 2);

                            // The zero length is written without a reverse because zero is the
                            // same in either byte order.
                            reply = BitConverter.GetBytes((System.UInt16)0);
                            // Reply is some kind of access code.

                            Array.Copy(reply, 0, temp, 2, 2);

                            TcpServer.SendToUser(temp);
                        }

                        break;

                        // Data requests, streaming and just responding.'

                    case GardetraTCPCommands.GardetraStreamData:
                        // Get some data reliably.'
                        int recNumber = 0;



                        // The stream-data command works header first. When dataPosition is 0, it
                        // reads and sends the 512-byte file header. Later calls read dataLength
                        // bytes at dataPosition and move it forward by the bytes sent.
                        if (TcpServer.dataPosition == 0)
                        {

                            data = new byte[512];
                            recNumber = usbComm.ReadBinFileHeader(ref data);
                            // Only a full 512-byte header counts. A short read sends nothing and
                            // leaves dataPosition at 0, so the next request tries the header
                            // again.
                            if (recNumber == 512)
                            {
                                temp = new byte[recNumber + 4];
                                Array.Copy(data, 0, temp, 4, recNumber);


                                reply = new byte[2];

                                reply = BitConverter.GetBytes((System.UInt16)GardetraTCPReplies.GardetraHeader);
                                Array.Reverse(reply);
                                Array.Copy(reply, 0, temp, 0, 2);

                                reply = BitConverter.GetBytes((System.UInt16)recNumber);
                                Array.Reverse(reply);
                                Array.Copy(reply, 0, temp, 2, 2);
                                TcpServer.SendToUser(temp);
                                // Position 512 tells later stream and data requests that the
                                // header has already been sent.
                                TcpServer.dataPosition = 512;
                                // timeStream and streaming are set together with the position. The
                                // server reads them to pace the stream.
                                TcpServer.timeStream   = System.DateTime.Now;
                                TcpServer.streaming    = StreamState.Streaming;
                            }
                        }
                        else
                        {
                            // we have one header.
                            data = new byte[TcpServer.dataLength];
                            // The read asks for dataLength bytes at the current position.
                            // recNumber may come back smaller, and only that many bytes are framed
                            // and counted.
                            recNumber = usbComm.ReadBinFile(TcpServer.dataLength, TcpServer.dataPosition, ref data);
                            if (recNumber > 0)
                            {
                                temp = new byte[recNumber + 4];
                                Array.Copy(data, 0, temp, 4, recNumber);
                                reply = new byte[2];
                                reply = BitConverter.GetBytes((System.UInt16)GardetraTCPReplies.GardetraData);
                                Array.Reverse(reply);
                                Array.Copy(reply, 0, temp, 0, 2);

                                reply = BitConverter.GetBytes((System.UInt16)recNumber);
                                Array.Reverse(reply);
                                Array.Copy(reply, 0, temp, 2, 2);

                                TcpServer.SendToUser(temp);
                                // The position advances by the bytes actually sent, so a short
                                // read is followed by a read at the exact next offset.
                                TcpServer.dataPosition += recNumber;
                                Debug.WriteLine(recNumber);
                                Debug.WriteLine(System.DateTime.Now);
                            }
                            else  // here we run off to record end
                            {
                                // A zero read while the server is in the Ending state switches
                                // streaming Off. In any other state a zero read is skipped and the
                                // next request tries again.
                                if (TcpServer.streaming == StreamState.Ending)
                                    TcpServer.streaming = StreamState.Off;
                            }
                        }

                        break;


                    // The data-request command keeps the same position bookkeeping using
                    // ReadBinFile6. Below offset 512 it only moves past the rest of the header
                    // without sending it. From 512 on, each read goes out as a data2 frame.
                    case GardetraTCPCommands.GardetraDataRequest:
                        if (TcpServer.dataPosition < 512) // Fill in rest of the header.'
                        {
                            // The read is sized to what remains of the header. At position 300,
                            // for example, it asks for 212 bytes.
                            data = new byte[512 - TcpServer.dataPosition];

                            recNumber = usbComm.ReadBinFile6(512 - TcpServer.dataPosition, TcpServer.dataPosition, ref data);
                            // A zero read leaves the position unchanged, so the same range is
                            // asked for again next time.
                            if (recNumber != 0)
                            {
                                TcpServer.dataPosition += recNumber;
                            }
                        }
                        else
                        {
                            data = new byte[TcpServer.dataLength];
                            recNumber = usbComm.ReadBinFile6(TcpServer.dataLength, TcpServer.dataPosition, ref data);
                            if (recNumber != 0)
                            {
                                Debug.WriteLine("length " + recNumber);
                                temp = new byte[recNumber + 4];
                                Array.Copy(data, 0, temp, 4, recNumber);
                                reply = new byte[2];
                                reply = BitConverter.GetBytes((System.UInt16)GardetraTCPReplies.GardetraData2);
                                Array.Reverse(reply);
                                Array.Copy(reply, 0, temp, 0, 2);

                                reply = BitConverter.GetBytes((System.UInt16)recNumber);
                                Array.Reverse(reply);
                                Array.Copy(reply, 0, temp, 2, 2);

                                TcpServer.SendToUser(temp);
                                // The position advances only after the frame has been handed to
                                // the server.
                                TcpServer.dataPosition += recNumber;
                            }
                        }
                        break;

                    // For requesting the directory from the device.
                    case GardetraTCPCommands.GardetraDisplayHeader:
                        // The display-header command prepares a local file, checks status, starts
                        // the sniffer reader on the background worker, asks the device to start
                        // sniffing the files in FileList, and then sends the header.
                        temp = new byte[0];// Here we should process the file list..

                        Debug.WriteLine(TcpServer.FileList);
                        //we need to make our local file for storing.
                        usbComm.CreatBinFile(e.iSampleRate);

                        // usbComm stuff goes in here.
                        usbComm.NBytesToRx = 0;
                        usbComm.dataMode = UsbComm.DataMode.File;

                        mystat = new MiriVanStatus();

                        // Only a successful read that shows an unhealthy supervisor state stops
                        // here. If the status read itself fails, the command continues.
                        if (getStatus(mystat, ref StatusChanged) && (mystat.superStatus != SupervisorStateEnum.HAPPY))
                        {
                            TcpServer.SendToUser(GardetraTCPReplies.GardetraStatusRequestOK,mystat);
                            UpdateStatus(mystat);   // this.DispStatus = mystat;
                            UpdateThis("Trouble start data acquisition");                                
                            break;
                        }



                        UsbComm.ReadType readType;
                        readType = UsbComm.ReadType.Sniffer;
                        USBCommBackgroundWorker.WorkerSupportsCancellation = true;
                        USBCommBackgroundWorker.WorkerReportsProgress = true;
                        // RunAsync waits for any earlier read to finish before it starts the new
                        // one, so this call can block.
                        RunAsync(readType);

                        // The 100 ms pause lets the reader worker start before the start command
                        // goes out.
                        Thread.Sleep(100);
                        // Start data.
                        bool b;
                        b = true;

                        if (b)
                        {
                            Debug.Print(DateTime.Now.ToString() + DateTime.Now.Millisecond.ToString() + " START");
                        
                            // Start displaying.
                            b = usbComm.writeStartSniffer(TcpServer.FileList);
                        
                            // Get the Header and send it.

                            temp = new byte[512];
                            // After the start command, the header is read and, if anything
                            // arrives, sent in a header frame.
                            recNumber = usbComm.ReadBinFileHeader(ref temp);
                            if ( recNumber != 0)
                            {
                                // flashConfig is reused here only as the frame buffer: 4 header
                                // bytes plus the bytes read.
                                flashConfig = new byte[recNumber + 4];
                                Array.Copy(temp, 0, flashConfig, 4, recNumber);


                                reply = new byte[2];

                                reply = BitConverter.GetBytes((System.UInt16)GardetraTCPReplies.GardetraHeader);
                                Array.Reverse(reply);
                                Array.Copy(reply, 0, flashConfig, 0, 2);

                                reply = BitConverter.GetBytes((System.UInt16)recNumber);
                                Array.Reverse(reply);
                                Array.Copy(reply, 0, flashConfig, 2, 2);
                                TcpServer.SendToUser(flashConfig);
                                // Setting the position to 512 marks the header as sent for the
                                // stream and data requests that follow.
                                TcpServer.dataPosition = 512;
                                TcpServer.timeStream   = DateTime.Now;
                                TcpServer.streaming    = StreamState.Streaming;
                            }
                        }
                        else
                        {
                            USBCommBackgroundWorker.CancelAsync();
                            UpdateThis("Trouble start data acquisition");
                        }

                        break;

                    // For requesting the directory from the device.
                    case GardetraTCPCommands.GARDETRAGetSnapshot:
                        // The snapshot command works like the display-header command but asks for
                        // the byte range Start to Start + Length of one file. It sets NBytesToRx
                        // to that length and, after the header, sends a start-OK frame with the
                        // header length.
                        temp = new byte[0];// Here we should process the file list..
                        Debug.WriteLine(Encoding.ASCII.GetString(TcpServer.SnapShot.FileName));
                        //we need to make our local file for storing.
                        usbComm.CreatBinFile(e.iSampleRate);

                        // usbComm stuff goes in here.
                        usbComm.NBytesToRx = TcpServer.SnapShot.Length;
                        usbComm.dataMode = UsbComm.DataMode.File;

                        mystat = new MiriVanStatus();

                        if (getStatus(mystat, ref StatusChanged) && (mystat.superStatus != SupervisorStateEnum.HAPPY))
                        {
                            TcpServer.SendToUser(GardetraTCPReplies.GardetraStatusRequestOK, mystat);
                            UpdateStatus(mystat);   // this.DispStatus = mystat;
                            UpdateThis("Trouble start data acquisition");
                            // This case and the ones after it also send the start-fail code after
                            // the status frame, so the client can reset.
                            TcpServer.SendToUser(GardetraTCPReplies.GardetraStartFail);

                            break;
                        }


                        readType = UsbComm.ReadType.Sniffer;
                        USBCommBackgroundWorker.WorkerSupportsCancellation = true;
                        USBCommBackgroundWorker.WorkerReportsProgress = true;
                        RunAsync(readType);

                        Thread.Sleep(100);
                        // Start data.
                        b = true;

                        if (b)
                        {
                            Debug.Print(DateTime.Now.ToString() + DateTime.Now.Millisecond.ToString() + " START");

                            // Start displaying.
                            b = usbComm.writeStartSniffer(Encoding.ASCII.GetString(TcpServer.SnapShot.FileName), TcpServer.SnapShot.Start, TcpServer.SnapShot.Length);

                            // Get the Header and send it.

                            temp = new byte[512];
                            recNumber = usbComm.ReadBinFileHeader(ref temp);
                            if (recNumber != 0)
                            {
                                flashConfig = new byte[recNumber + 4];
                                Array.Copy(temp, 0, flashConfig, 4, recNumber);


                                reply = new byte[2];

                                reply = BitConverter.GetBytes((System.UInt16)GardetraTCPReplies.GardetraHeader);
                                Array.Reverse(reply);
                                Array.Copy(reply, 0, flashConfig, 0, 2);

                                reply = BitConverter.GetBytes((System.UInt16)recNumber);
                                Array.Reverse(reply);
                                Array.Copy(reply, 0, flashConfig, 2, 2);
                                TcpServer.SendToUser(flashConfig);
                                TcpServer.dataPosition = 512;
                                TcpServer.timeStream   = DateTime.Now;
                                TcpServer.streaming    = StreamState.Streaming;
                            }

                            temp = new byte[4];
                            // The start-OK frame carries the code and then usbComm.HeaderLength,
                            // both big-endian, with no payload.
                            reply = BitConverter.GetBytes((System.UInt16)GardetraTCPReplies.GardetraStartOK); // 06 00
                            Array.Reverse(reply);   
                            Array.Copy(reply, 0, temp, 0, 2);

                            reply = BitConverter.GetBytes((System.UInt16)usbComm.HeaderLength);
                            Array.Reverse(reply);
                            Array.Copy(reply, 0, temp, 2, 2);
                            TcpServer.SendToUser(temp);
                            
                            UpdateThis("Data acq started");
                        }
                        else
                        {
                            USBCommBackgroundWorker.CancelAsync();
                            UpdateThis("Trouble start data acquisition");
                            TcpServer.SendToUser(GardetraTCPReplies.GardetraStartFail);
                        }

                        break;
                    // The get-file command is the whole-file variant. It asks for offset 0 and
                    // length 0xFFFFFFFF, and sets NBytesToRx to the largest uint as the receive
                    // count.
                    case GardetraTCPCommands.GARDETRAGetFile:
                        temp = new byte[0];// Here we should process the file list..
                        Debug.WriteLine(TcpServer.FileList);
                        //we need to make our local file for storing.
                        usbComm.CreatBinFile(e.iSampleRate);

                        // usbComm stuff goes in here.
                        usbComm.NBytesToRx = uint.MaxValue;
                        usbComm.dataMode = UsbComm.DataMode.File;

                        mystat = new MiriVanStatus();

                        if (getStatus(mystat, ref StatusChanged) && (mystat.superStatus != SupervisorStateEnum.HAPPY))
                        {
                            TcpServer.SendToUser(GardetraTCPReplies.GardetraStatusRequestOK, mystat);
                            UpdateStatus(mystat);   // this.DispStatus = mystat;
                            UpdateThis("Trouble start data acquisition");
                            TcpServer.SendToUser(GardetraTCPReplies.GardetraStartFail);

                            break;
                        }



                        readType = UsbComm.ReadType.Sniffer;
                        USBCommBackgroundWorker.WorkerSupportsCancellation = true;
                        USBCommBackgroundWorker.WorkerReportsProgress = true;
                        RunAsync(readType);

                        Thread.Sleep(100);
                        // Start data.
                        b = true;

                        if (b)
                        {
                            Debug.Print(DateTime.Now.ToString() + DateTime.Now.Millisecond.ToString() + " START");

                            // Start displaying.
                            b = usbComm.writeStartSniffer(TcpServer.FileList, 0, 0xFFFFFFFF);

                            // Get the Header and send it.

                            temp = new byte[512];
                            recNumber = usbComm.ReadBinFileHeader(ref temp);
                            if (recNumber != 0)
                            {
                                flashConfig = new byte[recNumber + 4];
                                Array.Copy(temp, 0, flashConfig, 4, recNumber);


                                reply = new byte[2];

                                reply = BitConverter.GetBytes((System.UInt16)GardetraTCPReplies.GardetraHeader);
                                Array.Reverse(reply);
                                Array.Copy(reply, 0, flashConfig, 0, 2);

                                reply = BitConverter.GetBytes((System.UInt16)recNumber);
                                Array.Reverse(reply);
                                Array.Copy(reply, 0, flashConfig, 2, 2);
                                TcpServer.SendToUser(flashConfig);
                                TcpServer.dataPosition = 512;
                                TcpServer.timeStream   = DateTime.Now;
                                TcpServer.streaming    = StreamState.Streaming;
                            }
                        }
                        else
                        {
                            USBCommBackgroundWorker.CancelAsync();
                            UpdateThis("Trouble start data acquisition");
                            TcpServer.SendToUser(GardetraTCPReplies.GardetraStartFail);
                        }

                        break;

                    // For requesting the directory from the device.
                    case GardetraTCPCommands.GardetraDisplayFile:
                        // The display-file command repeats the get-file steps and then also sends
                        // the start-OK frame with the header length.
                        temp = new byte[0];// Here we should process the file list..
                        Debug.WriteLine(TcpServer.FileList);
                        //we need to make our local file for storing.
                        usbComm.CreatBinFile(e.iSampleRate);

                        // usbComm stuff goes in here.
                        usbComm.NBytesToRx = uint.MaxValue;
                        usbComm.dataMode = UsbComm.DataMode.File;

                        mystat = new MiriVanStatus();

                        if (getStatus(mystat, ref StatusChanged) && (mystat.superStatus != SupervisorStateEnum.HAPPY))
                        {
                            TcpServer.SendToUser(GardetraTCPReplies.GardetraStatusRequestOK, mystat);
                            UpdateStatus(mystat);   // this.DispStatus = mystat;
                            UpdateThis("Trouble start data acquisition");
                            TcpServer.SendToUser(GardetraTCPReplies.GardetraStartFail);

                            break;
                        }



                        readType = UsbComm.ReadType.Sniffer;
                        USBCommBackgroundWorker.WorkerSupportsCancellation = true;
                        USBCommBackgroundWorker.WorkerReportsProgress = true;
                        RunAsync(readType);

                        Thread.Sleep(100);
                        // Start data.
                        b = true;

                        if (b)
                        {
                            Debug.Print(DateTime.Now.ToString() + DateTime.Now.Millisecond.ToString() + " START");


                            // Start displaying.
                            b = usbComm.writeStartSniffer(TcpServer.FileList, 0, 0xFFFFFFFF);
                        
                            // Get the Header and send it.

                            temp = new byte[512];
                            recNumber = usbComm.ReadBinFileHeader(ref temp);
                            if (recNumber != 0)
                            {
                                flashConfig = new byte[recNumber + 4];
                                Array.Copy(temp, 0, flashConfig, 4, recNumber);


                                reply = new byte[2];

                                reply = BitConverter.GetBytes((System.UInt16)GardetraTCPReplies.GardetraHeader);
                                Array.Reverse(reply);
                                Array.Copy(reply, 0, flashConfig, 0, 2);

                                reply = BitConverter.GetBytes((System.UInt16)recNumber);
                                Array.Reverse(reply);
                                Array.Copy(reply, 0, flashConfig, 2, 2);
                                TcpServer.SendToUser(flashConfig);
                                TcpServer.dataPosition = 512;
                                TcpServer.timeStream   = DateTime.Now;
                                TcpServer.streaming    = StreamState.Streaming;
                            }

                            temp = new byte[4];
                            reply = BitConverter.GetBytes((System.UInt16)GardetraTCPReplies.GardetraStartOK);

                            Array.Reverse(reply);
                            Array.Copy(reply, 0, temp, 0, 2);

                            reply = BitConverter.GetBytes((System.UInt16)usbComm.HeaderLength);
                            Array.Reverse(reply);
                            Array.Copy(reply, 0, temp, 2, 2);
                            TcpServer.SendToUser(temp);

                            UpdateThis("Data acq started");
                        }
                        else
                        {
                            USBCommBackgroundWorker.CancelAsync();
                            UpdateThis("Trouble start data acquisition");
                            TcpServer.SendToUser(GardetraTCPReplies.GardetraStartFail);
                        }

                        break;
                    // Shared start for streaming and calibration. It packs the acquisition
                    // parameters, sets the data rate, creates the recording file and checks
                    // status. If pipes are open it refuses. Otherwise it starts the Streamer
                    // reader and sends the streamer start command.
                    case GardetraTCPCommands.GardetraStream:
                    case GardetraTCPCommands.GardetraStartCalibration:
                        // For starting the device.  

                        temp   = new byte[0];
                        acqParmArray = new byte[0];
                        // acqParmArray becomes the 115-byte block that writeStartAcq passes to the
                        // device.
                        getAcqParams(TcpServer.AcqParams, ref acqParmArray);
                        // The data rate and ADC mask are set on the USB layer before the recording
                        // file is created with the same rate.
                        usbComm.setDataRate(TcpServer.AcqParams.sampleRate, TcpServer.AcqParams.WhichADCsEnabled);

                        // Create a new file to record data to.
                        usbComm.CreatBinFile(TcpServer.AcqParams.sampleRate);


                        // Put the device into binary file recording mode.
                        usbComm.NBytesToRx = uint.MaxValue;
                        // Acquisition mode with an unbounded receive count, unlike the
                        // file-transfer modes above.
                        usbComm.dataMode       = UsbComm.DataMode.Aquisition;
                        usbComm.WhichADCsEnabled = TcpServer.AcqParams.WhichADCsEnabled;
                        // Verify device is ready.
                        mystat = new MiriVanStatus();
 
                        // The three-argument overload also fills IsDeviceBusy for the busy check
                        // that follows.
                        if (getStatus(mystat, ref StatusChanged, ref IsDeviceBusy) && (mystat.superStatus != SupervisorStateEnum.HAPPY))
                        {
                            TcpServer.SendToUser(GardetraTCPReplies.GardetraStatusRequestOK, mystat);
                            UpdateStatus(mystat);   // this.DispStatus = mystat;
                            UpdateThis("Trouble start data acquisition");
                            TcpServer.SendToUser(GardetraTCPReplies.GardetraStartFail);
                            break;
                        }
                        // A busy device gets a busy message and then a stop-OK frame, so the
                        // client returns to its stopped state. No acquisition is started.
                        if (IsDeviceBusy)
                        {
                            SendBusy("The G-Logger is already acquiring data.");
                            TcpServer.SendToUser(GardetraTCPReplies.GardetraStopOK); // Allow the client to reset GUI to stop/default state
                        }
                        else
                        {
                        
                        // Begin reading endpoints here.  (readType, see UsbComm.eventReadEndpoint)
                        readType = UsbComm.ReadType.Streamer;
                        USBCommBackgroundWorker.WorkerSupportsCancellation = true;
                        USBCommBackgroundWorker.WorkerReportsProgress = true;
                        // Streamer read mode; GardetraStart below uses Sniffer mode with the
                        // USB_START_PIPE command.
                        RunAsync(readType);

                        Thread.Sleep(100);
                        // Start the device.

                        b = usbComm.writeStartAcq(MiriVanDeviceCommands.UsbStartStreamer, ref acqParmArray);
                        if (b)
                        {


                            Debug.Print(DateTime.Now.ToString() + DateTime.Now.Millisecond.ToString() + " START");

                            temp = new byte[512 * 1];

                            TcpServer.timeStream   = DateTime.Now;
                            TcpServer.streaming    = StreamState.Streaming;
                            // dataPosition stays 0 for streamer data, so data distribution never
                            // skips a header in this mode.
                            TcpServer.dataPosition = 0; // this serves for skipping the header upon data distribution (=> always 0 if streamer)
                            
                            temp = new byte[4];

                            
                            // The two commands differ only in the reply code sent here.
                            if (e.iCommand == GardetraTCPCommands.GardetraStream)
                            {
                                reply = BitConverter.GetBytes((System.UInt16)GardetraTCPReplies.GardetraStartOK); // => 06 00
                            }
                            else
                            {
                                reply = BitConverter.GetBytes((System.UInt16)GardetraTCPReplies.GardetraCalStartOK);
                            } 
                            
                            Array.Reverse(reply);
                            Array.Copy(reply, 0, temp, 0, 2);

                            reply = BitConverter.GetBytes((System.UInt16)usbComm.HeaderLength);
                            Array.Reverse(reply);
                            Array.Copy(reply, 0, temp, 2, 2);
                            
                            TcpServer.SendToUser(temp);
                            UpdateThis("Data acq started");
                        }
                        else
                        {
                            USBCommBackgroundWorker.CancelAsync();
                            UpdateThis("Trouble start data acquisition");
                            TcpServer.SendToUser(GardetraTCPReplies.GardetraStartFail);
                        }
                    }
                    break;
                    //USB Command:USB_START_PIPE
                    //request:05 00 00 00
                    //you will get 2 responses:
                    //First:
                    //06 00 63 00 		i.e. you'll get header at once

                    case GardetraTCPCommands.GardetraStart:
                        // For starting the device.  
                        temp   = new byte[0];
                        // The start command uses the same preparation as streaming, but with the
                        // Sniffer reader and the pipe-start command, followed by writeStartSniffer
                        // with no arguments.
                        acqParmArray = new byte[0];
                        getAcqParams(TcpServer.AcqParams, ref acqParmArray);
                        usbComm.setDataRate(TcpServer.AcqParams.sampleRate, TcpServer.AcqParams.WhichADCsEnabled);

                        // Create a new file to record data to.
                        usbComm.CreatBinFile(TcpServer.AcqParams.sampleRate);


                        // Put the device into binary file recording mode.
                        usbComm.NBytesToRx       = uint.MaxValue;
                        usbComm.dataMode         = UsbComm.DataMode.Aquisition;
                        usbComm.WhichADCsEnabled = TcpServer.AcqParams.WhichADCsEnabled;
                        // Verify device is ready.
                        mystat = new MiriVanStatus();
 
                        if (getStatus(mystat, ref StatusChanged, ref IsDeviceBusy) && (mystat.superStatus != SupervisorStateEnum.HAPPY))
                        {
                            TcpServer.SendToUser(GardetraTCPReplies.GardetraStatusRequestOK, mystat);
                            UpdateStatus(mystat);   // this.DispStatus = mystat;
                            UpdateThis("Trouble start data acquisition");
                            TcpServer.SendToUser(GardetraTCPReplies.GardetraStartFail);
                            break;
                        }
                        // As with streaming, a busy device gets a busy message and a stop-OK
                        // frame, and nothing is started.
                        if (IsDeviceBusy)
                        {
                            SendBusy("The G-Logger is already acquiring data.");
                            TcpServer.SendToUser(GardetraTCPReplies.GardetraStopOK);  // Allow the client to reset GUI to stop/default state
                        }
                        else
                        {
                        
                            // Begin reading endpoints here.  (readType, see UsbComm.eventReadEndpoint)
                            readType = UsbComm.ReadType.Sniffer;
                            USBCommBackgroundWorker.WorkerSupportsCancellation = true;
                            USBCommBackgroundWorker.WorkerReportsProgress = true;
                            RunAsync(readType);

                            Thread.Sleep(100);
                            // Start the device.

                            b = usbComm.writeStartAcq(MiriVanDeviceCommands.USB_START_PIPE, ref acqParmArray);
                            if (b)
                            {
                                Debug.Print(DateTime.Now.ToString() + DateTime.Now.Millisecond.ToString() + " START");


                                // Set the endpoint in motion now that it is ready.  It was ready up there.^^^
                                b = usbComm.writeStartSniffer(); 

                                temp = new byte[512];

                                TcpServer.timeStream   = DateTime.Now;
                                TcpServer.streaming    = StreamState.Streaming;
                                // Position 0 here too, so no header is skipped when data is
                                // distributed.
                                TcpServer.dataPosition = 0;

                                temp = new byte[4];

                            
                                reply = BitConverter.GetBytes((System.UInt16)GardetraTCPReplies.GardetraStartOK); // => 06 00
                            
                            
                                Array.Reverse(reply);
                                Array.Copy(reply, 0, temp, 0, 2);

                                reply = BitConverter.GetBytes((System.UInt16)usbComm.HeaderLength);
                                Array.Reverse(reply);
                                Array.Copy(reply, 0, temp, 2, 2);
                                TcpServer.SendToUser(temp);
                                UpdateThis("Data acq started");
                            }
                            else
                            {
                                // A refused start cancels the reader worker that RunAsync began,
                                // and the client gets the start-fail code.
                                USBCommBackgroundWorker.CancelAsync();
                                UpdateThis("Trouble start data acquisition");
                                TcpServer.SendToUser(GardetraTCPReplies.GardetraStartFail);
                            }
                        }
                        break;
                    //USB Command:USB_START_PIPE
                    //request:05 00 00 00
                    //you will get 2 responses:
                    //First:
                    //06 00 63 00 		i.e. you'll get header at once
                    //Second:
                    //20 00 0C 00 53 53 52 65 61 64 79 		within seconds; shortly before first data.

                    // Complete
                    case GardetraTCPCommands.GardetraComplete:
                        // The complete command turns streaming Off before sending the stop, so
                        // stream requests end even if the device refuses. IsStopped is set only on
                        // success, and a failure sends the client no reply.
                        TcpServer.streaming = StreamState.Off;
                        // IsStopped prevents a second stop command. RunAsync also sets it to end a
                        // running read before it starts a new one.
                        if (!usbComm.IsStopped)
                        {
                            if (usbComm.writeCommand(MiriVanDeviceCommands.USB_STOP_DATA_SNIFFER, 0))
                            {
                                UpdateThis("Sniffer stopped.");

                                // Seems to work so far.
                                usbComm.IsStopped = true;
                                // Start another run
                            }
                            else
                            {
                                UpdateThis("Error: Couldn't stop Sniffer.");
                            }
                        }
                        break;
                    // Stop	
                    case GardetraTCPCommands.GardetraStop:
                        // For stopping the device immediately.
                        TcpServer.streaming = StreamState.Off;
                        // The stop command follows the same pattern with the pipe-stop command.
                        // Unlike the complete command, a refusal sends the stop-fail code.
                        if (!usbComm.IsStopped)
                        {

                            if (usbComm.writeCommand(MiriVanDeviceCommands.USB_STOP_PIPE, 0))
                            {
                                UpdateThis("Data acq stopped.");


                                // Seems to work so far.
                                usbComm.IsStopped = true;
                                // Start another run
                            }
                            else
                            {
                                UpdateThis("Error: Couldn't stop data acq.");
                                TcpServer.SendToUser(GardetraTCPReplies.GardetraStopFail);
                            }
                        }
                        break;

                    // Status.'
                    // Get the status of the device.
                    // 
                    // add methods to get and return the status.
                    // add methods to change and report the status to the user.
                    // 
                    // 
                    // Display of some of the Data from the device.
                    // 
                    // Get:
                    // a) Tell us the current Supervisor Status (Happy, confused, etc).
                    // b) Which channels are on.
                    // c) How many events recorded.
                    // d) How much storage left.
                    // etc...
                    // 

                    case GardetraTCPCommands.GardetraStatusRequest:
                        // Here we should report the status.
                        UpdateThis("StatusRequest");
                        // A fresh status object is used for each request, so fields from an
                        // earlier read cannot leak into this reply.
                        mystat = new MiriVanStatus();
                        // The two-argument overload is enough here because busy state is not
                        // needed.
                        if (getStatus(mystat, ref StatusChanged))
                        {
                            TcpServer.SendToUser(GardetraTCPReplies.GardetraStatusRequestOK, mystat);
                        }
                        else
                        {
                            TcpServer.SendToUser(GardetraTCPReplies.GardetraStatusRequestFail);
                        }
                        break;



                        //Keepalive to display status
                    case GardetraTCPCommands.GardetraKeepAlive:
                        // On a failed read, the keep-alive command counts the miss and reports a
                        // lost connection on the fourth in a row. On a successful read, it either
                        // performs a deferred config write when one is pending and no pipes are
                        // open, or sends status only when it changed.
                        Debug.WriteLine("KeepAlive");
                        mystat = new MiriVanStatus();
                        if (!getStatus(mystat, ref StatusChanged, ref IsDeviceBusy))
                        {
                            // Count to 3.
                            if (usbComm.KeepaliveFailCount++ == 3)
                            {
                                SendMessage("Connection lost to device.\r\n Make sure device is connected to USB port.");
                                UpdateThis("Keepalive Fail");
                                TcpServer.SendToUser(GardetraTCPReplies.GardetraOpenFail);
                                UpdateLEDDevice(false);
                                usbComm.KeepaliveFailCount = 0;
                            }
                        }
                        else
                        {
                            // The deferred write runs only when the device is idle and a config
                            // send was refused earlier.
                            if (!IsDeviceBusy && updatePending)
                            {
                                flashConfig = new byte[0];
                                flashConfig2 = new byte[0];
                                usbComm.KeepaliveFailCount = 0;

                                if (StatusChanged)
                                {
                                    usbComm.KeepaliveFailCount = 0;
                                    TcpServer.SendToUser(GardetraTCPReplies.GardetraStatusRequestOK, mystat);
                                    UpdateStatus(mystat);
                                }
                                // The flag is cleared before the write, so one keep-alive performs
                                // the pending write only once.
                                updatePending = false;
                                // The configuration comes from the server's header as it is now,
                                // so any change made since the refused send is included.
                                getConfigInfoArray(TcpServer.fileHeader2, ref flashConfig, ref flashConfig2);
                                usbComm.writeFlash((short)MiriVanDeviceCommands.USB_WRITE_FLASH, 0, flashConfig); //blockCount was 129
                                // Pause before the schedule blocks or the busy message are sent.
                                Thread.Sleep(500);

                                tempStr = "";
                                tempStr = System.Text.Encoding.ASCII.GetString(TcpServer.fileHeader2.FirmwareVersion);
                                tempStr = tempStr.Substring(0, tempStr.LastIndexOf("."));  // Only need the first X.X

                                // Schedule blocks are written only for firmware 1.2 or 1.3, a
                                // model number whose first four characters match this text, and a
                                // header schedule timestamp that differs from the one last read
                                // from the unit.
                                if ((tempStr == "1.2" || tempStr == "1.3") && System.Text.Encoding.ASCII.GetString(TcpServer.manufacturingData.ModelNumber).Substring(0,4)=="3340"  ) // Only guppy needs this                          
                                {
                                    if (TcpServer.fileHeader2.AutoConfig.AutoParmTimeStamp != TcpServer.AutoStatus.AutoParmTimeStampFromUnit)
                                    {
                                        // When there are records, block 0 gets the timestamp at
                                        // 501 and up to 496 record bytes. Larger arrays spill into
                                        // blocks 1 to 3 at 496 bytes each. Every slot without data
                                        // is written with an empty array.
                                        if (flashConfig2.Length > 0)
                                        {
                                            //Build an empty first block with only 0xff, then write to flash
                                            for (int i = 0; i < flashBlock.Length; i++) flashBlock[i] = 0xff;

                                            // Bytes 2 to 5 of the schedule array are the
                                            // timestamp. They go to offset 501 of block 0 only.
                                            Array.Copy(flashConfig2, 2, flashBlock, 501, 4);
                                            // The record bytes start at array offset 6. An array
                                            // under 502 bytes copies Length - 6 bytes, so 54 bytes
                                            // copy 48 (3 records). Otherwise a full 496 bytes (31
                                            // records) are copied.
                                            Array.Copy(flashConfig2, 6, flashBlock, 0, ((flashConfig2.Length < 502) ? (flashConfig2.Length - 6) : (496)));
                                            usbComm.writeFlash((short)MiriVanDeviceCommands.UsbWriteAutopilot, 0, flashBlock);


                                            // Block 0 is followed by a longer pause than the later
                                            // blocks.
                                            Thread.Sleep(1500);

                                            if (flashConfig2.Length > 502)
                                            {
                                                //Build the second block, then write to flash
                                                for (int i = 3; i < flashBlock.Length; i++) flashBlock[i] = 0xff;
                                                // Block 1 takes array bytes 502 to 997. The refill
                                                // before it starts at index 3, so the timestamp
                                                // bytes at 501 become 0xFF in this block and the
                                                // later ones.
                                                Array.Copy(flashConfig2, 502, flashBlock, 0, ((flashConfig2.Length < 998) ? (flashConfig2.Length - 502) : (496)));
                                                usbComm.writeFlash((short)MiriVanDeviceCommands.UsbWriteAutopilot, 1, flashBlock);

                                                Thread.Sleep(500);

                                                if (flashConfig2.Length > 998)
                                                {
                                                    //Build the third block, then write to flash
                                                    for (int i = 3; i < flashBlock.Length; i++) flashBlock[i] = 0xff;
                                                    // Block 2 takes array bytes 998 to 1493, with the
                                                    // same 496-byte cap.
                                                    Array.Copy(flashConfig2, 998, flashBlock, 0, ((flashConfig2.Length < 1494) ? (flashConfig2.Length - 998) : (496)));
                                                    usbComm.writeFlash((short)MiriVanDeviceCommands.UsbWriteAutopilot, 2, flashBlock);

                                                    Thread.Sleep(500);

                                                    if (flashConfig2.Length > 1494)
                                                    {
                                                        //Build the fourth block, then write to flash
                                                        for (int i = 3; i < flashBlock.Length; i++) flashBlock[i] = 0xff;
                                                        // This last copy has no 496 cap, so it relies on the
                                                        // array holding no more than 1494 + 509 bytes.
                                                        Array.Copy(flashConfig2, 1494, flashBlock, 0, flashConfig2.Length - 1494);
                                                        usbComm.writeFlash((short)MiriVanDeviceCommands.UsbWriteAutopilot, 3, flashBlock);

                                                        Thread.Sleep(500);
                                                    }
                                                    else
                                                    {
                                                        // Each remaining slot is still written, here with an
                                                        // empty array. readFlashConfig reads all four blocks
                                                        // back.
                                                        usbComm.writeFlash((short)MiriVanDeviceCommands.UsbWriteAutopilot, 3, emptyBlock);
                                                    }
                                                }
                                                else
                                                {
                                                    usbComm.writeFlash((short)MiriVanDeviceCommands.UsbWriteAutopilot, 2, emptyBlock);
                                                    Thread.Sleep(500);
                                                    usbComm.writeFlash((short)MiriVanDeviceCommands.UsbWriteAutopilot, 3, emptyBlock);
                                                }


                                            }
                                            else
                                            {
                                                usbComm.writeFlash((short)MiriVanDeviceCommands.UsbWriteAutopilot, 1, emptyBlock);
                                                Thread.Sleep(500);
                                                usbComm.writeFlash((short)MiriVanDeviceCommands.UsbWriteAutopilot, 2, emptyBlock);
                                                Thread.Sleep(500);
                                                usbComm.writeFlash((short)MiriVanDeviceCommands.UsbWriteAutopilot, 3, emptyBlock);
                                            }
                                        }
                                        else
                                        {
                                            // A schedule array of length zero writes all four
                                            // slots empty.
                                            usbComm.writeFlash((short)MiriVanDeviceCommands.UsbWriteAutopilot, 0, emptyBlock);
                                            Thread.Sleep(500);
                                            usbComm.writeFlash((short)MiriVanDeviceCommands.UsbWriteAutopilot, 1, emptyBlock);
                                            Thread.Sleep(500);
                                            usbComm.writeFlash((short)MiriVanDeviceCommands.UsbWriteAutopilot, 2, emptyBlock);
                                            Thread.Sleep(500);
                                            usbComm.writeFlash((short)MiriVanDeviceCommands.UsbWriteAutopilot, 3, emptyBlock);
                                        }
                                    }
                                }
                                // Sent after the deferred write, so the client learns that the
                                // update it was refused earlier has now been applied.
                                SendBusy("The G-Logger has finished the aquisition which blocked the configuration update - update is now complete.");

                            }
                            else
                            {
                                // Without a pending write, status goes to the client only when it
                                // differs from the previous read. The fail counter resets either
                                // way.
                                if (StatusChanged)
                                {
                                    usbComm.KeepaliveFailCount = 0;
                                    TcpServer.SendToUser(GardetraTCPReplies.GardetraStatusRequestOK, mystat);
                                    UpdateStatus(mystat);
                                }
                                else
                                    usbComm.KeepaliveFailCount = 0;

                            }
                        }

                        break;
                    // The config-send command writes the server's current header to the device
                    // unless pipes are open. In that case it marks the write as pending for the
                    // keep-alive command. After a write, it echoes the config and schedule bytes
                    // back in a config-request-OK frame.
                    case GardetraTCPCommands.GardetraConfigSend:

                        // Here we need to send the configuration out to the EEPROM.
                        // ARM7 Flashing.
                        // First Calculate the configuration.
                        // Then

                        flashConfig  = new byte[0];
                        flashConfig2 = new byte[0];

                        // The status read's return value is ignored. If the read fails,
                        // IsDeviceBusy stays false and the write goes ahead.
                        getStatus(mystat, ref StatusChanged, ref IsDeviceBusy);

                        if (IsDeviceBusy)
                        {
                            updatePending = true;
                            // When busy, the client gets only a busy message, with no
                            // config-request-OK and no fail code.
                            SendBusy("The G-Logger is currently acquiring data - unable to update configuration at this time.");
                        }
                        else
                        {
                            updatePending = false;
                            getConfigInfoArray(TcpServer.fileHeader2, ref flashConfig, ref flashConfig2);

                            // The main config block is written first. The schedule blocks follow
                            // only under the version, model and timestamp conditions below.
                            usbComm.writeFlash((short)MiriVanDeviceCommands.USB_WRITE_FLASH, 0, flashConfig); //blockCount was 129
                            Thread.Sleep(500);


                            tempStr = "";
                            tempStr = System.Text.Encoding.ASCII.GetString(TcpServer.fileHeader2.FirmwareVersion);
                            tempStr = tempStr.Substring(0, tempStr.LastIndexOf("."));  // Only need the first X.X

                            if ((tempStr == "1.2" || tempStr == "1.3") && System.Text.Encoding.ASCII.GetString(TcpServer.manufacturingData.ModelNumber).Substring(0, 4) == "3340")  // Only guppy needs this
                            {
                                if (TcpServer.fileHeader2.AutoConfig.AutoParmTimeStamp != TcpServer.AutoStatus.AutoParmTimeStampFromUnit)
                                {
                                    if (flashConfig2.Length > 0)
                                    {
                                        //Build an empty first block with only 0xff, then write to flash
                                        for (int i = 0; i < flashBlock.Length; i++) flashBlock[i] = 0xff;

                                        Array.Copy(flashConfig2, 2, flashBlock, 501, 4);
                                        Array.Copy(flashConfig2, 6, flashBlock, 0, ((flashConfig2.Length < 502) ? (flashConfig2.Length - 6) : (496)));
                                        usbComm.writeFlash((short)MiriVanDeviceCommands.UsbWriteAutopilot, 0, flashBlock);

                                        Thread.Sleep(1500);

                                        if (flashConfig2.Length > 502)
                                        {
                                            //Build the second block, then write to flash
                                            for (int i = 3; i < flashBlock.Length; i++) flashBlock[i] = 0xff;
                                            Array.Copy(flashConfig2, 502, flashBlock, 0, ((flashConfig2.Length < 998) ? (flashConfig2.Length - 502) : (496)));
                                            usbComm.writeFlash((short)MiriVanDeviceCommands.UsbWriteAutopilot, 1, flashBlock);

                                            Thread.Sleep(500);

                                            if (flashConfig2.Length > 998)
                                            {
                                                //Build the third block, then write to flash
                                                for (int i = 3; i < flashBlock.Length; i++) flashBlock[i] = 0xff;
                                                Array.Copy(flashConfig2, 998, flashBlock, 0, ((flashConfig2.Length < 1494) ? (flashConfig2.Length - 998) : (496)));
                                                usbComm.writeFlash((short)MiriVanDeviceCommands.UsbWriteAutopilot, 2, flashBlock);

                                                Thread.Sleep(500);

                                                if (flashConfig2.Length > 1494)
                                                {
                                                    //Build the fourth block, then write to flash
                                                    for (int i = 3; i < flashBlock.Length; i++) flashBlock[i] = 0xff;
                                                    Array.Copy(flashConfig2, 1494, flashBlock, 0, flashConfig2.Length - 1494);
                                                    usbComm.writeFlash((short)MiriVanDeviceCommands.UsbWriteAutopilot, 3, flashBlock);

                                                    Thread.Sleep(500);
                                                }
                                                else
                                                {
                                                    usbComm.writeFlash((short)MiriVanDeviceCommands.UsbWriteAutopilot, 3, emptyBlock);
                                                }
                                            }
                                            else
                                            {
                                                usbComm.writeFlash((short)MiriVanDeviceCommands.UsbWriteAutopilot, 2, emptyBlock);
                                                Thread.Sleep(500);
                                                usbComm.writeFlash((short)MiriVanDeviceCommands.UsbWriteAutopilot, 3, emptyBlock);
                                            }


                                        }
                                        else
                                        {
                                            usbComm.writeFlash((short)MiriVanDeviceCommands.UsbWriteAutopilot, 1, emptyBlock);
                                            Thread.Sleep(500);
                                            usbComm.writeFlash((short)MiriVanDeviceCommands.UsbWriteAutopilot, 2, emptyBlock);
                                            Thread.Sleep(500);
                                            usbComm.writeFlash((short)MiriVanDeviceCommands.UsbWriteAutopilot, 3, emptyBlock);
                                        }
                                    }
                                    else
                                    {
                                        usbComm.writeFlash((short)MiriVanDeviceCommands.UsbWriteAutopilot, 0, emptyBlock);
                                        Thread.Sleep(500);
                                        usbComm.writeFlash((short)MiriVanDeviceCommands.UsbWriteAutopilot, 1, emptyBlock);
                                        Thread.Sleep(500);
                                        usbComm.writeFlash((short)MiriVanDeviceCommands.UsbWriteAutopilot, 2, emptyBlock);
                                        Thread.Sleep(500);
                                        usbComm.writeFlash((short)MiriVanDeviceCommands.UsbWriteAutopilot, 3, emptyBlock);
                                    }
                                }
                            }
                            // The echo frame's length field holds both arrays' total. For example,
                            // 512 + 54 = 566.
                            temp = new byte[flashConfig.Length + flashConfig2.Length + 4];

                            reply = BitConverter.GetBytes((System.UInt16)GardetraTCPReplies.GardetraConfigRequestOK);
                            Array.Reverse(reply);
                            Array.Copy(reply, 0, temp, 0, 2);


                            reply = BitConverter.GetBytes((System.UInt16)(flashConfig.Length + flashConfig2.Length));
                            Array.Reverse(reply);
                            Array.Copy(reply, 0, temp, 2, 2);

                            Array.Copy(flashConfig, 0, temp, 4, flashConfig.Length);

                            // The schedule bytes follow the config bytes directly, in the layout
                            // getConfigInfoArray built.
                            Array.Copy(flashConfig2, 0, temp, flashConfig.Length + 4, flashConfig2.Length);

                            TcpServer.SendToUser(temp);

                        }
                        // Here we report the return of this.

                        break;

                    // The delete command splits FileList on spaces and drops empty entries, so a
                    // name containing a space arrives as two names. Each name is removed in turn,
                    // then the refreshed directory is sent.
                    case GardetraTCPCommands.GardetraDelFile:
                        // Here we should delete a file or files.  There is no provision for erasing
                        // all .. but that is in the works.
                        // Here we break out the files.

                        char[] separator;
                        separator = new char[1];
                        separator[0] = ' ';
                        string[] myList;
                        int fileIndex;

                        myList = TcpServer.FileList.Split(separator,
                            StringSplitOptions.RemoveEmptyEntries);


                        for (fileIndex = 0; fileIndex < myList.Length; fileIndex++)
                        {
                            usbComm.rmSdFile(myList[fileIndex]);
                        }
                            

                        // Once that is done, lets get the list of files from the device.

                        Thread.Sleep(500); // Need a delay here.

                        // After the deletes, the client gets the new listing in the same frame the
                        // directory command uses.
                        GardetraGetDirectory();

                        break;

                    case GardetraTCPCommands.GardetraGetDir:
                        // This represents a plain old get directory.

                        GardetraGetDirectory();

                        break;


                    // The config-request command behaves two ways. In simulator mode it answers
                    // from the server's in-memory header. Otherwise it reads the device's config
                    // and schedule, loads them into the server, re-serialises and sends them.
                    case GardetraTCPCommands.GardetraConfigRequest:
                        // Here we should read the configuration and send it back.

                        flashConfig  = new byte[0];
                        flashConfig2 = new byte[0];
                        updatePending = false;

                        reply = new byte[2];

                        // Simulator mode never touches the device, and it fails only when the
                        // header has not been initialised.
                        if (chkSimulator.Checked)
                        { 
                            // Check to see if the configuration has been initialized.

                            if (TcpServer.fileHeader2.Initialized == false)
                            {
                                TcpServer.SendToUser(BrimeVan.GardetraTCPReplies.GardetraConfigRequestFail);
                            }
                            else
                            {
                                getConfigInfoArray(TcpServer.fileHeader2, ref flashConfig, ref flashConfig2);


                                temp = new byte[flashConfig.Length + flashConfig2.Length + 4];

                                reply = BitConverter.GetBytes((System.UInt16)GardetraTCPReplies.GardetraConfigRequestOK);
                                Array.Reverse(reply);
                                Array.Copy(reply, 0, temp, 0, 2);


                                reply = BitConverter.GetBytes((System.UInt16)(flashConfig.Length + flashConfig2.Length));
                                Array.Reverse(reply);
                                Array.Copy(reply, 0, temp, 2, 2);

                                Array.Copy(flashConfig, 0, temp, 4, flashConfig.Length);

                                Array.Copy(flashConfig2, 0, temp, flashConfig.Length + 4, flashConfig2.Length);

                                TcpServer.SendToUser(temp);
                            }
                        }
                        else        // for the client
                        {
                            //Here we send the configuration from the device along.

                            temp = new byte[0];

                            // Get the fileHeader as from the device.
                            if (readFlashConfig(ref flashConfig))
                            {
                                // The bytes read from the device replace the server's header
                                // before anything is sent, so later config sends start from the
                                // device's values.
                                TcpServer.setConfigInfoArray(flashConfig);
                                

                                getConfigInfoArray( TcpServer.fileHeader2, ref temp, ref flashConfig2);

                                // The re-serialised config block overwrites the start of the bytes
                                // read from the device, and the schedule bytes after it stay as
                                // read. This assumes the device array is at least as long as the
                                // serialised block.
                                Array.Copy(temp, flashConfig, temp.Length);

                                temp = new byte[flashConfig.Length + 4];

                                reply = BitConverter.GetBytes((System.UInt16)GardetraTCPReplies.GardetraConfigRequestOK);
                                Array.Reverse(reply);
                                Array.Copy(reply, 0, temp, 0, 2);


                                reply = BitConverter.GetBytes((System.UInt16)flashConfig.Length);
                                Array.Reverse(reply);
                                Array.Copy(reply, 0, temp, 2, 2);

                                Array.Copy(flashConfig, 0, temp, 4, flashConfig.Length);
                                // Remembers the unit's schedule timestamp. The config-send and
                                // keep-alive writes compare against it so that an unchanged
                                // schedule is not rewritten.
                                TcpServer.AutoStatus.AutoParmTimeStampFromUnit = TcpServer.fileHeader2.AutoConfig.AutoParmTimeStamp;


                                TcpServer.SendToUser(temp);

                            }
                            else
                            {
                                TcpServer.SendToUser(BrimeVan.GardetraTCPReplies.GardetraConfigRequestFail);

                            }

                        }

                        break;
                    // The silent config-request command works like the config-request command but
                    // uses its own reply code. It sends the bytes as read from the device without
                    // re-serialising them, and it leaves updatePending alone.
                    case GardetraTCPCommands.GardetraSilentConfigReq:
                        // Here we should read the configuration and send it back.

                        flashConfig = new byte[0];
                        flashConfig2 = new byte[0];

                        reply = new byte[2];

                        if (chkSimulator.Checked)
                        {
                            // Check to see if the configuration has been initialized.

                            if (TcpServer.fileHeader2.Initialized == false)
                            {
                                TcpServer.SendToUser(BrimeVan.GardetraTCPReplies.GardetraConfigRequestFail);
                            }
                            else
                            {
                                getConfigInfoArray(TcpServer.fileHeader2, ref flashConfig, ref flashConfig2);


                                temp = new byte[flashConfig.Length + flashConfig2.Length + 4];

                                reply = BitConverter.GetBytes((System.UInt16)GardetraTCPReplies.GARDETRASilentConfigReqOK);
                                Array.Reverse(reply);
                                Array.Copy(reply, 0, temp, 0, 2);


                                reply = BitConverter.GetBytes((System.UInt16)(flashConfig.Length + flashConfig2.Length));
                                Array.Reverse(reply);
                                Array.Copy(reply, 0, temp, 2, 2);

                                Array.Copy(flashConfig, 0, temp, 4, flashConfig.Length);

                                Array.Copy(flashConfig2, 0, temp, flashConfig.Length + 4, flashConfig2.Length);

                                TcpServer.SendToUser(temp);
                            }
                        }
                        else    // here for the client
                        {
                            //Here we send the configuration from the device along.

                            flashConfig = new byte[0];

                            // Get the fileHeader as from the device.
                            if (readFlashConfig(ref flashConfig))
                            {
                                reply = new byte[2];

                                temp = new byte[flashConfig.Length + 4];

                                reply = BitConverter.GetBytes((System.UInt16)GardetraTCPReplies.GARDETRASilentConfigReqOK);
                                Array.Reverse(reply);
                                Array.Copy(reply, 0, temp, 0, 2);


                                reply = BitConverter.GetBytes((System.UInt16)(flashConfig.Length));
                                Array.Reverse(reply);
                                Array.Copy(reply, 0, temp, 2, 2);

                                Array.Copy(flashConfig, 0, temp, 4, flashConfig.Length);

                                // The server's header is loaded after the frame is built, so the
                                // bytes sent are exactly what was read.
                                TcpServer.setConfigInfoArray(flashConfig);
                                TcpServer.AutoStatus.AutoParmTimeStampFromUnit = TcpServer.fileHeader2.AutoConfig.AutoParmTimeStamp;


                                TcpServer.SendToUser(temp);

                            }
                            else
                            {
                                TcpServer.SendToUser(BrimeVan.GardetraTCPReplies.GardetraConfigRequestFail);

                            }

                        }

                        break;

                    // An unknown command gets no reply.
                    default:
                        break;
                }   // switch
            }
            /// <summary>
            /// Reads the configuration from flash block 129. For firmware 1.2/1.3 it then adds a
            /// 2-byte big-endian record count, the 4-byte schedule timestamp, and the 16-byte
            /// schedule records from blocks 135 index 0 to 3, the same layout as the autoArray from
            /// getConfigInfoArray. It returns false when the read of block 129 fails, and configArray
            /// is then left as passed in.
            /// </summary>
            private bool readFlashConfig(ref byte[] configArray)
            {

                // Each flash read replaces this array. It starts empty so that readFlash fills it.
                byte[] configFlash = new byte[0];
                int length;
                int pos    =  0;
                int p_RecNum_stripped = 0;
                int p_length          = 0;
                int recordCount       = 0;

                byte[] temp = new byte[2];

                // Fixed work buffer. With a 512-byte config block and 31 records per schedule
                // block, the worst case is 512 + 6 + 4 × 496 = 2502 bytes, which fits in 2566.
                byte[] flashBuffer = new byte[2566]; // should be more than enough for station mode; for standalone we need 2x(512-6)+ 8*2562 space


                string tempStr;
                // If this read fails, nothing else is read and configArray keeps the array the
                // caller passed in.
                if (usbComm.readFlash((short)MiriVanDeviceCommands.USB_READ_FLASH, 0, ref configFlash))
                {
                    Array.Copy(configFlash, flashBuffer, configFlash.Length);
                    length    = configFlash.Length;

                    // Both p_length and pos mark where the 6-byte schedule header starts, right
                    // after the config bytes.
                    p_length = length;
                    pos = length;

                    // Reserves the count and timestamp slots, so the records start at config
                    // length + 6.
                    length += 6;//4 + 2;


                    tempStr = "";
                    tempStr = System.Text.Encoding.ASCII.GetString(TcpServer.fileHeader2.FirmwareVersion);
                    tempStr = tempStr.Substring(0, tempStr.LastIndexOf("."));  // Only need the first X.X

                    // Other firmware versions get only the 6 reserved bytes: a zero count written
                    // below and a zero timestamp.
                    if ((tempStr == "1.2" || tempStr == "1.3"))
                    {
                        configFlash = new byte[0];

                        // If block 0 fails to read, no records are added and the result still ends
                        // with the 6 reserved bytes.
                        if (usbComm.readFlash((short)MiriVanDeviceCommands.UsbReadAutopilot, 0, ref configFlash))
                        {


                            // The timestamp stored at offset 501 of block 0 lands at config length
                            // + 2, the same place getConfigInfoArray puts it in autoArray.
                            Array.Copy(configFlash, 501, flashBuffer, length - 4, 4);
                            // Only the leading records found in the block are appended, count × 16
                            // bytes from its start.
                            Array.Copy(stripAutopilotFlash(0,configFlash,ref recordCount), 0, flashBuffer, length, recordCount*16 );

                            p_RecNum_stripped += recordCount;
                            length += recordCount * 16;

                            recordCount = 0;

                            configFlash = new byte[0];
                            // Blocks 1 to 3 are appended in order, each right after the records of
                            // the block before.
                            usbComm.readFlash((short)MiriVanDeviceCommands.UsbReadAutopilot, 1, ref configFlash);

                            Array.Copy(stripAutopilotFlash(0,configFlash,ref recordCount), 0, flashBuffer, length, recordCount*16);
                            p_RecNum_stripped += recordCount;
                            length += recordCount * 16;

                            recordCount = 0;

                            configFlash = new byte[0];
                            usbComm.readFlash((short)MiriVanDeviceCommands.UsbReadAutopilot, 2, ref configFlash);

                            Array.Copy(stripAutopilotFlash(0,configFlash,ref recordCount), 0, flashBuffer, length, recordCount * 16);
                            p_RecNum_stripped += recordCount;
                            length += recordCount * 16;

                            recordCount = 0;

                            configFlash = new byte[0];
                            usbComm.readFlash((short)MiriVanDeviceCommands.UsbReadAutopilot, 3, ref configFlash);

                            Array.Copy(stripAutopilotFlash(0,configFlash,ref recordCount), 0, flashBuffer, length, recordCount * 16);
                            p_RecNum_stripped += recordCount;
                            length += recordCount * 16;

                            recordCount = 0;

                            // This writes the count in host order at p_length. The write below
                            // covers the same two bytes in big-endian, and that is the value that
                            // stays.
                            temp = BitConverter.GetBytes((ushort)p_RecNum_stripped);
                            Array.Copy(temp, 0, flashBuffer, p_length, 2);
                        }
                        
                    }


                    // The count is stored big-endian at pos, matching the count field at the start
                    // of getConfigInfoArray's autoArray.
                    temp = BitConverter.GetBytes((ushort)p_RecNum_stripped);
                    Array.Reverse(temp);
                    Array.Copy(temp, 0, flashBuffer, pos, 2);

                    // The result is trimmed to the bytes actually filled. Three records give 512 +
                    // 6 + 3 × 16 = 566.
                    configArray = new byte[length];

                    Array.Copy(flashBuffer, configArray, configArray.Length);
                    return true;
                }



                return false;

            }

            /// <summary>
            /// Starts the USB reader worker with the given read type. If an earlier read is still
            /// running, it sets IsStopped every 100 ms until the worker finishes, because
            /// RunWorkerAsync throws while the worker is busy. The wait has no time limit.
            /// </summary>
            private void RunAsync(UsbComm.ReadType readType)
            {
                // here we waiting until the thread will be completed
                while (USBCommBackgroundWorker.IsBusy)
                {
                    usbComm.IsStopped = true;
                    System.Threading.Thread.Sleep(100);
                }

                // The read type reaches USBCommBackgroundWorker_DoWork as e.Argument.
                USBCommBackgroundWorker.RunWorkerAsync(readType);
            }
            
            /// <summary>
            /// Counts the leading 16-byte records up to the first one whose first byte is 0xFF,
            /// adding to count. Callers reset count to 0 first, then copy count × 16 bytes from the
            /// start of the returned array. An empty block adds nothing.
            /// </summary>
            private byte [] stripAutopilotFlash(int blockNumber, byte[] flashConfig, ref int count)
            {
                byte[] autoFlashConfig;
                int i;
                for (i = 0; i < flashConfig.Length; i += 16)
                {
                    // Only the first byte of each record is tested, so a record with 0xFF as its
                    // status byte ends the scan.
                    if (flashConfig[i] != 0xff)
                        count++;
                    else
                        break;

                }

                autoFlashConfig = new byte[count * 16];
                Array.Copy(flashConfig , 0, autoFlashConfig , 0 , count * 16);

                return flashConfig;
                
            }
            /// <summary>
            /// Lists the device's root directory, filters it with parseDir and sends it along with
            /// the free space from the last status read. The frame is a code, 4 bytes of big-endian
            /// free space, a 2-byte length and then ASCII text.
            /// </summary>
            private void GardetraGetDirectory()
            {
                byte[] temp;
                byte[] reply;
                List<string> fileList= null;


                string fList = "";
                // Can match string with "SanDisk"   normal files and dirs have: "12/08/10 04:42p       <DIR>          SCSI"    and   "12/07/10 11:10p             4330 system~1.cfg"
                //I need free size from this command; this will also show "partial files" => file size which have not been closed
                //Index = 0, Value = "calldata~.csv"
                //Index = 1, Value = "   12/08/10 05:10p               358 calldata.csv"
                //Index = 2, Value = "   12/08/10 04:35p                   not closed yet"
                //Index = 3, Value = "12/08/10 05:10p       <DIR>          SCSI"
                //Index = 4, Value = "12/08/10 05:09p             14845 main~76.bin"
                //Index = 5, Value = "12/08/10 04:49p              4412 main~77.bin"

                //Index = 181, Value = "12/08/10 05:35p      "    item split up
                //Index = 182, Value = "      <DIR>"    
                //Index = 183, Value = "          SCSI"    
                //Index = 184, Value = "12/08/10 05:35p     "     
                //Index = 185, Value = "        14845 main~76.bin"
                //Index = 186, Value = "12/08/10 05:35p     "     
                //Index = 187, Value = "         4412 main~77.bin"
                //Index = 188, Value = " 60128/08/10 05:11p     "     
                //Index = 189, Value = "        24565 solaramb.cfg"

                usbComm.listDir("", ref fileList, ref fList);

                // Apply filter
                fList = parseDir(fList);

                Debug.WriteLine("DirLength" + fList.Length);
                // 8 header bytes: 2 for the code, 4 for the free space and 2 for the length.
                temp = new byte[8 + fList.Length];

                reply = BitConverter.GetBytes((System.UInt16)GardetraTCPReplies.GardetraGetDirOK);
                Array.Reverse(reply);
                Array.Copy(reply, 0, temp, 0, 2);

                // kbFree comes from usbStat, so it reflects the most recent getStatus call rather
                // than a read made here.
                reply = BitConverter.GetBytes(usbStat.kbFree);
                Array.Reverse(reply);
                Array.Copy(reply, 0, temp, 2, 4);

                // The length is the filtered text's character count. ASCII encoding gives the same
                // number of bytes.
                reply = BitConverter.GetBytes((System.UInt16)fList.Length);
                Array.Reverse(reply);
                Array.Copy(reply, 0, temp, 6, 2);

                reply = new byte[Encoding.ASCII.GetByteCount(fList)];
                reply = Encoding.ASCII.GetBytes(fList);
                Array.Copy(reply, 0, temp, 8, reply.Length);
                TcpServer.SendToUser(temp);

            }

            /// <summary>
            /// Reads the event log as text and sends it as a code, a 2-byte length and ASCII text.
            /// On failure only the local log shows the error, and the client gets no frame.
            /// </summary>
            private void GetAndReportEventLog()
            {
                string log = "";
                // Check capablilities.
                if (usbComm.getSdLog(MiriVanDeviceCommands.USB_GET_EVENT_LOG, ref log))
                {                        
                    UpdateThis("Read Event Log.");
                    // The buffer is sized by character count. ASCII gives one byte per character,
                    // so the text fills it exactly.
                    byte[] reply = new byte[4 + log.Length];

                    byte[] temp = new byte[2];
                    temp = BitConverter.GetBytes((System.UInt16)GardetraTCPReplies.GardetraEventLog);
                    Array.Reverse(temp);
                    Array.Copy(temp, 0, reply, 0, 2);

                    temp = BitConverter.GetBytes((System.UInt16)log.Length);
                    Array.Reverse(temp);
                    Array.Copy(temp, 0, reply, 2, 2);

                    temp = new byte[Encoding.ASCII.GetByteCount(log)];
                    temp = Encoding.ASCII.GetBytes(log);
                    Array.Copy(temp, 0, reply, 4, temp.Length);

                    TcpServer.SendToUser(reply);

                }
                else
                {
                    UpdateThis("Error: Couldn't read Event Log.");
                }
            }


            /// <summary>
            /// Warning-log counterpart of GetAndReportEventLog, with its own reply code.
            /// </summary>
            private void GetAndReportWarningLog()
            {
                string log = "";
                // Check capablilities.
                if (usbComm.getSdLog(MiriVanDeviceCommands.USB_GET_WARNING_LOG, ref log))
                {                        
                    UpdateThis("Read Warning Log.");
                    byte[] reply = new byte[4 + log.Length];

                    byte[] temp = new byte[2];
                    temp = BitConverter.GetBytes((System.UInt16)GardetraTCPReplies.GardetraWarningLog);
                    Array.Reverse(temp);
                    Array.Copy(temp, 0, reply, 0, 2);

                    temp = BitConverter.GetBytes((System.UInt16)log.Length);
                    Array.Reverse(temp);
                    Array.Copy(temp, 0, reply, 2, 2);

                    temp = new byte[Encoding.ASCII.GetByteCount(log)];
                    temp = Encoding.ASCII.GetBytes(log);
                    Array.Copy(temp, 0, reply, 4, temp.Length);

                    TcpServer.SendToUser(reply);

                }
                else
                {
                    UpdateThis("Error: Couldn't read Warning Log.");
                }
            }

            /// <summary>
            /// Sends text to the client as a GardetraMessage frame with a 2-byte length, so a
            /// message must stay under 65536 characters.
            /// </summary>
            private void SendMessage(string message)
            {
                // Non-ASCII characters still take one byte each, encoded as '?', so the frame size
                // matches the length field.
                byte[] reply = new byte[4 + message.Length];

                byte[] temp = new byte[2];
                temp = BitConverter.GetBytes((System.UInt16)GardetraTCPReplies.GardetraMessage);
                Array.Reverse(temp);
                Array.Copy(temp, 0, reply, 0, 2);

                temp = BitConverter.GetBytes((System.UInt16)message.Length);
                Array.Reverse(temp);
                Array.Copy(temp, 0, reply, 2, 2);

                temp = new byte[Encoding.ASCII.GetByteCount(message)];
                temp = Encoding.ASCII.GetBytes(message);
                Array.Copy(temp, 0, reply, 4, temp.Length);

                TcpServer.SendToUser(reply);
            }

            /// <summary>
            /// Same framing as SendMessage but with the busy reply code. The client receives it
            /// when a start or config write is refused, and when a deferred write completes.
            /// </summary>
            private void SendBusy(string message)
            {
                byte[] reply = new byte[4 + message.Length];

                byte[] temp = new byte[2];
                temp = BitConverter.GetBytes((System.UInt16)GardetraTCPReplies.GardetraBusy);
                Array.Reverse(temp);
                Array.Copy(temp, 0, reply, 0, 2);

                temp = BitConverter.GetBytes((System.UInt16)message.Length);
                Array.Reverse(temp);
                Array.Copy(temp, 0, reply, 2, 2);

                temp = new byte[Encoding.ASCII.GetByteCount(message)];
                temp = Encoding.ASCII.GetBytes(message);
                Array.Copy(temp, 0, reply, 4, temp.Length);

                TcpServer.SendToUser(reply);
            }
            /// <summary>
            /// Error-log counterpart of GetAndReportEventLog.
            /// </summary>
            private void GetAndReportErrorLog()
            {
                string log = "";
                // Check capablilities.
                if (usbComm.getSdLog(MiriVanDeviceCommands.USB_GET_ERROR_LOG, ref log))
                {                        
                    UpdateThis("Read Error Log.");
                    byte[] reply = new byte[4 + log.Length];

                    byte[] temp = new byte[2];
                    temp = BitConverter.GetBytes((System.UInt16)GardetraTCPReplies.GardetraErrorLog);
                    Array.Reverse(temp);
                    Array.Copy(temp, 0, reply, 0, 2);

                    temp = BitConverter.GetBytes((System.UInt16)log.Length);
                    Array.Reverse(temp);
                    Array.Copy(temp, 0, reply, 2, 2);

                    temp = new byte[Encoding.ASCII.GetByteCount(log)];
                    temp = Encoding.ASCII.GetBytes(log);
                    Array.Copy(temp, 0, reply, 4, temp.Length);

                    TcpServer.SendToUser(reply);

                }
                else
                {
                    UpdateThis("Error: Couldn't read Error Log.");
                }
            }
            #region Event Handling
            //State logging is handled here.'
            private void UsbEventhandler(object sender, UsbError ue)
            {
                // Writes the USB error's description to debug output.
                Debug.WriteLine(" USB Error " + ue.Description);
            }

            /// <summary>
            /// Runs eventReadEndpoint for the chosen read type on a pool thread. The worker stays
            /// busy until that call returns, and that is what RunAsync waits on.
            /// </summary>
            private void USBCommBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
            {
                UsbComm.ReadType readType = (UsbComm.ReadType)e.Argument;
                // A pool thread keeps its name, and a name can be set only once.
                if (Thread.CurrentThread.Name == null)
                    Thread.CurrentThread.Name = "backgroundWorker1_DoWork";


                // This call stays active for the whole read. Stop commands and RunAsync end it
                // through usbComm.IsStopped.
                usbComm.eventReadEndpoint(readType);   // starting file reading now (thread still active)
            }

            private void USBCommBackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
            {
            }

            /// <summary>
            /// Sends a firmware file to the device on a worker thread. It checks the file, sends an
            /// initial command whose success begins the process, then decrypts the file line by
            /// line and sends it in chunks of about 4 KB. It compares the device's byte count with
            /// the host's, and finally reopens the device to restore its clock, manufacturing data
            /// and configuration.
            /// </summary>
            private void ReflashBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
            {
                if (Thread.CurrentThread.Name == null)
                    Thread.CurrentThread.Name = "Reflash";
                solriZo.crypto crypt;
                string key;
                string sLine;
                StreamReader sr;
                byte[] bsLine;
                Int16 bpos;
                int totalBytes;

                // ReflashFile is set in reflashButton_Click before the worker starts.
                if (!File.Exists(ReflashFile))
                {
                    deviceInfo.status = "This file name doesn't exist.";
                    SendMessage(deviceInfo.status);
                    TcpServer.SendToUser(BrimeVan.GardetraTCPReplies.GardetraFlashFail);
                    UpdateThis(deviceInfo.status);
                    return;
                }
                // Tell the usbComm interface to stop the Bulk Pipe while we are reFlashing the Device.
                // USB
                // 
                if (usbComm.writeCommand(MiriVanDeviceCommands.UsbGetSdDir, 0))
                {
                    // Progress text goes both to the client as a message and, below, to the local
                    // log.
                    deviceInfo.status = "Erasing old user app...";
                    SendMessage(deviceInfo.status);
                }
                else
                {
                    deviceInfo.status="Fatal error:  Failed to begin reflash process";
                    SendMessage(deviceInfo.status);
                    TcpServer.SendToUser(BrimeVan.GardetraTCPReplies.GardetraFlashFail);
                    UpdateThis(deviceInfo.status);
                    return;
                }



                UpdateThis(deviceInfo.status);
                // Short pause after the initial command before the data starts.
                Thread.Sleep(250);
                deviceInfo.status = "Reprogramming...This may take a minute";
                UpdateThis(deviceInfo.status);
                SendMessage(deviceInfo.status);

                // The key comes from GenerateKey on the selected file. DecryptFile returns a
                // reader over the decrypted text, which is read line by line below.
                crypt = new solriZo.crypto();
                key = crypt.GenerateKey(ReflashFile);
                sr = crypt.DecryptFile(ReflashFile, key);
                // Chunk buffer. Lines are added until at least 4050 bytes are held. With the
                // newline and the closing zero, a chunk fits in 4096 only while every line is 45
                // characters or fewer.
                bsLine = new byte[4096];
                bpos = 0;
                totalBytes = 0;

                while ((sLine = sr.ReadLine()) != null)
                {
                    // Alert server to reflash progress
                    UpdateThisNoFormat(".");

                    // Each character is cast to a byte, which keeps only its low 8 bits. ReadLine
                    // strips line endings, so every line is sent with a single newline.
                    foreach (char c in sLine)
                    {
                        bsLine[bpos++] = (byte)c;
                    }
                    bsLine[bpos++] = (byte)'\n';
                    // Chunks are cut only at line ends, so a line is never split across two
                    // chunks.
                    if (bpos >= 4050)
                    {
                            
                            // The zero byte ends the chunk and is counted in bpos. So totalBytes
                            // includes one terminator per chunk, and the device's byte count is
                            // compared against that total.
                            bsLine[bpos++] = 0;
                            int numTries = 0;
                            bool status = false;								
                            // Up to 10 attempts, with a 50 ms wait before each. The same buffer is
                            // resent on every try.
                            while(numTries++ < 10 && !status){
                                Thread.Sleep(50);								
                                status = usbComm.sendNextFlashChunk(ref bsLine, bpos);
                            }

                            // After the tenth refusal the reflash stops, the reader is closed and
                            // the client gets the flash-fail code.
                            if (!status){
                                deviceInfo.status = "Error: flash chunk rejected by device";
                                SendMessage(deviceInfo.status);
                                TcpServer.SendToUser(BrimeVan.GardetraTCPReplies.GardetraFlashFail);
                                sr.Close();
                                return;
                            }

                            totalBytes += bpos;
                            bpos = 0;
                    }
                }
                UpdateThisNoFormat("\r\n");
                // Whatever remains after the last full chunk is sent the same way, terminator
                // included.
                if (bpos > 0)
                {
                    bsLine[bpos++] = 0;
                    int numTries = 0;
                    bool status = false;								
                    while(numTries++ < 10 && !status){
                        Thread.Sleep(50);								
                        status = usbComm.sendNextFlashChunk(ref bsLine, bpos);
                    }

                    if (!status){
                        deviceInfo.status = "Error: flash chunk rejected by device";
                        SendMessage(deviceInfo.status);
                        TcpServer.SendToUser(BrimeVan.GardetraTCPReplies.GardetraFlashFail);
                        sr.Close();
                        return;
                    }

                    totalBytes += bpos;
                    bpos = 0;
                }


                sr.Close();


                // Pause before asking the device how much it received.
                Thread.Sleep(500);

                MiriVanReflashStatus reflashStatus = new MiriVanReflashStatus();

                // Compares the device's received total with the host's total. In simulator mode
                // the device count is replaced with the host count, so the comparison passes.
                if (usbComm.getSdStatus(ref reflashStatus))
                {
                    // This text is kept only when the counts differ. It is then placed in front of
                    // the error text.
                    deviceInfo.status = "Device reflash state:  " + reflashStatus.reflashState + ".\r\n" +
                             "Device received " + reflashStatus.nBytesRxdTotal + " bytes total.\r\n" +
                             "Device info:  " + reflashStatus.lastMsg + ".";
                    
                    if (chkSimulator.Checked)
                        reflashStatus.nBytesRxdTotal = (uint)totalBytes;
                    if ((long)reflashStatus.nBytesRxdTotal == totalBytes)
                    {
                        deviceInfo.status = "User App Reprogrammed successfully!";
                        SendMessage(deviceInfo.status);
                        TcpServer.SendToUser(BrimeVan.GardetraTCPReplies.GardetraFlashOK);
                    }
                    else
                    {
                        deviceInfo.status = deviceInfo.status + "Fatal error: host sent " +
                            totalBytes + " bytes but device received " +
                            reflashStatus.nBytesRxdTotal + " bytes";
                        SendMessage(deviceInfo.status);
                        TcpServer.SendToUser(BrimeVan.GardetraTCPReplies.GardetraFlashFail);
                    }
                }
                else
                {
                    // A failed status read tells the client only through a message, with no
                    // flash-fail code, and the restart below still runs.
                    deviceInfo.status = "Error: Couldn't read device status.";
                    SendMessage(deviceInfo.status);
                }
                UpdateThis(deviceInfo.status);
                MiriVanStatus status2 = new MiriVanStatus();

                bool StatusChanged, openSuccess;

                StatusChanged = false;
                openSuccess = false;
                deviceInfo.status = "Restarting Device... Please wait";
                SendMessage(deviceInfo.status);
                UpdateThis("Restarting Device... Please wait");
                // Closes the device and waits 5 seconds, printing a dot each second. It then
                // retries opening for up to 10 seconds in 100 ms steps.
                usbComm.closeSmartSensor();
                for (int i = 0; i < 5; i++)
                {
                    // Wait for termination to complete
                    Thread.Sleep(1000);
                    UpdateThisNoFormat(".");
                }
                UpdateThisNoFormat("\r\n");
                DateTime myTime = DateTime.Now;
                do
                {
                    // Try to open.
                    if (usbComm.openSmartSensor(ref deviceInfo))
                    {
                        openSuccess = true;
                        UpdateThis("Open");

                        // Get the status.  if an error, report it.
                        if (getStatus(status2, ref StatusChanged) && (status2.superStatus != SupervisorStateEnum.HAPPY))
                        {
                            TcpServer.SendToUser(BrimeVan.GardetraTCPReplies.GardetraStatusError, status2);
                            UpdateStatus(status2);
                        }
                        else
                        {
                            UpdateThis("Restoring Configuration... Please wait");
                            // a bit of a hack to reuse a function here but it does work.
                            usbComm.getVersion(ref TcpServer.fileHeader2.FirmwareVersion);
                            // The version is read again because the device now runs the new
                            // firmware. getConfigInfoArray below chooses its layout from it.
                            DisplayVersion(ref TcpServer.fileHeader2.FirmwareVersion);

                            TcpServer.SendToUser(BrimeVan.GardetraTCPReplies.GardetraRestartOK);

                            Thread.Sleep(500);
                            UpdateThisNoFormat(".\r\n");
                            DateTime now = new DateTime();
                            now = DateTime.Now;

                            // Set the RTC in the device with the computers time.  No adjustment for Time zones.'
                            setRtc(now);

                            // Restore the manufacturing data read before the reflash.
                            usbComm.writeFlash((short)MiriVanDeviceCommands.UsbWriteManufFlash, 0, TcpServer.Manudata);
                            // The manufacturing bytes come from TcpServer.Manudata, which
                            // reflashButton_Click filled before the reflash. If that read failed,
                            // whatever Manudata already held is written.
                            Thread.Sleep(1000);
                            UpdateThisNoFormat(".\r\n");

                            byte[] flashConfig = new byte[0];
                            byte[] flashConfig2 = new byte[0];
                            // The configuration restored here is the server's header, which
                            // reflashButton_Click loaded from the device before the reflash.
                            getConfigInfoArray(TcpServer.fileHeader2, ref flashConfig, ref flashConfig2);
                            usbComm.writeFlash((short)MiriVanDeviceCommands.USB_WRITE_FLASH, 0, flashConfig);

                            // Same time frame as in the open command: 4 header bytes plus the
                            // date, a space and the time.
                            byte[] reply = new byte[5 + now.ToLongDateString().Length + now.ToLongTimeString().Length];
                            byte[] temp = new byte[2];

                            temp = BitConverter.GetBytes((System.UInt16)GardetraTCPReplies.GardetraTimeSet);
                            Array.Reverse(temp);
                            Array.Copy(temp, 0, reply, 0, 2);

                            string tempStr = now.ToLongDateString()
                                     + " "
                                     + now.ToLongTimeString();

                            temp = BitConverter.GetBytes((System.UInt16)tempStr.Length);
                            Array.Reverse(temp);
                            Array.Copy(temp, 0, reply, 2, 2);


                            temp = new byte[Encoding.ASCII.GetByteCount(tempStr)];
                            temp = Encoding.ASCII.GetBytes(tempStr);
                            Array.Copy(temp, 0, reply, 4, temp.Length);

                            TcpServer.SendToUser(reply);

                            Thread.Sleep(1000);                            


                            UpdateThis("Reflash Complete");
                            // After the reset command the session is closed, so the client has to
                            // open the device again.
                            usbComm.writeCommand(MiriVanDeviceCommands.USB_RESET_DEVICE, 0);
                            usbComm.closeSmartSensor();
                        }
                        break;
                    }
                    System.Threading.Thread.Sleep(100);
                } while ((DateTime.Now - myTime).TotalMilliseconds < 10000);
                // If no open succeeds within 10 seconds, the client gets the open-fail code and
                // the device LED turns red.
                if (!openSuccess)
                {
                    UpdateThis("Open Failed");
                    TcpServer.SendToUser(BrimeVan.GardetraTCPReplies.GardetraOpenFail);
                    UpdateLEDDevice(false);
                }
            }


            #endregion Event Handling
            #endregion Process Mgmt


            #region startup
            private void initUsbComm()
            {
            }

            // This launches the TCP server from the GUI.'
            // Here we launch a thread for the server so that we can easily 
            // a) Get it up and running without disrupting the tcp server.
            // b) This should allow us to run the program nonadministrator.
            // Start TCP server code.
            
            private void server_start()
            {
            // Create a new server for the TCP clients to connect on.
                TcpServer = new BrimeVan.GARDETRATcpServer();
                // The USB layer pushes received data straight into the server's queue and keeps a
                // reference to the server.
                usbComm.queDataToUser = TcpServer.queDataToUser;
                usbComm.SolriZo     = TcpServer;

            // Initialize a thread with the TCP methods.
                tcpThread = new System.Threading.Thread(TcpServer.Main);

                // Gives the server a reference back to this form.
                TcpServer.MyUi = this;

            // Wire up the tcp command event handler.'
                TcpServer.RaiseCommandEvent += new EventHandler<TCPCommandEventArgs>(CommandEventHandler);

            // Start the thread.
                tcpThread.Start();
            
            }
            // Handler of the SolriZo from BrimeVanServer Library
            /// <summary>
            /// Handles the FormClosing event of the Form1 control.
            /// </summary>
            /// <param name="sender">The source of the event.</param>
            /// <param name="e">The <see cref="System.Windows.Forms.FormClosingEventArgs"/> instance containing the event data.</param>
            private void Form1_FormClosing(object sender, FormClosingEventArgs e)
            {
                // Closes the device, signals the server loop to end and then aborts its thread.
                // Abort raises ThreadAbortException in that thread instead of waiting for it to
                // notice Done.
                usbComm.closeSmartSensor();
                TcpServer.Done = true;
                tcpThread.Abort();
            }
            #endregion startup







            #region Data Transfer
            /// <summary>
            /// Handles the Load event of the Form1 control.
            /// </summary>
            /// <param name="sender">The source of the event.</param>
            /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
            private void Form1_Load(object sender, EventArgs e)
            {
                // The server starts before anything else, since every command handler and most
                // buttons use TcpServer.
                server_start();
                Get_IP();
                btnMore.Text = "More";
                // Opens in the short layout. The height ends 30 pixels below the hidden banner
                // label, which with the designer values is 117 + 13 + 30 = 160. btnMore_Click uses
                // the same formula.
                this.Height = label9.Location.Y + label9.Size.Height + 30;

        // Display the version number in the title and the console

                System.Reflection.Assembly myApp = System.Reflection.Assembly.GetExecutingAssembly();
                System.Reflection.AssemblyName an = myApp.GetName();
                Version ver = an.Version;

                Console.WriteLine("{0}, Version {1}", an.Name, ver.ToString());
                // The assembly version is added to the window title and also printed to the
                // console.
                this.Text += " " + ver.ToString();



            }

            #endregion Data Transfer

            #region Get Serial number of Tcp V1.0 Servers
            /// <summary>
            /// Gets the IP.
            /// </summary>
            #endregion
            private void Get_IP()
            {
                // Here we get our ip address and display it.
                IPHostEntry iPHostEntry = Dns.GetHostEntry(Dns.GetHostName());
                // The host name is written to both the log and its read-only box.
                UpdateText(Dns.GetHostName());
                txtCompName.Text = Dns.GetHostName();
                // Every IPv4 address is logged. The box ends up showing the last one in the list.
                foreach (IPAddress ip in iPHostEntry.AddressList)
                {
                    if (ip.AddressFamily == AddressFamily.InterNetwork)
                    {
                        UpdateText(ip.ToString());
                        txtIP.Text = ip.ToString();
                    }
                }
            }

            // This is where actual device 
            private void setRtc(DateTime myNow)
            {
                // Copies the local time field by field. DayOfWeek counts Sunday as 0, and the year
                // is narrowed to Int16.
                MiriVanRtc mydevicertc = new MiriVanRtc();
                mydevicertc.year = (Int16)myNow.Year;
                mydevicertc.month = (byte)myNow.Month;
                mydevicertc.mday = (byte)myNow.Day;

                mydevicertc.wday = (byte)((int)myNow.DayOfWeek);
                mydevicertc.hour = (byte)myNow.Hour;
                mydevicertc.min = (byte)myNow.Minute;
                mydevicertc.sec = (byte)myNow.Second;
                // Success or failure is only logged. The callers go on either way.
                if (usbComm.setRtc(ref mydevicertc))
                {
                    UpdateThis("Device time/date is set.");
                }
                else
                {
                    UpdateThis("Error: Couldn't set device time/date.");
                }

            }

            /// <summary>
            /// Gets the status.
            /// </summary>
            /// <param name="sdStatus">The sd status.</param>
            /// <param name="StatusChanged">if set to <c>true</c> [status changed].</param>
            /// <returns></returns>
            private bool getStatus(MiriVanStatus sdStatus, ref bool StatusChanged)
            {
                //Overload of getStatus to preserve the usages above
                bool pipesBusy = false;
                return getStatus(sdStatus, ref StatusChanged, ref pipesBusy);
            }
            /// <summary>
            /// Gets the status.
            /// </summary>
            /// <param name="sdStatus">The sd status.</param>
            /// <param name="StatusChanged">if set to <c>true</c> [status changed].</param>
            /// <param name="pipesBusy">if set to <c>true</c> [pipes busy].</param>
            /// <returns></returns>
            private bool getStatus(MiriVanStatus sdStatus, ref bool StatusChanged, ref bool pipesBusy)
            {
                // Get the current status.'
                if (!usbComm.getSdStatus(ref sdStatus))
                {
                    // When the read fails nothing is updated, so StatusChanged and pipesBusy keep
                    // the caller's values.
                    return false;
                }

                // Remember whether the status changed and keep the latest one.
                StatusChanged = !usbStat.Equals(sdStatus);
                Debug.WriteLine(usbStat.kbFree);
                // Keeps this read as the baseline for the next comparison and as the free-space
                // source for GardetraGetDirectory.
                usbStat = sdStatus;

                //  Check to see if the devices pipes are busy
                if (sdStatus.numberPipes != 0)
                {
                    // Any nonzero pipe count counts as busy, so a single open pipe blocks starts
                    // and config writes.
                    pipesBusy = true;
                }
                else
                {
                    pipesBusy = false;
                }
                return true;
            }

            /// <summary>
            /// Logs one status through the cross-thread wrappers, so it can be called from the
            /// server thread. Each pipe gets its own line.
            /// </summary>
            private void UpdateStatus(MiriVanStatus sdStatus)
            {
                UpdateThis("Sampling Rate:  " + sdStatus.samplingHz + " Hz.\r\n" +
                    "Supervisor Status:  " + sdStatus.superStatus + ".");
                UpdateThis("Enabled Channels:  " + sdStatus.adcs + ".");
                UpdateThis("kBytes Free:  " + sdStatus.kbFree + ".");
                UpdateThis("Ext battery mV: " + sdStatus.mvExtBat);
                for (Int32 i = 0; i < sdStatus.numberPipes; i++)
                    UpdateThis("Pipeline " + i + " Status:  " + sdStatus.pipeStatus[i] + ".");
            }

			
            /// <summary>
            /// Calls UpdateText directly, so it must run on the UI thread. It also sends the status
            /// to the client.
            /// </summary>
            private void getStatusAndUpdateGui(){

                MiriVanStatus sdStatus = new MiriVanStatus();
                if (!usbComm.getSdStatus(ref sdStatus))
                {
                    UpdateText("Error: Couldn't read device status.");
                    return;
                }

                // Report this over TCP incase we need it.
                TcpServer.SendToUser(BrimeVan.GardetraTCPReplies.GardetraStatusRequestOK, sdStatus);

                UpdateText("Sampling Rate:  " + sdStatus.samplingHz + " Hz.\r\n" +
                    "Supervisor Status:  " + sdStatus.superStatus + ".\r\n");
                UpdateText("Enabled Channels:  " + sdStatus.adcs + ".");
                UpdateText("kBytes Free:  " + sdStatus.kbFree + ".");

                for (Int32 i = 0; i < sdStatus.numberPipes; i++){
                    UpdateText("Pipeline " + i + " Status:  " + sdStatus.pipeStatus[i] + ".\r\n");
                }

            }

            /// <summary>
            /// Maps the simulator checkbox and radio buttons onto usbComm.Simulate. The radio
            /// buttons are enabled only while the simulator is on. If none of them is checked,
            /// Simulate keeps its previous value.
            /// </summary>
            void check_Simulationmode()
            {
                if(chkSimulator.Checked)
                {
                    rbMinus.Enabled = rbPlus.Enabled = rbSINEWAVE.Enabled = true;
                    if (rbSINEWAVE.Checked)
                        usbComm.Simulate = UsbComm.SimulationMode.SimSINEWave;
                    else if (rbPlus.Checked)
                        usbComm.Simulate = UsbComm.SimulationMode.SimPlus1G;
                    else if (rbMinus.Checked)
                        usbComm.Simulate = UsbComm.SimulationMode.SimMinus1G;
                }
                else
                {
                    // Turning the simulator off also makes DisplayVersion and ReadModelandSerial
                    // go back to querying the device.
                    usbComm.Simulate = UsbComm.SimulationMode.SimOFF;
                    rbMinus.Enabled = rbPlus.Enabled = rbSINEWAVE.Enabled = false;
                }
            }
            private void chkSimulator_CheckedChanged(object sender, EventArgs e)
            {
                check_Simulationmode();
            }
            /// <summary>
            /// Local reflash. It is refused while a client is connected. After confirmation it
            /// opens the device and saves its manufacturing data, version and configuration for
            /// restoring afterwards. It then picks and checks a file, reopens the device, switches
            /// it to the bootloader and hands off to ReflashBackgroundWorker.
            /// </summary>
            private void reflashButton_Click(object sender, EventArgs e)
            {

                // We need to reprogram the ARM7.
                byte[] config = new byte[0];
                if (TcpServer.connected)
                {
                    UpdateThis( "Local reflash not allowed while connected to remote application.");
                    return;                                 
                }
                System.Windows.Forms.DialogResult result;
                // The dialog's default button is Cancel (Button2), so pressing Enter does not
                // start a reflash.
                result = MessageBox.Show("Caution! This function will update the firmware within the G-Logger " +
                                        "and could render the device inoperable if used incorrectly! Use only " +
                                        "as directed by MiriVan customer support personnel.  Only use file "+
                                        "provided by GARDETRA. Do not disconnect during reprogramming!", 
                                        "Reflash", MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation,
                                        MessageBoxDefaultButton.Button2);
                // First read the configuration from the device.  This is to protect from
                // a simple reflash erasing the configuration.
                if (result == DialogResult.OK && usbComm.openSmartSensor(ref deviceInfo))
                {
                    // If this read fails, Manudata keeps its earlier contents, and the worker
                    // writes those back after reflashing.
                    if (usbComm.readFlash((short)MiriVanDeviceCommands.UsbReadManufFlash, 0, ref config))
                    {
                        TcpServer.Manudata = config;
                    }
                    // Reuse the version here to get the firmware version so that we can display it and
                    // read and write the correct manufacturing data.
                    usbComm.getVersion(ref TcpServer.fileHeader2.FirmwareVersion);
                    // The version read here sets the configuration layout used both by
                    // readFlashConfig just below and by the restore after the reflash.
                    DisplayVersion(ref TcpServer.fileHeader2.FirmwareVersion);

                    // readFlashConfig returns false when the read fails, and the local config is
                    // then left as it was.
                    if (readFlashConfig(ref config))
                    {
                        // Update the local tcp config from the device.
                        TcpServer.setConfigInfoArray(config);
                    }
                    // The device is closed before the file dialog opens, so it is not left open
                    // while the user chooses.
                    usbComm.closeSmartSensor();
                    // This was a needed close to load the configuration file into the system.  I think it needs to happen
                    // before we Open up the gardetraTcpServer and possibly read/write an bad configuration to the device via our user software.
                        openFileDialog1.Filter = "app files (*.app)|*.app|All files (*.*)|*.*";
                        openFileDialog1.FilterIndex = 1;
                        openFileDialog1.Multiselect = false;
                        openFileDialog1.RestoreDirectory = true;
                        openFileDialog1.FileName = "";
                        // The dialog starts in the working folder under My Documents.
                        openFileDialog1.InitialDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "GARDETRA" + @"\");	

                    try{
                        if (openFileDialog1.ShowDialog() == DialogResult.OK)
                        {
                            ReflashFile = openFileDialog1.FileName;
                            reflash.HexRecordStatus hexSuccess = reflash.HexRecordStatus.OK;

                            // Check to make sure that the file is in good form.'
                            if ((hexSuccess = reflash.checkHexFile(ReflashFile, true)) == reflash.HexRecordStatus.OK)
                            {
                                // Try to open for communications.
                                usbComm.closeSmartSensor();
                                // The device is reopened just before the bootloader switch, so the
                                // switch uses a fresh session.
                                usbComm.openSmartSensor(ref deviceInfo);  // readFlash uses last state

                                //Device info stuffs
                                SendMessage("Reflash initiated at server.");
                                deviceInfo.status = "Resetting Device";
                                SendMessage(deviceInfo.status);

                                //Kick the device into its Bootloader
                                string tempStr = System.Text.Encoding.ASCII.GetString(TcpServer.fileHeader2.FirmwareVersion);
                                // Only the first two parts of the version are passed, the same cut
                                // used everywhere else. A version with no dot makes Substring
                                // throw, and the catch below shows that error.
                                string version = tempStr.Substring(0, tempStr.LastIndexOf("."));

                                if (usbComm.engageBootloader(version))
                                {


                                    // Start the Background Thread to do the reflash
                                    ReflashBackgroundWorker.WorkerSupportsCancellation = true;
                                    ReflashBackgroundWorker.WorkerReportsProgress = true;
                                    // The worker then runs on its own, and this handler returns
                                    // while the reflash continues.
                                    ReflashBackgroundWorker.RunWorkerAsync();
                                }
                                else
                                {
                                    deviceInfo.status = "Reflash Engage Failed";
                                    SendMessage(deviceInfo.status);
                                    TcpServer.SendToUser(BrimeVan.GardetraTCPReplies.GardetraFlashFail);

                                }


                            } // checkHexFile
                            else
                            {
                                deviceInfo.status = "Reflash File Error " + hexSuccess.ToString();
                                SendMessage(deviceInfo.status);
                                TcpServer.SendToUser(BrimeVan.GardetraTCPReplies.GardetraFileError);

                            }
                        UpdateThis(deviceInfo.status);
                        }

                    }
                    catch (Exception ex)
                    {
                        // The catch covers the dialog, the file check and the bootloader switch.
                        // The worker's own errors are handled inside DoWork.
                        MessageBox.Show("Error: " + ex.Message);
                    }

                }
            }
            #region Device Tests
            /// <summary>
            /// States for the device test loops: NONE at the start, BOOTFOUND once the bootloader's
            /// product string appears, APPFOUND once the application answers, and NODEVICE after a
            /// failed detection.
            /// </summary>
            private enum testStatus { NONE, BOOTFOUND, APPFOUND, NODEVICE };

            /// <summary>
            /// Polls for up to 10 seconds, and the deadline restarts whenever the state changes.
            /// Finding the bootloader gives 5 more seconds to see the application. Finding the
            /// application runs a short status, log, version and clock check and ends the test.
            /// </summary>
            private void btnTest_Click(object sender, EventArgs e)
            {

                bool IsDeviceBusy = false;
                if (TcpServer.connected)
                {
                    UpdateThis("Device test not allowed while connected to remote application.");
                    return;
                }

                byte[] flashConfig = new byte[1];

                string ConfigGage;

                int i, testDelay;
                DateTime testStart;

                testStatus state;
                MiriVanStatus tscStatus;

                //******
                ConfigGage = "";
                UpdateThis("Test started");
                // Clears the model, serial and version boxes so that stale values cannot pass for
                // this test's result.
                UpdateModel(ConfigGage);
                UpdateSerial(ConfigGage);
                UpdateVersion(ConfigGage);
                this.txtModelDisplay.Refresh();
                this.txtSerialDisplay.Refresh();
                this.txtVersion.Refresh();

                testDelay = 10000;
                testStart = DateTime.Now;
                // Closes any open session so the test starts by detecting the device from scratch.
                usbComm.closeSmartSensor();

                testStart = DateTime.Now;
                state = testStatus.NONE;
                do
                {
                    if (usbComm.testSmartSensor(ref deviceInfo))
                    {
                        //Display debug screen
                        if (deviceInfo.sensorDetected == "Yes")
                        {
                            UpdateText("Detected:  " + deviceInfo.sensorDetected + "\r\n");

                        }
                        UpdateLEDDevice((deviceInfo.sensorDetected == "Yes") ? true : false);


                        // The bootloader branch runs once. The state guard stops the 5-second
                        // deadline from restarting on every poll.
                        if (deviceInfo.product == "GLOGGER" && state != testStatus.BOOTFOUND)
                        { //Boot Loader

                            state = testStatus.BOOTFOUND;
                            UpdateThis(deviceInfo.product + " detected");
                            UpdateThis("Looking for user application.");
                            testDelay = 5000;
                            testStart = DateTime.Now;
                        }
                        else if ((deviceInfo.product != "") &&
                            (deviceInfo.product != "GLOGGER"))
                        {
                            UpdateThis("User application for " + deviceInfo.product + " detected");

                            // The detailed status is read only when the product string matches one
                            // specific value and the open succeeds.
                            tscStatus = new MiriVanStatus();

                            //Try to open for data acquisition
                            if (deviceInfo.product == "G-LOGGER" && usbComm.openSmartSensor(ref deviceInfo) && getStatus(tscStatus,ref IsDeviceBusy))
                            {
                                UpdateText("Sampling Rate:  " + tscStatus.samplingHz + " Hz.\r\n" +
                                "Supervisor Status:  " + tscStatus.superStatus + ".\r\n");
                            }
                            for (i = 0; i < tscStatus.numberPipes; i++)
                            {
                                UpdateText("Pipeline " + i + " Status:  " + tscStatus.pipeStatus[i] + ".\r\n");
                            }
                            string log = "";

                            // Empty logs are skipped. The error and warning logs count as empty
                            // when they hold only their heading text.
                            if (usbComm.getSdLog(MiriVanDeviceCommands.USB_GET_EVENT_LOG, ref log) && (log != ""))
                                UpdateThis(log);
                            if (usbComm.getSdLog(MiriVanDeviceCommands.USB_GET_ERROR_LOG, ref log) && log != "ERROR LOG:\r\n")
                                UpdateThis(log);
                            if (usbComm.getSdLog(MiriVanDeviceCommands.USB_GET_WARNING_LOG, ref log) && log != "WARNING LOG:\r\n") 
                                UpdateThis(log);

                            // Get the Model and serial numbers
                            byte[] modelserial = new byte[32];
                            // This refreshes the model and serial boxes and the server's
                            // manufacturing data.
                            ReadModelandSerial(ref modelserial);

                            // Get the firmware version.
                            // a bit of a hack to reuse a function here but it does work.
                            usbComm.getVersion(ref TcpServer.fileHeader2.FirmwareVersion);
                            DisplayVersion(ref TcpServer.fileHeader2.FirmwareVersion);

                            Thread.Sleep(1000);
                            // Set the device time here to get the value out of the series
                            // of messages.
                            DateTime now = new DateTime();
                            now = DateTime.Now;

                            // Set the RTC in the device with the computers time.  No adjustment for Time zones.'
                            setRtc(now);
                            Thread.Sleep(1000);
                            UpdateThis("Test Complete - Test PASSED.");
                            usbComm.closeSmartSensor();
                            // APPFOUND and the break end the loop immediately after a pass.
                            state = testStatus.APPFOUND;
                            break;
                        }
                        else if ((deviceInfo.sensorDetected == "No") && (state != testStatus.NODEVICE) && (state != testStatus.BOOTFOUND))
                        { //no sensor
                            // A failed detection restarts the 10-second deadline. The state guard
                            // keeps this message from repeating on every poll.
                            UpdateThis("\r\n\r\nNo device detected" +
                            "\r\nDisconnect device from USB port and reconnect.\r\n");
                            state = testStatus.NODEVICE;
                            testDelay = 10000;
                            testStart = DateTime.Now;
                        }
                        else if ((deviceInfo.product == "") && (state != testStatus.NODEVICE) && (state != testStatus.BOOTFOUND))
                        { //no sensor
                            UpdateThis("\r\n\r\nNo device detected" +
                    "\r\nDisconnect device from USB port and reconnect.\r\n");
                            state = testStatus.NODEVICE;
                            testDelay = 10000;
                            testStart = DateTime.Now;
                        }
                    }
                    // Each poll waits 250 ms and prints a dash.
                    Thread.Sleep(250);
                    UpdateThisNoFormat("-");

                } while ((DateTime.Now - testStart).TotalMilliseconds < testDelay);	//keep trying for 10 sec
                // APPFOUND prints nothing here because the pass was logged inside the loop, and
                // NONE ends silently.
                switch (state)
                {
                    

                    case testStatus.NODEVICE:
                        UpdateThisNoFormat("\r\n");
                        UpdateThis("\r\n\r\nNo device detected." +
                        "\r\nVerify that device is connected to USB port and drivers are installed.\r\n");
                        UpdateThis("Test Complete - Test FAILED.");

                        break;
                    case testStatus.BOOTFOUND:
                        UpdateThisNoFormat("\r\n");
                        UpdateThis("\r\n\r\nUser application not detected." +
                            "\r\nDevice may require a reflash of application code.\r\n");
                        UpdateThis("Test Complete - Test FAILED.");
                        break;
                    case testStatus.APPFOUND:
                        break;

                }
                Thread.Sleep(1000);
                // The device LED turns red when the test ends, whatever the outcome.
                UpdateLEDDevice(false);
            }
            #endregion Device Tests

            private void rbSINEWAVE_CheckedChanged(object sender, EventArgs e)
            {
                check_Simulationmode();
            }

            private void rbPlus_CheckedChanged(object sender, EventArgs e)
            {
                check_Simulationmode();
            }

            private void rbMinus_CheckedChanged(object sender, EventArgs e)
            {
                check_Simulationmode();
            }

            /// <summary>
            /// Lists the directory named by the argument and runs the listing through parseDir.
            /// </summary>
            private void backgroundWorker2_DoWork(object sender, DoWorkEventArgs e)
            {
                List<string> sdCardLog = null;
                string temp = "";
                usbComm.listDir((string)e.Argument,ref sdCardLog, ref temp);
                temp = parseDir(temp); // Filter out not needed string;
            }

            /// <summary>
            /// Normalises a directory listing. It splits on newlines, drops a trailing summary line
            /// that contains "Files,", and rebuilds each line from its space-separated parts with
            /// single spaces. A line with exactly four parts gets "- " before its fourth part. A
            /// lone line starting with "SD card" passes through unchanged.
            /// </summary>
            private string parseDir(string myDirList)
            {

                string tempStr = "";
                string[] myList;

                char[] newLine = new char[] { '\n' };
                char[] space = new char[] { ' ' };

                // Empty lines are dropped here, so blank lines in the listing do not produce
                // output.
                myList = myDirList.Split(newLine,StringSplitOptions.RemoveEmptyEntries);

                int i=myList.Length;
                // The summary line is dropped only when it is the last one.
                if (i > 0)
                    if (myList[myList.Length - 1].Contains("Files,")) i--;
                // This check runs after the summary line is dropped, so a listing that holds just
                // an "SD card" line and a summary line still takes this branch.
                if (i == 1 && myList[0].StartsWith("SD card"))
                {
                    tempStr = myList[0];
                    tempStr += "\n";
                }
                else
                    for (int z = 0; z < i; z++)
                {
                // TrimEnd removes the carriage return of CRLF listings, so the name does not end
                // with one.
                string tstr = myList[z].TrimEnd('\r');
                string[] parts = tstr.Split(space, StringSplitOptions.RemoveEmptyEntries);
                //Index = 186, Value = "12/10/10 03:38p     "
                //Index = 187, Value = "         4412 main~77.bin"

                //str:
                //Index = 186, Value = "12/10/10 03:38p              4412 main~77.bin"
                //Index = 189, Value = "12/10/10 03:42p      "
                //Index = 190, Value = "      <DIR>"
                //Index = 191, Value = "          SCSI"
                    for (int k = 0; k < parts.Length; k++)
                    {
                        // With four parts A, B, C and D, the result is "A B C - D ", and every
                        // line ends with a trailing space before its newline.
                        if (k == 3 && parts.Length == 4)
                            tempStr += "- ";

                        tempStr += parts[k];
                        tempStr += " ";
                    }
                tempStr += "\n";
                }
                // (@"12/07/10 11:10p             4330 system~1.cfg") 
                return tempStr;
            }
            private void backgroundWorker2_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
            {

            }

            private void label1_Click(object sender, EventArgs e)
            {

            }

            /// <summary>
            /// Toggles between the short and long layouts by changing the window height; the long
            /// layout shows everything down to the Test button. The initial Load sets the text to
            /// "More", which this check depends on. The height is this form's own: Form.ActiveForm
            /// is null while the window has no focus, as under a display with no window manager.
            /// </summary>
            private void btnMore_Click(object sender, EventArgs e)
            {
                if (btnMore.Text == "More")
                {
                    btnMore.Text = "Less";
                    // With the designer values the long layout is 267 + 23 + 40 = 330 pixels high,
                    // enough to reach the Test button.
                    this.Height = btnTest.Location.Y + btnTest.Size.Height + 40;
                }
                else
                {
                    btnMore.Text = "More";
                    this.Height = label9.Location.Y + label9.Size.Height + 30;
                }
            }

            /// <summary>
            /// Shows the version text up to its first zero byte. In any simulation mode it shows
            /// nothing.
            /// </summary>
            private void DisplayVersion(ref byte[] Version)
            {
                string tempStr = "";


                if (usbComm.Simulate != UsbComm.SimulationMode.SimOFF)
                    return;


                // The loop bound is the model number's length, not the version array's. So at most
                // that many characters show, and Version must be at least that long.
                for (int i = 0; i < TcpServer.manufacturingData.ModelNumber.Length; i++)
                {
                    if (Version[i] == 0x00)
                        break;
                    tempStr += (char)Version[i];

                    //thread save version via separate update path.
                }
                UpdateVersion(tempStr);

            }


            /// <summary>
            /// Fills modelserial with 32 bytes of model and serial and updates both boxes. In
            /// simulation mode it writes fixed text and leaves the boxes and the server's data
            /// unchanged.
            /// </summary>
            private void ReadModelandSerial(ref byte[] modelserial)
            {
                byte[] readbuf;
                string tempStr = "";
                int i;

                if (usbComm.Simulate != UsbComm.SimulationMode.SimOFF)
                {
                    i = 0;
                    modelserial[i++] = (byte)'3';
                    modelserial[i++] = (byte)'3';
                    modelserial[i++] = (byte)'3';
                    modelserial[i++] = (byte)'0';
                    modelserial[i++] = (byte)' ';
                    modelserial[i++] = (byte)'S';
                    modelserial[i++] = (byte)'I';
                    modelserial[i++] = (byte)'M';
                    modelserial[i++] = (byte)'U';
                    modelserial[i++] = (byte)'L';
                    modelserial[i++] = (byte)'A';
                    modelserial[i++] = (byte)'T';
                    modelserial[i++] = (byte)'E';
                    modelserial[i++] = (byte)'D';
                    modelserial[i++] = (byte)' ';
                    modelserial[i++] = (byte)' ';
                    modelserial[i++] = (byte)'1';
                    modelserial[i++] = (byte)'2';
                    modelserial[i++] = (byte)'3';
                    modelserial[i++] = (byte)'4';
                    modelserial[i++] = (byte)'5';
                    modelserial[i++] = (byte)'6';
                    modelserial[i++] = (byte)'7';
                    modelserial[i++] = (byte)'8';
                    modelserial[i++] = (byte)'9';
                    modelserial[i++] = (byte)'0';
                    modelserial[i++] = (byte)'A';
                    modelserial[i++] = (byte)'B';
                    modelserial[i++] = (byte)'C';
                    modelserial[i++] = (byte)'D';
                    modelserial[i++] = (byte)'E';
                    modelserial[i++] = (byte)'F';


                    return;
                }

                readbuf = new byte[0];

                // If the read fails, modelserial, the boxes and the server's manufacturing data
                // are all left as they were.
                if (usbComm.readFlash((short)MiriVanDeviceCommands.UsbReadManufFlash, 0, ref readbuf))
                {
                    for (i = 0; i < TcpServer.manufacturingData.ModelNumber.Length; i++)
                    {
                        if (readbuf[i] == 0x00)
                            break;
                        tempStr += (char)readbuf[i];
                    }
                    // Copies 16 bytes each into the server's model and serial arrays and 32 bytes
                    // to the caller, so readbuf must hold at least 32 bytes.
                    Array.Copy(readbuf, TcpServer.manufacturingData.ModelNumber, 16);
                    Array.Copy(readbuf, 16, TcpServer.manufacturingData.SerialNumber, 0, 16);
                    Array.Copy(readbuf, 0, modelserial, 0, 32);
                    UpdateModel(tempStr);
                    tempStr = "";
                    for (i = 0; i < TcpServer.manufacturingData.SerialNumber.Length; i++)
                    {
                        // The serial is read from offset ModelNumber.Length, matching the layout
                        // that getManufacturingData writes.
                        if (readbuf[i + TcpServer.manufacturingData.ModelNumber.Length] == 0x00)
                            break;
                        tempStr += (char)readbuf[i + TcpServer.manufacturingData.ModelNumber.Length];
                    }
                    UpdateSerial(tempStr);
                }

            }
            // Programs the model and serial number.
            private void btnSetModelAndSerial_Click(object sender, EventArgs e)
            {
                // Builds the model and serial into the server's manufacturing data, then polls for
                // the device as btnTest_Click does, and writes the manufacturing block and reads
                // it back.
                this.txtModelDisplay.Text = "";
                this.txtSerialDisplay.Text = "";

                // Here we get the information from the GUI.
                string model;


                model = this.cboModels.Text;

                // Check to see if we are connected to the device.

                // Make the data packet.
                byte[] man = new byte[0];

                // The fields are zeroed first so that a shorter entry leaves no old characters
                // behind. MaxLength of 16 on both inputs keeps the text within 16 bytes.
                for (int j = 0; j < TcpServer.manufacturingData.ModelNumber.Length; j++)
                {
                    TcpServer.manufacturingData.ModelNumber[j] = (byte)0;
                }

                for (int j = 0; j < TcpServer.manufacturingData.SerialNumber.Length; j++)
                {
                    TcpServer.manufacturingData.SerialNumber[j] = (byte)0;
                }

                for (int j = 0; j < cboModels.Text.Length; j++)
                {
                    TcpServer.manufacturingData.ModelNumber[j] = (byte)model[j];
                }

                for (int j = 0; j < txtSerialSet.Text.Length; j++)
                {
                    TcpServer.manufacturingData.SerialNumber[j] = (byte)this.txtSerialSet.Text[j];
                }

                // The server's manufacturing data has already been changed at this point, so the
                // edits remain even when programming is refused here.
                if (TcpServer.connected)
                {
                    UpdateThis( "Programming Model and Serial Number not allowed while connected to remote application.");
                    return;
                }



                UpdateThis("Started");

                int testDelay;
                DateTime testStart;

                int i;

                testStatus state;

                //******
                testDelay = 10000;
                testStart = DateTime.Now;
                usbComm.closeSmartSensor();

                testStart = DateTime.Now;
                state = testStatus.NONE;
                do
                {
                    // In this method the no-device branches pair with this call itself, so they
                    // run only when detection fails.
                    if (usbComm.testSmartSensor(ref deviceInfo))
                    {
                        //Display debug screen

                        UpdateText("Detected:  " + deviceInfo.sensorDetected + "\r\n");

                        UpdateLEDDevice(true);


                        if (deviceInfo.product == "GLOGGER" && state != testStatus.BOOTFOUND)
                        { //Boot Loader

                            state = testStatus.BOOTFOUND;
                            UpdateThis(deviceInfo.product + " detected");
                            UpdateThis("Looking for user application.");
                            testDelay = 5000;
                            testStart = DateTime.Now;
                        }
                        else if ((deviceInfo.product != "") &&
                            (deviceInfo.product != "GLOGGER"))
                        {
                            UpdateThis("User application for " + deviceInfo.product + " detected");

                            //Try to open for data acquisition

                            if (usbComm.openSmartSensor(ref deviceInfo))
                            {

                                // The 512-byte block has the model at the start and the serial
                                // right after it.
                                getManufacturingData(TcpServer.manufacturingData, ref man);

                                bool success;
                                success = usbComm.writeFlash((short)MiriVanDeviceCommands.UsbWriteManufFlash, 0, man);

                                string tempStr = "";
                                // Pause between the write and the read-back.
                                Thread.Sleep(1000);
                                // Reads the block back and shows what the device now holds.
                                // Checking it is left to the user.
                                if (usbComm.readFlash((short)MiriVanDeviceCommands.UsbReadManufFlash, 0, ref man))
                                {
                                    for (i = 0; i < TcpServer.manufacturingData.ModelNumber.Length; i++)
                                    {
                                        if (man[i] == 0x00)
                                            break;
                                        tempStr += (char)man[i];
                                    }
                                    // The boxes are set directly because this handler runs on the
                                    // UI thread.
                                    this.txtModelDisplay.Text = tempStr;
                                    tempStr = "";
                                    for (i = 0; i < TcpServer.manufacturingData.SerialNumber.Length; i++)
                                    {
                                        if (man[i + TcpServer.manufacturingData.ModelNumber.Length] == 0x00)
                                            break;
                                        tempStr += (char)man[i + TcpServer.manufacturingData.ModelNumber.Length];
                                    }
                                    this.txtSerialDisplay.Text = tempStr;

                                }
                                UpdateThis("Programming Model and Serial Number Complete.");
                                UpdateThis( "Verify Model and Serial Number displayed at top of form match user entry.");
                                usbComm.closeSmartSensor();
                                state = testStatus.APPFOUND;
                                break;
                            }
                        }
                    }
                    else if ((deviceInfo.sensorDetected == "No") && (state != testStatus.NODEVICE) && (state != testStatus.BOOTFOUND))
                    { //no sensor
                        // A failed detection restarts the 10-second deadline, and the guard keeps
                        // the message from repeating.
                        UpdateThis("\r\n\r\nNo device detected" +
                        "\r\nDisconnect device from USB port and reconnect.\r\n");
                        state = testStatus.NODEVICE;
                        testDelay = 10000;
                        testStart = DateTime.Now;
                    }
                    else if ((deviceInfo.product == "") && (state != testStatus.NODEVICE) && (state != testStatus.BOOTFOUND))
                    { //no sensor
                        UpdateThis("\r\n\r\nNo device detected" +
                "\r\nDisconnect device from USB port and reconnect.\r\n");
                        state = testStatus.NODEVICE;
                        testDelay = 10000;
                        testStart = DateTime.Now;
                    }


                } while ((DateTime.Now - testStart).TotalMilliseconds < testDelay);	//keep trying for 10 sec
                // The loop has no pause between polls. The 50 ms wait and the dash here run once,
                // after it ends.
                Thread.Sleep(50);
                UpdateThisNoFormat("-");
                switch (state)
                {


                    case testStatus.NODEVICE:
                        UpdateThis("\r\n\r\nNo device detected." +
                        "\r\nVerify that device is connected to USB port and drivers are installed.\r\n");
                        UpdateThis("Test Complete.");

                        break;
                    case testStatus.BOOTFOUND:
                        UpdateThis("\r\n\r\nUser application not detected." +
                            "\r\nDevice may require a reflash of application code.\r\n");
                        UpdateThis("Test Complete.");
                        break;
                    case testStatus.APPFOUND:
                        break;

                }
                Thread.Sleep(1000);
                UpdateLEDDevice(false);

            }

            private void label10_Click(object sender, EventArgs e)
            {

            }

            private void btnStartRTC_Click(object sender, EventArgs e)
            {
                // Opens the device and starts the oscillator test. The device stays open until the
                // stop button is pressed or the start fails.
                if (TcpServer.connected)
                {
                    UpdateThis("Device test not allowed while connected to remote application.");
                    return;
                }            


                if (usbComm.openSmartSensor(ref deviceInfo))
                {


                    //Display debug screen

                    UpdateText("Detected:  " + deviceInfo.sensorDetected + "\r\n");

                    UpdateLEDDevice(true);

                    Thread.Sleep(1000);
                    // Start the oscillator test in the device.
                    if (usbComm.writeCommand(MiriVanDeviceCommands.UsbStartRtcTest, 0))
                    {
                        // Short pause before logging that the test has started.
                        Thread.Sleep(100);
                        UpdateThis("Test started");
                    }
                    else
                    {
                        UpdateThis("Test Failed");
                        usbComm.closeSmartSensor();
                        UpdateLEDDevice(false);
                    }
                }
            }

            private void btnStopRTC_Click(object sender, EventArgs e)
            {
                // The connected check guards against interfering with a remote session, the same
                // as for starting the test.
                if (TcpServer.connected)
                {
                    UpdateThis("Device test not allowed while connected to remote application.");
                    return;
                }

                // Stop the oscillator test in the device.

                if (usbComm.writeCommand(MiriVanDeviceCommands.UsbStopRtcTest, 0))
                {
                    UpdateThis("Test stopped");
                }
                // The device is closed whether or not the stop was accepted.
                usbComm.closeSmartSensor();
                UpdateLEDDevice(false);

            }

            private void btnEncrypt_Click(object sender, EventArgs e)
            {

                // Encrypts a hex file that has passed checkHexFile into a file with the same path
                // and its last three characters replaced by "app", so "fw.hex" becomes "fw.app".
                solriZo.crypto encode = new solriZo.crypto();

                System.Windows.Forms.DialogResult result;
                result = MessageBox.Show("This function will encrypt the hex file for release.",
                                        "Encrypt", MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation,
                                        MessageBoxDefaultButton.Button2);

                if (result == DialogResult.OK )
                {
                    openFileDialog1.Filter = "hex files (*.hex)|*.hex|All files (*.*)|*.*";
                    openFileDialog1.FilterIndex = 1;
                    openFileDialog1.Multiselect = false;
                    openFileDialog1.RestoreDirectory = true;
                    openFileDialog1.FileName = "";
                    openFileDialog1.InitialDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "GARDETRA" + @"\");

                    reflash.HexRecordStatus hexSuccess = reflash.HexRecordStatus.OK;

                    if (openFileDialog1.ShowDialog() == DialogResult.OK)
                    { 
                        if ((hexSuccess = reflash.checkHexFile(openFileDialog1.FileName,false)) == reflash.HexRecordStatus.OK)
                        {
                            string key = encode.GenerateKey(openFileDialog1.FileName);
                            // The key is generated from the source file and passed to EncryptFile
                            // along with both paths.
                            encode.EncryptFile(openFileDialog1.FileName, openFileDialog1.FileName.Substring(0, openFileDialog1.FileName.Length - 3) + "app", key);
                        }  
                    }
                }

            }

            private void process1_Exited(object sender, EventArgs e)
            {

            }

            #region Windows Form Designer generated code

            private System.ComponentModel.IContainer components = null;

            public System.Windows.Forms.TextBox textBoxStatus;
            private System.Windows.Forms.CheckBox chkSimulator;
            private System.Windows.Forms.Button reflashButton;
            /// <summary>
            /// Created in InitializeComponent. Its DoWork handler is attached in the constructor.
            /// </summary>
            private System.ComponentModel.BackgroundWorker ReflashBackgroundWorker;
            private System.Windows.Forms.OpenFileDialog openFileDialog1;
            private System.Windows.Forms.Button btnTest;
            private System.Windows.Forms.RadioButton rbSINEWAVE;
            private System.Windows.Forms.RadioButton rbPlus;
            private System.Windows.Forms.RadioButton rbMinus;
            private System.Windows.Forms.TextBox txtCompName;
            private System.Windows.Forms.TextBox txtIP;
            private System.Windows.Forms.Label label1;
            private System.Windows.Forms.Label label2;
            private System.Windows.Forms.Button btnMore;
            private System.Windows.Forms.PictureBox ledDevice;
            private System.Windows.Forms.PictureBox ledGUI;
            /// <summary>
            /// ledRED and ledGREEN are hidden and only supply images to the visible LEDs.
            /// </summary>
            private System.Windows.Forms.PictureBox ledRED;
            private System.Windows.Forms.PictureBox ledGREEN;
            private System.Windows.Forms.Label label3;
            private System.Windows.Forms.Label label4;
            private System.Windows.Forms.TextBox txtModelDisplay;
            private System.Windows.Forms.TextBox txtSerialDisplay;
            private System.Windows.Forms.Label label5;
            private System.Windows.Forms.Label label6;
            private System.Windows.Forms.Label label7;
            private System.Windows.Forms.Label label8;
            private System.Windows.Forms.TextBox txtSerialSet;
            private System.Windows.Forms.Button btnSetModelAndSerial;
            /// <summary>
            /// Hidden banner whose position sets the height of the short layout in Form1_Load and
            /// btnMore_Click.
            /// </summary>
            private System.Windows.Forms.Label label9;
            private System.Windows.Forms.TextBox txtVersion;
            private System.Windows.Forms.Label label10;
            private System.Windows.Forms.Button btnStartRTC;
            private System.Windows.Forms.Button btnStopRTC;
            private System.Windows.Forms.Button btnEncrypt;
            private System.Diagnostics.Process process1;
            private System.Windows.Forms.ComboBox cboModels;

            /// <summary>
            /// Clean up any resources being used.
            /// </summary>
            /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
            protected override void Dispose(bool disposing)
            {
                // components holds designer-created components that need disposing. The worker
                // threads and the USB link are not released here.
                if (disposing && (components != null))
                {
                    components.Dispose();
                }
                base.Dispose(disposing);
            }

            /// <summary>
            /// Designer layout. Most of the controls placed below the test buttons start hidden;
            /// the model combo box does not.
            /// </summary>
            private void InitializeComponent()
            {
                System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
                this.textBoxStatus = new System.Windows.Forms.TextBox();
                this.chkSimulator = new System.Windows.Forms.CheckBox();
                this.reflashButton = new System.Windows.Forms.Button();
                this.ReflashBackgroundWorker = new System.ComponentModel.BackgroundWorker();
                this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
                this.btnTest = new System.Windows.Forms.Button();
                this.rbSINEWAVE = new System.Windows.Forms.RadioButton();
                this.rbPlus = new System.Windows.Forms.RadioButton();
                this.rbMinus = new System.Windows.Forms.RadioButton();
                this.txtCompName = new System.Windows.Forms.TextBox();
                this.txtIP = new System.Windows.Forms.TextBox();
                this.label1 = new System.Windows.Forms.Label();
                this.label2 = new System.Windows.Forms.Label();
                this.btnMore = new System.Windows.Forms.Button();
                this.ledDevice = new System.Windows.Forms.PictureBox();
                this.ledGUI = new System.Windows.Forms.PictureBox();
                this.ledRED = new System.Windows.Forms.PictureBox();
                this.ledGREEN = new System.Windows.Forms.PictureBox();
                this.label3 = new System.Windows.Forms.Label();
                this.label4 = new System.Windows.Forms.Label();
                this.txtModelDisplay = new System.Windows.Forms.TextBox();
                this.txtSerialDisplay = new System.Windows.Forms.TextBox();
                this.label5 = new System.Windows.Forms.Label();
                this.label6 = new System.Windows.Forms.Label();
                this.label7 = new System.Windows.Forms.Label();
                this.label8 = new System.Windows.Forms.Label();
                this.txtSerialSet = new System.Windows.Forms.TextBox();
                this.btnSetModelAndSerial = new System.Windows.Forms.Button();
                this.label9 = new System.Windows.Forms.Label();
                this.txtVersion = new System.Windows.Forms.TextBox();
                this.label10 = new System.Windows.Forms.Label();
                this.btnStartRTC = new System.Windows.Forms.Button();
                this.btnStopRTC = new System.Windows.Forms.Button();
                this.btnEncrypt = new System.Windows.Forms.Button();
                this.process1 = new System.Diagnostics.Process();
                this.cboModels = new System.Windows.Forms.ComboBox();
                ((System.ComponentModel.ISupportInitialize)(this.ledDevice)).BeginInit();
                ((System.ComponentModel.ISupportInitialize)(this.ledGUI)).BeginInit();
                ((System.ComponentModel.ISupportInitialize)(this.ledRED)).BeginInit();
                ((System.ComponentModel.ISupportInitialize)(this.ledGREEN)).BeginInit();
                this.SuspendLayout();
                // 
                // textBoxStatus
                // 
                this.textBoxStatus.Location = new System.Drawing.Point(8, 137);
                this.textBoxStatus.Multiline = true;
                this.textBoxStatus.Name = "textBoxStatus";
                this.textBoxStatus.ReadOnly = true;
                this.textBoxStatus.RightToLeft = System.Windows.Forms.RightToLeft.No;
                this.textBoxStatus.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
                this.textBoxStatus.Size = new System.Drawing.Size(372, 111);
                this.textBoxStatus.TabIndex = 6;
                // 
                // chkSimulator
                // 
                this.chkSimulator.AccessibleRole = System.Windows.Forms.AccessibleRole.None;
                this.chkSimulator.AutoSize = true;
                this.chkSimulator.Location = new System.Drawing.Point(12, 254);
                this.chkSimulator.Name = "chkSimulator";
                this.chkSimulator.Size = new System.Drawing.Size(104, 17);
                this.chkSimulator.TabIndex = 7;
                this.chkSimulator.Text = "Simulation Mode";
                this.chkSimulator.UseVisualStyleBackColor = true;
                this.chkSimulator.Visible = false;
                this.chkSimulator.CheckedChanged += new System.EventHandler(this.chkSimulator_CheckedChanged);
                // 
                // reflashButton
                // 
                this.reflashButton.Location = new System.Drawing.Point(297, 267);
                this.reflashButton.Name = "reflashButton";
                this.reflashButton.Size = new System.Drawing.Size(75, 23);
                this.reflashButton.TabIndex = 8;
                this.reflashButton.Text = "Reflash";
                this.reflashButton.UseVisualStyleBackColor = true;
                this.reflashButton.Click += new System.EventHandler(this.reflashButton_Click);
                // 
                // openFileDialog1
                // 
                this.openFileDialog1.FileName = "openFileDialog1";
                // 
                // btnTest
                // 
                this.btnTest.Location = new System.Drawing.Point(159, 267);
                this.btnTest.Name = "btnTest";
                this.btnTest.Size = new System.Drawing.Size(75, 23);
                this.btnTest.TabIndex = 9;
                this.btnTest.Text = "Test Device";
                this.btnTest.UseVisualStyleBackColor = true;
                this.btnTest.Click += new System.EventHandler(this.btnTest_Click);
                // 
                // rbSINEWAVE
                // 
                this.rbSINEWAVE.AutoSize = true;
                this.rbSINEWAVE.Checked = true;
                this.rbSINEWAVE.Enabled = false;
                this.rbSINEWAVE.Location = new System.Drawing.Point(33, 273);
                this.rbSINEWAVE.Name = "rbSINEWAVE";
                this.rbSINEWAVE.Size = new System.Drawing.Size(54, 17);
                this.rbSINEWAVE.TabIndex = 10;
                this.rbSINEWAVE.TabStop = true;
                this.rbSINEWAVE.Text = "Wave";
                this.rbSINEWAVE.UseVisualStyleBackColor = true;
                this.rbSINEWAVE.Visible = false;
                this.rbSINEWAVE.CheckedChanged += new System.EventHandler(this.rbSINEWAVE_CheckedChanged);
                // 
                // rbPlus
                // 
                this.rbPlus.AutoSize = true;
                this.rbPlus.Enabled = false;
                this.rbPlus.Location = new System.Drawing.Point(33, 296);
                this.rbPlus.Name = "rbPlus";
                this.rbPlus.Size = new System.Drawing.Size(62, 17);
                this.rbPlus.TabIndex = 11;
                this.rbPlus.Text = "Plus 1G";
                this.rbPlus.UseVisualStyleBackColor = true;
                this.rbPlus.Visible = false;
                this.rbPlus.CheckedChanged += new System.EventHandler(this.rbPlus_CheckedChanged);
                // 
                // rbMinus
                // 
                this.rbMinus.AutoSize = true;
                this.rbMinus.Enabled = false;
                this.rbMinus.Location = new System.Drawing.Point(33, 319);
                this.rbMinus.Name = "rbMinus";
                this.rbMinus.Size = new System.Drawing.Size(70, 17);
                this.rbMinus.TabIndex = 12;
                this.rbMinus.Text = "Minus 1G";
                this.rbMinus.UseVisualStyleBackColor = true;
                this.rbMinus.Visible = false;
                this.rbMinus.CheckedChanged += new System.EventHandler(this.rbMinus_CheckedChanged);
                // 
                // txtCompName
                // 
                this.txtCompName.Location = new System.Drawing.Point(111, 12);
                this.txtCompName.Name = "txtCompName";
                this.txtCompName.ReadOnly = true;
                this.txtCompName.Size = new System.Drawing.Size(100, 20);
                this.txtCompName.TabIndex = 13;
                // 
                // txtIP
                // 
                this.txtIP.Location = new System.Drawing.Point(284, 12);
                this.txtIP.Name = "txtIP";
                this.txtIP.ReadOnly = true;
                this.txtIP.Size = new System.Drawing.Size(100, 20);
                this.txtIP.TabIndex = 14;
                // 
                // label1
                // 
                this.label1.AutoSize = true;
                this.label1.Location = new System.Drawing.Point(19, 15);
                this.label1.Name = "label1";
                this.label1.Size = new System.Drawing.Size(86, 13);
                this.label1.TabIndex = 15;
                this.label1.Text = "Computer Name:";
                this.label1.Click += new System.EventHandler(this.label1_Click);
                // 
                // label2
                // 
                this.label2.AutoSize = true;
                this.label2.Location = new System.Drawing.Point(217, 15);
                this.label2.Name = "label2";
                this.label2.Size = new System.Drawing.Size(61, 13);
                this.label2.TabIndex = 16;
                this.label2.Text = "IP Address:";
                // 
                // btnMore
                // 
                this.btnMore.Location = new System.Drawing.Point(284, 86);
                this.btnMore.Name = "btnMore";
                this.btnMore.Size = new System.Drawing.Size(62, 22);
                this.btnMore.TabIndex = 17;
                this.btnMore.Text = "More...";
                this.btnMore.UseVisualStyleBackColor = true;
                this.btnMore.Click += new System.EventHandler(this.btnMore_Click);
                // 
                // ledDevice
                // 
                this.ledDevice.Image = ((System.Drawing.Image)(resources.GetObject("ledDevice.Image")));
                this.ledDevice.Location = new System.Drawing.Point(206, 102);
                this.ledDevice.Name = "ledDevice";
                this.ledDevice.Size = new System.Drawing.Size(16, 16);
                this.ledDevice.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
                this.ledDevice.TabIndex = 18;
                this.ledDevice.TabStop = false;
                // 
                // ledGUI
                // 
                this.ledGUI.Image = ((System.Drawing.Image)(resources.GetObject("ledGUI.Image")));
                this.ledGUI.Location = new System.Drawing.Point(86, 102);
                this.ledGUI.Name = "ledGUI";
                this.ledGUI.Size = new System.Drawing.Size(16, 16);
                this.ledGUI.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
                this.ledGUI.TabIndex = 19;
                this.ledGUI.TabStop = false;
                // 
                // ledRED
                // 
                this.ledRED.Image = ((System.Drawing.Image)(resources.GetObject("ledRED.Image")));
                this.ledRED.Location = new System.Drawing.Point(170, 330);
                this.ledRED.Name = "ledRED";
                this.ledRED.Size = new System.Drawing.Size(16, 16);
                this.ledRED.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
                this.ledRED.TabIndex = 20;
                this.ledRED.TabStop = false;
                this.ledRED.Visible = false;
                // 
                // ledGREEN
                // 
                this.ledGREEN.Image = ((System.Drawing.Image)(resources.GetObject("ledGREEN.Image")));
                this.ledGREEN.Location = new System.Drawing.Point(246, 330);
                this.ledGREEN.Name = "ledGREEN";
                this.ledGREEN.Size = new System.Drawing.Size(16, 16);
                this.ledGREEN.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
                this.ledGREEN.TabIndex = 21;
                this.ledGREEN.TabStop = false;
                this.ledGREEN.Visible = false;
                // 
                // label3
                // 
                this.label3.AutoSize = true;
                this.label3.Location = new System.Drawing.Point(48, 104);
                this.label3.Name = "label3";
                this.label3.Size = new System.Drawing.Size(32, 13);
                this.label3.TabIndex = 22;
                this.label3.Text = "User:";
                // 
                // label4
                // 
                this.label4.AutoSize = true;
                this.label4.Location = new System.Drawing.Point(156, 104);
                this.label4.Name = "label4";
                this.label4.Size = new System.Drawing.Size(44, 13);
                this.label4.TabIndex = 23;
                this.label4.Text = "Device:";
                // 
                // txtModelDisplay
                // 
                this.txtModelDisplay.Location = new System.Drawing.Point(86, 42);
                this.txtModelDisplay.Name = "txtModelDisplay";
                this.txtModelDisplay.ReadOnly = true;
                this.txtModelDisplay.Size = new System.Drawing.Size(100, 20);
                this.txtModelDisplay.TabIndex = 24;
                // 
                // txtSerialDisplay
                // 
                this.txtSerialDisplay.Location = new System.Drawing.Point(284, 42);
                this.txtSerialDisplay.Name = "txtSerialDisplay";
                this.txtSerialDisplay.ReadOnly = true;
                this.txtSerialDisplay.Size = new System.Drawing.Size(100, 20);
                this.txtSerialDisplay.TabIndex = 25;
                // 
                // label5
                // 
                this.label5.AutoSize = true;
                this.label5.Location = new System.Drawing.Point(4, 45);
                this.label5.Name = "label5";
                this.label5.Size = new System.Drawing.Size(82, 13);
                this.label5.TabIndex = 26;
                this.label5.Text = " Model Number:";
                // 
                // label6
                // 
                this.label6.AutoSize = true;
                this.label6.Location = new System.Drawing.Point(192, 45);
                this.label6.Name = "label6";
                this.label6.Size = new System.Drawing.Size(79, 13);
                this.label6.TabIndex = 27;
                this.label6.Text = "Serial  Number:";
                // 
                // label7
                // 
                this.label7.AutoSize = true;
                this.label7.Location = new System.Drawing.Point(193, 363);
                this.label7.Name = "label7";
                this.label7.Size = new System.Drawing.Size(79, 13);
                this.label7.TabIndex = 31;
                this.label7.Text = "Serial  Number:";
                this.label7.Visible = false;
                // 
                // label8
                // 
                this.label8.AutoSize = true;
                this.label8.Location = new System.Drawing.Point(5, 363);
                this.label8.Name = "label8";
                this.label8.Size = new System.Drawing.Size(82, 13);
                this.label8.TabIndex = 30;
                this.label8.Text = " Model Number:";
                this.label8.Visible = false;
                // 
                // txtSerialSet
                // 
                this.txtSerialSet.Location = new System.Drawing.Point(271, 360);
                this.txtSerialSet.MaxLength = 16;
                this.txtSerialSet.Name = "txtSerialSet";
                this.txtSerialSet.Size = new System.Drawing.Size(114, 20);
                this.txtSerialSet.TabIndex = 29;
                this.txtSerialSet.Visible = false;
                // 
                // btnSetModelAndSerial
                // 
                this.btnSetModelAndSerial.Location = new System.Drawing.Point(51, 400);
                this.btnSetModelAndSerial.Name = "btnSetModelAndSerial";
                this.btnSetModelAndSerial.Size = new System.Drawing.Size(171, 23);
                this.btnSetModelAndSerial.TabIndex = 33;
                this.btnSetModelAndSerial.Text = "Set Model and Serial Numbers";
                this.btnSetModelAndSerial.UseVisualStyleBackColor = true;
                this.btnSetModelAndSerial.Visible = false;
                this.btnSetModelAndSerial.Click += new System.EventHandler(this.btnSetModelAndSerial_Click);
                // 
                // label9
                // 
                this.label9.AutoSize = true;
                this.label9.BackColor = System.Drawing.Color.Yellow;
                this.label9.ForeColor = System.Drawing.SystemColors.ControlText;
                this.label9.Location = new System.Drawing.Point(83, 117);
                this.label9.Name = "label9";
                this.label9.Size = new System.Drawing.Size(160, 13);
                this.label9.TabIndex = 34;
                this.label9.Text = "GARDETRA FACTORY TEST VERSION";
                this.label9.Visible = false;
                // 
                // txtVersion
                // 
                this.txtVersion.Location = new System.Drawing.Point(102, 74);
                this.txtVersion.Name = "txtVersion";
                this.txtVersion.ReadOnly = true;
                this.txtVersion.Size = new System.Drawing.Size(100, 20);
                this.txtVersion.TabIndex = 35;
                // 
                // label10
                // 
                this.label10.AutoSize = true;
                this.label10.Location = new System.Drawing.Point(9, 77);
                this.label10.Name = "label10";
                this.label10.Size = new System.Drawing.Size(90, 13);
                this.label10.TabIndex = 36;
                this.label10.Text = "Firmware Version:";
                this.label10.Click += new System.EventHandler(this.label10_Click);
                // 
                // btnStartRTC
                // 
                this.btnStartRTC.Location = new System.Drawing.Point(159, 301);
                this.btnStartRTC.Name = "btnStartRTC";
                this.btnStartRTC.Size = new System.Drawing.Size(103, 23);
                this.btnStartRTC.TabIndex = 37;
                this.btnStartRTC.Text = "Start OSC Test";
                this.btnStartRTC.UseVisualStyleBackColor = true;
                this.btnStartRTC.Visible = false;
                this.btnStartRTC.Click += new System.EventHandler(this.btnStartRTC_Click);
                // 
                // btnStopRTC
                // 
                this.btnStopRTC.Location = new System.Drawing.Point(277, 301);
                this.btnStopRTC.Name = "btnStopRTC";
                this.btnStopRTC.Size = new System.Drawing.Size(103, 23);
                this.btnStopRTC.TabIndex = 38;
                this.btnStopRTC.Text = "Stop OSC Test";
                this.btnStopRTC.UseVisualStyleBackColor = true;
                this.btnStopRTC.Visible = false;
                this.btnStopRTC.Click += new System.EventHandler(this.btnStopRTC_Click);
                // 
                // btnEncrypt
                // 
                this.btnEncrypt.Location = new System.Drawing.Point(284, 400);
                this.btnEncrypt.Name = "btnEncrypt";
                this.btnEncrypt.Size = new System.Drawing.Size(75, 23);
                this.btnEncrypt.TabIndex = 39;
                this.btnEncrypt.Text = "Encrypt";
                this.btnEncrypt.UseVisualStyleBackColor = true;
                this.btnEncrypt.Visible = false;
                this.btnEncrypt.Click += new System.EventHandler(this.btnEncrypt_Click);
                // 
                // process1
                // 
                this.process1.StartInfo.Domain = "";
                this.process1.StartInfo.LoadUserProfile = false;
                this.process1.StartInfo.Password = null;
                this.process1.StartInfo.StandardErrorEncoding = null;
                this.process1.StartInfo.StandardOutputEncoding = null;
                this.process1.StartInfo.UserName = "";
                this.process1.SynchronizingObject = this;
                this.process1.Exited += new System.EventHandler(this.process1_Exited);
                // 
                // cboModels
                // 
                this.cboModels.DisplayMember = "None";
                this.cboModels.FormattingEnabled = true;
                this.cboModels.Items.AddRange(new object[] {
            "3330",
            "3340"});
                this.cboModels.Location = new System.Drawing.Point(86, 359);
                this.cboModels.MaxLength = 16;
                this.cboModels.Name = "cboModels";
                this.cboModels.Size = new System.Drawing.Size(85, 21);
                this.cboModels.TabIndex = 40;
                this.cboModels.Text = "3330";
                // 
                // Form1
                // 
                this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
                this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
                this.ClientSize = new System.Drawing.Size(396, 438);
                this.Controls.Add(this.cboModels);
                this.Controls.Add(this.btnEncrypt);
                this.Controls.Add(this.btnStopRTC);
                this.Controls.Add(this.btnStartRTC);
                this.Controls.Add(this.label10);
                this.Controls.Add(this.txtVersion);
                this.Controls.Add(this.label9);
                this.Controls.Add(this.btnSetModelAndSerial);
                this.Controls.Add(this.label7);
                this.Controls.Add(this.label8);
                this.Controls.Add(this.txtSerialSet);
                this.Controls.Add(this.label6);
                this.Controls.Add(this.label5);
                this.Controls.Add(this.txtSerialDisplay);
                this.Controls.Add(this.txtModelDisplay);
                this.Controls.Add(this.label4);
                this.Controls.Add(this.label3);
                this.Controls.Add(this.ledGREEN);
                this.Controls.Add(this.ledRED);
                this.Controls.Add(this.ledGUI);
                this.Controls.Add(this.ledDevice);
                this.Controls.Add(this.btnMore);
                this.Controls.Add(this.label2);
                this.Controls.Add(this.label1);
                this.Controls.Add(this.txtIP);
                this.Controls.Add(this.txtCompName);
                this.Controls.Add(this.rbMinus);
                this.Controls.Add(this.rbPlus);
                this.Controls.Add(this.rbSINEWAVE);
                this.Controls.Add(this.btnTest);
                this.Controls.Add(this.reflashButton);
                this.Controls.Add(this.chkSimulator);
                this.Controls.Add(this.textBoxStatus);
                this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
                this.Name = "Form1";
                this.Text = "MiriVan SolriZo";
                this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form1_FormClosing);
                this.Load += new System.EventHandler(this.Form1_Load);
                ((System.ComponentModel.ISupportInitialize)(this.ledDevice)).EndInit();
                ((System.ComponentModel.ISupportInitialize)(this.ledGUI)).EndInit();
                ((System.ComponentModel.ISupportInitialize)(this.ledRED)).EndInit();
                ((System.ComponentModel.ISupportInitialize)(this.ledGREEN)).EndInit();
                this.ResumeLayout(false);
                this.PerformLayout();

            }

            #endregion

    }
}
