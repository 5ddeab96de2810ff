/*
 * BankImageTests checks how raw bank images (content, two-byte big-endian index, two-byte
 * big-endian CRC) are parsed by the CreatBankInfor variants, and also checks Crc16, CrcResult and
 * HexToByte. TypedFieldTests writes and reads typed fields on a BankInfo built over zeroed
 * content, checking big-endian byte layouts, bit edits, padding and cutting of strings and hex
 * arrays, parse errors and bounds at the end of the content.
 */
using System;
using System.Text;
using NfcReadWrite.NfcHandle;
using Xunit;

namespace NfcReadWrite.Tests
{
    public class BankImageTests
    {
        [Fact]
        public void ValidBankIsSplitIntoContentIndexAndCrc()
        {
            // The 32-byte image is 28 content bytes, index 0x0102 and the CRC; Length counts only
            // the content.
            var bank = BankInfo.CreatBankInfor(Tag.Bank(Tag.Content(28), 0x0102), 3, 0x40);

            Assert.Equal(Tag.Content(28), bank.Content);
            Assert.Equal(28, bank.Length);
            Assert.Equal(0x0102, bank.Index);
            Assert.Equal(3, bank.BankNo);
            Assert.Equal(0x40, bank.Address);
        }

        [Fact]
        public void Crc16IsTheXmodemChecksum()
        {
            // "123456789" is the standard check input and must give 0x31C3; empty input gives 0.
            Assert.Equal(0x31C3, BankInfo.Crc16(Encoding.ASCII.GetBytes("123456789"), 9));
            Assert.Equal(0, BankInfo.Crc16(new byte[0], 0));
        }

        [Fact]
        public void BadCrcAndBlankIndexGiveNull()
        {
            var image = Tag.Bank(Tag.Content(28), 7);
            // Flipping one content bit breaks the CRC, so both overloads return null.
            image[5] ^= 0x01;
            Assert.Null(BankInfo.CreatBankInfor(image, 1, 0));
            int index = 0;
            Assert.Null(BankInfo.CreatBankInfor(image, 1, 0, ref index));

            // Index 0xFFFF marks a blank bank and gives null even though its CRC is valid.
            Assert.Null(BankInfo.CreatBankInfor(Tag.Bank(Tag.Content(28), 0xFFFF), 1, 0));
        }

        [Fact]
        public void RefOverloadHandsOutTheIndexEvenForABlankBank()
        {
            int index = 0;
            // The trailing true sets NeedWriteAll on the result, and the ref index receives 42.
            var bank = BankInfo.CreatBankInfor(Tag.Bank(Tag.Content(12), 42), 1, 0, ref index, true);
            Assert.Equal(42, index);
            Assert.True(bank.NeedWriteAll);

            // A blank bank still returns null, but the ref index reports its 0xFFFF.
            Assert.Null(BankInfo.CreatBankInfor(Tag.Bank(Tag.Content(12), 0xFFFF), 1, 0, ref index));
            Assert.Equal(0xFFFF, index);
        }

        [Fact]
        public void ShortOrMissingArraysThrow()
        {
            int index = 0;
            // A 4-byte array is too short for an index and CRC and throws
            // ArgumentOutOfRangeException; a null array throws ArgumentNullException.
            Assert.Throws<ArgumentOutOfRangeException>(() => BankInfo.CreatBankInfor(new byte[4], 1, 0));
            Assert.Throws<ArgumentOutOfRangeException>(() => BankInfo.CreatBankInforWithoutCRCCheck(new byte[4], 1, 0, ref index));
            Assert.Throws<ArgumentNullException>(() => BankInfo.CreatBankInfor(null, 1, 0));
        }

        [Fact]
        public void WithoutCrcCheckKeepsABadCrcBankButNotABlankOne()
        {
            var image = Tag.Bank(Tag.Content(12), 9);
            // Only the last CRC byte is damaged, so the check-free parse keeps index 9, while a
            // blank 0xFFFF index is still rejected.
            image[image.Length - 1] ^= 0xFF;
            Assert.Equal(9, BankInfo.CreatBankInforWithoutCRCCheck(image, 1, 0).Index);
            int index = 0;
            Assert.NotNull(BankInfo.CreatBankInforWithoutCRCCheck(image, 1, 0, ref index));
            Assert.Equal(9, index);

            Assert.Null(BankInfo.CreatBankInforWithoutCRCCheck(Tag.Bank(Tag.Content(12), 0xFFFF), 1, 0));
        }

        [Fact]
        public void CrcResultOfAnEditedBankIsAccepted()
        {
            var bank = BankInfo.CreatBankInfor(Tag.Bank(Tag.Content(12), 5), 1, 0);
            // 4660 is 0x1234 at offset 2. CrcResult must cover the edited content and the new
            // index, because the rebuilt 16-byte image (12 content, 2 index, 2 CRC) has to parse.
            bank.WriteUInt16Value("4660", 2);
            bank.Index = 6;

            ushort crc = bank.CrcResult;
            var image = new byte[16];
            bank.Content.CopyTo(image, 0);
            image[12] = 0; image[13] = 6;
            image[14] = (byte)(crc >> 8); image[15] = (byte)crc;

            Assert.Equal(6, BankInfo.CreatBankInfor(image, 1, 0).Index);
        }

        [Fact]
        public void HexToByteCapsLengthAndDropsAnOddDigit()
        {
            // Pairs are read case-insensitively; "0AffC" gives 0A FF and the unpaired trailing C
            // is dropped. The second argument caps the output at that many bytes, and null gives
            // one zero byte.
            Assert.Equal(new byte[] { 0x0A, 0xFF }, BankInfo.HexToByte("0AffC"));
            Assert.Equal(new byte[] { 0x01 }, BankInfo.HexToByte("010203", 1));
            Assert.Equal(new byte[] { 0x00 }, BankInfo.HexToByte(null));
        }
    }

    public class TypedFieldTests
    {
        /// <summary>
        /// Builds a bank over zero-filled content of the given length.
        /// </summary>
        private static BankInfo Bank(int length = 16)
        {
            return new BankInfo(new byte[length], 0, length, 1, 1);
        }

        [Fact]
        public void NumbersAreStoredBigEndian()
        {
            var bank = Bank();
            bank.WriteUInt16Value("65000", 0);
            bank.WriteInt16Value("-2", 2);
            bank.WriteUIntValue("4000000000", 4);
            bank.WriteIntValue("-100000", 8);
            bank.WriteByteValue("200", 12);

            // Big-endian layouts: 65000 is FD E8, -2 is FF FE, 4000000000 is EE 6B 28 00, and
            // -100000 is FF FE 79 60.
            Assert.Equal(new byte[] { 0xFD, 0xE8, 0xFF, 0xFE, 0xEE, 0x6B, 0x28, 0x00, 0xFF, 0xFE, 0x79, 0x60, 200 },
                bank.Content[..13]);
            Assert.Equal(65000, bank.ReadUInt16Value(0));
            Assert.Equal(-2, bank.ReadInt16Value(2));
            Assert.Equal(4000000000u, bank.ReadUIntValue(4));
            Assert.Equal(-100000, bank.ReadIntValue(8));
            Assert.Equal(200, bank.ReadByteValue(12));
        }

        [Fact]
        public void ValuesThatDoNotFitTheTypeThrow()
        {
            var bank = Bank();
            // 65536 exceeds the ushort range and 256 the byte range, so both overflow; text that
            // is not a number gives FormatException.
            Assert.Throws<OverflowException>(() => bank.WriteUInt16Value("65536", 0));
            Assert.Throws<OverflowException>(() => bank.WriteByteValue("256", 0));
            Assert.Throws<FormatException>(() => bank.WriteInt16Value("abc", 0));
        }

        [Fact]
        public void BitWriteSetsOrClearsOneBitOfTheGivenByte()
        {
            var bank = Bank();
            bank.Content[1] = 0x81;
            // The last argument is the byte the edit starts from. 0x81 with bit 3 set gives 0x89,
            // and clearing bit 0 of 0x89 gives 0x88.
            bank.WriteBitValue("1", 1, 3, 0x81);
            Assert.Equal(0x89, bank.Content[1]);
            bank.WriteBitValue("0", 1, 0, 0x89);
            Assert.Equal(0x88, bank.Content[1]);
        }

        [Fact]
        public void BitWriteStartsFromTheCallersByteWhenContentDiffers()
        {
            var bank = Bank();
            bank.Content[1] = 0xF0;
            // The stored 0xF0 is ignored; setting bit 0 on the given 0x02 gives 0x03.
            bank.WriteBitValue("1", 1, 0, 0x02);
            Assert.Equal(0x03, bank.Content[1]);
        }

        [Fact]
        public void StringsArePaddedWithZerosOrCut()
        {
            var bank = Bank();
            bank.Content[4] = 0x55;
            // "AB" in a 3-byte field is zero-padded, overwriting the 0x55 at offset 4; "WXYZ" in a
            // 2-byte field is cut to "WX".
            bank.WriteStringValue("AB", 2, 3);
            Assert.Equal(new byte[] { 0x41, 0x42, 0x00 }, bank.Content[2..5]);
            Assert.Equal("AB", bank.ReadStringValue(2, 3));

            bank.WriteStringValue("WXYZ", 8, 2);
            Assert.Equal(new byte[] { 0x57, 0x58, 0x00 }, bank.Content[8..11]);
        }

        [Fact]
        public void ByteArraysAreHexTextInGroups()
        {
            var bank = Bank();
            // Spaces are ignored and digits may be mixed case; "0A 1" leaves an unpaired digit and
            // is rejected.
            bank.WriteByteArrayValue(" 0A1b  2C ", 1);
            Assert.Equal(new byte[] { 0x0A, 0x1B, 0x2C }, bank.ReadByteArrayValue(1, 3));
            Assert.Equal("Wrong Byte Array Format", Assert.Throws<Exception>(() => bank.WriteByteArrayValue("0A 1", 0)).Message);
        }

        [Fact]
        public void UInt16AndStringReadMayEndAtTheLastByte()
        {
            // In 4 bytes, a ushort at offset 2 ends on the last byte (258 is 01 02) and is
            // allowed; at offset 3 it would run past the end and throws.
            var bank = Bank(4);
            bank.WriteUInt16Value("258", 2);
            Assert.Equal(258, bank.ReadUInt16Value(2));
            Assert.Equal("\u0001\u0002", bank.ReadStringValue(2, 2));
            Assert.Throws<ArgumentOutOfRangeException>(() => bank.WriteUInt16Value("1", 3));
            Assert.Throws<ArgumentOutOfRangeException>(() => bank.ReadUInt16Value(3));
            Assert.Throws<ArgumentOutOfRangeException>(() => bank.ReadStringValue(3, 2));
        }

        [Fact]
        public void OtherFieldsMayEndAtTheLastByte()
        {
            // In 8 bytes, a two-byte field fits at 6 and a four-byte field at 4; one byte further
            // throws ArgumentOutOfRangeException for each type.
            var bank = Bank(8);
            bank.WriteInt16Value("-2", 6);
            Assert.Equal(-2, bank.ReadInt16Value(6));
            bank.WriteUIntValue("4000000000", 4);
            Assert.Equal(4000000000u, bank.ReadUIntValue(4));
            bank.WriteIntValue("-100000", 4);
            Assert.Equal(-100000, bank.ReadIntValue(4));
            bank.WriteStringValue("ab", 6, 2);
            bank.WriteByteArrayValue("0102", 6);
            Assert.Equal(new byte[] { 1, 2 }, bank.ReadByteArrayValue(6, 2));
            Assert.Throws<ArgumentOutOfRangeException>(() => bank.WriteInt16Value("1", 7));
            Assert.Throws<ArgumentOutOfRangeException>(() => bank.ReadInt16Value(7));
            Assert.Throws<ArgumentOutOfRangeException>(() => bank.WriteUIntValue("1", 5));
            Assert.Throws<ArgumentOutOfRangeException>(() => bank.ReadUIntValue(5));
            Assert.Throws<ArgumentOutOfRangeException>(() => bank.WriteIntValue("1", 5));
            Assert.Throws<ArgumentOutOfRangeException>(() => bank.ReadIntValue(5));
            Assert.Throws<ArgumentOutOfRangeException>(() => bank.WriteStringValue("ab", 7, 2));
            Assert.Throws<ArgumentOutOfRangeException>(() => bank.WriteByteArrayValue("0102", 7));
            Assert.Throws<ArgumentOutOfRangeException>(() => bank.ReadByteArrayValue(7, 2));
        }

        [Fact]
        public void ByteAndBitFieldsMustLieInsideTheContent()
        {
            // Offset 7 is the last valid byte, so byte and bit access at 8 throws.
            var bank = Bank(8);
            bank.WriteByteValue("1", 7);
            Assert.Throws<ArgumentOutOfRangeException>(() => bank.WriteByteValue("1", 8));
            Assert.Throws<ArgumentOutOfRangeException>(() => bank.ReadByteValue(8));
            Assert.Throws<ArgumentOutOfRangeException>(() => bank.WriteBitValue("1", 8, 0, 0));
        }
    }
}
