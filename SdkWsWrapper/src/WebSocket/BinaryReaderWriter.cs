namespace SdkWsWrapper.WebSocket
{
    using System.IO;

    /// <summary>
    /// Writes integers to a stream in the byte order asked for (WebSocket lengths are big-endian).
    /// </summary>
    public static class BinaryReaderWriter
    {
        public static void WriteUShort(ushort value, Stream stream, bool isLittleEndian)
        {
            WriteBytes(value, 2, stream, isLittleEndian);
        }

        public static void WriteULong(ulong value, Stream stream, bool isLittleEndian)
        {
            WriteBytes(value, 8, stream, isLittleEndian);
        }

        private static void WriteBytes(ulong value, int count, Stream stream, bool isLittleEndian)
        {
            for (int i = 0; i < count; i++)
            {
                int shift = 8 * (isLittleEndian ? i : count - 1 - i);
                stream.WriteByte((byte)(value >> shift));
            }
        }
    }
}
