using System;
using System.Runtime.InteropServices;
using System.Globalization;
using System.Text;

namespace Common_Method
{
    public class ConvertFunction
    {
        /// <summary>
        /// Copies Marshal.SizeOf(type) bytes starting at offset into a temporary unmanaged block
        /// and marshals them into a new object. The array must hold at least offset + size bytes,
        /// or Marshal.Copy throws.
        /// </summary>
        public static object ByteArrayToStructure(byte[] array, Type type, int offset)
        {
            object o;
            int size = Marshal.SizeOf(type);
            IntPtr ip = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.Copy(array, offset, ip, size);
                o = Marshal.PtrToStructure(ip, type);
            }
            finally
            {
                Marshal.FreeHGlobal(ip);
            }
            return o;
        }

        /// <summary>
        /// Writes the marshaled form of obj into the first Marshal.SizeOf(obj) bytes of array. The
        /// array must already be that large, because it is never resized here; bytes past size are
        /// left untouched.
        /// </summary>
        public static void StructureToByteArray(object obj, ref byte[] array)
        {
            int size = Marshal.SizeOf(obj);
            IntPtr ip = Marshal.AllocHGlobal(size);
            try
            {
                // fDeleteOld is false because the block was just allocated and holds no earlier
                // structure whose references would need releasing.
                Marshal.StructureToPtr(obj, ip, false);
                Marshal.Copy(ip, array, 0, size);
            }
            finally
            {
                Marshal.FreeHGlobal(ip);
            }
        }

        /// <summary>
        /// 將 uint 資料型態之資料轉換成十六進位字串型態。
        /// </summary>
        /// <param name="value">要轉換之資料</param>
        /// <returns>十六進位字串資料</returns>
        public static string DigitToHex(uint value)
        {
            // X8 always gives eight digits, e.g. 0x1A -> "0000001A".
            return value.ToString("X8", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// 將 ushort 資料型態之資料轉換成十六進位字串型態。
        /// </summary>
        /// <param name="value">要轉換之資料</param>
        /// <returns>十六進位字串資料</returns>
        public static string DigitToHex(ushort value)
        {
            // X4 always gives four digits, e.g. 0x1A -> "001A".
            return value.ToString("X4", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// 將 uint 資料型態之資料轉換成十六進位字串型態。
        /// </summary>
        /// <param name="value">要轉換之資料</param>
        /// <param name="addPrefix">是否加入 0x 表示碼</param>
        /// <returns>十六進位字串資料</returns>
        public static string DigitToHex(uint value, bool addPrefix)
        {
            return (addPrefix ? "0x" : "") + value.ToString("X8", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// 將 ushort 資料型態之資料轉換成十六進位字串型態。
        /// </summary>
        /// <param name="value">要轉換之資料</param>
        /// <param name="addPrefix">是否加入 0x 表示碼</param>
        /// <returns>十六進位字串資料</returns>
        public static string DigitToHex(ushort value, bool addPrefix)
        {
            return (addPrefix ? "0x" : "") + value.ToString("X4", CultureInfo.InvariantCulture);
        }

        // <summary>
        /// 將字串之轉換成十六進位字串型態。
        /// </summary>
        /// <param name="s">要轉換之資料</param>
        /// <returns>十六進位字串資料</returns>
        public static String DigitToHex(string s)
        {
            String temp = "";
            if (!CharCheck.IsDigit(s))
                throw new ArgumentException();
            for (int i = 0; i < s.Length; i++)
            {
                // Each character becomes its character code as two hex digits, e.g. "12" ->
                // "3132".
                temp += String.Format("{0:X2}", Convert.ToInt16(s[i]));
            }
            return temp;
        }

        /// <summary>
        /// 將 0x20 至 0x7F 字串之轉換成十六進位字串型態。
        /// </summary>
        /// <param name="s">要轉換之資料</param>
        /// <returns>十六進位字串資料</returns>
        public static String Char0x20To0x7FToHex(string s)
        {
            String temp = "";
            if (!CharCheck.Is0x20To0x7F(s))
                throw new ArgumentException();
            for (int i = 0; i < s.Length; i++)
            {
                // Characters in 0x20..0x7F always fit in two hex digits, e.g. "AB" -> "4142".
                temp += String.Format("{0:X2}", Convert.ToInt16(s[i]));
            }
            return temp;
        }

        /// <summary>
        /// 將十六進位字串轉換成 0x20 至 0x7F 字元字串型態。
        /// </summary>
        /// <param name="s">要轉換之資料</param>
        /// <returns>0x20 至 0x7F 字元字串</returns>
        public static String HexToChar0x20To0x7F(string s)
        {
            String temp = "";
            if (!CharCheck.IsHex(s))
                throw new ArgumentException();
            // Every output character needs exactly two hex digits, so odd lengths are rejected.
            if (s.Length % 2 != 0)
                throw new ArgumentException();
            string str;
            int bin;
            for (int i = 0; i < s.Length; i += 2)
            {
                str = s.Substring(i, 2);
                bin = Convert.ToInt32(str, 16);
                // Only 0x20..0x7F is accepted, which makes this the inverse of
                // Char0x20To0x7FToHex, e.g. "4142" -> "AB".
                if (bin < 0x20 || bin > 0x7F)
                    throw new ArgumentException();

                temp += String.Format("{0}", (char)bin);
            }
            return temp;
        }

        /// <summary>
        /// Converts a binary-encoded string key to a byte array.
        /// This method does not accept whitespace or punctuation characters between pairs of digits.
        /// </summary>
        /// <param name="hexString">The key string.</param>
        /// <returns>Byte array containing key bytes.</returns>
        public static byte[] ConvertHexStringToByteArray(string hexString)
        {
            // An empty string passes this check and yields an empty array. A pair that is not hex
            // makes Convert.ToByte throw FormatException.
            if ((hexString.Length % 2) != 0)
            {
                throw new ArgumentException(String.Format(CultureInfo.InvariantCulture, "The binary key cannot have an odd number of digits: {0}", hexString));
            }

            byte[] HexAsBytes = new byte[hexString.Length / 2];
            for (int index = 0; index < HexAsBytes.Length; index++)
            {
                string byteValue = hexString.Substring(index * 2, 2);
                HexAsBytes[index] = Convert.ToByte(byteValue, 16);
            }

            return HexAsBytes;
        }

        /// <summary>
        /// Converts a buffer of binary-encoded string key to a byte array.
        /// This method does not accept whitespace or punctuation characters between pairs of digits.
        /// </summary>
        /// <param name="buffer">The key buffer.</param>
        /// <param name="size">The size of key buffer.</param>
        /// <returns>Byte array containing key bytes.</returns>
        public static byte[] ConvertHexStringToByteArray(byte[] buffer, int size)
        {
            // Only the first size bytes are decoded as ASCII text, e.g. the bytes '0','A','F','F'
            // give {0x0A, 0xFF}.
            string HexAsString = Encoding.ASCII.GetString(buffer, 0, size);

            return ConvertHexStringToByteArray(HexAsString);
        }
    }
}
