/*
 * Keeps a tag's memory as banks of bytes and moves them to and from the tag through the native
 * CR95HF library. BankInfo holds one bank's content, which CreatBankInfor splits from a raw array
 * whose last four bytes are a big-endian index and a big-endian CRC. It offers big-endian typed
 * readers and writers over that content and recomputes the CRC over content plus index for writing
 * back. NFCRWHandle sends hex command strings: ReadNFCData reads four-byte blocks in chunks and
 * records in a static field which command form answered, and WriteNFCData uses that form to write
 * each block and verify it by reading it back. saveLog appends lines to a daily log file and is
 * used by both classes.
 */
using System.Net;
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading;
using System.IO;
using System.Collections.Concurrent;
using System.Timers;

namespace NfcReadWrite.NfcHandle
{
    /// <summary>
    /// Holds one bank's content without its four trailer bytes; the factories set Length to the
    /// content length, and within this class Address and BankNo are only stored and printed.
    /// </summary>
    public class BankInfo
    {
        /// <summary>
        /// Sixteen-entry lookup used by Crc16, indexed by a 4-bit value so the register is updated
        /// four bits at a time; editing or reordering entries changes every stored checksum.
        /// </summary>
        public static readonly ushort[] crc_ta = {
	        0x0000,	0x1021,	0x2042,	0x3063,	0x4084,	0x50a5,	0x60c6,	0x70e7,
	        0x8108,	0x9129,	0xa14a,	0xb16b,	0xc18c,	0xd1ad,	0xe1ce,	0xf1ef,
        };

        #region Properties
        /// <summary>
        /// Start of the bank as given by the caller; here it is only stored and printed in hex.
        /// </summary>
        public int Address { get; set; }

        public int Length { get; set; }

        public byte[] Content { get; set; }

        /// <summary>
        /// Two-byte bank index that sits just before the CRC in the raw array; CrcResult casts it
        /// to short, so only its low 16 bits are hashed.
        /// </summary>
        public int Index { get; set; }

        public int BankNo { get; set; }

        public bool NeedWriteAll { get; set; }
        /// <summary>
        /// Checksum to store after content and index when the bank is written back, covering the
        /// same span that CreatBankInfor verifies. Every read of the property also prints the bank
        /// number, address and all hashed bytes to the console.
        /// </summary>
        public ushort CrcResult
        {
            get
            {
                var ret = new byte[Content.Length + 2];
                Array.Copy(Content, 0, ret, 0, Content.Length);
                // HostToNetworkOrder followed by GetBytes gives big-endian bytes on any host, e.g.
                // Index 0x0102 gives 01 02, the order in which the factories read the index.
                var data = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)this.Index));
                Array.Copy(data, 0, ret, Content.Length, 2);
                Console.WriteLine("bank no = " + this.BankNo.ToString() + " Address = " + this.Address.ToString("X"));
                for (int m = 0; m < ret.Length; m++)
                {
                    string output = string.Format("{0:X2}", ret[m]);
                    Console.Write(output + " ");
                }
                Console.WriteLine(" ");
                // Hashes content plus index only; the CRC bytes are not part of their own input.
                return Crc16(ret, ret.Length);
            }
        }
        #endregion

        #region Constructor
        /// <summary>
        /// Stores the array reference as given, so later writes through this object change the
        /// caller's array.
        /// </summary>
        public BankInfo(byte[] content, int address, int length, int index, int bank, bool needWriteAll = false)
        {
            this.Content = content;
            this.Address = address;
            this.Length = length;
            this.Index = index;
            this.BankNo = bank;
            this.NeedWriteAll = needWriteAll;
        }
        #endregion

        #region Member function

        public void WriteUInt16Value(string value, int address)
        {
            // This check rejects only a write that would run past the end, so the last two bytes
            // can be written, as with the other writers and readers.
            if (address + 2 > Content.Length)
            {
                throw new ArgumentOutOfRangeException("WriteUInt16Value bank" + BankNo.ToString() + " Address " + address.ToString() + "Content Out of Range ");
            }
            else
            {
                // Convert.ToUInt16 throws for text that is not a number or lies outside 0 to
                // 65535, before Content is touched.
                UInt16 data = System.Convert.ToUInt16(value);  //two bytes
                // The cast to Int16 only reaches the HostToNetworkOrder overload and keeps the
                // bits, so "65535" is stored as FF FF and "258" as 01 02.
                var content = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((Int16)data));
                Array.Copy(content, 0, this.Content, address, 2);
            }
        }

        /// <summary>
        /// Stores a signed 16-bit value big-endian, e.g. "-2" becomes FF FE; parse errors throw
        /// before any byte changes.
        /// </summary>
        public void WriteInt16Value(string value, int address)
        {
            if (address + 2 <= Content.Length)
            {
                Int16 data = System.Convert.ToInt16(value);  //two bytes
                var content = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(data));
                Array.Copy(content, 0, this.Content, address, 2);
            }
            else
            {
                throw new ArgumentOutOfRangeException("WriteInt16Value bank" + BankNo.ToString() + " Address " + address.ToString() + "Content Out of Range ");
            }
        }

        /// <summary>
        /// Same scheme over four bytes: "4294967295" keeps its bits through the Int32 cast and is
        /// stored as FF FF FF FF.
        /// </summary>
        public void WriteUIntValue(string value, int address)
        {
            if (address + 4 <= Content.Length)
            {
                UInt32 data = System.Convert.ToUInt32(value);
                var content = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((Int32)data));
                Array.Copy(content, 0, this.Content, address, 4);
            }
            else
            {
                throw new ArgumentOutOfRangeException("WriteUIntValue bank" + BankNo.ToString() + " Address " + address.ToString() + "Content Out of Range ");
            }
        }

        /// <summary>
        /// Signed 32-bit counterpart, stored big-endian, e.g. "1" becomes 00 00 00 01.
        /// </summary>
        public void WriteIntValue(string value, int address)
        {
            if (address + 4 <= Content.Length)
            {
                Int32 data = System.Convert.ToInt32(value);
                var content = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(data));
                Array.Copy(content, 0, this.Content, address, 4);
            }
            else
            {
                throw new ArgumentOutOfRangeException("WriteIntValue bank" + BankNo.ToString() + " Address " + address.ToString() + "Content Out of Range ");
            }
        }

        public void WriteByteValue(string value, int address)
        {
            if (address < Content.Length)
            {
                // Convert.ToByte throws for text outside 0 to 255, leaving Content unchanged.
                this.Content[address] = Convert.ToByte(value);
            }
            else
            {
                throw new ArgumentOutOfRangeException("WriteByteValue bank" + BankNo.ToString() + " Address " + address.ToString() + "Content Out of Range ");
            }
        }
        
        /// <summary>
        /// Sets or clears one bit: value "1" sets bit bitIndex and any other text clears it. When
        /// the stored byte differs from AllbyteFromEECRCRight, the latter is used as the base, so
        /// the caller's byte wins and the difference is logged.
        /// </summary>
        public void WriteBitValue(string value, int address, int bitIndex, byte AllbyteFromEECRCRight)
        {
            if (address < Content.Length)
            {
                byte byteFromEECRCWrong = this.Content[address];
                if (byteFromEECRCWrong == AllbyteFromEECRCRight)
                {
                    // Math.Pow(2, bitIndex) gives the mask, so bitIndex must be 0 to 7; 8 gives
                    // 256 and Convert.ToByte throws. Clearing example: stored 0x0F, bitIndex 2,
                    // value "0" gives 0x0F & ~0x04 = 0x0B; ~ promotes to int, hence the outer byte
                    // cast.
                    byte data = (byte)(string.Equals(value, "1") ? byteFromEECRCWrong | System.Convert.ToByte(Math.Pow(2, bitIndex)) : byteFromEECRCWrong & (~System.Convert.ToByte(Math.Pow(2, bitIndex))));
                    this.Content[address] = data;
                }
                else
                {
                    byte data = (byte)(string.Equals(value, "1") ? AllbyteFromEECRCRight | System.Convert.ToByte(Math.Pow(2, bitIndex)) : AllbyteFromEECRCRight & (~System.Convert.ToByte(Math.Pow(2, bitIndex))));
                    this.Content[address] = data;
                    NFCRWHandle.saveLog("WriteBitValue bank" + BankNo.ToString() + " Address " + address.ToString() + "ContentWithoutCRC " + byteFromEECRCWrong.ToString() + " is different from  the ContentWithCRC " + AllbyteFromEECRCRight.ToString());
                }
            }
            else
            {
                throw new ArgumentOutOfRangeException("WriteBitValue bank" + BankNo.ToString() + " Address " + address.ToString() + "Content Out of Range ");
            }
        }
        
        /// <summary>
        /// Writes exactly length bytes of ASCII text: longer text is cut and shorter text is
        /// followed by zero bytes, e.g. "AB" with length 4 gives 41 42 00 00. The ASCII encoder
        /// turns characters outside ASCII into '?', which ReadStringValue trims from the ends.
        /// </summary>
        public void WriteStringValue(string value, int address, int length)
        {
            if (address + length <= Content.Length)
            {
                var bytearray = System.Text.Encoding.ASCII.GetBytes(value);
                int valueByteLength = bytearray.Length;
                if (valueByteLength > length)
                {
                    //截断
                    Array.Copy(bytearray, 0, Content, address, length);
                }
                else
                {
                    // A fresh zero-filled buffer supplies the padding, so old bytes in the field
                    // are overwritten and not left behind the text.
                    byte[] content = new byte[length];
                    Array.Copy(bytearray, 0, content, 0, valueByteLength);
                    //自动补0
                    Array.Copy(content, 0, this.Content, address, length);
                }
            }
            else
            {
                throw new ArgumentOutOfRangeException("WriteStringValue bank" + BankNo.ToString() + " Address " + address.ToString() + "Content Out of Range ");
            }
        }

        /// <summary>
        /// Parses space-separated hex groups such as "0A1B 2C" into 0A 1B 2C. Each group must have
        /// an even number of characters. Blank input returns null, which WriteByteArrayValue takes
        /// as no bytes.
        /// </summary>
        private byte[] GetContentFromString(string text)
        {
            string msg = text.Trim();
            if (string.IsNullOrEmpty(msg) || string.IsNullOrWhiteSpace(msg))
            {
                return null;
            }
            // Repeated spaces yield empty groups, which pass the even-length check and add no
            // bytes.
            string[] ms = msg.Split(' ');
            List<byte> bytes = new List<byte>();
            foreach (var m in ms)
            {
                if (m.Length % 2 != 0)
                {
                    // A group such as "ABC" stops the whole parse, so no partial array is
                    // returned.
                    throw new Exception("Wrong Byte Array Format");
                }
                for (int i = 0; i < m.Length; i += 2)
                {
                    // Base-16 parsing accepts either letter case; a pair that is not hex throws
                    // FormatException.
                    byte ss = Convert.ToByte(m.Substring(i, 2), 16);
                    bytes.Add(ss);
                }
            }
            return bytes.ToArray();
        }

        /// <summary>
        /// Even an empty array needs an address no greater than Content.Length, so an address past
        /// the end still throws.
        /// </summary>
        public void WriteByteArrayValue(string value, int address)
        {
            var array = GetContentFromString(value) ?? new byte[0];
            if (address + array.Length <= Content.Length)
            {
                Array.Copy(array, 0, this.Content, address, array.Length);
            }
            else
            {
                throw new ArgumentOutOfRangeException("WriteByteValue bank" + BankNo.ToString() + " Address " + address.ToString() + "Content Out of Range ");
            }
        }

        /// <summary>
        /// Reads two bytes as big-endian, the inverse of WriteUInt16Value: bytes FF FE give 65534.
        /// The Int16 casts only route through NetworkToHostOrder and keep the bits.
        /// </summary>
        public UInt16 ReadUInt16Value(int address)
        {
            if (address + 2 > Content.Length)
            {
                throw new ArgumentOutOfRangeException("ReadUIntValue bank" + BankNo.ToString() + " Address " + address.ToString() + "Content Out of Range ");
            }
            else
            {
                return (UInt16)IPAddress.NetworkToHostOrder((Int16)BitConverter.ToUInt16(Content, address));
            }
        }

        /// <summary>
        /// Signed counterpart: bytes FF FE give -2.
        /// </summary>
        public Int16 ReadInt16Value(int address)
        {
            if (address + 2 <= Content.Length)
            {
                return IPAddress.NetworkToHostOrder(BitConverter.ToInt16(Content, address));
            }
            else
            {
                throw new ArgumentOutOfRangeException("WriteInt16Value bank" + BankNo.ToString() + " Address " + address.ToString() + "Content Out of Range ");
            }
        }

        /// <summary>
        /// Reads four big-endian bytes as unsigned, e.g. 00 00 01 00 gives 256.
        /// </summary>
        public UInt32 ReadUIntValue(int address)
        {
            if (address + 4 <= Content.Length)
            {
                return (UInt32)IPAddress.NetworkToHostOrder((Int32)BitConverter.ToUInt32(Content, address));
            }
            else
            {
                throw new ArgumentOutOfRangeException("ReadUIntValue bank" + BankNo.ToString() + " Address " + address.ToString() + "Content Out of Range ");                
            }
        }

        /// <summary>
        /// Signed 32-bit read: FF FF FF FF gives -1.
        /// </summary>
        public Int32 ReadIntValue(int address)
        {
            if (address + 4 <= Content.Length)
            {
                return IPAddress.NetworkToHostOrder(BitConverter.ToInt32(Content, address));
            }
            else
            {
                throw new ArgumentOutOfRangeException("ReadIntValue bank" + BankNo.ToString() + " Address " + address.ToString() + "Content Out of Range ");
            }
        }

        public byte ReadByteValue(int address)
        {
            if (address < Content.Length)
            {
                return this.Content[address];
            }
            else
            {
                throw new ArgumentOutOfRangeException("ReadByteValue bank" + BankNo.ToString() + " Address " + address.ToString() + "Content Out of Range ");
            }
        }

        /// <summary>
        /// Decodes MaxLength bytes as ASCII, then strips NUL and then '?' from both ends. For
        /// example, bytes for "?AB" followed by two zero bytes return "AB", while characters inside
        /// the text are kept. Bytes above 0x7F decode as '?'.
        /// </summary>
        public string ReadStringValue(int address, int MaxLength)
        {
            if (address + MaxLength > Content.Length)
            {
                throw new ArgumentOutOfRangeException("ReadStringValue bank" + BankNo.ToString() + " Address " + address.ToString() + "Content Out of Range ");
            }
            else
            {
                var readBytes = new byte[MaxLength];
                Array.Copy(Content, address, readBytes, 0, readBytes.Length);
                var readString = System.Text.Encoding.ASCII.GetString(readBytes);
                return readString.Trim('\0').Trim('?');
            }
        }

        /// <summary>
        /// Returns a copy, so changes to the result leave Content alone; length 0 returns an empty
        /// array.
        /// </summary>
        public byte[] ReadByteArrayValue(int address, int length)
        {
            if (address + length <= Content.Length)
            {
                var array = new byte[length];
                Array.Copy(Content, address, array, 0, array.Length);
                return array;
            }
            else
            {
                throw new ArgumentOutOfRangeException("ReadStringValue bank" + BankNo.ToString() + " Address " + address.ToString() + "Content Out of Range ");
            }
        }
        #endregion

        #region static function 
        /// <summary>
        /// Splits a raw bank array into content, index and CRC. For an 8-byte array, bytes 0-3 are
        /// content, 4-5 the big-endian index and 6-7 the big-endian CRC over bytes 0-5. Returns
        /// null both on a CRC mismatch and when the index is 65535, and throws for null or for
        /// arrays of four bytes or fewer.
        /// </summary>
        public static BankInfo CreatBankInfor(byte[] dataArray, int bankNo, int address, bool needWriteAll = false)
        {
            if (dataArray == null)
            {
                throw new ArgumentNullException("CreatBankInfor  data array is null");
            }//no need to check crc if whole array is null
            var dataLen = dataArray.Length;
            if (dataArray.Length <= 4)
            {
                throw new ArgumentOutOfRangeException("CreatBankInfor dataArray.Length=" + dataArray.Length.ToString() + "length " + dataLen.ToString());
            }//no need to check crc if length is less than 4
            // The CRC covers everything before the last two bytes, which is the same content plus
            // index that CrcResult hashes, so a bank parsed here and written back with CrcResult
            // validates again.
            ushort crcResult = BankInfo.Crc16(dataArray, dataLen - 2);
            ushort crcCheck = (ushort)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(dataArray, dataLen - 2));
            if (crcResult != crcCheck)
            {
                Console.WriteLine("start read ");
                Console.WriteLine("bank no = " + bankNo.ToString() + " address = " + address.ToString("X"));
                Console.WriteLine("crcResult = " + crcResult.ToString("X") + " crcCheck = " + crcCheck.ToString("X"));
                for (int m = 0; m < dataLen - 2; m++)
                {
                    string output = string.Format("{0:X2}", dataArray[m]);
                    Console.Write(output + " ");
                }
                Console.WriteLine(" ");
                Console.WriteLine("finish read ");
                return null;
            }//crc check failed
            // An index of FF FF marks a bank with no data; this test runs only after the CRC has
            // passed.
            var bankIndex = (ushort)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(dataArray, dataLen - 4));
            if (bankIndex == 65535)
            {
                //无数据
                return null;
            }//no content
            // Content is copied out, so the new BankInfo does not share dataArray.
            var contentArray = new byte[dataLen - 4];
            Array.Copy(dataArray, 0, contentArray, 0, contentArray.Length);
            return new BankInfo(contentArray, address, dataLen - 4, bankIndex, bankNo, needWriteAll);
        }

        /// <summary>
        /// Same split with no CRC comparison: the last two bytes are dropped unread, so a corrupt
        /// array still yields a BankInfo unless its index bytes are FF FF.
        /// </summary>
        public static BankInfo CreatBankInforWithoutCRCCheck(byte[] dataArray, int bankNo, int address, bool needWriteAll = false)
        {
            if (dataArray == null)
            {
                throw new ArgumentNullException("CreatBankInfor  data array is null");
            }//no need to check crc if whole array is null
            var dataLen = dataArray.Length;
            if (dataArray.Length <= 4)
            {
                throw new ArgumentOutOfRangeException("CreatBankInfor dataArray.Length=" + dataArray.Length.ToString() + "length " + dataLen.ToString());
            }//no need to check crc if length is less than 4
            var bankIndex = (ushort)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(dataArray, dataLen - 4));
            if (bankIndex == 65535)
            {
                //无数据
                return null;
            }//no content
            var contentArray = new byte[dataLen - 4];
            Array.Copy(dataArray, 0, contentArray, 0, contentArray.Length);
            return new BankInfo(contentArray, address, dataLen - 4, bankIndex, bankNo, needWriteAll);
        }

        /// <summary>
        /// Like the first overload, but it reports the index through bankIndex, which lets a caller
        /// tell the two null results apart. On a CRC mismatch bankIndex keeps its incoming value,
        /// and for an empty bank it is set to 65535.
        /// </summary>
        public static BankInfo CreatBankInfor(byte[] dataArray, int bankNo, int address, ref int bankIndex, bool needWriteAll = false)
        {
            if (dataArray == null)
            {
                throw new ArgumentNullException("CreatBankInfor  data array is null");
            }//no need to check crc if whole array is null
            var dataLen = dataArray.Length;
            if (dataArray.Length <= 4)
            {
                throw new ArgumentOutOfRangeException("CreatBankInfor dataArray.Length=" + dataArray.Length.ToString() + "length " + dataLen.ToString());
            }//no need to check crc if length is less than 4
            ushort crcResult = BankInfo.Crc16(dataArray, dataLen - 2);
            ushort crcCheck = (ushort)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(dataArray, dataLen - 2));
            if (crcResult != crcCheck)
            {
                Console.WriteLine("start read ");
                Console.WriteLine("bank no = " + bankNo.ToString() + " address = " + address.ToString("X"));
                Console.WriteLine("crcResult = " + crcResult.ToString("X") + " crcCheck = " + crcCheck.ToString("X"));
                for (int m = 0; m < dataLen - 2; m++)
                {
                    string output = string.Format("{0:X2}", dataArray[m]);
                    Console.Write(output + " ");
                }
                Console.WriteLine(" ");
                Console.WriteLine("finish read ");
                return null;
            }
            // Assigned only after the CRC check, which is what leaves the caller's value untouched
            // on a mismatch.
            bankIndex = (ushort)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(dataArray, dataLen - 4));
            if (bankIndex == 65535)
            {
                //无数据
                return null;
            }//no content
            var contentArray = new byte[dataLen - 4];
            Array.Copy(dataArray, 0, contentArray, 0, contentArray.Length);
            return new BankInfo(contentArray, address, dataLen - 4, bankIndex, bankNo, needWriteAll);
        }

        /// <summary>
        /// Sets bankIndex on every call that gets past the length check, including the 65535 empty
        /// case.
        /// </summary>
        public static BankInfo CreatBankInforWithoutCRCCheck(byte[] dataArray, int bankNo, int address, ref int bankIndex, bool needWriteAll = false)
        {
            if (dataArray == null)
            {
                throw new ArgumentNullException("CreatBankInfor  data array is null");
            }//no need to check crc if whole array is null
            var dataLen = dataArray.Length;
            if (dataArray.Length <= 4)
            {
                throw new ArgumentOutOfRangeException("CreatBankInfor dataArray.Length=" + dataArray.Length.ToString() + "length " + dataLen.ToString());
            }//no need to check crc if length is less than 4
            bankIndex = (ushort)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(dataArray, dataLen - 4));
            if (bankIndex == 65535)
            {
                //无数据
                return null;
            }//no content
            var contentArray = new byte[dataLen - 4];
            Array.Copy(dataArray, 0, contentArray, 0, contentArray.Length);
            return new BankInfo(contentArray, address, dataLen - 4, bankIndex, bankNo, needWriteAll);
        }

        /// <summary>
        /// Table-driven 16-bit CRC over the first len bytes of content, starting from zero with no
        /// final XOR; len 0 returns 0, and len beyond the array makes the indexing throw
        /// IndexOutOfRangeException.
        /// </summary>
        public static ushort Crc16(byte[] content, int len)
        {
            ushort crc_reg;
            int index=0;
            crc_reg = 0;
            byte da;
            while ((len--) != 0)
            {
                // Each byte is fed as two 4-bit halves, high half first: the top four register
                // bits are XORed with the half to pick the crc_ta entry.
                da = (byte)(crc_reg >> 12);
                // The compound shift on a ushort truncates back to 16 bits, dropping the four bits
                // already saved in da.
                crc_reg <<= 4;
                // Division binds before XOR, so this is da ^ (high half of the byte), always 0 to
                // 15.
                crc_reg ^= crc_ta[(da ^ content[index] / 16)];
                da = (byte)(crc_reg >> 12);
                crc_reg <<= 4;
                crc_reg ^= crc_ta[(da ^ (content[index] & 0x0f))];
                index++;
            }
            return crc_reg;
        }

        /// <summary>
        /// Turns hex text into bytes two characters at a time, keeping at most maxLength bytes.
        /// Null or empty text becomes "00", giving one zero byte, and an odd trailing character is
        /// ignored, e.g. "0A1B2" gives 0A 1B.
        /// </summary>
        public static byte[] HexToByte(string hexString, int maxLength = 65535)
        {
            if (string.IsNullOrEmpty(hexString))
            {
                hexString = "00";
            }
            int len = hexString.Length / 2;
            if (len > maxLength)
            {
                len = maxLength;//更改长度
            }
            byte[] returnBytes = new byte[len];
            for (int i = 0; i < returnBytes.Length; i++)
                returnBytes[i] = Convert.ToByte(hexString.Substring(i * 2, 2), 16);
            return returnBytes;
        }
        #endregion
    }//end of BankInfo

    /// <summary>
    /// Static wrapper around the reader library. This code treats each native call's int status as
    /// success only when it is 0, with the reply written as text into the StringBuilder passed in.
    /// </summary>
    public class NFCRWHandle
    {
        /// <summary>
        /// The two command forms the tag has answered to: RequestFlag02 sends a one-byte block
        /// number, RequestFlag0A a two-byte block number with the low byte first.
        /// </summary>
        private enum ChipType
        {
            RequestFlag02,
            RequestFlag0A
        }
        /// <summary>
        /// Set by ReadNFCData to the form that last succeeded and read by
        /// WriteSingleBlockAndReadBack. Before any read it holds the default RequestFlag02, so
        /// reading first lets later writes use the form the tag accepted.
        /// </summary>
        private static ChipType chip;

        /// <summary>
        /// ReadNFCData asks for at most this many blocks per command.
        /// </summary>
        public const int readMaxBlockNumber = 8;
        /// <summary>
        /// Bytes per block; write addresses and lengths must be multiples of it.
        /// </summary>
        public const int rwByteNum = 4;

        #region DLL method
        [DllImport("CR95HF.dll")]
        static extern int CR95HFDll_SendReceive(string mycmdstring, StringBuilder mystring);

        [DllImport("CR95HF.dll")]
        static extern int CR95HFDLL_USBconnect();

        [DllImport("CR95HF.dll")]
        static extern int CR95HFDLL_USBhandlecheck();

        [DllImport("CR95HF.dll")]
        static extern int CR95HFDll_Select(string mycmdstring, StringBuilder mystring);

        #endregion

        /// <summary>
        /// True only when the USB connect call and then the select call with "010D" both return 0;
        /// the select reply text is discarded.
        /// </summary>
        public static bool CheckDriverConnect()
        {
            int status1 = CR95HFDLL_USBconnect();
            if (status1 == 0)
            {
                StringBuilder myValue = new StringBuilder(4096);
                string CommandString = "010D";
                int status = CR95HFDll_Select(CommandString, myValue);
                if (status == 0)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Reports only whether the status was 0; the reply text is not examined.
        /// </summary>
        public static bool Inventory()
        {
            StringBuilder myValue = new StringBuilder(4096);
            string CommandString = "260100"; //Inventory - Anti-collision
            int status = CR95HFDll_SendReceive(CommandString, myValue);
            if (status == 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Writes content to consecutive blocks starting at block startAddress / 4, verifying each
        /// block by read-back. Each block gets up to retryNum + 1 attempts with 10 ms pauses, 11
        /// with the default. When a block runs out of attempts, message is set and false is
        /// returned, and earlier blocks stay written. Empty content writes nothing and returns
        /// true.
        /// </summary>
        public static bool WriteNFCData(ref string message, byte[] content, int startAddress , int retryNum = 10)
        {
            if (startAddress % rwByteNum != 0)
            {
                throw new Exception("Write Data Start Address is Wrong");
            }
            int length = content.Length;
            if (length % rwByteNum != 0)
            {
                throw new Exception("Write Data length is Wrong");
            }
            for (int i = 0; i < length / rwByteNum; i++)
            {
                StringBuilder fourBytes = new StringBuilder(4096);
                // Each block becomes eight uppercase hex characters, e.g. 11 22 AB 44 gives
                // "1122AB44", the text later compared with the read-back.
                fourBytes.Append(content[rwByteNum * i].ToString("X2"));
                fourBytes.Append(content[rwByteNum * i + 1].ToString("X2"));
                fourBytes.Append(content[rwByteNum * i + 2].ToString("X2"));
                fourBytes.Append(content[rwByteNum * i + 3].ToString("X2"));
                // Block number as unpadded lowercase hex: startAddress 8 with i = 2 gives block 4,
                // "4", and block 10 gives "a"; the callee pads it.
                string cmd = Convert.ToString(i + startAddress / rwByteNum, 16);
                StringBuilder myValue = new StringBuilder(4096);
                int retry = retryNum;
                while (true)
                {
                    if (WriteSingleBlockAndReadBack(fourBytes, cmd, myValue))
                    {
                        break;
                    }
                    if (retry > 0)
                    {
                        retry--;
                        Thread.Sleep(10);
                    }
                    else
                    {
                        message = "No answer from driver";
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Writes one block in the form recorded in chip, reads the same block back and returns
        /// true only if the returned data text equals strB. Any failed status or mismatch falls
        /// through to false, so WriteNFCData retries.
        /// </summary>
        private static bool WriteSingleBlockAndReadBack(StringBuilder strB, string cmd, StringBuilder strTagResponse)
        {
            int status;
            switch (chip)
            {
                case ChipType.RequestFlag02:
                    Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff") + "  begin writing " + strB.ToString());
                    saveLog(DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff") + "  begin writing " + strB.ToString());
                    // For block "a" and data 1122AB44 this sends "02210a1122AB44".
                    status = CR95HFDll_SendReceive("0221" + cmd.PadLeft(2, '0') + strB.ToString(), strTagResponse);
                    Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff") + "  finish writing " + strB.ToString());
                    saveLog(DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff") + "  finish writing " + strB.ToString());
                    if (status == 0)
                    {
                        Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff") + "  begin reading back " + strB.ToString());
                        saveLog(DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff") + "  begin reading back " + strB.ToString());
                        string cmdRead = "0220" + cmd.PadLeft(2, '0');
                        status = CR95HFDll_SendReceive(cmdRead, strTagResponse);
                        Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff") + "  finish reading back " + strB.ToString());
                        saveLog(DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff") + "  finish reading back " + strB.ToString());
                        if (status == 0)
                        {
                            StringBuilder readBack = new StringBuilder(4096);
                            // The reply is used as text with six characters removed at each end,
                            // leaving the data part compared below; a reply shorter than twelve
                            // characters makes Substring throw.
                            readBack.Append(strTagResponse.ToString().Substring(6, strTagResponse.Length - 12));
                            Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff") + "  compare");
                            Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff") + "  read back " + readBack);
                            Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff") + "  write in " + strB.ToString());
                            saveLog(DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff") + "  compare");
                            saveLog(DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff") + "  read back " + readBack);
                            saveLog(DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff") + "  write in " + strB.ToString());
                            // String.Equals is ordinal and case-sensitive, so the read-back text
                            // must match the uppercase hex exactly.
                            if (strB.ToString().Equals(readBack.ToString()))
                            {
                                Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff") + "  right");
                                saveLog(DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff") + "  right");
                                return true;
                            }
                            else
                            {
                                Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff") + "  wrong");
                                saveLog(DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff") + "  wrong");
                            }
                        }
                        else
                        {
                            Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff") + "   read back error");
                            saveLog(DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff") + "   read back error");
                        }

                    }
                    break;
                case ChipType.RequestFlag0A:
                    //fff  use Milliseconds to test driver speed    hh  ;use 12 hours 
                    Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff") + "  begin writing " + strB.ToString());
                    saveLog(DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff") + "  begin writing " + strB.ToString());
                    // Two-byte block number with its bytes swapped: "a" pads to "000a" and is sent
                    // as "0a00".
                    string cmdCode = cmd.PadLeft(4, '0');
                    status = CR95HFDll_SendReceive("0A21" + cmdCode.Substring(2) + cmdCode.Substring(0, 2) + strB.ToString(), strTagResponse);
                    Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff") + "  finish writing " + strB.ToString());
                    saveLog(DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff") + "  finish writing " + strB.ToString());
                    if (status == 0)
                    {
                        Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff") + "  begin reading back " + strB.ToString());
                        saveLog(DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff") + "  begin reading back " + strB.ToString());
                        string cmdRead = "0A20" + cmdCode.Substring(2) + cmdCode.Substring(0, 2);
                        status = CR95HFDll_SendReceive(cmdRead, strTagResponse);
                        Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff") + "  finish reading back " + strB.ToString());
                        saveLog(DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff") + "  finish reading back " + strB.ToString());
                        if (status == 0)
                        {
                            StringBuilder readBack = new StringBuilder(4096);
                            readBack.Append(strTagResponse.ToString().Substring(6, strTagResponse.Length - 12));
                            Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff") + "  compare");
                            Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff") + "  read back " + readBack);
                            Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff") + "  write in " + strB.ToString());
                            saveLog(DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff") + "   compare");
                            saveLog(DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff") + "  read back " + readBack);
                            saveLog(DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff") + "  write in " + strB.ToString());
                            if (strB.ToString().Equals(readBack.ToString()))
                            {
                                Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff") + "  right");
                                saveLog(DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff") + "  right");
                                return true;
                            }
                            else
                            {
                                Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff") + "  wrong");
                                saveLog(DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff") + "  wrong");
                            }
                        }
                        else
                        {
                            Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff") + "   read back error");
                            saveLog(DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff") + "   read back error");
                        }

                    }//end of status==0
                    else
                    {
                        Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff") + "   write error");
                        saveLog(DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff") + "   write error");
                    }
                    break;
            }
            return false;
        }

        /// <summary>
        /// Reads size bytes from startAddress and returns each chunk's reply data joined as hex
        /// text, or an empty string with message set when a chunk fails. Each chunk tries the
        /// one-byte block form first and then the two-byte form, and stores the one that worked in
        /// chip for later writes.
        /// </summary>
        public static string ReadNFCData( ref string message, int startAddress = 0, int size = 512, int retryNum = 3)
        {
            int retry = retryNum;
            // message also serves as the failure flag tested after each chunk, so it is cleared
            // first.
            message = string.Empty;
            StringBuilder WholeData = new StringBuilder(4096);
            for (int j = startAddress; j < startAddress + size; )
            {
                StringBuilder myValue = new StringBuilder(4096);
                int block = j / rwByteNum;
                int length = readMaxBlockNumber;
                if (block % readMaxBlockNumber != 0)
                {
                    length = block % readMaxBlockNumber;
                }
                string cmd = Convert.ToString(block, 16);
                string numberOfBlocks = Convert.ToString(length - 1, 16);
                // Advances by the bytes the chunk covers: eight blocks move j by 32, so the
                // default 512 bytes from address 0 take 16 chunks.
                j += rwByteNum * length;
                // Retries reset for each chunk: a chunk gets up to retryNum + 1 rounds, each
                // trying both forms, with 10 ms between rounds.
                retry = retryNum;
                while (true)
                {
                    // For block 0 and eight blocks this is "0223" + "00" + "07", the count being
                    // sent as one less than the number of blocks.
                    string CommandString = "0223" + cmd.PadLeft(2, '0') + numberOfBlocks.PadLeft(2, '0');
                    Console.WriteLine(numberOfBlocks);
                    int status = CR95HFDll_SendReceive(CommandString, myValue);
                    if (status == 0)
                    {
                        //success
                        chip = ChipType.RequestFlag02;
                        // Same framing as the write read-back: six characters are dropped at each
                        // end before appending.
                        WholeData.Append(myValue.ToString().Substring(6, myValue.Length - 12));
                        break;
                    }
                    else
                    {
                        string cmdCode = cmd.PadLeft(4, '0');
                        // Falls back to the two-byte block number, low byte first, e.g. block "a"
                        // with count 7 becomes "0A230a0007".
                        CommandString = "0A23" + cmdCode.Substring(2) + cmdCode.Substring(0, 2) + numberOfBlocks.PadLeft(2, '0');
                        Console.WriteLine(numberOfBlocks);
                        status = CR95HFDll_SendReceive(CommandString, myValue);
                        if (status == 0)
                        {
                            //success
                            chip = ChipType.RequestFlag0A;
                            WholeData.Append(myValue.ToString().Substring(6, myValue.Length - 12));
                            break;
                        }
                    }

                    if (retry > 0)
                    {
                        retry--;
                        Thread.Sleep(10);
                    }
                    else
                    {
                        message = "Connect driver Failed";
                        break;
                    }
                }
                // Stops reading further chunks once one has failed.
                if (!string.IsNullOrEmpty(message))
                {
                    break;
                }
            }
            if (string.IsNullOrEmpty(message))
            {
                return WholeData.ToString();
            }
            else
            {
                // Data already read before the failure is discarded.
                return String.Empty;
            }
        }

        /// <summary>
        /// Appends logContent and a newline to Log/writeLog-YYYYMMDD.log under the current
        /// directory, creating the folder and file as needed. Every call first scans the folder and
        /// deletes files whose creation time is more than 20 whole days away, ignoring delete
        /// errors.
        /// </summary>
        public static void saveLog(String logContent)
        {
            string folderPath = Path.Combine(System.Environment.CurrentDirectory, "Log");
            if (!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
            }
            string[] fileList = Directory.GetFiles(folderPath);
            DateTime now = DateTime.Now;

            foreach (var f in fileList)
            {
                DateTime createTime = File.GetCreationTime(f);
                // Duration makes the gap absolute, so a file dated over 20 days in the future is
                // deleted too; Days > 20 means at least 21 full days.
                if ((now - createTime).Duration().Days > 20)
                {
                    try
                    {
                        File.Delete(f);
                    }
                    catch (Exception) { }
                }
            }

            // Date parts are zero-padded, so month 3 and day 5 give the suffix 0305 after the
            // four-digit year.
            string fPath = Path.Combine(folderPath, "writeLog-" + now.Year.ToString("D4") + now.Month.ToString("D2") + now.Day.ToString("D2") + ".log");
            if (!File.Exists(fPath))
            {
                FileStream fs = File.Create(fPath);
                fs.Close();
            }

            // The entry and its "\n" are two separate appends, so every entry ends with a bare
            // line feed.
            File.AppendAllText(fPath, logContent);
            File.AppendAllText(fPath, "\n");
        }
    }
}
