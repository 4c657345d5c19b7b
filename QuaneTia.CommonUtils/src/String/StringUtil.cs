/*
 * String extension helpers: a null-or-empty check, joining a sequence into text, and two byte
 * conversions that each pair with an inverse, UTF-16 for text and Base64 for any bytes.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace QuaneTia.CommonUtils.String
{
    public static class StringUtil
    {
        public static bool IsNullOrEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }

        /// <summary>
        /// Joins the items' texts with the separator.
        /// </summary>
        public static string Flatten<T>(this IEnumerable<T> items, string separator)
        {
            // string.Join calls ToString on each item and writes null items as empty text, so
            // {"a", null, "c"} with "," gives "a,,c".
            return string.Join(separator, items);
        }

        public static string Flatten<T>(this IEnumerable<T> items, char separator)
        {
            return Flatten(items, separator.ToString());
        }

        public static byte[] StringToUnicodeBytes(this string value)
        {
            // Encoding.Unicode is UTF-16 little-endian, so "ab" gives four bytes.
            return Encoding.Unicode.GetBytes(value);
        }

        public static string UnicodeBytesToString(this byte[] bytes)
        {
            return Encoding.Unicode.GetString(bytes);
        }

        /// <summary>
        /// Text form of any bytes; StringToBytes is its inverse.
        /// </summary>
        public static string BytesToString(this byte[] bytes)
        {
            return Convert.ToBase64String(bytes);
        }

        public static byte[] StringToBytes(this string value)
        {
            // Throws FormatException when the text isn't valid Base64.
            return Convert.FromBase64String(value);
        }
    }
}
