namespace NfcReadWrite.NfcHandle.Base
{
    /// <summary>
    /// One 4-byte page to write to the tag at a byte address.
    /// </summary>
    public class WriteContent
    {
        public int Address { get; set; }

        public byte[] Content { get; set; }
    }
}
