// Stand-in for the LibUsbDotNet package (namespace LibUsbDotNet), which no registry here serves:
// only the members that UsbComm and Form1 call. The device on its far side is the stand-in in
// GLoggerDevice.cs.
using System;
using LibUsbDotNet.Main;

namespace LibUsbDotNet
{
    /// <summary>
    /// Selects a configuration and claims or releases an interface of a whole device.
    /// </summary>
    public interface IUsbDevice
    {
        bool SetConfiguration(byte config);
        bool ClaimInterface(int interfaceID);
        bool ReleaseInterface(int interfaceID);
    }

    public class UsbDeviceInfo
    {
        public string ManufacturerString { get; internal set; }
        public string ProductString { get; internal set; }
        public string SerialString { get; internal set; }
    }

    /// <summary>
    /// An open handle on a device; Close ends it.
    /// </summary>
    public class UsbDevice : IUsbDevice
    {
        private readonly GLoggerDevice device;
        private bool isOpen = true;

        private UsbDevice(GLoggerDevice device)
        {
            this.device = device;
            Info = new UsbDeviceInfo { ManufacturerString = device.Manufacturer, ProductString = device.Product, SerialString = device.Serial };
        }

        public UsbDeviceInfo Info { get; private set; }

        public bool IsOpen { get { return isOpen; } }

        /// <summary>
        /// Opens the first device whose vendor and product ids match, or returns null when none
        /// is plugged in.
        /// </summary>
        public static UsbDevice OpenUsbDevice(UsbDeviceFinder finder)
        {
            GLoggerDevice found = GLoggerDevice.Find(finder);
            return found == null ? null : new UsbDevice(found);
        }

        public bool Close()
        {
            if (isOpen)
                device.Closed();
            isOpen = false;
            return true;
        }

        public bool SetConfiguration(byte config)
        {
            return isOpen;
        }

        public bool ClaimInterface(int interfaceID)
        {
            return isOpen;
        }

        public bool ReleaseInterface(int interfaceID)
        {
            return isOpen;
        }

        /// <summary>
        /// Runs one control transfer: with Direction_In in the request type the device fills
        /// buffer, otherwise it takes the first bufferLength bytes of it.
        /// </summary>
        public bool ControlTransfer(ref UsbSetupPacket setupPacket, byte[] buffer, int bufferLength, out int lengthTransferred)
        {
            lengthTransferred = 0;
            return isOpen && device.Control(setupPacket, buffer, bufferLength, out lengthTransferred);
        }

        public UsbEndpointReader OpenEndpointReader(ReadEndpointID readEndpointID, int readBufferSize)
        {
            return new UsbEndpointReader(device, readBufferSize);
        }
    }

    /// <summary>
    /// Describes a USB error.
    /// </summary>
    public class UsbError : EventArgs
    {
        public UsbError(string description)
        {
            Description = description;
        }

        public string Description { get; private set; }
    }
}
