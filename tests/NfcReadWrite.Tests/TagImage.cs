using NfcReadWrite.NfcHandle;

namespace NfcReadWrite.Tests
{
    /// <summary>
    /// Builds bank images as the driver stores them: content, big-endian index, big-endian CRC.
    /// </summary>
    public static class TagImage
    {
        public static byte[] Bank(byte[] content, int index)
        {
            var image = new byte[content.Length + 4];
            content.CopyTo(image, 0);
            image[content.Length] = (byte)(index >> 8);
            image[content.Length + 1] = (byte)index;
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
                content[i] = (byte)(first + i);
            }
            return content;
        }
    }
}
