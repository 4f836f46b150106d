/*
 * Reads and writes 32-bit and 64-bit integers in little-endian order at an offset, whatever the
 * machine's own order; an offset leaving too few bytes throws ArgumentOutOfRangeException.
 */
using System.Buffers.Binary;

namespace Braritro.Shared.Storages.Details
{
    /// <summary>
    /// Little-endian numbers at an offset of a byte array.
    /// </summary>
    public static class FastBitConverter
    {
        public static void WriteInt(byte[] buffer, int offset, int value) => BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(offset), value);

        public static int ReadInt(byte[] buffer, int offset) => BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(offset));

        public static long ReadLong(byte[] buffer, int offset) => BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(offset));
    }
}
