/*
 * Gathers constants and layouts for a USB device: vendor request command codes, state enums, and
 * classes that pair decoded fields with an index enum of byte offsets. Each index enum ends with
 * N_BYTES_TOTAL, the size of the whole layout. The gaps between offsets match the widths of the
 * matching fields.
 */
using System;

namespace SmartHostApp
{
    public class UsbShared
    {
        public const short MAX_BUF_SIZE_VENDOR_REQ = 4096;
        /// <summary>
        /// Fixed width of the reflash status message field, so it also sizes
        /// MiriVanReflashStatus.N_BYTES_TOTAL.
        /// </summary>
        public const short MAX_SIZE_MSG = 150;
        public const short MAX_CHARS_HEX_LINE = 46;

        /// <summary>
        /// Command codes carry explicit hexadecimal values.
        /// </summary>
        public enum MiriVanDeviceCommands
        {
            USB_START_PIPE = 0x71,
            USB_STOP_PIPE = 0x72,
            USB_GET_STATUS = 0x73,
            UsbGetVersion = 0x74,
            USB_CLEAR_LOGS = 0x75,
            USB_GET_ERROR_LOG = 0x76,
            USB_GET_WARNING_LOG = 0x77,
            USB_GET_EVENT_LOG = 0x78,
            USB_GET_RTC = 0x79,
            USB_SET_RTC = 0x80,
            USB_READ_FLASH = 0x81,
            USB_WRITE_FLASH = 0x82,
            USB_START_DATA_SNIFFER = 0x83,
            USB_STOP_DATA_SNIFFER = 0x84,
            UsbStartStreamer = 0x85,
            UsbStopStreamer = 0x86,
            UsbReadAutopilot = 0x87,
            UsbWriteAutopilot = 0x88,
            UsbInitGetSdDir = 0x90,
            UsbGetSdDir = 0x91,
            UsbRmSdFile = 0x92,
            UsbReadManufFlash = 0x93,
            UsbWriteManufFlash = 0x94,
            /// <summary>
            /// These four take 0x90 to 0x93, the same numbers as the four SD entries just above, so
            /// a value alone does not tell the two sets apart.
            /// </summary>
            EngageBootloader = 0x90,
            ReflashUserApp = 0x91,
            NextChunkUserApp = 0x92,
            GetSdReflashStatus = 0x93,

            USB_RESET_DEVICE = 0xa0,
            UsbStartRtcTest = 0xa1,
            UsbStopRtcTest = 0xa2,
            USB_JUMP_TO_BOOTLOADER = 0xb0,
        };

        /// <summary>
        /// Numbered implicitly from PIPE_RUNNING = 0 to PIPE_ERROR = 6.
        /// </summary>
        public enum PipelineStateEnum
        {
            PIPE_RUNNING = 0,
            PIPE_STOPPING_RX,
            PIPE_STOPPING_TX,
            PIPE_STOPPED,
            PIPE_DISK_FULL_WARNING,
            PIPE_WARNING,
            PIPE_ERROR,
        };

        public enum SupervisorStateEnum
        {
            HAPPY = 0,
            BROWNOUT_WARNING,
            FATAL_ERROR,
        };

        /// <summary>
        /// MAX_N_STATES equals 5, the count of the entries before it.
        /// </summary>
        public enum ReflashStateEnum
        {
            IDLE = 0,
            REFLASHING,
            DONE_REFLASHING,
            STATUS_REPORTED,
            FATAL_ERROR,
            MAX_N_STATES,
        };


        public class MiriVanStatus : IEquatable<MiriVanStatus>
        {
            /// <summary>
            /// Offsets step by field width: two bytes for samplingHz at 0, four for kbFree at 4 and
            /// two for mvExtBat at 8.
            /// </summary>
            public enum StatusBuffIndex
            {
                SAMPLING_HZ = 0,
                ADCS = 2,
                SUPER_STATUS = 3,
                KB_FREE = 4,
                MV_EXT_BAT = 8,
                NUM_PIPES = 10,
                /// <summary>
                /// Pipe entries take one byte each, since NEXT_PIPE_STATUS is FIRST_PIPE_STATUS
                /// plus one.
                /// </summary>
                FIRST_PIPE_STATUS = 11, // NUM_PIPES entries
                NEXT_PIPE_STATUS = 12,
                N_BYTES_TOTAL = 21,
            };

            public const byte MAX_N_PIPES = 4;
            public Int16 samplingHz;
            public Byte adcs;
            public SupervisorStateEnum superStatus;
            public UInt32 kbFree;
            public Int16 mvExtBat;
            public byte numberPipes;
            public PipelineStateEnum[] pipeStatus;


            /// <summary>
            /// The array always gets MAX_N_PIPES (4) slots, whatever numberPipes says. Every slot
            /// starts as PIPE_RUNNING, the zero value.
            /// </summary>
            public MiriVanStatus()
            {
                pipeStatus = new PipelineStateEnum[MAX_N_PIPES];
                numberPipes = 2;

            }


            /// <summary>
            /// Equality ignores mvExtBat. It also compares only the first numberPipes pipe states,
            /// so entries past that count never matter.
            /// </summary>
            public bool Equals(MiriVanStatus other)
            {
                if (other == null)
                    return false;

                if (numberPipes != other.numberPipes ||
                    samplingHz != other.samplingHz ||
                    superStatus != other.superStatus ||
                    adcs != other.adcs ||
                    kbFree != other.kbFree)
                    return false;

                // The equal counts were checked above, so both arrays are indexed over the same
                // range. A count above an array's length throws IndexOutOfRangeException.
                for (int i = 0; i < numberPipes; i++)
                {
                    if (pipeStatus[i] != other.pipeStatus[i])
                    {
                        return false;
                    }
                }
                return true;
            }
      
       } // End MiriVanStatus


        public class MiriVanReflashStatus
        {
            /// <summary>
            /// The four bytes from 1 to 5 match the UInt32 nBytesRxdTotal, and the message text
            /// starts at 5.
            /// </summary>
            public enum StatusBuffIndex
            {
                REFLASH_STATE = 0,
                N_BYTES_RXD = 1,
                LAST_MSG = 5,

                /// <summary>
                /// For example, 5 + 150 gives a layout of 155 bytes.
                /// </summary>
                N_BYTES_TOTAL = LAST_MSG + MAX_SIZE_MSG,
            };

            public ReflashStateEnum reflashState;
            public UInt32 nBytesRxdTotal;
            public String lastMsg;

            /// <summary>
            /// The fields keep their defaults: IDLE, zero bytes received and a null lastMsg.
            /// </summary>
            public MiriVanReflashStatus()
            {

            }
        } // End MiriVanReflashStatus

        public enum dirListEnum
        {
            maxPathSize = 120,
            maxListSize = 0xdac,     
        };

        
     public class MiriVanRtc
        {
            /// <summary>
            /// YEAR takes two bytes for the Int16 year, and each later field takes one.
            /// </summary>
            public enum rtcIndex
            {
                YEAR = 0,
                MONTH = 2,
                MDAY = 3,
                WDAY = 4,
                HOUR = 5,
                MIN = 6,
                SEC = 7,
                
                /// <summary>
                /// SEC is 7, so the layout is 8 bytes.
                /// </summary>
                N_BYTES_TOTAL = SEC+1,
            };

            public Int16 year;
            public Byte month;
            public Byte mday;
            public Byte wday;
            public Byte hour;
            public Byte min;
            public Byte sec;      
        }
    }   // End UsbShared
}
