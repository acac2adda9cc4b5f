// Stand-in for LibUsbDotNet's UsbEndpointReader: only the members that UsbComm calls.
using System;
using System.Threading;
using LibUsbDotNet.Main;

namespace LibUsbDotNet
{
    /// <summary>
    /// Reads the device's bulk IN endpoint. While DataReceivedEnabled, a thread raises
    /// DataReceived with up to ReadBufferSize bytes at a time.
    /// </summary>
    public class UsbEndpointReader
    {
        private readonly GLoggerDevice device;
        private Thread readThread;
        private volatile bool enabled;

        internal UsbEndpointReader(GLoggerDevice device, int readBufferSize)
        {
            this.device = device;
            ReadBufferSize = readBufferSize;
        }

        public int ReadBufferSize { get; set; }

        public event EventHandler<EndpointDataEventArgs> DataReceived;

        public bool DataReceivedEnabled
        {
            get { return enabled; }
            set
            {
                enabled = value;
                if (enabled && readThread == null)
                {
                    readThread = new Thread(ReadLoop) { IsBackground = true, Name = "UsbEndpointReader" };
                    readThread.Start();
                }
            }
        }

        /// <summary>
        /// Drops whatever waits on the endpoint.
        /// </summary>
        public bool Flush()
        {
            device.FlushBulk();
            return true;
        }

        private void ReadLoop()
        {
            while (enabled)
            {
                byte[] buffer = new byte[ReadBufferSize];
                int count = device.ReadBulk(buffer, buffer.Length);
                if (count > 0)
                {
                    EventHandler<EndpointDataEventArgs> handler = DataReceived;
                    if (handler != null)
                        handler(this, new EndpointDataEventArgs(buffer, count));
                }
                else
                {
                    Thread.Sleep(10);
                }
            }
            readThread = null;
        }
    }
}
