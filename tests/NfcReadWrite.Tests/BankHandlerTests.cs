/*
 * Exercises RWBankInfo and RW5BanksInfo1 against the tag file built by Tag: bank 1 is at 0 with
 * its backup at 32, and bank 2 is at 64. The copies have different contents (main bytes start at
 * 0x10, the backup at 0x50 and bank 2 at 0x90), so a value read back shows which copy the handler
 * chose. For example, Speed is 0x1011 from the main copy and 0x5051 from the backup. Each test
 * writes the file, reads through a handler and then asserts on the values, the chosen copies,
 * write results or the bytes left on the tag.
 */
using System;
using System.Collections.Generic;
using NfcReadWrite.JsonConfigure;
using NfcReadWrite.NfcHandle;
using Xunit;

namespace NfcReadWrite.Tests
{
    public class BankHandlerTests
    {
        /// <summary>
        /// Reads with the default configuration unless one is given, and fails the test if ReadLoop
        /// does not succeed.
        /// </summary>
        private static RWBankInfo ReadBanks(ConfigureReadWrite cw = null)
        {
            var rw = new RWBankInfo(cw ?? Tag.Configure());
            Assert.True(rw.ReadLoop(Tag.Go));
            return rw;
        }

        [Fact]
        public void ConfigurationIsLoadedFromJson()
        {
            var cw = Tag.Configure();
            // Checks the JSON mapping: bank 1's backup address, Brake's bit settings taken as one
            // tuple, and Serial's ReadOnly flag.
            Assert.Equal(32, cw.BankConfigureArray[0].BackUpAddress);
            var brake = cw.WriteReadArray.Find(c => c.Name == "Brake");
            Assert.Equal(("bit", 16, 2, "1"), (brake.Type, brake.Address, brake.BitIndex, brake.AllByteForBitType));
            Assert.True(cw.WriteReadArray.Find(c => c.Name == "Serial").ReadOnly);
        }

        [Fact]
        public void ReadLoopTakesTheNewerCopyAndReportsProgress()
        {
            // Main index 5 against backup index 4, so the main copy is newer, and Speed reads
            // bytes 0x10 and 0x11 as big-endian 0x1011.
            Tag.Write(5, 4);
            var messages = new List<string>();
            var progress = new List<int>();
            var rw = new RWBankInfo(Tag.Configure());

            Assert.True(rw.ReadLoop((m, p) => { messages.Add(m); progress.Add(p); return true; }));
            Assert.Equal(0x1011, rw.ReadUInt16Value("Speed"));
            Assert.Equal((5, 4), (rw.latestBankInfoArray[0].Index, rw.oldBankInfoArray[0].Index));
            Assert.Contains("Start Read Content...", messages);
            // Only the positive progress values are compared, and they must be exactly 50 then 100
            // in that order.
            Assert.Equal(new[] { 50, 100 }, progress.FindAll(p => p > 0));
        }

        [Fact]
        public void BackupWinsWhenItIsNewerOrEqual()
        {
            // Backup index 9 beats main index 3, so Speed comes from the backup bytes 0x50 and
            // 0x51.
            Tag.Write(3, 9);
            Assert.Equal(0x5051, ReadBanks().ReadUInt16Value("Speed"));

            // With equal indexes of 4 and 4 the backup is still chosen, which shows in the latest
            // copy's address of 32.
            Tag.Write(4, 4);
            var rw = ReadBanks();
            Assert.Equal(32, rw.latestBankInfoArray[0].Address);
            Assert.Equal(0x5051, rw.ReadUInt16Value(1, 0));
        }

        [Fact]
        public void CopyWithBadCrcIsReplacedFromTheOther()
        {
            // Main has the higher index (7 against 2), but flipping its first byte breaks its CRC,
            // so the backup must be used.
            var main = Tag.Bank(Tag.Content(28, 0x10), 7);
            main[0] ^= 0xFF;
            Tag.Write(main, Tag.Bank(Tag.Content(28, 0x50), 2), Tag.Bank(Tag.Content(28, 0x90), 1));

            var rw = ReadBanks();
            Assert.Equal(0x5051, rw.ReadUInt16Value("Speed"));
            // The damaged main location becomes the old copy and is flagged NeedWriteAll.
            Assert.Equal(0, rw.oldBankInfoArray[0].Address);
            Assert.True(rw.oldBankInfoArray[0].NeedWriteAll);
        }

        [Fact]
        public void BankWithoutBackupHasNoOldCopy()
        {
            Tag.Write(5, 4);
            var rw = ReadBanks();
            // Bank 2 has BackUpAddress 0, so only one copy exists: its old slot is null and its
            // value 0x9091 comes from the 0x90 content.
            Assert.Equal(0x9091, rw.ReadUInt16Value(2, 0));
            Assert.Null(rw.oldBankInfoArray[1]);
        }

        [Fact]
        public void ReadLoopWithNoTagStopsWhenTheCallerCancels()
        {
            // With the tag file deleted, the callback answers true twice and false on its third
            // call; ReadLoop must return false after exactly three calls.
            Tag.Remove();
            int calls = 0;
            Assert.False(new RWBankInfo(Tag.Configure()).ReadLoop((m, p) => ++calls < 3));
            Assert.Equal(3, calls);
        }

        [Fact]
        public void ReadLoopRethrowsWhenNoCopyIsValid()
        {
            // Flipping byte 31, the low CRC byte, invalidates both copies of bank 1, so ReadLoop
            // has nothing valid to take and throws.
            var bad = Tag.Bank(Tag.Content(28), 1);
            bad[31] ^= 0xFF;
            Tag.Write(bad, bad, Tag.Bank(Tag.Content(28), 1));
            var e = Assert.Throws<Exception>(() => new RWBankInfo(Tag.Configure()).ReadLoop(Tag.Go));
            Assert.StartsWith("Maybe you need to read this driver", e.Message);
        }

        [Fact]
        public void ReadWithoutCrcCheckKeepsTheNewerCopyWithABadCrc()
        {
            // Main has index 7 and a bad last CRC byte. The check-free read still takes it
            // (0x1011), where ReadLoop would fall back to the backup.
            var main = Tag.Bank(Tag.Content(28, 0x10), 7);
            main[31] ^= 0xFF;
            Tag.Write(main, Tag.Bank(Tag.Content(28, 0x50), 2), Tag.Bank(Tag.Content(28, 0x90), 1));

            var rw = new RWBankInfo(Tag.Configure());
            Assert.True(rw.ReadLoopWithoutCRCCheck(Tag.Go));
            Assert.Equal(0x1011, rw.ReadUInt16Value("Speed"));
        }

        [Fact]
        public void FieldsByNameAndByBank()
        {
            Tag.Write(5, 4);
            var rw = ReadBanks();
            // "300" is stored as 0x012C, and 66 (0x42) is written at offset 16 of bank 1 through
            // the bank-number overload.
            rw.WriteUInt16Value("Speed", "300");
            rw.WriteByteValue(1, "66", 16);

            Assert.Equal(300, rw.ReadUInt16Value(1, 0));
            // 0x42 is 0100 0010, so bit 1 reads 1 and bit 0 reads 0, with bits counted from the
            // least significant end.
            Assert.Equal(1, rw.ReadBitValue(1, 16, 1));
            Assert.Equal(0, rw.ReadBitValue(1, 16, 0));
            // BCD prints each nibble in decimal: 0x42 gives "42". Offset 27 of the main content
            // holds 0x10+27 = 0x2B, giving "2" and "11", so "211".
            Assert.Equal("42", rw.ReadBCDValue(1, 16));
            Assert.Equal("211", rw.ReadBCDValue(1, 27));
            Assert.Equal("ushort", rw.GetHandleRWContent("Speed").Type);
            // An unknown name gives null from GetHandleRWContent, but a typed read by that name
            // throws. A bank number that is not configured also throws.
            Assert.Null(rw.GetHandleRWContent("Nothing"));
            Assert.Equal("Can Not Find Nothing", Assert.Throws<Exception>(() => rw.ReadByteValue("Nothing")).Message);
            Assert.Equal("Can Not Find Bank 3", Assert.Throws<Exception>(() => rw.ReadByteValue(3, 0)).Message);
        }

        [Fact]
        public void UpdateWriteContentAppliesEachTypeAfterThePreHandler()
        {
            Tag.Write(5, 4);
            var cw = Tag.Configure();
            // The handler passed to the constructor sets the first entry, Speed, to 4660 (0x1234);
            // the bytes below show that value rather than the JSON's "300".
            var rw = new RWBankInfo(cw, (bank, c) => c.WriteReadArray[0].Value = "4660");
            Assert.True(rw.ReadLoop(Tag.Go));

            rw.UpdateWriteContent(cw);
            var content = rw.updateBankInfoArray[0].Content;
            // The expected layout is Speed 12 34, Offset -2 as FF FE, Mode 66, Enabled 1, "M1"
            // zero-padded to 8 bytes, then Code C0 DE. Brake is 0x05: it starts from the
            // AllByteForBitType byte 0x01 and sets bit 2.
            Assert.Equal(new byte[] { 0x12, 0x34, 0xFF, 0xFE, 66, 1, (byte)'M', (byte)'1', 0, 0, 0, 0, 0, 0, 0xC0, 0xDE, 0x05 }, content[..17]);
            // Bytes 18 to 25 are Torque -300 (FF FF FE D4) and Limit 60000 (00 00 EA 60), each in
            // four big-endian bytes.
            Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFE, 0xD4, 0, 0, 0xEA, 0x60 }, content[18..26]);
            // Bank 2 keeps its original 0x90 bytes, where the read-only Serial entry would have
            // put "XXXX".
            Assert.Equal(Tag.Content(4, 0x90), rw.updateBankInfoArray[1].Content[..4]);
        }

        [Fact]
        public void UpdateWithoutArgumentWritesIntAndUIntInFourBytes()
        {
            Tag.Write(5, 4);
            var rw = ReadBanks();
            rw.UpdateWriteContent();
            Assert.Equal((-300, 60000u), (rw.ReadIntValue("Torque"), rw.ReadUIntValue("Limit")));

            var rw5 = new RW5BanksInfo1(Tag.Configure());
            Assert.True(rw5.ReadLoop(Tag.Go));
            rw5.UpdateWriteContent();
            Assert.Equal((-300, 60000u), (rw5.ReadIntValue("Torque"), rw5.ReadUIntValue("Limit")));
        }

        [Fact]
        public void WriteLoopWritesBothCopiesWithRaisedIndexesAndVerifies()
        {
            Tag.Write(5, 4);
            var rw = ReadBanks();
            rw.WriteUInt16Value("Speed", "300");
            rw.WriteByteValue(2, "7", 20);

            // The main index must go from 5 to 6 and the backup from 4 to 5, both copies must end
            // up with the same content, and the edited bank 2 must go from 1 to 2.
            Assert.Equal(RWBankInfo.WriteResult.OK, rw.WriteLoop(Tag.Go));
            var tag = Tag.Read();
            var main = BankInfo.CreatBankInfor(tag[0..32], 1, 0);
            var backup = BankInfo.CreatBankInfor(tag[32..64], 1, 32);
            Assert.Equal((6, 5), (main.Index, backup.Index));
            Assert.Equal(main.Content, backup.Content);
            Assert.Equal(2, BankInfo.CreatBankInfor(tag[64..96], 2, 64).Index);
            var fresh = ReadBanks();
            Assert.Equal(300, fresh.ReadUInt16Value("Speed"));
            Assert.Equal(7, fresh.ReadByteValue(2, 20));
            // A fresh read followed by a write with no edits must report NoChange.
            Assert.Equal(RWBankInfo.WriteResult.NoChange, fresh.WriteLoop(Tag.Go));
        }

        [Fact]
        public void WriteLoopFailsWhenTheCallerCancels()
        {
            // The callback always answers false, so the write must fail and the tag bytes must
            // match the snapshot taken before it.
            var before = Tag.Write(5, 4);
            var rw = ReadBanks();
            rw.WriteUInt16Value("Speed", "300");
            Assert.Equal(RWBankInfo.WriteResult.Fail, rw.WriteLoop((m, p) => false));
            Assert.Equal(before, Tag.Read());
        }

        [Fact]
        public void BankTypeIsTheFirstByteAndBlankIsReported()
        {
            // Bytes 96 and 100 lie in the free space after bank 2. The first byte of the range is
            // reported as the type, and 0xFF there is reported as "Content Invalid".
            var tag = Tag.Write(5, 4);
            tag[96] = 0x2A;
            tag[100] = 0xFF;
            System.IO.File.WriteAllBytes(Tag.Path, tag);
            var rw = new RWBankInfo(Tag.Configure());
            string message = null;
            byte type = 0;

            Assert.True(rw.ReadBackAddressInfo(ref message, 96, 4, ref type));
            Assert.Equal(0x2A, type);
            type = 0;
            Assert.True(rw.ReadBackAddressInfo(Tag.Go, 96, 4, ref type));
            Assert.Equal(0x2A, type);

            Assert.False(rw.ReadBackAddressInfo(ref message, 100, 4, ref type));
            Assert.StartsWith("Content Invalid", message);
            // This callback refuses only the "Content Invalid" message, and the callback overload
            // then returns false.
            Assert.False(rw.ReadBackAddressInfo((m, p) => m == null || !m.StartsWith("Content Invalid"), 100, 4, ref type));
        }

        [Fact]
        public void FiveBankHandlerReadsAppliesAndWrites()
        {
            Tag.Write(5, 4);
            var cw = Tag.Configure();
            var rw = new RW5BanksInfo1(cw, (bank, c) => c.WriteReadArray[0].Value = "4660");
            Assert.True(rw.ReadLoop(Tag.Go));
            Assert.Equal(0x1011, rw.ReadUInt16Value("Speed"));

            rw.UpdateWriteContent(cw);
            Assert.Equal(RW5BanksInfo1.WriteResult.OK, rw.WriteLoop(Tag.Go));
            var tag = Tag.Read();
            var main = BankInfo.CreatBankInfor(tag[0..32], 1, 0);
            // The five-bank handler must leave the main copy with index 6, Speed 0x1234 from the
            // handler and Torque -300, and raise the backup index from 4 to 5.
            Assert.Equal((6, 0x1234, -300), (main.Index, main.ReadUInt16Value(0), main.ReadIntValue(18)));
            Assert.Equal(5, BankInfo.CreatBankInfor(tag[32..64], 1, 32).Index);

            tag[96] = 0x2A;
            System.IO.File.WriteAllBytes(Tag.Path, tag);
            string message = null;
            byte type = 0;
            Assert.True(rw.ReadBackAddressInfo(ref message, 96, 4, ref type));
            Assert.Equal(0x2A, type);
        }
    }
}
