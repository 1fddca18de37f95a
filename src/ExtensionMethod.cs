/*
 * Helpers the importer uses to skip forward in a stream, test inclusive ranges, and tidy, join and
 * byte-limit Shift_JIS text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Evvivo.Nr600Importer
{
    public static class ExtensionMethod
    {
        public static void SkipBytes(this FileStream fs, int length)
        {
            fs.Seek(length, SeekOrigin.Current);
        }
        /// <summary>
        /// Skips length 4-byte words, so SkipInt32(fs, 8) moves 32 bytes forward.
        /// </summary>
        public static void SkipInt32(this FileStream fs, int length)
        {
            fs.Seek(4 * length, SeekOrigin.Current);
        }
        public static bool IsRange(this int val, int min, int max)
        {
            return val >= min && val <= max;
        }
        public static bool IsOutOfRange(this int val, int min, int max)
        {
            return (!IsRange(val, min, max));
        }
        public static string TrimBlank(this string str)
        {
            return str.Trim('\0', ' ');
        }
        public static string CutLeftString(this string str, int len)
        {
            if (str.Length > len)
            {
                return str.Substring(0, len);
            }
            else
            {
                return str;
            }
        }
        /// <summary>
        /// Shortens text so that its Shift_JIS encoding takes at most byteLen - 1 bytes; with
        /// byteLen 256 the result fits in 255 bytes. Shorter text is returned unchanged.
        /// </summary>
        public static string CutByteString(this string str, int byteLen)
        {
            var enc = Encoding.GetEncoding("shift_jis");
            if (enc.GetByteCount(str) > byteLen - 1)
            {
                var begin = enc.GetBytes(str);
                var result = enc.GetString(begin, 0, byteLen - 1);
                // If decoding one more byte adds no character, the last kept byte is the first
                // half of a two-byte character split by the cut, so its decoded remnant is
                // removed.
                if (result.Length == enc.GetString(begin, 0, byteLen).Length)
                {
                    result = result.Remove(result.Length - 1);
                }
                return result;
            }
            return str;
        }
        public static string GetEncodedString(this byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0) return string.Empty;
            Encoding enc;
            // Falls back to UTF-8 when the Shift_JIS encoding cannot be obtained; null or empty
            // input yields an empty string.
            try
            {
                enc = Encoding.GetEncoding("shift_jis");
            }
            catch (Exception)
            {
                enc = Encoding.GetEncoding("utf-8");
            }
            return enc.GetString(bytes);
        }
        /// <summary>
        /// Joins with a comma only when both parts are non-empty; otherwise returns whichever part
        /// is non-empty, or str2 when both are empty.
        /// </summary>
        public static string JoinString(this string str, string str2)
        {
            if (str.Length > 0 && str2.Length > 0)
            {
                return str + "," + str2;
            }
            else if (str.Length > 0)
            {
                return str;
            }
            else
            {
                return str2;
            }
        }
    }
}
