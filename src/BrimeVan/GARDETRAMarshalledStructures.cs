/*
 * Declares fixed-layout records that carry device and recording-file metadata between managed code
 * and native memory through the marshaller. GARDETRAFileHeader2 is the largest record. It embeds
 * three GARDETRAChannelInfo2 entries, an SDISDCardInfo, a MiriVanRtc timestamp and a
 * GARDETRAAutoConfig, which in turn holds eight GARDETRAAutoParams. Each ByValArray field is
 * marshalled as exactly SizeConst bytes or elements, so the managed arrays must keep those
 * lengths. GARDETRAFileHeader, its GARDETRAChannelInfo entries and GARDETRAAutoStatus stand apart
 * from GARDETRAFileHeader2, whose Format defaults to 2 rather than 1.
 */
using System;
using System.Runtime.InteropServices;

namespace BrimeVan
{
    /// <summary>
    /// Size = 36 fixes the marshalled size at 36 bytes, four more than the two 16-byte arrays
    /// occupy with Pack = 1.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 36)]
    public class GARDETRAManufacturingData
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] ModelNumber = new byte[16];
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] SerialNumber = new byte[16];
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 4)]
    public class FileSnapShot
    {
        public uint Start;
        public uint Length;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
        public byte[] FileName = new byte[12];
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 4)]
    public class GARDETRAFileHeader2
    {
        /// <summary>
        /// A bool field marshals as a 4-byte Win32 BOOL by default. With Pack = 4 the header
        /// therefore starts with Initialized at 0 to 3, Format at 4 to 5 and WhichADCsEnabled at 6
        /// to 8, then one padding byte, sampleRate at 10 to 11 and the three thresholds at 12 to
        /// 17. Two more padding bytes follow, then desiredFileSize at 20 to 23 and the 16-byte Name
        /// at 24.
        /// </summary>
        public bool Initialized = false;
        public Int16 Format = 2;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public byte[] WhichADCsEnabled = new byte[3];
        public Int16 sampleRate;
        public UInt16 eventThresholdX;
        public UInt16 eventThresholdY;
        public UInt16 eventThresholdZ;
        public UInt32 desiredFileSize;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] Name = new byte[16];
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] ModelNumber = new byte[16];
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] SerialNumber = new byte[16];
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 100)]
        public byte[] Comment = new byte[100];
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] FirmwareVersion = new byte[16];
        /// <summary>
        /// Holds three channel records, the same count as the WhichADCsEnabled bytes; unlike the
        /// byte arrays, this array has no initialiser and starts out null.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public GARDETRAChannelInfo2[] Channel;

        /*additions*/
        public UInt16 batteryThreshold;
        /// <summary>
        /// The six calibration doubles are aligned to 4 bytes, not 8, because the header's Pack = 4
        /// caps alignment.
        /// </summary>
        public double deviceCalOffsetX;
        public double deviceCalScaleFactorX;
        public double deviceCalOffsetY;
        public double deviceCalScaleFactorY;
        public double deviceCalOffsetZ;
        public double deviceCalScaleFactorZ;
        public byte GPSEnabled;
        public SDISDCardInfo SdCardInfo;
        public SmartHostApp.UsbShared.MiriVanRtc FileDateTime;
        public GARDETRAAutoConfig AutoConfig;


    }


    /// <summary>
    /// Has no layout attributes; its fields repeat the acquisition settings of GARDETRAFileHeader2
    /// with the same types and array sizes.
    /// </summary>
    public class acqParams
    {
        public Int16 sampleRate;
        public UInt16 eventThresholdX;
        public UInt16 eventThresholdY;
        public UInt16 eventThresholdZ;
        public UInt32 desiredFileSize;
        public byte[] WhichADCsEnabled = new byte[3];
        public byte[] Comment = new byte[100];
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 8)]
    public class GARDETRAChannelInfo2
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] Name = new byte[16];
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] ModelNumber = new byte[16];
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] SerialNumber = new byte[16];
        public double Offset;
        public double ScaleFactor;
        public double Min;
        public double Max;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 8)]
    public class GARDETRAAutoConfig
    {
        public int count;
        public UInt32 AutoParmTimeStamp;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public GARDETRAAutoParams[] AutoParams;
    
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 8)]
    public class GARDETRAAutoParams
    {
        public Byte Status;
        public SmartHostApp.UsbShared.MiriVanRtc Time; 
        public UInt32 DesiredFileSize;
        public Byte nTimesToRepeat;
        public UInt16 RepeatInterval;

    }
    /// <summary>
    /// With Pack = 2 the three fields take exactly 4 bytes: the 2-byte id followed by two single
    /// bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 2)]
    public class SDISDCardInfo
    {
        public UInt16 SdOemId;
        public Byte SdVer;
        public Byte SdSpeedClass;
    }

    /// <summary>
    /// Unlike GARDETRAFileHeader2, the arrays here carry no fixed size, and NumChannels is kept as
    /// a separate count beside the Channel array.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
    public class GARDETRAFileHeader
    {
        public bool Initialized = false;
        public Int16 Format = 1;
        public byte[] Name;
        public byte[] ModelNumber;
        public byte[] SerialNumber;
        public Int16 NumChannels;
        public GARDETRAChannelInfo[] Channel;
    }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
    public class GARDETRAChannelInfo
    {
        public Int16 Format = 1;
        public byte[] Name;
        public byte[] ModelNumber;
        public byte[] SerialNumber;
        public double Offset;
        public double ScaleFactor;
        public double Min;
        public double Max;
        public double FilterParams;
    }

    /// <summary>
    /// Each Boolean marshals as 4 bytes, so the record is 20 bytes: the 4-byte timestamp and then
    /// four block flags.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 8)]
    public class GARDETRAAutoStatus
    {
        public UInt32 AutoParmTimeStampFromUnit;
        public Boolean Block0Empty;
        public Boolean Block1Empty;
        public Boolean Block2Empty;
        public Boolean Block3Empty;
    }
}
