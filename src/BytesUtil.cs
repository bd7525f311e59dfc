/*
 * Extension helpers for list and byte data. They search and slice lists, convert byte arrays to
 * and from hex text, convert them to bit text, and read a big-endian int. The hex and bit
 * formatters share one loop shape, and each no-separator overload calls the separator overload
 * with an empty separator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace UsbConfig
{
    public static class BytesUtil
    {
        /// <summary>
        /// 从指定位置查询某个值的位置
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="source"></param>
        /// <param name="target"></param>
        /// <param name="pos"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        public static int IndexOf<T>(this IList<T> source, T target, int pos, int length) where T : IEquatable<T>
        {
            // Scans only the window [pos, pos+length), which the caller must keep inside source
            // because indexing past the end throws. Returns the absolute index, not one relative
            // to pos, or -1 when nothing in the window matches.
            for (int index = pos; index < pos + length; index++)
            {
                if (!source[index].Equals(target)) continue;
                return index;
            }
            return -1;
        }

        /// <summary>
        /// 拷贝部分数据
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="source"></param>
        /// <param name="offset"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        public static T[] CloneRange<T>(this IList<T> source, int offset, int length)
        {
            // Arrays take the Array.Copy path and other lists are copied element by element, with
            // the same result either way.
            if (source is T[] arr)
            {
                T[] result = new T[length];
                Array.Copy(arr, offset, result, 0, length);
                return result;
            }
            else
            {
                T[] result = new T[length];
                for (int srcdx = 0; srcdx < length; srcdx++)
                {
                    result[srcdx] = source[offset + srcdx];
                }
                return result;
            }
        }

        /// <summary>
        /// 将byte数组转为16进位制的string
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static string ToHexString(this byte[] bytes)
        {
            return ToHexString(bytes, "");
        }

        /// <summary>
        /// 将byte数组转为16进位制的string，且可指定连接符
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static string ToHexString(this byte[] bytes, string separator)
        {
            // Null input gives an empty string instead of throwing.
            string str = String.Empty;
            if (bytes != null)
            {
                StringBuilder strB = new System.Text.StringBuilder();
                for (int i = 0; i < bytes.Length; i++)
                {
                    // Every byte is followed by the separator, including the last, so [0x0A, 0xFF]
                    // with "-" gives "0A-FF-".
                    strB.Append(bytes[i].ToString("X2") + separator);
                }
                str = strB.ToString();
            }
            return str;
        }

        /// <summary>
        /// 将16进位制的string转为byte数组
        /// </summary>
        /// <param name="hexString"></param>
        /// <returns></returns>
        public static byte[] FromHexString(this string hexString)
        {
            // Spaces are removed and letters upper-cased first, so "0a ff" parses the same as
            // "0AFF".
            hexString = hexString.Replace(" ", "");
            hexString = hexString.ToUpper();

            // An odd digit count after stripping returns null rather than throwing.
            if ((hexString.Length % 2) != 0)
            {
                return null;
            }

            byte[] returnBytes = new byte[hexString.Length / 2];
            for (int i = 0; i < hexString.Length / 2; i++)
            {
                string str = hexString.Substring(i * 2, 2);
                // Each pair is checked before conversion, and any non-hex character makes the
                // whole result null.
                if (Regex.IsMatch(str, "[A-F0-9]{2}"))
                {
                    returnBytes[i] = Convert.ToByte(str, 16);
                }
                else
                {
                    //代表出现非16进位制的字符, eg. G,H,I~Z
                    return null;
                }
            }
            return returnBytes;

        }

        /// <summary>
        /// 将byte数组转为2进位制的string
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static string ToBitString(this byte[] bytes)
        {
            return ToBitString(bytes, "");
        }

        /// <summary>
        /// 将byte数组转为2进位制的string，且可指定分隔符
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static string ToBitString(this byte[] bytes, string separator)
        {
            string str = String.Empty;
            if (bytes != null)
            {
                StringBuilder strB = new System.Text.StringBuilder();
                for (int i = 0; i < bytes.Length; i++)
                {
                    // Each byte is padded to eight binary digits, so 5 becomes "00000101".
                    strB.Append(Convert.ToString(bytes[i], 2).PadLeft(8, '0') + separator);
                }
                str = strB.ToString();
            }
            return str;
        }

        /// <summary>
        /// 将值(byte[4])转换为int
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static int ToInt(this byte[] bytes)
        {
            // Reads the first four bytes as big-endian, so {0x00, 0x00, 0x01, 0x02} gives 0x0102 =
            // 258. A first byte of 0x80 or higher yields a negative int, and bytes after the
            // fourth are ignored.
            return (bytes[3] & 0xFF) | (bytes[2] & 0xFF) << 8 | (bytes[1] & 0xFF) << 16 | (bytes[0] & 0xFF) << 24;
        }
    }
}
