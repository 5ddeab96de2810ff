/*
 * Tests NFCRWHandle's static calls against the tag file: WriteTag fills it with seeded random
 * bytes, then the tests check connection and inventory, hex reads across ranges, and writes of
 * 4-byte-aligned data. Expected results come from the same bytes, converted with
 * Convert.ToHexString, which gives uppercase hex.
 */
using System;
using System.IO;
using NfcReadWrite.NfcHandle;
using Xunit;

namespace NfcReadWrite.Tests
{
    public class ReaderTests
    {
        /// <summary>
        /// Seeding Random with the size gives the same bytes on every run for a given tag size.
        /// </summary>
        private static byte[] WriteTag(int size)
        {
            var tag = new byte[size];
            new Random(size).NextBytes(tag);
            File.WriteAllBytes(Tag.Path, tag);
            return tag;
        }

        [Fact]
        public void ReaderConnectsAndFindsATagOnlyWhenOneIsThere()
        {
            WriteTag(128);
            Assert.True(NFCRWHandle.CheckDriverConnect());
            Assert.True(NFCRWHandle.Inventory());

            Tag.Remove();
            Assert.False(NFCRWHandle.Inventory());
        }

        [Fact]
        public void ReadAcrossChunksOfASmallTag()
        {
            var tag = WriteTag(128);
            string message = null;
            // On success the message is empty; StartsWith allows the returned hex to run past the
            // 80 requested bytes.
            string hex = NFCRWHandle.ReadNFCData(ref message, 4, 80);

            Assert.Equal("", message);
            Assert.StartsWith(Convert.ToHexString(tag, 4, 80), hex);
        }

        [Fact]
        public void ReadAboveBlock255FallsBackToTheTwoByteForm()
        {
            // Address 1056 is block 264 (1056 / 4), beyond 255, and the read at 0 afterwards must
            // still work.
            var tag = WriteTag(2048);
            string message = null;
            Assert.Equal(Convert.ToHexString(tag, 1056, 32), NFCRWHandle.ReadNFCData(ref message, 1056, 32));
            Assert.Equal(Convert.ToHexString(tag, 0, 32), NFCRWHandle.ReadNFCData(ref message, 0, 32));
        }

        [Fact]
        public void ReadPastTheEndFails()
        {
            WriteTag(128);
            string message = null;
            // A read starting at 128 on a 128-byte tag returns an empty string and sets the
            // failure message.
            Assert.Equal("", NFCRWHandle.ReadNFCData(ref message, 128, 32, 1));
            Assert.Equal("Connect driver Failed", message);
        }

        [Theory]
        [InlineData(128, 8)]
        [InlineData(2048, 1200)]
        public void WriteIsReadBackInTheFormTheLastReadFound(int size, int address)
        {
            WriteTag(size);
            string message = null;
            // A read comes first because the write must use the form that read found; address 1200
            // is block 300 on the large tag.
            NFCRWHandle.ReadNFCData(ref message, 0, 32);
            var data = new byte[] { 1, 2, 3, 4, 0xAA, 0xBB, 0xCC, 0xDD };

            Assert.True(NFCRWHandle.WriteNFCData(ref message, data, address));
            Assert.Equal(data, Tag.Read()[address..(address + 8)]);
        }

        [Fact]
        public void WriteRefusesUnalignedAddressesAndLengths()
        {
            WriteTag(128);
            string message = null;
            // Address 2 and length 6 are not multiples of 4, and each is refused with its own
            // message.
            Assert.Equal("Write Data Start Address is Wrong", Assert.Throws<Exception>(() => NFCRWHandle.WriteNFCData(ref message, new byte[4], 2)).Message);
            Assert.Equal("Write Data length is Wrong", Assert.Throws<Exception>(() => NFCRWHandle.WriteNFCData(ref message, new byte[6], 0)).Message);
        }

        [Fact]
        public void WriteOfABlockThatKeepsFailingStops()
        {
            WriteTag(128);
            string message = null;
            NFCRWHandle.ReadNFCData(ref message, 0, 32);
            // Block 128 lies past the end of a 128-byte tag, so the write returns false with this
            // message.
            Assert.False(NFCRWHandle.WriteNFCData(ref message, new byte[4], 128, 1));
            Assert.Equal("No answer from driver", message);
        }
    }
}
