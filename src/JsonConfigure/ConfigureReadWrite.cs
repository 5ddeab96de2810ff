using System.Collections.Generic;

namespace NfcReadWrite.JsonConfigure
{
    /// <summary>
    /// Where each bank and each named field lies on the tag, read from JSON by Json.NET.
    /// </summary>
    public class ConfigureReadWrite
    {
        public List<BankConfigure> BankConfigureArray { get; set; }

        public List<HandleRWContent> WriteReadArray { get; set; }
    }

    /// <summary>
    /// One bank: its byte address and length on the tag, content, index and CRC included.
    /// A BackUpAddress of 0 means the bank has no backup copy.
    /// </summary>
    public class BankConfigure
    {
        public int BankNo { get; set; }

        public int Address { get; set; }

        public int Length { get; set; }

        public int BackUpAddress { get; set; }
    }

    /// <summary>
    /// One named field: the bank it sits in, its address in the bank's content and how its
    /// Value is written.
    /// </summary>
    public class HandleRWContent
    {
        public string Name { get; set; }

        public string Type { get; set; }

        public string Value { get; set; }

        public int BankNo { get; set; }

        public int Address { get; set; }

        public int Length { get; set; }

        public int BitIndex { get; set; }

        public bool ReadOnly { get; set; }

        public string AllByteForBitType { get; set; }
    }
}
