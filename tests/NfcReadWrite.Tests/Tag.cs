/*
 * Shared fixtures for the tests: the JSON configuration, builders for bank images and helpers that
 * write, read and delete the tag file at Path. The assembly attribute disables parallel test runs
 * because every test class uses this one file. Write(mainIndex, backupIndex) is the usual starting
 * point; only the two bank 1 indexes change, which decides which copy the handlers treat as newer.
 */
using System;
using System.IO;
using NfcReadWrite.JsonConfigure;
using NfcReadWrite.NfcHandle;
using Newtonsoft.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NfcReadWrite.Tests
{
    /// <summary>
    /// Bank images as the driver stores them (content, big-endian index, big-endian CRC), and the
    /// tag file that the CR95HF stand-in reads and writes.
    /// </summary>
    public static class Tag
    {
        /// <summary>
        /// Uses CR95HF_TAG when that variable is set; otherwise the relative name is resolved
        /// against the current directory once, when the type initializes.
        /// </summary>
        public static readonly string Path = System.IO.Path.GetFullPath(Environment.GetEnvironmentVariable("CR95HF_TAG") ?? "CR95HF.tag");

        /// <summary>Bank 1 at 0 with its backup at 32, bank 2 at 64 without one.</summary>
        public const string Json = @"{
  'BankConfigureArray': [
    { 'BankNo': 1, 'Address': 0, 'Length': 32, 'BackUpAddress': 32 },
    { 'BankNo': 2, 'Address': 64, 'Length': 32, 'BackUpAddress': 0 } ],
  'WriteReadArray': [
    { 'Name': 'Speed', 'Type': 'ushort', 'BankNo': 1, 'Address': 0, 'Value': '300' },
    { 'Name': 'Offset', 'Type': 'short', 'BankNo': 1, 'Address': 2, 'Value': '-2' },
    { 'Name': 'Mode', 'Type': 'byte', 'BankNo': 1, 'Address': 4, 'Value': '66' },
    { 'Name': 'Enabled', 'Type': 'Boolean', 'BankNo': 1, 'Address': 5, 'Value': '1' },
    { 'Name': 'Label', 'Type': 'string', 'BankNo': 1, 'Address': 6, 'Length': 8, 'Value': 'M1' },
    { 'Name': 'Code', 'Type': 'byte array', 'BankNo': 1, 'Address': 14, 'Value': 'C0DE' },
    { 'Name': 'Brake', 'Type': 'bit', 'BankNo': 1, 'Address': 16, 'BitIndex': 2, 'AllByteForBitType': '1', 'Value': '1' },
    { 'Name': 'Torque', 'Type': 'int', 'BankNo': 1, 'Address': 18, 'Value': '-300' },
    { 'Name': 'Limit', 'Type': 'uint', 'BankNo': 1, 'Address': 22, 'Value': '60000' },
    { 'Name': 'Serial', 'Type': 'string', 'BankNo': 2, 'Address': 0, 'Length': 4, 'Value': 'XXXX', 'ReadOnly': true } ]
}";

        public static ConfigureReadWrite Configure()
        {
            // Each call deserializes a new object, so a test that edits entry values does not
            // affect other tests.
            return JsonConvert.DeserializeObject<ConfigureReadWrite>(Json);
        }

        /// <summary>A 128-byte tag: bank 1 (main and backup copy), bank 2, then 32 free bytes.</summary>
        public static byte[] Write(byte[] main, byte[] backup, byte[] bank2)
        {
            // Bytes 96 to 127 stay zero unless a test sets them.
            var tag = new byte[128];
            main.CopyTo(tag, 0);
            backup.CopyTo(tag, 32);
            bank2.CopyTo(tag, 64);
            File.WriteAllBytes(Path, tag);
            return tag;
        }

        public static byte[] Write(int mainIndex, int backupIndex)
        {
            // Different content starting bytes (0x10, 0x50, 0x90) make each copy's values
            // recognisable; bank 2 always gets index 1.
            return Write(Bank(Content(28, 0x10), mainIndex), Bank(Content(28, 0x50), backupIndex), Bank(Content(28, 0x90), 1));
        }

        public static byte[] Read()
        {
            return File.ReadAllBytes(Path);
        }

        public static void Remove()
        {
            // After this, reads find no tag.
            File.Delete(Path);
        }

        public static bool Go(string message, int progress)
        {
            // Lets every loop continue; it always returns true.
            return true;
        }

        public static byte[] Bank(byte[] content, int index)
        {
            // The image is the content, then two index bytes, then two CRC bytes: 28 content bytes
            // give 32.
            var image = new byte[content.Length + 4];
            content.CopyTo(image, 0);
            // Index 0x0102 is stored as 01 then 02.
            image[content.Length] = (byte)(index >> 8);
            image[content.Length + 1] = (byte)index;
            // The CRC covers the content and index, which is everything except the last two bytes.
            ushort crc = BankInfo.Crc16(image, image.Length - 2);
            image[image.Length - 2] = (byte)(crc >> 8);
            image[image.Length - 1] = (byte)crc;
            return image;
        }

        public static byte[] Content(int length, byte first = 0)
        {
            var content = new byte[length];
            for (int i = 0; i < length; i++)
            {
                // The cast wraps, so Content(28, 0xF0) goes from 0xFF back to 0x00.
                content[i] = (byte)(first + i);
            }
            return content;
        }
    }
}
