// Stand-in for the LibUsbDotNet package's namespace LibUsbDotNet.Main: only the types that
// UsbComm uses.
using System;

namespace LibUsbDotNet.Main
{
    /// <summary>
    /// Finds a device by its vendor and product ids.
    /// </summary>
    public class UsbDeviceFinder
    {
        public UsbDeviceFinder(int vid, int pid)
        {
            Vid = vid;
            Pid = pid;
        }

        public int Vid { get; private set; }
        public int Pid { get; private set; }
    }

    /// <summary>
    /// The bits of a setup packet's request type.
    /// </summary>
    [Flags]
    public enum UsbCtrlFlags : byte
    {
        Direction_Out = 0x00,
        Direction_In = 0x80,
        RequestType_Vendor = 0x40,
        Recipient_Endpoint = 0x02,
    }

    /// <summary>
    /// The setup stage of a control transfer.
    /// </summary>
    public struct UsbSetupPacket
    {
        public byte RequestType;
        public byte Request;
        public short Value;
        public short Index;
        public short Length;

        public UsbSetupPacket(byte requestType, byte request, short value, short index, short length)
        {
            RequestType = requestType;
            Request = request;
            Value = value;
            Index = index;
            Length = length;
        }
    }

    public enum ReadEndpointID : byte
    {
        Ep02 = 0x82,
    }

    /// <summary>
    /// One chunk read from an endpoint: the first Count bytes of Buffer.
    /// </summary>
    public class EndpointDataEventArgs : EventArgs
    {
        public EndpointDataEventArgs(byte[] buffer, int count)
        {
            Buffer = buffer;
            Count = count;
        }

        public byte[] Buffer { get; private set; }
        public int Count { get; private set; }
    }
}
