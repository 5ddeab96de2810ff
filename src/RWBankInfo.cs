/*
 * Keeps three parallel sets of per-bank images for a device read over an NFC reader: the newer and
 * the older of each bank's two stored copies, and an editable working copy. ReadLoop, or
 * ReadLoopWithoutCRCCheck, must run first. It reads each configured bank's primary and backup
 * regions through NFCRWHandle, picks the current copy by its index, and fills all three arrays by
 * position in BankConfigureArray. The typed Read and Write methods and UpdateWriteContent then
 * read and edit only the working copy, located by bank number or by a named entry in
 * WriteReadArray. WriteLoop diffs the working copy against both stored copies in four-byte blocks,
 * writes the changed blocks plus a new index and CRC for each changed copy, then re-reads
 * everything to confirm. The messageDisplay callback shows prompts and progress, and a loop stops
 * when it returns false.
 */
using NfcReadWrite.JsonConfigure;
using NfcReadWrite.NfcHandle.Base;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace NfcReadWrite.NfcHandle
{
    /// <summary>
    /// No member takes a lock, and the read and write loops block the calling thread on NFCRWHandle
    /// calls and Thread.Sleep, so one instance should be driven from one thread at a time.
    /// </summary>
    public class RWBankInfo
    {
        /// <summary>
        /// Slot i holds the copy of the bank at position i in BankConfigureArray (not BankNo i)
        /// whose index won the last read. WriteLoop diffs the working copy against it and patches
        /// it in place with the bytes it sends.
        /// </summary>
        public BankInfo[] latestBankInfoArray;
        /// <summary>
        /// Holds the other stored copy of the same bank, at the other address. The slot stays null
        /// for a bank with no backup address, and GetNeedWriteContent then skips that slot.
        /// </summary>
        public BankInfo[] oldBankInfoArray;
        /// <summary>
        /// Holds the working copy that every Read and Write member below uses. ReadBankInfor builds
        /// it from the winning copy's bytes at the winning copy's address, so after a read it
        /// matches latestBankInfoArray until something is edited.
        /// </summary>
        public BankInfo[] updateBankInfoArray;

        /// <summary>
        /// Supplies BankConfigureArray (bank layout and read order) and WriteReadArray (named
        /// fields with bank, address, type and value). UpdateWriteContent(cw) replaces it.
        /// </summary>
        internal ConfigureReadWrite CwHandle { get; set; }

        /// <summary>
        /// Describes the hook that both UpdateWriteContent overloads call just before they apply
        /// WriteReadArray values. It gets this object and the current configure, so it can adjust
        /// values or write into the working copy first.
        /// </summary>
        public delegate void UpdateDataPreHanldeFunc(RWBankInfo rsBankInfo, ConfigureReadWrite cwHandle);

        /// <summary>
        /// A null value means the UpdateWriteContent overloads skip the pre-handle step.
        /// </summary>
        public UpdateDataPreHanldeFunc updateDataPreHanldeFunc;

        /// <summary>
        /// The arrays are sized to the bank count only when it is nonzero. With zero banks they
        /// stay null: every lookup in them throws, and the write diff finds nothing.
        /// </summary>
        public RWBankInfo(ConfigureReadWrite cw, UpdateDataPreHanldeFunc updateDataPreHanldeFunc = null)
        {
            CwHandle = cw;
            // A null cw or a null BankConfigureArray throws inside this block and reaches the
            // caller only as the generic message below, with the original exception not attached.
            try
            {
                if (cw.BankConfigureArray.Count != 0)
                {
                    latestBankInfoArray = new BankInfo[cw.BankConfigureArray.Count];
                    oldBankInfoArray = new BankInfo[cw.BankConfigureArray.Count];
                    updateBankInfoArray = new BankInfo[cw.BankConfigureArray.Count];
                }
                this.updateDataPreHanldeFunc = updateDataPreHanldeFunc;
            }
            catch (Exception)
            {
                throw new Exception("Please try again...");
            }
        }

        /// <summary>
        /// Leaves CwHandle, the hook and all three arrays null. The arrays are public fields, and
        /// only the other constructor creates them, so reads and writes fail until a caller
        /// supplies them.
        /// </summary>
        public RWBankInfo()
        { }

        #region WriteContent

        /// <summary>
        /// Returns the first entry whose BankNo matches, or throws. GetNeedWriteContent uses it
        /// only to learn the bank length, which places the index and CRC block.
        /// </summary>
        private BankConfigure GetBankConfigure(int bankNo)
        {
            foreach (BankConfigure eachBankConfigure in CwHandle.BankConfigureArray)
            {
                if (eachBankConfigure.BankNo == bankNo)
                {
                    return eachBankConfigure;
                }
            }
            throw new Exception("没有找到Bank Confiure" + bankNo);
        }

        /// <summary>
        /// Searches only the working-copy array and skips null slots, which are banks not yet read.
        /// A bank number missing from the last read therefore throws here. If the array itself is
        /// null, the foreach throws a NullReferenceException.
        /// </summary>
        private BankInfo GetBankInfo(int bankNo)
        {
            foreach (BankInfo eachBankInfo in updateBankInfoArray)
            {
                if (eachBankInfo == null)
                {
                    continue;
                }
                if (eachBankInfo.BankNo == bankNo)
                {
                    return eachBankInfo;
                }
            }
            throw new Exception("Can Not Find Bank " + bankNo);
        }

        /// <summary>
        /// The bank-number overloads change only the working copy; nothing reaches the tag until
        /// WriteLoop runs. Each passes the string value and address straight to BankInfo.
        /// </summary>
        public void WriteUInt16Value(int bankNo, string value, int address)
        {
            BankInfo eachBankInfo = GetBankInfo(bankNo);
            eachBankInfo.WriteUInt16Value(value, address);
        }

        public void WriteInt16Value(int bankNo, string value, int address)
        {
            BankInfo eachBankInfo = GetBankInfo(bankNo);
            eachBankInfo.WriteInt16Value(value, address);
        }

        public void WriteUIntValue(int bankNo, string value, int address)
        {
            BankInfo eachBankInfo = GetBankInfo(bankNo);
            eachBankInfo.WriteUIntValue(value, address);
        }

        public void WriteIntValue(int bankNo, string value, int address)
        {
            BankInfo eachBankInfo = GetBankInfo(bankNo);
            eachBankInfo.WriteIntValue(value, address);
        }

        /// <summary>
        /// allByteFromEECRC is parsed with Convert.ToByte as a decimal string before the bank
        /// lookup. "200" gives 200, a null string gives 0, and "256" or "0xC8" throws.
        /// </summary>
        public void WriteBitValue(int bankNo, string value, int address, int bitIndex, string allByteFromEECRC)
        {
            byte b = Convert.ToByte(allByteFromEECRC);
            BankInfo eachBankInfo = GetBankInfo(bankNo);
            eachBankInfo.WriteBitValue(value, address, bitIndex, b);
        }

        public void WriteByteValue(int bankNo, string value, int address)
        {
            BankInfo eachBankInfo = GetBankInfo(bankNo);
            eachBankInfo.WriteByteValue(value, address);
        }

        /// <summary>
        /// len is passed through to BankInfo unchanged. This overload and the named one below are
        /// the only writes that take an explicit size.
        /// </summary>
        public void WriteStringValue(int bankNo, string value, int address, int len)
        {
            BankInfo eachBankInfo = GetBankInfo(bankNo);
            eachBankInfo.WriteStringValue(value, address, len);
        }

        public void WriteByteArray(int bankNo, string value, int address)
        {
            BankInfo eachBankInfo = GetBankInfo(bankNo);
            eachBankInfo.WriteByteArrayValue(value, address);
        }

        /// <summary>
        /// Shifts the stored byte right and masks the low bit. Example: byte 0xA0 (1010 0000) with
        /// index 5 gives 0xA0 &gt;&gt; 5 = 5, and 5 &amp; 1 = 1.
        /// </summary>
        public int ReadBitValue(int bankNo, int address, int index)
        {
            BankInfo eachBankInfo = GetBankInfo(bankNo);
            byte b = eachBankInfo.ReadByteValue(address);
            return (b >> index) & 0x01;
        }

        /// <summary>
        /// Appends the high nibble, then the low nibble, each as a decimal number. Example: 0x42
        /// gives "4" then "2", so "42". A nibble above 9 appends two digits, so 0x1C gives "1" and
        /// "12", which is "112".
        /// </summary>
        public string ReadBCDValue(int bankNo, int address)
        {
            BankInfo eachBankInfo = GetBankInfo(bankNo);
            byte b = eachBankInfo.ReadByteValue(address);
            var bcd = new StringBuilder(2);
            bcd.Append(b >> 4);
            bcd.Append(b & 0x0f);
            return bcd.ToString();
        }

        /// <summary>
        /// The bank-number reads return what the working copy holds now, including edits that
        /// WriteLoop has not sent yet.
        /// </summary>
        public ushort ReadUInt16Value(int bankNo, int address)
        {
            BankInfo eachBankInfo = GetBankInfo(bankNo);
            return eachBankInfo.ReadUInt16Value(address);
        }

        public short ReadInt16Value(int bankNo, int address)
        {
            BankInfo eachBankInfo = GetBankInfo(bankNo);
            return eachBankInfo.ReadInt16Value(address);
        }

        public uint ReadUIntValue(int bankNo, int address)
        {
            BankInfo eachBankInfo = GetBankInfo(bankNo);
            return eachBankInfo.ReadUIntValue(address);
        }

        public int ReadIntValue(int bankNo, int address)
        {
            BankInfo eachBankInfo = GetBankInfo(bankNo);
            return eachBankInfo.ReadIntValue(address);
        }

        public byte ReadByteValue(int bankNo, int address)
        {
            BankInfo eachBankInfo = GetBankInfo(bankNo);
            return eachBankInfo.ReadByteValue(address);
        }

        public string ReadStringValue(int bankNo, int address, int MaxLength)
        {
            BankInfo eachBankInfo = GetBankInfo(bankNo);
            return eachBankInfo.ReadStringValue(address, MaxLength);
        }

        /// <summary>
        /// length is handed to BankInfo as given. The read does not check it against the configured
        /// bank length here.
        /// </summary>
        public byte[] ReadByteArrayValue(int bankNo, int address, int length)
        {
            BankInfo eachBankInfo = GetBankInfo(bankNo);
            return eachBankInfo.ReadByteArrayValue(address, length);
        }

        /// <summary>
        /// Finds the first WriteReadArray entry whose Name matches exactly (ordinal and
        /// case-sensitive), then resolves its bank in the working copy. It reports the entry's
        /// Address through the ref parameter, so the caller's starting 0 is always overwritten. An
        /// unknown name throws.
        /// </summary>
        private BankInfo GetBankInfo(List<HandleRWContent> handleRwContentList, string contentName, ref int address)
        {
            foreach (HandleRWContent each in handleRwContentList)
            {
                if (String.Equals(each.Name, contentName))
                {
                    BankInfo eachBankInfo = GetBankInfo(each.BankNo);
                    address = each.Address;
                    return eachBankInfo;
                }
            }
            throw new Exception("Can Not Find " + contentName);
        }

        /// <summary>
        /// The named overloads ignore the entry's Type. The caller chooses the width by choosing
        /// the overload, so the wrong overload reads or writes the wrong number of bytes at that
        /// address.
        /// </summary>
        public void WriteUInt16Value(string contentName, string value)
        {
            int address = 0;
            BankInfo bankInfo = GetBankInfo(CwHandle.WriteReadArray, contentName, ref address);
            bankInfo.WriteUInt16Value(value, address);
        }

        public void WriteInt16Value(string contentName, string value)
        {
            int address = 0;
            BankInfo bankInfo = GetBankInfo(CwHandle.WriteReadArray, contentName, ref address);
            bankInfo.WriteInt16Value(value, address);
        }

        public void WriteUIntValue(string contentName, string value)
        {
            int address = 0;
            BankInfo bankInfo = GetBankInfo(CwHandle.WriteReadArray, contentName, ref address);
            bankInfo.WriteUIntValue(value, address);
        }

        public void WriteIntValue(string contentName, string value)
        {
            int address = 0;
            BankInfo bankInfo = GetBankInfo(CwHandle.WriteReadArray, contentName, ref address);
            bankInfo.WriteIntValue(value, address);
        }

        public void WriteByteValue(string contentName, string value)
        {
            int address = 0;
            BankInfo bankInfo = GetBankInfo(CwHandle.WriteReadArray, contentName, ref address);
            bankInfo.WriteByteValue(value, address);
        }

        /// <summary>
        /// Unlike UpdateWriteContent, this takes the string length from the caller rather than from
        /// the entry's Length.
        /// </summary>
        public void WriteStringValue(string contentName, string value, int len)
        {
            int address = 0;
            BankInfo bankInfo = GetBankInfo(CwHandle.WriteReadArray, contentName, ref address);
            bankInfo.WriteStringValue(value, address, len);
        }

        public void WriteByteArray(string contentName, string value)
        {
            int address = 0;
            BankInfo bankInfo = GetBankInfo(CwHandle.WriteReadArray, contentName, ref address);
            bankInfo.WriteByteArrayValue(value, address);
        }

        /// <summary>
        /// Named reads, like the bank-number reads, see the working copy, not the tag.
        /// </summary>
        public ushort ReadUInt16Value(string contentName)
        {
            int address = 0;
            BankInfo bankInfo = GetBankInfo(CwHandle.WriteReadArray, contentName, ref address);
            return bankInfo.ReadUInt16Value(address);
        }

        public short ReadInt16Value(string contentName)
        {
            int address = 0;
            BankInfo bankInfo = GetBankInfo(CwHandle.WriteReadArray, contentName, ref address);
            return bankInfo.ReadInt16Value(address);
        }

        public uint ReadUIntValue(string contentName)
        {
            int address = 0;
            BankInfo bankInfo = GetBankInfo(CwHandle.WriteReadArray, contentName, ref address);
            return bankInfo.ReadUIntValue(address);
        }

        public int ReadIntValue(string contentName)
        {
            int address = 0;
            BankInfo bankInfo = GetBankInfo(CwHandle.WriteReadArray, contentName, ref address);
            return bankInfo.ReadIntValue(address);
        }

        public byte ReadByteValue(string contentName)
        {
            int address = 0;
            BankInfo bankInfo = GetBankInfo(CwHandle.WriteReadArray, contentName, ref address);
            return bankInfo.ReadByteValue(address);
        }

        public string ReadStringValue(string contentName, int maxLength)
        {
            int address = 0;
            BankInfo bankInfo = GetBankInfo(CwHandle.WriteReadArray, contentName, ref address);
            return bankInfo.ReadStringValue(address, maxLength);
        }

        public byte[] ReadByteArrayValue(string contentName, int length)
        {
            int address = 0;
            BankInfo bankInfo = GetBankInfo(CwHandle.WriteReadArray, contentName, ref address);
            return bankInfo.ReadByteArrayValue(address, length);
        }
        #endregion WriteContent

        /// <summary>
        /// Fills slot index of all three arrays for one bank. It returns false on any reader error
        /// or short reply, so the caller can retry, and it throws when the content itself is
        /// unusable. A copy counts as usable when CreatBankInfor returns non-null, and that call
        /// also reports the copy's index through the ref argument, even when it returns null.
        /// </summary>
        public bool ReadBankInfor(BankConfigure bankConfigure, int index, ref string message)
        {
            message = String.Empty;
            string content = String.Empty;
            byte[] data;
            int latestIndex = 0, oldIndex = 0;
            // The reader reports failure through message rather than an exception, so any
            // non-empty message after the call counts as a failed read.
            content = NFCRWHandle.ReadNFCData(ref message, bankConfigure.Address, bankConfigure.Length, 3);
            if (!String.IsNullOrEmpty(message))//read errpr
            {
                return false;
            }
            // A reply that decodes to a byte count other than the configured length counts as a
            // read failure, which returns false and is retried, not as invalid content.
            data = BankInfo.HexToByte(content, bankConfigure.Length);
            if (data.Length != bankConfigure.Length)//read error
            {
                return false;
            }
            BankInfo latestBankInfo = BankInfo.CreatBankInfor(data, bankConfigure.BankNo, bankConfigure.Address,
                ref latestIndex, false);
            // This is cleared again so the backup read below starts with no leftover text.
            message = String.Empty;
            BankInfo oldBankInfo = null;
            byte[] backData = null;
            // A BackUpAddress of 0 means the bank has a single copy. oldBankInfo and backData then
            // stay null, and oldIndex stays 0.
            if (bankConfigure.BackUpAddress != 0)//back up address != 0 need to check
            {
                content = NFCRWHandle.ReadNFCData(ref message, bankConfigure.BackUpAddress, bankConfigure.Length, 3);
                if (!String.IsNullOrEmpty(message))//read errpr
                {
                    return false;
                }
                backData = BankInfo.HexToByte(content, bankConfigure.Length);
                if (backData.Length != bankConfigure.Length)//read error
                {
                    return false;
                }//read error
                oldBankInfo = BankInfo.CreatBankInfor(backData, bankConfigure.BankNo, bankConfigure.BackUpAddress,
                        ref oldIndex, false);
            }
            // Re-reads happen only when a backup exists and both reported indexes fit in 16 bits.
            // Otherwise the selection below works with the first reads as they are.
            if (latestIndex <= 65535 && oldIndex <= 65535 && bankConfigure.BackUpAddress != 0)
            {
                // Re-reads only the primary, up to 100 times, while it reports the higher index
                // but was rejected. Each pass refreshes latestIndex and stops on the first
                // accepted copy. Example: latestIndex 8, oldIndex 7 and a null primary trigger
                // re-reads, while latestIndex 7 and oldIndex 8 exit at once.
                for (int i = 0; i < 100; i++)
                {
                    if (latestIndex > oldIndex && latestBankInfo == null)
                    {
                        message = String.Empty;
                        content = NFCRWHandle.ReadNFCData(ref message, bankConfigure.Address, bankConfigure.Length, 3);
                        if (!String.IsNullOrEmpty(message))//read errpr
                        {
                            return false;
                        }
                        data = BankInfo.HexToByte(content, bankConfigure.Length);
                        if (data.Length != bankConfigure.Length)//read error
                        {
                            return false;
                        }
                        latestBankInfo = BankInfo.CreatBankInfor(data, bankConfigure.BankNo, bankConfigure.Address,
                            ref latestIndex, false);
                        if (latestBankInfo != null)
                        {
                            break;
                        }
                    }
                    else
                    {
                        break;
                    }
                }
                // The newer copy still fails after every re-read.
                if (latestIndex > oldIndex && latestBankInfo == null)
                {
                    throw new Exception("Content Invalid. Maybe you need to keep the NFC reader steady,or power driver to init content");
                }
                // Mirrors the loop above for the backup: it re-reads only while the backup reports
                // the higher index but was rejected.
                if (bankConfigure.BackUpAddress != 0)
                {
                    for (int i = 0; i < 100; i++)
                    {
                        if (oldIndex > latestIndex && oldBankInfo == null)
                        {
                            message = String.Empty;
                            content = NFCRWHandle.ReadNFCData(ref message, bankConfigure.BackUpAddress,
                                bankConfigure.Length, 3);
                            if (!String.IsNullOrEmpty(message))//read errpr
                            {
                                return false;
                            }
                            backData = BankInfo.HexToByte(content, bankConfigure.Length);
                            if (backData.Length != bankConfigure.Length)//read error
                            {
                                return false;
                            }
                            oldBankInfo = BankInfo.CreatBankInfor(backData, bankConfigure.BankNo,
                                bankConfigure.BackUpAddress, ref oldIndex, false);
                            if (oldBankInfo != null)
                            {
                                break;
                            }
                        }
                        else
                        {
                            break;
                        }
                    }
                    if (oldIndex > latestIndex && oldBankInfo == null)
                    {
                        throw new Exception("Content Invalid. Maybe you need to keep the NFC reader steady,or power driver to init content");
                    }
                }
            }
            // Past this point the re-read loops can still leave one copy null, namely the one
            // whose reported index was not the higher one. The branches below handle each
            // combination.
            if (bankConfigure.BackUpAddress != 0)
            {
                // Both copies are unusable, so there is nothing to edit or repair from.
                if (latestBankInfo == null && oldBankInfo == null)
                {
                    throw new Exception("Maybe you need to read this driver before writing it,or power driver to init it.");
                }
                // The primary copy is invalid. The backup becomes latest, and the old copy is
                // rebuilt from the backup bytes but aimed at the primary address, so the next
                // write repairs the primary. The final true argument (needWriteAll) marks it for a
                // full rewrite.
                if (latestBankInfo == null)
                {
                    latestBankInfoArray[index] = oldBankInfo;
                    oldBankInfoArray[index] = BankInfo.CreatBankInfor(backData, bankConfigure.BankNo, bankConfigure.Address, true);
                    updateBankInfoArray[index] = BankInfo.CreatBankInfor(backData, bankConfigure.BankNo, bankConfigure.BackUpAddress, false);
                }
                else if (oldBankInfo == null)
                {
                    latestBankInfoArray[index] = latestBankInfo;
                    oldBankInfoArray[index] = BankInfo.CreatBankInfor(data, bankConfigure.BankNo, bankConfigure.BackUpAddress, true);
                    // The working copy starts from the primary bytes at the primary address,
                    // matching the latest slot.
                    updateBankInfoArray[index] = BankInfo.CreatBankInfor(data, bankConfigure.BankNo, bankConfigure.Address, false);
                }
                else
                {
                    // Ties go to the backup. Example: both copies at index 5 make the backup
                    // latest and the primary old, and the working copy targets the backup address.
                    if (latestBankInfo.Index > oldBankInfo.Index)//read data is latest data,latestBankinfo
                    {
                        latestBankInfoArray[index] = latestBankInfo;
                        oldBankInfoArray[index] = oldBankInfo;
                        updateBankInfoArray[index] = BankInfo.CreatBankInfor(data, bankConfigure.BankNo, bankConfigure.Address, false);
                    }
                    else//read data is old data,oldbakninfo
                    {
                        latestBankInfoArray[index] = oldBankInfo;
                        oldBankInfoArray[index] = latestBankInfo;
                        updateBankInfoArray[index] = BankInfo.CreatBankInfor(backData, bankConfigure.BankNo, bankConfigure.BackUpAddress, false);
                    }
                }
            }
            else
            {
                // Without a backup, the old slot is set to null, so WriteLoop diffs and writes
                // only the primary copy.
                if (latestBankInfo == null && bankConfigure.BackUpAddress == 0)
                {
                    throw new Exception("Read this driver before writing it,or power driver to init it.");
                }
                else if (latestBankInfo == null || (bankConfigure.BackUpAddress != 0 && oldBankInfo == null))
                {
                    throw new Exception("Content Invalid.Maybe You need power driver to init content.");
                }
                //back up address== 0
                latestBankInfoArray[index] = latestBankInfo;
                oldBankInfoArray[index] = oldBankInfo;
                updateBankInfoArray[index] = BankInfo.CreatBankInfor(data, bankConfigure.BankNo, bankConfigure.Address, false);
            }
            return true;
        }

        /// <summary>
        /// Follows the same read, retry and selection steps as ReadBankInfor. The difference is
        /// that every copy is built with CreatBankInforWithoutCRCCheck, so which copies count as
        /// usable, and what index they report, come from that method instead.
        /// </summary>
        public bool ReadBankInforWithoutCRCCheck(BankConfigure bankConfigure, int index, ref string message)
        {
            message = String.Empty;
            string content = String.Empty;
            byte[] data;
            int latestIndex = 0, oldIndex = 0;
            content = NFCRWHandle.ReadNFCData(ref message, bankConfigure.Address, bankConfigure.Length, 3);
            if (!String.IsNullOrEmpty(message))//read errpr
            {
                return false;
            }
            data = BankInfo.HexToByte(content, bankConfigure.Length);
            if (data.Length != bankConfigure.Length)//read error
            {
                return false;
            }
            BankInfo latestBankInfo = BankInfo.CreatBankInforWithoutCRCCheck(data, bankConfigure.BankNo, bankConfigure.Address,
                ref latestIndex, false);
            message = String.Empty;
            BankInfo oldBankInfo = null;
            byte[] backData = null;
            if (bankConfigure.BackUpAddress != 0)//back up address != 0 need to check
            {
                content = NFCRWHandle.ReadNFCData(ref message, bankConfigure.BackUpAddress, bankConfigure.Length, 3);
                if (!String.IsNullOrEmpty(message))//read errpr
                {
                    return false;
                }
                backData = BankInfo.HexToByte(content, bankConfigure.Length);
                if (backData.Length != bankConfigure.Length)//read error
                {
                    return false;
                }
                oldBankInfo = BankInfo.CreatBankInforWithoutCRCCheck(backData, bankConfigure.BankNo, bankConfigure.BackUpAddress, ref oldIndex, false);
            }
            //忽略CRC error
            if (latestIndex <= 65535 && oldIndex <= 65535 && bankConfigure.BackUpAddress != 0)
            {
                for (int i = 0; i < 100; i++)
                {
                    if (latestIndex > oldIndex && latestBankInfo == null)
                    {
                        message = String.Empty;
                        content = NFCRWHandle.ReadNFCData(ref message, bankConfigure.Address, bankConfigure.Length, 3);
                        if (!String.IsNullOrEmpty(message))//read errpr
                        {
                            return false;
                        }
                        data = BankInfo.HexToByte(content, bankConfigure.Length);
                        if (data.Length != bankConfigure.Length)//read error
                        {
                            return false;
                        }
                        latestBankInfo = BankInfo.CreatBankInforWithoutCRCCheck(data, bankConfigure.BankNo, bankConfigure.Address, ref latestIndex, false);
                        if (latestBankInfo != null)
                        {
                            break;
                        }
                    }
                    else
                    {
                        break;
                    }
                }
                if (latestIndex > oldIndex && latestBankInfo == null)
                {
                    throw new Exception("Content Invalid. Maybe you need to keep the NFC reader steady,or power driver to init content");
                }
                if (bankConfigure.BackUpAddress != 0)
                {
                    for (int i = 0; i < 100; i++)
                    {
                        if (oldIndex > latestIndex && oldBankInfo == null)
                        {
                            message = String.Empty;
                            content = NFCRWHandle.ReadNFCData(ref message, bankConfigure.BackUpAddress,
                                bankConfigure.Length, 3);
                            if (!String.IsNullOrEmpty(message))//read errpr
                            {
                                return false;
                            }
                            backData = BankInfo.HexToByte(content, bankConfigure.Length);
                            if (backData.Length != bankConfigure.Length)//read error
                            {
                                return false;
                            }
                            oldBankInfo = BankInfo.CreatBankInforWithoutCRCCheck(backData, bankConfigure.BankNo,
                                bankConfigure.BackUpAddress, ref oldIndex, false);
                            if (oldBankInfo != null)
                            {
                                break;
                            }
                        }
                        else
                        {
                            break;
                        }
                    }
                    if (oldIndex > latestIndex && oldBankInfo == null)
                    {
                        throw new Exception("Content Invalid. Maybe you need to keep the NFC reader steady,or power driver to init content");
                    }
                }
            }
            if (bankConfigure.BackUpAddress != 0)
            {
                if (latestBankInfo == null && oldBankInfo == null)
                {
                    throw new Exception("Maybe you need to read this driver before writing it,or power driver to init it.");
                }
                // Applies the same repair as in ReadBankInfor: the valid backup becomes latest,
                // and a full-rewrite copy aimed at the primary address becomes old.
                if (latestBankInfo == null)
                {
                    latestBankInfoArray[index] = oldBankInfo;
                    oldBankInfoArray[index] = BankInfo.CreatBankInforWithoutCRCCheck(backData, bankConfigure.BankNo, bankConfigure.Address, true);
                    updateBankInfoArray[index] = BankInfo.CreatBankInforWithoutCRCCheck(backData, bankConfigure.BankNo, bankConfigure.BackUpAddress, false);
                }
                else if (oldBankInfo == null)
                {
                    latestBankInfoArray[index] = latestBankInfo;
                    oldBankInfoArray[index] = BankInfo.CreatBankInforWithoutCRCCheck(data, bankConfigure.BankNo, bankConfigure.BackUpAddress, true);
                    updateBankInfoArray[index] = BankInfo.CreatBankInforWithoutCRCCheck(data, bankConfigure.BankNo, bankConfigure.Address, false);
                }
                else
                {
                    // Applies the same tie rule as in ReadBankInfor: equal indexes make the backup
                    // the latest copy.
                    if (latestBankInfo.Index > oldBankInfo.Index)//read data is latest data,latestBankinfo
                    {
                        latestBankInfoArray[index] = latestBankInfo;
                        oldBankInfoArray[index] = oldBankInfo;
                        updateBankInfoArray[index] = BankInfo.CreatBankInforWithoutCRCCheck(data, bankConfigure.BankNo, bankConfigure.Address, false);
                    }
                    else//read data is old data,oldbakninfo
                    {
                        latestBankInfoArray[index] = oldBankInfo;
                        oldBankInfoArray[index] = latestBankInfo;
                        updateBankInfoArray[index] = BankInfo.CreatBankInforWithoutCRCCheck(backData, bankConfigure.BankNo, bankConfigure.BackUpAddress, false);
                    }
                }
            }
            else
            {
                if (latestBankInfo == null && bankConfigure.BackUpAddress == 0)
                {
                    throw new Exception("Read this driver before writing it,or power driver to init it.");
                }
                else if (latestBankInfo == null || (bankConfigure.BackUpAddress != 0 && oldBankInfo == null))
                {
                    throw new Exception("Content Invalid.Maybe You need power driver to init content.");
                }
                //back up address== 0
                latestBankInfoArray[index] = latestBankInfo;
                oldBankInfoArray[index] = oldBankInfo;
                updateBankInfoArray[index] = BankInfo.CreatBankInforWithoutCRCCheck(data, bankConfigure.BankNo, bankConfigure.Address, false);
            }
            return true;
        }

        /// <summary>
        /// Adds one four-byte block to writeContentList for every block where source and dest
        /// differ, or every block when dest.NeedWriteAll is set. Each block is addressed at dest's
        /// Address plus the offset. The changed bytes are also copied into dest, and each changed
        /// bank gets one more block carrying the bumped index and the CRC. The caller must pass a
        /// non-null list, because a list created here is never seen by the caller.
        /// </summary>
        public void GetNeedWriteContent(List<WriteContent> writeContentList, BankInfo[] sourceBankInfoArray, BankInfo[] destBankInfoArray)
        {
            if (writeContentList == null)
            {
                writeContentList = new List<WriteContent>();
            }
            // With zero configured banks the arrays were never created, so nothing is added.
            if (updateBankInfoArray == null)
            {
                return;
            }
            // The loop bound comes from the working-copy array but indexes both passed arrays. All
            // three arrays are sized together in the constructor, so the lengths match.
            for (int i = 0; i < updateBankInfoArray.Length; i++)
            {
                BankInfo sourceBankInfo = sourceBankInfoArray[i];
                BankInfo destBankInfo = destBankInfoArray[i];
                bool hasChange = false;
                // A null slot is either a bank that has not been read or the old slot of a bank
                // with no backup. Either way it produces no blocks.
                if (sourceBankInfo == null || destBankInfo == null)
                {
                    continue;
                }
                // Steps four bytes at a time and reads up to j + 3. Content length must therefore
                // be a multiple of four, or the last comparison indexes past the end and throws.
                for (int j = 0; j < sourceBankInfo.Content.Length;)
                {
                    // The empty branch is the unchanged case. Both "needs full rewrite" and "some
                    // byte differs" fall through to the else branch.
                    if (!destBankInfo.NeedWriteAll && (sourceBankInfo.Content[j] == destBankInfo.Content[j] &&
                                                          sourceBankInfo.Content[j + 1] == destBankInfo.Content[j + 1] &&
                                                          sourceBankInfo.Content[j + 2] == destBankInfo.Content[j + 2] &&
                                                          sourceBankInfo.Content[j + 3] == destBankInfo.Content[j + 3]))
                    {
                    }
                    else
                    {
                        WriteContent eachWriteContent = new WriteContent();
                        eachWriteContent.Address = destBankInfo.Address + j;
                        eachWriteContent.Content = new byte[4];
                        Array.Copy(sourceBankInfo.Content, j, eachWriteContent.Content, 0, 4);
                        // dest takes the new bytes immediately, so after the call it mirrors what
                        // the tag will hold once the list is written. That is also the state in
                        // which its CRC is read below.
                        Array.Copy(sourceBankInfo.Content, j, destBankInfo.Content, j, 4);
                        writeContentList.Add(eachWriteContent);
                        hasChange = true;
                    }
                    j += 4;
                }
                // Only a bank that produced at least one data block gets a new index. An unchanged
                // bank keeps its index and CRC on the tag.
                if (hasChange)//需要更新舊的Index
                {
                    // Example: index 5 becomes 6, written as bytes 0x00 0x06.
                    UInt16 newIndex = (UInt16)(destBankInfo.Index + 1);
                    // At 0xFFFE the index wraps to 1 when exactly three banks are configured.
                    // Otherwise it stays at 0xFFFE instead of moving on.
                    if (destBankInfo.Index == 0xFFFE)
                    {
                        if (sourceBankInfoArray.Length == 3)
                            newIndex = 1;
                        else
                            newIndex = 0xFFFE;
                    }
                    destBankInfo.Index = newIndex;
                    // CrcResult is read only after dest has taken the new blocks and the new
                    // index.
                    UInt16 crc = destBankInfo.CrcResult;
                    WriteContent indexAndCrc = new WriteContent();
                    BankConfigure bankConfigure = GetBankConfigure(sourceBankInfo.BankNo);
                    // The index and CRC occupy the last four bytes of the bank. Example: Address
                    // 0x40 with Length 32 puts them at 0x40 + 32 - 4 = 0x5C.
                    indexAndCrc.Address = destBankInfo.Address + bankConfigure.Length - 4;
                    indexAndCrc.Content = new byte[4];
                    // Both values are written high byte first. Example: index 0x0102 and CRC
                    // 0xBEEF give 01 02 BE EF.
                    indexAndCrc.Content[0] = (byte)(newIndex >> 8);
                    indexAndCrc.Content[1] = (byte)(newIndex);
                    indexAndCrc.Content[2] = (byte)(crc >> 8);
                    indexAndCrc.Content[3] = (byte)(crc);
                    Console.WriteLine("CRC = " + crc.ToString("X"));
                    writeContentList.Add(indexAndCrc);
                }
            }
        }

        /// <summary>
        /// NoChange means there was nothing to send, OK means the write and the verifying read both
        /// succeeded, and Fail means the callback cancelled.
        /// </summary>
        public enum WriteResult
        {
            OK,
            Fail,
            NoChange
        }

        /// <summary>
        /// Builds the whole write list once, then loops until success or cancellation. Each attempt
        /// prompts, checks the reader and tag, writes every block, and verifies with ReadLoop.
        /// Exceptions are counted, and the sixth one is rethrown as "Write block error.".
        /// </summary>
        public WriteResult WriteLoop(Func<String, int, bool> messageDisplay)
        {
            List<WriteContent> writeContentList = new List<WriteContent>();
            // The first call patches the latest copies and the second the old ones. The same
            // working copy is the source both times, so both stored copies end up with the new
            // bytes, each at its own address.
            GetNeedWriteContent(writeContentList, updateBankInfoArray, latestBankInfoArray);
            GetNeedWriteContent(writeContentList, updateBankInfoArray, oldBankInfoArray);
            // An empty list means no stored copy differs from the working copy, so the tag is
            // never touched.
            if (writeContentList.Count == 0)
            {
                return WriteResult.NoChange;
            }
            bool isContinue;
            int TryTime = 0;
            while (true)
            {
                // The prompt runs each time round the loop, so the user can cancel between
                // attempts. A failed Inventory loops straight back to this check without any
                // sleep.
                if (NFCRWHandle.CheckDriverConnect())
                {
                    isContinue = messageDisplay("Please place driver's antenna on the TouchingSetting...", 0);
                    if (!isContinue)
                    {
                        break;
                    }
                    if (NFCRWHandle.Inventory())
                    {
                        isContinue = messageDisplay("Starting Write Content...", 0);
                        if (!isContinue)
                        {
                            break;
                        }
                        string message = String.Empty;
                        try
                        {
                            int findContentIndex = 0;
                            bool writeResult = false;
                            // This is never zero here, because an empty list already returned
                            // NoChange, so the percentage below cannot divide by zero.
                            int totalCount = writeContentList.Count;
                            NFCRWHandle.saveLog(String.Format("{0} ====start==== ", DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff")));
                            var writeRestCountConst = 5;
                            // Up to 5 passes over the whole list. A failed block aborts the pass,
                            // and the next pass restarts from the first block and from 0 progress.
                            for (int rwIndex = 0; rwIndex < writeRestCountConst; rwIndex++)
                            {
                                findContentIndex = 0;
                                NFCRWHandle.saveLog(String.Format(" {0} ====start{1}==== ", DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff"), rwIndex));
                                foreach (var content in writeContentList)
                                {
                                    message = String.Empty;
                                    // The blocks go out in list order: latest-copy data, latest
                                    // index and CRC, then the same for the old copy. A failure
                                    // stops the pass at the failing block, and writeResult stays
                                    // false.
                                    writeResult = NFCRWHandle.WriteNFCData(ref message, content.Content, content.Address, 10);
                                    if (!writeResult)
                                    {
                                        break;
                                    }
                                    findContentIndex++;
                                    // Example: the 3rd of 8 blocks reports 3 * 100 / 8 = 37. The
                                    // callback's return value is ignored here, so the user cannot
                                    // cancel during a pass.
                                    messageDisplay(null, findContentIndex * 100 / totalCount);
                                }
                                NFCRWHandle.saveLog(String.Format(" {0} ====end{1}==== ", DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff"), rwIndex));
                                // writeResult is true only when the last pass wrote every block.
                                if (writeResult)
                                {
                                    break;
                                }
                            }
                            NFCRWHandle.saveLog(String.Format("{0} ====end==== ", DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff")));
                            if (writeResult)
                            {
                                // The verifying read rebuilds all three arrays from the tag,
                                // replacing the patched copies and the working copy with what was
                                // actually read back.
                                writeResult = ReadLoop(messageDisplay);
                                if (writeResult)
                                {
                                    NFCRWHandle.saveLog(String.Format("{0} read banks right after writing,try {1} time(s)", DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff"), TryTime));
                                    return WriteResult.OK;
                                }
                                else
                                {
                                    // A failed verification loops round and resends the same list
                                    // built at the start.
                                    NFCRWHandle.saveLog(String.Format("{0} read banks error after write banks,try {1} time(s)", DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff"), TryTime));
                                }
                            }
                            else
                            {
                                // After five failed passes the code pauses briefly and starts a
                                // new attempt from the connection check, without counting it in
                                // TryTime.
                                Thread.Sleep(100);
                            }
                        }
                        catch (Exception e)
                        {
                            messageDisplay(e.Message, 0);
                            NFCRWHandle.saveLog(String.Format("{0} {1} ", DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff"), e.Message));
                            // TryTime counts only exceptions. It runs 0 through 5, so the sixth
                            // exception is the one that throws.
                            if (TryTime > 4)
                            {
                                NFCRWHandle.saveLog(String.Format("{0} {1} ", DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss fff"), "Write block error."));
                                throw new Exception("Write block error.");
                            }
                            else
                            {
                                TryTime++;
                                Thread.Sleep(100);
                                continue;
                            }
                        }
                    }
                }
                else
                {
                    // A missing reader does not reset TryTime here, unlike the read loops.
                    isContinue = messageDisplay("Please check connection of NFC reader in PC", 0);
                    if (!isContinue)
                    {
                        break;
                    }
                }
            }
            // This is reached only by a break, that is, when the callback returns false to cancel.
            return WriteResult.Fail;
        }

        /// <summary>
        /// 读取Back addr 数据 没有CRC检查
        /// </summary>
        /// <returns></returns>
        public bool ReadBackAddressInfo(ref string message, int bankAdd, int length, ref byte type)
        {
            // Makes a single attempt with no retries. Both a missing reader and a failed Inventory
            // end in the same "Connect error" message.
            message = String.Empty;
            string content = String.Empty;
            if (NFCRWHandle.CheckDriverConnect())
            {
                if (NFCRWHandle.Inventory())
                {
                    content = NFCRWHandle.ReadNFCData(ref message, bankAdd, length, 3);
                    // An empty reply counts as a failure as well, since Substring below needs at
                    // least two characters.
                    if (!String.IsNullOrEmpty(message)||String.IsNullOrEmpty(content))//read errpr
                    {
                        message = "Read data error. Please try again.";
                        return false;
                    }
                    // The first byte of the reply is the type; 0xFF means blank content.
                    type = Convert.ToByte(content.Substring(0,2), 16);
                    if (type == 255)
                    {
                        message = "Content Invalid. Maybe you need to keep the NFC reader steady,or power driver to init content";
                        return false;
                    }
                    return true;
                }
            }
            message = "Connect error. Please try again.";
            return false;
        }

        /// <summary>
        /// This is the looping form of the overload above. It keeps prompting until a type other
        /// than 0xFF is read or the callback cancels. Exceptions are counted, and the 22nd is
        /// rethrown.
        /// </summary>
        public bool ReadBackAddressInfo(Func<String, int, bool> messageDisplay, int bankAdd, int length, ref byte type)
        {
            // mute is a fixed local false here, so every prompt shows its text and passes -1
            // instead of a percentage.
            bool mute = false;
            string message = String.Empty;
            string content = String.Empty;
            bool isContinue = false;
            int TryTime = 0;
            while (true)
            {
                if (NFCRWHandle.CheckDriverConnect())
                {
                    // Only the first pass after a reconnect shows the placement prompt. Retries
                    // after an exception call the callback with null text.
                    if (TryTime == 0)
                    {
                        isContinue = messageDisplay(mute ? null : "Please place driver's antenna on the TouchingSetting...", mute ? 0 : -1);
                    }
                    else
                    {
                        isContinue = messageDisplay(null, mute ? 0 : -1);
                    }
                    if (!isContinue)
                    {
                        break;
                    }
                    if (NFCRWHandle.Inventory())
                    {
                        isContinue = messageDisplay(mute ? null : "Start Read Content...", mute ? 0 : -1);
                        if (!isContinue)
                        {
                            break;
                        }
                        try
                        {
                            content = NFCRWHandle.ReadNFCData(ref message, bankAdd, length, 3);
                            // A read error retries at once without counting toward TryTime, so
                            // only the callback can end a run of read errors.
                            if (!String.IsNullOrEmpty(message) || String.IsNullOrEmpty(content))//read errpr
                            {
                                isContinue = messageDisplay(mute ? null : "Read bankType error. Please try again...", mute ? 0 : -1);
                                if (!isContinue)
                                {
                                    break;
                                }
                                continue;
                            }
                            // The same first byte as above.
                            type = Convert.ToByte(content.Substring(0, 2),16);
                            // A blank type keeps the loop going after the message, as long as the
                            // callback returns true.
                            if (type == 255)
                            {
                                isContinue = messageDisplay(mute ? null : "Content Invalid. Maybe you need to keep the NFC reader steady,or power driver to init content", mute ? 0 : -1);
                                if (!isContinue)
                                {
                                    break;
                                }
                            }
                            else
                            {
                                // The result of this final call is ignored. isContinue still holds
                                // the true from the "Start Read Content" prompt, so success
                                // returns true.
                                messageDisplay(null, mute ? 0 : -1);
                                break;
                            }
                        }
                        catch (Exception ee)
                        {
                            // TryTime climbs to 21 before the next exception is rethrown, and
                            // throw ee resets the exception's stack trace.
                            if (TryTime > 20)
                            {
                                throw ee;
                            }
                            else
                            {
                                TryTime++;
                            }
                        }
                    }
                }
                else
                {
                    // A lost reader resets the exception count, so every reconnection allows a
                    // fresh run of exceptions.
                    TryTime=0;
                    isContinue = messageDisplay(" Please check connection of NFC reader in PC", 0);
                    if (!isContinue)
                    {
                        break;
                    }
                }
            }
            // This returns true after a successful read, and false when the callback cancelled.
            return isContinue;
        }

        /// <summary>
        /// Reads every configured bank in order into the three arrays, retrying the whole set until
        /// all succeed. The callback cancels; mute passes null text and 0 progress instead of
        /// prompts and percentages. Exceptions are counted, and the 22nd is rethrown. WriteLoop
        /// calls this to verify.
        /// </summary>
        public bool ReadLoop(Func<String, int, bool> messageDisplay, bool mute = false)
        {
            bool isContinue = false;
            int TryTime = 0;
            while (true)
            {
                if (NFCRWHandle.CheckDriverConnect())
                {
                    if (TryTime == 0)
                    {
                        isContinue = messageDisplay(mute ? null : "Please place driver's antenna on the TouchingSetting...", mute ? 0 : -1);
                    }
                    else
                    {
                        isContinue = messageDisplay(null, mute ? 0 : -1);
                    }
                    if (!isContinue)
                    {
                        break;
                    }
                    if (NFCRWHandle.Inventory())
                    {
                        isContinue = messageDisplay(mute ? null : "Start Read Content...", mute ? 0 : -1);
                        if (!isContinue)
                        {
                            break;
                        }
                        string message = String.Empty;
                        try
                        {
                            int findContentIndex = 0;
                            // With zero banks the foreach does nothing and findContentIndex stays
                            // 0, which equals the count, so the loop ends at once without touching
                            // the null arrays.
                            int totalCount = CwHandle.BankConfigureArray.Count;
                            foreach (var eachBankConfigure in CwHandle.BankConfigureArray)
                            {
                                message = String.Empty;
                                // The running position doubles as the array slot, so slot i always
                                // belongs to the i-th entry of BankConfigureArray.
                                if (!ReadBankInfor(eachBankConfigure, findContentIndex, ref message))
                                {
                                    // A read failure, as opposed to an exception, abandons this
                                    // pass and retries the whole set without counting toward
                                    // TryTime.
                                    break;
                                }
                                findContentIndex++;
                                messageDisplay(null, mute ? 0 : findContentIndex * 100 / totalCount);
                            }
                            // Every bank was read, so the arrays are complete. Only this break, or
                            // a cancel, ends the loop.
                            if (CwHandle.BankConfigureArray.Count == findContentIndex)
                            {
                                messageDisplay(null, mute ? 0 : -1);
                                break;
                            }
                        }
                        catch (Exception ee)
                        {
                            // Exceptions from ReadBankInfor, such as invalid content, are retried
                            // up to this limit before being rethrown.
                            if (TryTime > 20)
                            {
                                throw ee;
                            }
                            else
                            {
                                TryTime++;
                                continue;
                            }
                        }
                    }
                }
                else
                {
                    // A lost reader resets the exception count, the same as in
                    // ReadBackAddressInfo.
                    TryTime=0;
                    isContinue = messageDisplay(" Please check connection of NFC reader in PC", 0);
                    if (!isContinue)
                    {
                        break;
                    }
                }
            }
            return isContinue;
        }

        /// <summary>
        /// 读取所有Bank信息 没有CRC检查
        /// </summary>
        /// <returns></returns>
        public bool ReadLoopWithoutCRCCheck(Func<String, int, bool> messageDisplay, bool mute = false)
        {
            // Follows the same loop, counters, progress and cancel rules as ReadLoop, but reads
            // each bank with ReadBankInforWithoutCRCCheck.
            bool isContinue = false;
            int TryTime = 0;
            while (true)
            {
                if (NFCRWHandle.CheckDriverConnect())
                {
                    if (TryTime == 0)
                    {
                        isContinue = messageDisplay(mute ? null : "Please place driver's antenna on the TouchingSetting...", mute ? 0 : -1);
                    }
                    else
                    {
                        isContinue = messageDisplay(null, mute ? 0 : -1);
                    }
                    if (!isContinue)
                    {
                        break;
                    }
                    if (NFCRWHandle.Inventory())
                    {
                        isContinue = messageDisplay(mute ? null : "Start Read Content...", mute ? 0 : -1);
                        if (!isContinue)
                        {
                            break;
                        }
                        string message = String.Empty;
                        try
                        {
                            int findContentIndex = 0;
                            int totalCount = CwHandle.BankConfigureArray.Count;
                            foreach (var eachBankConfigure in CwHandle.BankConfigureArray)
                            {
                                message = String.Empty;
                                if (!ReadBankInforWithoutCRCCheck(eachBankConfigure, findContentIndex, ref message))
                                {
                                    break;
                                }
                                findContentIndex++;
                                messageDisplay(null, mute ? 0 : findContentIndex * 100 / totalCount);
                            }
                            if (CwHandle.BankConfigureArray.Count == findContentIndex)
                            {
                                messageDisplay(null, mute ? 0 : -1);
                                break;
                            }

                        }
                        catch (Exception ee)
                        {
                            if (TryTime > 20)
                            {
                                throw ee;
                            }
                            else
                            {
                                TryTime++;
                                continue;
                            }
                        }
                    }
                }
                else
                {
                    TryTime = 0;
                    isContinue = messageDisplay(" Please check connection of NFC reader in PC", 0);
                    if (!isContinue)
                    {
                        break;
                    }
                }
            }
            return isContinue;
        }

        /// <summary>
        /// Returns the first entry with an exactly matching Name, or null. This differs from the
        /// named Read and Write members, which throw on an unknown name.
        /// </summary>
        public HandleRWContent GetHandleRWContent(string name)
        {
            foreach (var each in CwHandle.WriteReadArray)
            {
                if (each.Name.Equals(name))
                {
                    return each;
                }
            }
            return null;
        }

        /// <summary>
        /// Replaces CwHandle before checking it, so passing null clears the stored configure and
        /// returns. It then runs the hook and copies every writable WriteReadArray value into the
        /// working copy by bank number, without touching the tag.
        /// </summary>
        public void UpdateWriteContent(ConfigureReadWrite cw)
        {
            CwHandle = cw;
            if (CwHandle == null)
            {
                    return;
            }
            if (CwHandle.WriteReadArray == null)
            {
                return;
            }
            // The hook runs before the loop, so values it changes in WriteReadArray are the ones
            // applied below.
            if (updateDataPreHanldeFunc != null)
            {
                updateDataPreHanldeFunc.Invoke(this, CwHandle);
            }
            // Entries are applied in array order. Two entries at overlapping addresses leave the
            // later one's bytes.
            foreach (HandleRWContent eachWRContent in CwHandle.WriteReadArray)
            {
                // Read-only entries are never copied into the working copy, so WriteLoop never
                // sends them.
                if (eachWRContent.ReadOnly)
                {
                    continue;
                }
                // Type matching is case-insensitive, and unknown types are silently ignored. "int"
                // and "uint" take four bytes each.
                switch (eachWRContent.Type.ToLower())
                {
                    // "byte" and "boolean" entries both take one byte through WriteByteValue.
                    case "byte":
                    case "boolean":
                        WriteByteValue(eachWRContent.BankNo, eachWRContent.Value, eachWRContent.Address);
                        break;
                    case "ushort":
                        WriteUInt16Value(eachWRContent.BankNo, eachWRContent.Value, eachWRContent.Address);
                        break;
                    case "short":
                        WriteInt16Value(eachWRContent.BankNo, eachWRContent.Value, eachWRContent.Address);
                        break;
                    case "int":
                        WriteIntValue(eachWRContent.BankNo, eachWRContent.Value, eachWRContent.Address);
                        break;
                    case "uint":
                        WriteUIntValue(eachWRContent.BankNo, eachWRContent.Value, eachWRContent.Address);
                        break;
                    case "string":
                        // Strings use the entry's own Length as the size.
                        WriteStringValue(eachWRContent.BankNo, eachWRContent.Value, eachWRContent.Address, eachWRContent.Length);
                        break;
                    // The type name must contain the space, so "bytearray" falls to the default
                    // branch and is skipped.
                    case "byte array":
                        WriteByteArray(eachWRContent.BankNo, eachWRContent.Value, eachWRContent.Address);
                        break;
                    case "bit":
                        // Bit entries pass the entry's AllByteForBitType through WriteBitValue,
                        // where it is parsed as a decimal byte.
                        WriteBitValue(eachWRContent.BankNo, eachWRContent.Value, eachWRContent.Address, eachWRContent.BitIndex, eachWRContent.AllByteForBitType);
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Does the same as the overload above with the current CwHandle. It does nothing when
        /// there is no configure or no WriteReadArray.
        /// </summary>
        public void UpdateWriteContent()
        {
            if (CwHandle == null)
            {
                return;
            }
            if (CwHandle.WriteReadArray == null)
            {
                return;
            }
            if (updateDataPreHanldeFunc != null)
            {
                updateDataPreHanldeFunc.Invoke(this, CwHandle);
            }
            foreach (HandleRWContent eachWRContent in CwHandle.WriteReadArray)
            {
                if (eachWRContent.ReadOnly)
                {
                    continue;
                }
                switch (eachWRContent.Type.ToLower())
                {
                    case "byte":
                    case "boolean":
                        WriteByteValue(eachWRContent.BankNo, eachWRContent.Value, eachWRContent.Address);
                        break;
                    case "ushort":
                        WriteUInt16Value(eachWRContent.BankNo, eachWRContent.Value, eachWRContent.Address);
                        break;
                    case "short":
                        WriteInt16Value(eachWRContent.BankNo, eachWRContent.Value, eachWRContent.Address);
                        break;
                    case "int":
                        WriteIntValue(eachWRContent.BankNo, eachWRContent.Value, eachWRContent.Address);
                        break;
                    case "uint":
                        WriteUIntValue(eachWRContent.BankNo, eachWRContent.Value, eachWRContent.Address);
                        break;
                    case "string":
                        WriteStringValue(eachWRContent.BankNo, eachWRContent.Value, eachWRContent.Address, eachWRContent.Length);
                        break;
                    case "byte array":
                        WriteByteArray(eachWRContent.BankNo, eachWRContent.Value, eachWRContent.Address);
                        break;
                    case "bit":
                        WriteBitValue(eachWRContent.BankNo, eachWRContent.Value, eachWRContent.Address, eachWRContent.BitIndex, eachWRContent.AllByteForBitType);
                        break;
                    default:
                        break;
                }
            }
        }
    }
}
