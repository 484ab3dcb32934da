/*
 * Turns bytes into hex, decimal or character text, and splits and joins 16- and 32-bit values as
 * bytes. It also reinterprets float bits as integers and back, and parses dotted version text into
 * numbers through StringHelper.GetStringParts. The methods are independent statics. Some overloads
 * only forward: BytesToHexString(byte[]) passes with0x false, and both returning UInt32ToByteArray
 * overloads end in the out-parameter version.
 */
using System;
using System.Collections.Generic;


namespace DotNetUtilities.Helpers
{
    public class ConversionHelper
    {
        public static string BytesToHexString(List<byte> list)
        {
            string str = "";

            if ((list == null) || (list.Count == 0))
            {
                return "";
            }

            // The first byte is written without a leading space and each later byte gets one, so
            // {0x0A, 0xFF} gives "0A FF".
            str = list[0].ToString("X2");

            for (int i = 1; i < list.Count; i++)
            {
                str = str + " " + list[i].ToString("X2");
            }
            return str;
        }

        /// <summary>
        /// Hex text for len bytes from offset. A len running past the end is cut to the list end. A
        /// bad offset or a len of 0 or less gives "".
        /// </summary>
        public static string BytesToString(List<byte> list, int offset, int len)
        {
            string str = "";

            if ((list == null) || (list.Count == 0) || (offset >= list.Count) || (offset < 0) || (len <= 0))
            {
                return "";
            }

            // Example: with Count 5, offset 3 and len 10, len becomes 2, so only bytes 3 and 4 are
            // written.
            if ((offset + len) > list.Count)
            {
                len = list.Count - offset;
            }

            str = list[offset].ToString("X2");

            for (int i = offset + 1; i < (offset + len); i++)
            {
                str = str + " " + list[i].ToString("X2");
            }
            return str;
        }

        public static string BytesToHexString(byte[] data)
        {
            return BytesToHexString(data, false);
        }

        public static string BytesToHexString(byte[] data, bool with0x)
        {
            string str = "";
            // The prefix goes before every byte, not just the first: {0x0A, 0xFF} with with0x
            // gives "0x0A 0xFF".
            string prefix = with0x ? "0x" : "";

            if ((data == null) || (data.Length == 0))
            {
                return "";
            }

            str = prefix + data[0].ToString("X2");

            for (int i = 1; i < data.Length; i++)
            {
                str = str + " " + prefix + data[i].ToString("X2");
            }
            return str;
        }

        public static string BytesToDecimalString(byte[] data)
        {
            string str = "";

            if ((data == null) || (data.Length == 0))
            {
                return "";
            }

            // Values are joined with commas and no spaces, so {1, 200} gives "1,200".
            str = data[0].ToString();

            for (int i = 1; i < data.Length; i++)
            {
                str = str + "," + data[i].ToString();
            }

            return str;
        }

        public static string BytesToASCIIString(byte[] data)
        {
            string str = "";

            if (data != null)
            {
                for (int i = 0; i < data.Length; i++)
                {
                    // Each byte becomes the char with the same code (0x41 gives 'A'). No text
                    // encoding is applied.
                    str = str + System.Convert.ToChar(data[i]);
                }
            }
            return str;
        }

        public static UInt16 HiLoToUInt16(Byte hi, Byte lo)
        {
            // Example: hi 0x12 and lo 0x34 give 0x1234 (4660). The sum never passes 0xFFFF, so the
            // cast loses nothing.
            return (UInt16)((hi * 0x100) + lo);
        }

        public static int HiLoToInt(Byte hi, Byte lo)
        {
            // Same sum as HiLoToUInt16, but returned as an int in the range 0 to 65535.
            return (hi * 0x100) + lo;
        }

        public static void UInt16ToHiLo(UInt16 value, out Byte hi, out Byte lo)
        {
            // Inverse of HiLoToUInt16: 0x1234 gives hi 0x12 and lo 0x34.
            hi = (byte)((value >> 8));
            lo = (byte)(value & 0xFF);
        }

        public static byte[] UInt32ToByteArray(UInt32 value)
        {
            return UInt32ToByteArray(value, false);
        }

        public static byte[] UInt32ToByteArray(UInt32 value, bool bigEndian)
        {
            byte[] array;
            UInt32ToByteArray(value, out array, bigEndian);
            return array;
        }

        public static void UInt32ToByteArray(UInt32 value, out byte[] values, bool bigEndian)
        {
            values = new byte[4];
            // With bigEndian false, values[0] gets the most significant byte, so 0x12345678 gives
            // 12 34 56 78. With true the order is reversed to 78 56 34 12.
            if (!bigEndian)
            {
                values[0] = (byte)(value >> 24);
                values[1] = (byte)(value >> 16);
                values[2] = (byte)(value >> 8);
                values[3] = (byte)(value & 0xFF);
            }
            else
            {
                values[3] = (byte)(value >> 24);
                values[2] = (byte)(value >> 16);
                values[1] = (byte)(value >> 8);
                values[0] = (byte)(value & 0xFF);
            }
        }

        public static ulong ByteListToUInt64(List<Byte> list)
        {
            if ((list == null) || (list.Count == 0))
            {
                return 0;
            }

            UInt64 val = 0;
            int exp = 0;

            // The last element is least significant. exp grows by 2, so 16^exp is 256 per byte:
            // {0x01, 0x02} gives 1*256 + 2 = 258.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                val = val + (list[i] * (ulong)Math.Pow(16, exp));
                exp = exp + 2;
            }

            return val;
        }

        public static string DateTimeToString(DateTime dt)
        {
            // ToLongTimeString follows the current culture. Milliseconds are padded to three
            // digits, so 7 ms ends in ".007".
            string str = dt.ToLongTimeString();

            str = str + "." + dt.Millisecond.ToString("d3");

            return str;
        }

        public static unsafe UInt32 FloatToUInt32(float f)
        {
            // Copies the raw IEEE bits without numeric conversion: 1.0f gives 0x3F800000. This
            // needs the project to allow unsafe code.
            float* pf = &f;
            UInt32* pi = (UInt32*)pf;
            return *pi;
        }

        public static unsafe float UInt32ToFloat(UInt32 h)
        {
            // Inverse of FloatToUInt32: 0x3F800000 gives 1.0f.
            UInt32* pi = &h;
            float* pf = (float*)pi;
            return *pf;
        }

        public static List<int> AssemblyVersionStringToInt(string Version)
        {
            List<int> Res = new List<int>();

            // An empty Version makes GetStringParts return null, so the result is an empty list.
            string[] parts = DotNetUtilities.Helpers.StringHelper.GetStringParts(Version, '.');

            if (parts != null)
            {
                for (int i = 0; i < parts.Length; i++)
                {
                    string s = parts[i].ToLower();

                    // Every 'v' is removed, so "v1.2.3" gives [1, 2, 3]. A part that still fails
                    // to parse becomes -1: "1.2.beta" gives [1, 2, -1] and "1..2" gives [1, -1,
                    // 2].
                    s = s.Replace("v", "");

                    int val;
                    try
                    {
                        val = Convert.ToInt32(s);
                    }
                    catch (System.Exception)
                    {
                        val = -1;
                    }

                    Res.Add(val);
                }

                return Res;
            }
            else
            {
                return Res;
            }
        }
    }
}
