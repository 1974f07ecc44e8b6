/*
 * Writes single bytes, little-endian ints and slices of a source array into a caller's byte array
 * at given offsets. There are no bounds checks beyond what indexing and Array.Copy throw.
 */
using System;

namespace Belbeno.SincomD.Util
{
    public static class ByteUtil
    {
        public static void AddCharToByteArray(char c, ref byte[] array, int index)
        {
            // The cast keeps only the low 8 bits of the char, so it suits ASCII command letters.
            array[index] = (byte)c;
        }

        // little-endian
        public static void AddIntToByteArray(int value, ref byte[] array, int index)
        {
            for (var i = 0; i < 4; i++)
            {
                array[index + i] = (byte)(value >> (8 * i));
            }
        }

        // Последний кусок файла может быть короче count: остаток массива не трогаем
        public static void AddByteArrayChunkToByteArray(byte[] source, int sourceOffset, ref byte[] array, int index,
            int count)
        {
            Array.Copy(source, sourceOffset, array, index, Math.Min(count, source.Length - sourceOffset));
        }
    }
}
