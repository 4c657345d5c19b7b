/*
 * Byte-array helpers: the hex text of the bytes, and the concatenation of two arrays.
 */
using System;
using System.Text;

namespace QuaneTia.CommonUtils.Stream
{
    public static class StreamUtil
    {
        public static string BytesToHexString(this byte[] bytes)
        {
            // Each byte becomes exactly two characters, so the capacity is final; an empty array
            // gives "".
            var result = new StringBuilder(bytes.Length * 2);
            foreach (var b in bytes)
            {
                // X2 gives two uppercase hex digits with a leading zero, so 10 becomes "0A".
                result.Append(b.ToString("X2"));
            }
            return result.ToString();
        }

        /// <summary>
        /// Returns the first array followed by the second.
        /// </summary>
        public static byte[] Combine(this byte[] first, byte[] second)
        {
            var result = new byte[first.Length + second.Length];
            Buffer.BlockCopy(first, 0, result, 0, first.Length);
            Buffer.BlockCopy(second, 0, result, first.Length, second.Length);
            return result;
        }
    }
}
