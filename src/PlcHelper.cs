/*
 * Wraps one Snap7 S7Client for reading and writing data-block points given as a PlcSetting address
 * such as "DB10.DBW4" or "DB10.DBX4.3". Connection must succeed first; Read and Write parse the
 * address, call DBRead or DBWrite, and return null or false on failure instead of throwing. Reads
 * and writes on one instance share plcLock, so S7 calls on the client do not overlap, and writes
 * from all instances are also serialized by the static lockwrite. Read lets one caller in at a
 * time and returns null at once to any other caller. HexDump formats a byte buffer as a hex and
 * character listing.
 */
using CentralControl.BaseData;
using CommonFunc;
using Snap7;
using System;
using System.Linq;
using System.Text;
using System.Threading;

namespace CentralControl.App_Code
{
    public class PlcHelper
    {
        public PlcHelper() {
            Client = new S7Client();
        }

        /// <summary>
        /// Connected by Connection and shared by Read and Write under plcLock.
        /// </summary>
        Snap7.S7Client Client;

        public static readonly object lockSendMaterielNumByKB = new object();  
        public static readonly object lockwrite = new object(); 
        private object plcLock = new object();
        private object plcLockfor = new object();
        private object plcLockRead = new object();
        private int plcaddressindex = 0;//plc地址的位置
        private string plcaddress1 = ""; //第一个plc地址
        /// <summary>
        /// Connects at rack 0, slot 0. Returns true only when Snap7 reports 0, and false on any
        /// other result or on an exception.
        /// </summary>
        public bool Connection(string ipaddress)
        {
            try
            {
                int Result;

                int Rack = 0;
                int Slot = 0;

                Result = Client.ConnectTo(ipaddress, Rack, Slot);
                if (Result == 0)
                {
                    return true;
                }
                else return false;
            }
            catch (Exception)
            {
                return false;
            }
        }
        private int inProcessing = 0;  // 0：空闲  1：处理中

        /// <summary>
        /// 读取PLC数据
        /// </summary>
        public  object Read(PlcSetting data)
        {
            // Only the caller that swaps inProcessing from 0 to 1 reads. A concurrent caller goes
            // straight to the final return null without waiting, so null means "busy" as well as
            // "failed". The finally resets inProcessing on every path.
            if (Interlocked.CompareExchange(ref inProcessing, 1, 0) == 0)
            {
                try
                {
                    int Result, DBNumber;
                    int Size;
                    string res = "";
                    if (data == null)
                    {
                        return null;
                    }
                    // "DB10.DBW4" splits into DB number 10 and start address 4; a DBX address has
                    // a third part, the bit number.
                    string[] strArray = data.PlcAddress.Split('.');

                    // A DB prefix that does not parse fails the read, logged below.
                    DBNumber = Convert.ToInt32(strArray[0].Replace("DB", ""));
                    int StartAddress = 0;

                    if (data.PlcDataType == (int)PlcTypeEum.DBW)
                    {
                        StartAddress = Convert.ToInt32(strArray[1].Replace("DBW", ""));
                        Size = data.PlcValueLength;
                        lock (plcLock)
                        {
                            byte[] readbuffer = new byte[65536];
                            Result = Client.DBRead(DBNumber, StartAddress, Size, readbuffer);
                            // DBW values are read as big-endian words from the first two bytes:
                            // bytes 0x01 and 0x02 give 258.
                            if (Result == 0)
                                return (readbuffer[0] << 8) + readbuffer[1];
                            else
                                return null;
                        }
                    }
                    else if (data.PlcDataType == (int)PlcTypeEum.DBB)
                    {
                        lock (plcLock)
                        {
                            res = "";
                            StartAddress = Convert.ToInt32(strArray[1].Replace("DBB", ""));
                            Size = data.PlcValueLength;
                            // PlcValueLength bytes are read into a buffer of at least 13. The
                            // string is built from byte 2 to the end, which skips what appear to
                            // be the two S7 string header bytes.
                            byte[] msg = new byte[Math.Max(Size, 13)];
                            Result = Client.DBRead(DBNumber, StartAddress, Size, msg);
                            if (Result == 0)
                            {
                                try
                                {
                                    if (msg != null && msg.Count() > 12)
                                    {
                                        res += ((char)msg[2]).ToString();
                                        res += ((char)msg[3]).ToString();
                                        res += ((char)msg[4]).ToString();
                                        res += ((char)msg[5]).ToString();
                                        res += ((char)msg[6]).ToString();
                                        res += ((char)msg[7]).ToString();
                                        res += ((char)msg[8]).ToString();
                                        res += ((char)msg[9]).ToString();
                                        res += ((char)msg[10]).ToString();
                                        res += ((char)msg[11]).ToString();
                                        res += ((char)msg[12]).ToString();
                                        // When PlcValueLength is under 13, the bytes past it stay
                                        // 0 and are appended as '\0' characters, because the loop
                                        // runs to the end of the buffer.
                                        for (int i = 13; i < msg.Length; i++)
                                        {
                                            res += ((char)msg[i]).ToString();
                                        }
                                    }
                                    else {
                                        return null;
                                    }
                                }
                                catch (Exception) {
                                    return null;
                                }
                                return res;

                            }
                            else return null;
                        }
                    }

                    else if (data.PlcDataType == (int)PlcTypeEum.DBX)
                    {
                        StartAddress = Convert.ToInt32(strArray[1].Replace("DBX", ""));
                        int bit = Convert.ToInt32(strArray[2]);
                        lock (plcLock)
                        {
                            byte[] msg = new byte[8];
                            Result = Client.DBRead(DBNumber, StartAddress, 1, msg);

                            if (Result == 0)
                            {

                                // The byte becomes an 8-character binary string, most significant
                                // bit first, so bit n sits at index 7 - n. Example: byte 5 gives
                                // "00000101", so bit 0 returns "1" and bit 1 returns "0". A bit
                                // outside 0 to 7 matches no case and ends at the final return
                                // null. Callers convert the "1" or "0" string with
                                // Convert.ToInt32.
                                string strB = Convert.ToString(msg[0], 2).PadLeft(8, '0');
                                if (bit == 0)
                                {
                                    return strB.Substring(7, 1);
                                }
                                else if (bit == 1)
                                {
                                    return strB.Substring(6, 1);
                                }
                                else if (bit == 2)
                                {
                                    return strB.Substring(5, 1);
                                }
                                else if (bit == 3)
                                {
                                    return strB.Substring(4, 1);
                                }
                                else if (bit == 4)
                                {
                                    return strB.Substring(3, 1);
                                }
                                else if (bit == 5)
                                {
                                    return strB.Substring(2, 1);
                                }
                                else if (bit == 6)
                                {
                                    return strB.Substring(1, 1);
                                }
                                else if (bit == 7)
                                {
                                    return strB.Substring(0, 1);
                                }
                            }
                            else
                                return null;
                        }
                    }
                  
                    else
                        return null;
                }
                catch (Exception ex)
                {
                    // A parse error or Snap7 exception in any branch is logged here and becomes
                    // null.
                    Logger log = new CommonFunc.Logger();
                    log.Log("plc读点位异常:" + ex.Message + ex.StackTrace);
                    return null;
                }
                finally
                {
                    inProcessing = 0;
                }
            }
            return null;
        }

        /// <summary>
        /// 写入PLC数据
        /// </summary>
        public  bool Write(PlcSetting data, object value)
        { 
            // Writes value as one 16-bit big-endian word at the start of the buffer and sends
            // PlcValueLength bytes of it; for example, 1 sends 0x00, 0x01. The value must fit 0 to
            // 65535 or Convert.ToUInt16 throws, and the second address part must begin with DBW,
            // because other forms fail to parse; both cases end in the catch and return false.
            Logger log;
            // The static lockwrite serializes writes from every PlcHelper, and plcLock then keeps
            // this instance's reads off the client during the write.
            lock (lockwrite)
            {
                try
                {
                    int Result, DBNumber;
                    int Size;
                    string[] strArray = data.PlcAddress.Split('.');
                    DBNumber = Convert.ToInt32(strArray[0].Replace("DB", ""));

                    Size = data.PlcValueLength;
                    lock (plcLock)
                    {
                        byte[] arr = new byte[65536];

                        Snap7.S7.SetWordAt(arr, 0, Convert.ToUInt16(value));

                        int writestartaddress = Convert.ToInt32(strArray[1].Replace("DBW", ""));
                        Result = Client.DBWrite(DBNumber, writestartaddress, Size, arr);
                        if (Result == 0)
                        {
                            return true;
                        }

                    } 
                }
                catch (Exception ex)
                {
                    log = new CommonFunc.Logger();
                    log.Log("plc点位异常:" + ex.Message + ex.StackTrace);
                    return false;
                }
            }
            // Reached when DBWrite returns nonzero; the write is tried once, and the failure is
            // logged before false is returned.
            log = new CommonFunc.Logger();
            log.Log("plc点位写入10次 没有成功:");
            return false;
        }

        /// <summary>
        /// 16进制
        /// </summary>
        private string HexDump(byte[] bytes, int Size)
        {
            // Dumps the first Size bytes, 16 per line: an 8-digit hex offset, the bytes as hex
            // pairs with an extra space after the eighth, then the same bytes as characters, with
            // values below 32 shown as '·'. Null input returns null.
            if (bytes == null) return null;

            int bytesLength = Size;

            int HexChars = 16;
            char[] HexDigits ={
         '0', '1', '2', '3', '4', '5', '6', '7',
         '8', '9', 'A', 'B', 'C', 'D', 'E', 'F'};

            int firstHexColumn =
                  8                   // 8个字符 十六进制内存地址
                + 3;                  // 3个空格的内存地址位置

            // The hex pairs start at column 11 and the characters at 11 + 48 + 1 + 2 = 62; with a
            // two-character newline each line is 62 + 16 + 2 = 80 characters long.
            int firstCharColumn = firstHexColumn
                + HexChars * 3       // 每16个字符加3个空格
                + (HexChars - 1) / 8 // 每8个字符加一个空格
                + 2;                  // 2个空格字符

            int lineLength = firstCharColumn
                + HexChars           // 十六进制对应的16个字符
                + System.Environment.NewLine.Length; // 换行

            // One line buffer is reused for every row; each pass overwrites or blanks every
            // non-space position, so no text from the previous row carries over.
            char[] line = (new string(' ', lineLength - 2) + System.Environment.NewLine).ToCharArray();
            int expectedLines = (bytesLength + HexChars - 1) / HexChars;
            StringBuilder result = new StringBuilder(expectedLines * lineLength);

            for (int i = 0; i < bytesLength; i += HexChars)
            {
                // The offset i is written as 8 hex digits, highest nibble first: i = 32 gives
                // "00000020".
                line[0] = HexDigits[(i >> 28) & 0xF];
                line[1] = HexDigits[(i >> 24) & 0xF];
                line[2] = HexDigits[(i >> 20) & 0xF];
                line[3] = HexDigits[(i >> 16) & 0xF];
                line[4] = HexDigits[(i >> 12) & 0xF];
                line[5] = HexDigits[(i >> 8) & 0xF];
                line[6] = HexDigits[(i >> 4) & 0xF];
                line[7] = HexDigits[(i >> 0) & 0xF];

                int hexColumn = firstHexColumn;
                int charColumn = firstCharColumn;

                for (int j = 0; j < HexChars; j++)
                {
                    if (j > 0 && (j & 7) == 0) hexColumn++;
                    // Positions past the last byte are blanked, so a short final row stays aligned
                    // with the full rows.
                    if (i + j >= bytesLength)
                    {
                        line[hexColumn] = ' ';
                        line[hexColumn + 1] = ' ';
                        line[charColumn] = ' ';
                    }
                    else
                    {
                        byte b = bytes[i + j];
                        line[hexColumn] = HexDigits[(b >> 4) & 0xF];
                        line[hexColumn + 1] = HexDigits[b & 0xF];
                        line[charColumn] = (b < 32 ? '·' : (char)b);
                    }
                    hexColumn += 3;
                    charColumn++;
                }

                result.Append(line);
            }

            return result.ToString();
        } 
    }
}
