/*
 * Validates an Intel HEX file line by line, optionally decrypting it first with a key generated
 * from its path. checkHexFile passes each line to Parse_HexString, which splits the record into
 * length, address, type, data and checksum through the Get helpers and verifies the checksum. The
 * checker then requires data records to be contiguous, starting at USER_APP_ADDR and shifted by
 * any extended segment address record. The first failing status stops the scan and is returned.
 */
using System;
using System.Windows.Forms;
using System.IO;

namespace WindowsFormsApplication1
{
    class reflash
    {
        public const long USER_APP_ADDR = 0x7000;

        public enum HexLineIndexEnum
        {
            N_BYTES_INDEX=0,
            ADDR_INDEX=1,
            REC_INDEX=3,
            DATA_INDEX=4
        }
        /// <summary>
        /// The values are the Intel HEX record type codes 00 to 05.
        /// </summary>
        public enum HexRecordType
        { 
            DATA_REC                  = 0,
            EOF_REC                   = 1,
            EXTENDED_SEGMENT_ADDR_REC = 2,
            START_SEGMENT_ADDR_REC    = 3,
            EXTENDED_LINEAR_ADDR_REC  = 4,
            START_LINEAR_ADDR_REC     = 5
        }
        public enum HexRecordStatus
	    {
		    OK = 0,
		    InvalidRecordmark = 1,
		    InvalidLength = 2,
		    InvalidRecordType = 3,
            InvalidChecksum = 4,
            InvalidAddressSequence = 5,
		    /// <summary>
		    /// Takes the implicit value 6; Parse_HexString returns it whenever a parsing step
		    /// throws.
		    /// </summary>
		    InvalidFile
	    }

        public class HexRecord
        {
            public int address=0;
            public int length=0;
            public HexRecordType type;
            public int[] data;
            public int checksum=0;            
        }

        public static HexRecordStatus checkHexFile(string pathName, Boolean encrypted)
        {
            string key;
            solriZo.crypto crypt = new solriZo.crypto();
            StreamReader file;
            if (encrypted)
            {
                key = crypt.GenerateKey(pathName);
                file = crypt.DecryptFile(pathName, key);
            }
            else
            {
                file = new StreamReader(pathName);
            }

            
            String lineData=null;
            // One HexRecord is reused for every line, and each parse overwrites its fields.
            HexRecord hexline=new HexRecord();
            HexRecordStatus hexStatus=HexRecordStatus.OK;
            long extAddr = 0; 
            // The first data record must start at 0x7000: a line at address 0x7000 with length
            // 0x10 passes and moves the expected address to 0x7010.
            long absoluteAddress = USER_APP_ADDR;
            
            while ((lineData = file.ReadLine()) != null)
            {
                hexStatus = Parse_HexString(lineData, ref hexline);
                if (hexStatus != HexRecordStatus.OK)
                    break;

                // End-of-file and linear address records fall through without checks, and reading
                // goes on to the end of the stream.
                switch (hexline.type)
                {
                    case HexRecordType.DATA_REC:
                        if (absoluteAddress != (hexline.address + extAddr))
                        {
                            file.Close();
                            return HexRecordStatus.InvalidAddressSequence;
                        }
                        
                        absoluteAddress = absoluteAddress + hexline.length;
                        break;
                    case HexRecordType.EXTENDED_SEGMENT_ADDR_REC:
                        if (hexline.length < 2)
                        {
                            file.Close();
                            return HexRecordStatus.InvalidLength;
                        }
                        // Segment bytes 10 00 give 0x1000 * 16 = 0x10000, which is added to the
                        // address of every later data record.
                        extAddr = (hexline.data[0]*256+ hexline.data[1]) * 16;
                        break;
                }
            }
          
            file.Close();            
            return hexStatus;
        }
        public static HexRecordStatus Parse_HexString(string hexString, ref HexRecord hexRecord)
        {
            try
            {
                if (hexString.Length < 6)
                {
                    return HexRecordStatus.InvalidLength;
                }

                if ((hexString.Substring(0, 1) != ":"))
                {
                    return HexRecordStatus.InvalidRecordmark;
                }

                hexRecord.length = GetRecordLength(hexString);

                // Each data byte takes two characters. A line that passes this check but is
                // shorter than 11 + 2 * length makes a later Substring call throw, and the catch
                // turns that into InvalidFile.
                if (hexString.Length < 6 + hexRecord.length)
                {
                    return HexRecordStatus.InvalidLength;
                }

                hexRecord.address = GetHexAddress(hexString);
                hexRecord.type = GetRecordType(hexString);

                // Casting a parsed byte to the enum never throws, so type codes 6 to 255 are
                // rejected here.
                if ((hexRecord.type < 0) | (hexRecord.type > HexRecordType.START_LINEAR_ADDR_REC))
                {
                    return HexRecordStatus.InvalidRecordType;
                }

                hexRecord.checksum = GetChecksum(hexString, hexRecord.length);
                hexRecord.data = GetData(hexString, hexRecord.length);

                if (!ValidateChecksum(hexRecord))
                {
                    return HexRecordStatus.InvalidChecksum;
                }        

                return HexRecordStatus.OK;
                              
            }
            catch (Exception )
            {
                return HexRecordStatus.InvalidFile;
            }
       

        }
        /// <summary>
        /// Field positions in a line: the colon is at 0, the byte count at 1 to 2, the address at 3
        /// to 6, the type at 7 to 8, and the data starts at 9.
        /// </summary>
        static int GetHexAddress(string hexString)
        {
            return Convert.ToInt32(hexString.Substring(3, 4), 16);        
        }
        static int GetRecordLength(string hexString)
        {
            return Convert.ToInt32(hexString.Substring(1, 2), 16);           
        }
        static HexRecordType GetRecordType(string hexString)
        {
            return (HexRecordType)Convert.ToInt32(hexString.Substring(7, 2), 16);                      
        }
        static int GetChecksum(string hexString, int recordlength)
        {
            // The checksum follows the data at two characters per byte, so with length 1 it is
            // read at index 11.
            return Convert.ToInt32(hexString.Substring(9 + recordlength * 2, 2), 16);                       
        }
        static int[] GetData(string hexString, int recordlength)
        {
            int[] data = new int[recordlength];
            for (int i = 0; i < recordlength; i++)
            {
                data[i] = Convert.ToInt32(hexString.Substring(9 + (i * 2), 2), 16);
            }
            return data;
        }
        /// <summary>
        /// The address contributes its high and low bytes separately. For ':0100000001FE' the sum
        /// is 0 + 0 + 1 + 0 + 1 + 0xFE = 0x100, whose low byte is zero, so the line is valid.
        /// </summary>
        static bool ValidateChecksum(HexRecord hexrecord)
        {
            int chksum = 0;
            chksum = (hexrecord.address/256 + hexrecord.address%256);            
            chksum += hexrecord.length;
            chksum += (int)hexrecord.type;
            for (int i = 0; i < hexrecord.length; i++)
            {
                chksum += hexrecord.data[i];
            }
            chksum += hexrecord.checksum;
            return ((chksum % 256) == 0);
        }


    } //class
}
