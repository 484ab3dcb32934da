/*
 * Parses hex text into unsigned integers, formats integers as 0x-prefixed hex, and picks out the
 * low or high byte of a 16-bit value. The Serial* parsers and StringToUInt64 demand an exact digit
 * count: 4, 8 or 12. StringToUInt32 and StringToUInt16 take any length. Each hand-written parser
 * walks the string from its last character and weights each digit by 16 to the power of its
 * position. They report bad input by throwing System.Exception with a message, while
 * StringTo8BitHex and StringTo16BitHex return -1.
 */
using System;

namespace DotNetUtilities.Helpers
{
    public static class HexHelper
    {
        public static UInt16 SerialStringToUInt16(string str)
        {
            int u16 = 0;
            int value;
            int exp = 0;
            // A null str throws at the Length read, before any message check.
            if (str.Length < 1)
            {
                throw new System.Exception("String is empty");
            }

            str = str.ToLower();
            // "0x" is removed wherever it appears after lowercasing, so "0X1A2B" and "1a2b" are
            // both accepted. Exactly four digits must remain.
            str = str.Replace("0x", "");

            if (str.Length != 4)
            {
                throw new System.Exception("String length not valid");
            }

            // Trace for "1a2b": b=11, then 2*16=32, a*256=2560, 1*4096=4096, summing to 6699
            // (0x1A2B).
            for (int i = str.Length - 1; i >= 0; i--)
            {
                char b = str[i];
                if ((b >= '0' && b <= '9') || (b >= 'a' && b <= 'f'))
                {
                    if (b >= '0' && b <= '9')
                    {
                        value = b - '0';
                    }
                    else
                    {
                        value = b - 'a' + 10;
                    }

                    u16 = u16 + value * (int)Math.Pow(16, exp++);
                }
                else
                {
                    throw new System.Exception("Invalid character in string");
                }
            }

            return (UInt16)u16; // value will always be small enough at that point
        }

        public static UInt32 SerialStringToUInt32(string str)
        {
            UInt32 u32 = 0;
            UInt32 value;
            UInt32 exp = 0;
            if (str.Length < 1)
            {
                throw new System.Exception("String is empty");
            }

            str = str.ToLower();
            str = str.Replace("0x", "");

            // Exactly eight digits are allowed, so the largest result, 0xFFFFFFFF, still fits in
            // UInt32.
            if (str.Length != 8)
            {
                throw new System.Exception("String length not valid");
            }

            for (int i = str.Length - 1; i >= 0; i--)
            {
                char b = str[i];
                if ((b >= '0' && b <= '9') || (b >= 'a' && b <= 'f'))
                {
                    if (b >= '0' && b <= '9')
                    {
                        value = (UInt32)(b - '0');
                    }
                    else
                    {
                        value = (UInt32)(b - 'a' + 10);
                    }

                    u32 = u32 + value * (UInt32)Math.Pow(16, exp++);
                }
                else
                {
                    throw new System.Exception("Invalid character in string");
                }
            }

            return u32;
        }

        public static UInt64 StringToUInt64(string str)
        {
            UInt64 u64 = 0;
            UInt64 value;
            UInt64 exp = 0;
            if (str.Length < 1)
            {
                throw new System.Exception("String is empty");
            }

            str = str.ToLower();
            str = str.Replace("0x", "");

            // Exactly twelve digits are required, which limits the result to 48 bits (at most
            // 0xFFFFFFFFFFFF).
            if (str.Length != 12)
            {
                throw new System.Exception("String length not valid");
            }

            for (int i = str.Length - 1; i >= 0; i--)
            {
                char b = str[i];
                if ((b >= '0' && b <= '9') || (b >= 'a' && b <= 'f'))
                {
                    if (b >= '0' && b <= '9')
                    {
                        value = (UInt64)(b - '0');
                    }
                    else
                    {
                        value = (UInt64)(b - 'a' + 10);
                    }

                    u64 = u64 + value * (UInt64)Math.Pow(16, exp++);
                }
                else
                {
                    throw new System.Exception("Invalid character in string");
                }
            }

            return u64;
        }

        public static UInt32 StringToUInt32(string str)
        {
            int u32 = 0;
            int value;
            int exp = 0;
            if (str.Length < 1)
            {
                throw new System.Exception("String is empty");
            }

            str = str.ToLower();
            // Every 'x' is removed, not only a leading "0x". No length is checked, and digits are
            // summed in an int that is cast to UInt32 at the end.
            str = str.Replace("x", "");

            for (int i = str.Length - 1; i >= 0; i--)
            {
                char b = str[i];
                if ((b >= '0' && b <= '9') || (b >= 'a' && b <= 'f'))
                {
                    if (b >= '0' && b <= '9')
                    {
                        value = b - '0';
                    }
                    else
                    {
                        value = b - 'a' + 10;
                    }

                    u32 = u32 + value * (int)Math.Pow(16, exp++);
                }
                else
                {
                    throw new System.Exception("Invalid character in string");
                }
            }

            return (UInt32)u32;
        }

        public static UInt16 StringToUInt16(string str)
        {
            int u16 = 0;
            int value;
            int exp = 0;
            if (str.Length < 1)
            {
                throw new System.Exception("String is empty");
            }

            str = str.ToLower();
            // As in StringToUInt32, every 'x' is removed and any length is accepted. Range is
            // guarded by the overflow checks below.
            str = str.Replace("x", "");

            for (int i = str.Length - 1; i >= 0; i--)
            {
                char b = str[i];
                if ((b >= '0' && b <= '9') || (b >= 'a' && b <= 'f'))
                {
                    if (b >= '0' && b <= '9')
                    {
                        value = b - '0';
                    }
                    else
                    {
                        value = b - 'a' + 10;
                    }

                    // a digit above the fourth would pass 0xFFFF (and wrap the int sum)
                    if (value != 0 && exp > 3)
                    {
                        throw new System.Exception("Overflow");
                    }

                    // Zero digits beyond the fourth pass the check and add nothing, so "00001A2B"
                    // parses as 0x1A2B.
                    u16 = u16 + value * (int)Math.Pow(16, exp++);
                }
                else
                {
                    throw new System.Exception("Invalid character in string");
                }
            }

            // Once only the first four weighted digits can be nonzero, the sum is at most 0xFFFF.
            // This check is a second guard with the same message.
            if (u16 > 0xffff)
            {
                throw new System.Exception("Overflow");
            }

            return (UInt16)u16; // value will always be small enough at that point
        }

        public static string UInt32ToHexString(uint val, int digits)
        {
            // "X" plus digits pads with zeros to at least that many characters but never cuts:
            // (0x1F, 4) gives "0x001F" and (0x12345, 2) gives "0x12345".
            return "0x" + val.ToString("X" + digits.ToString());
        }

        public static string UInt64ToHexString(ulong val, int digits)
        {
            return "0x" + val.ToString("X" + digits.ToString());
        }

        public static int StringTo8BitHex(string str)
        {
            // Text must be exactly two characters. Valid results are 0 to 255, so -1 marks both a
            // wrong length and a parse failure. A null str throws here, outside the try.
            if (str.Length != 2)
            {
                return -1;
            }

            str = str.ToLower();

            try
            {
                int b = Convert.ToInt32(str, 16);
                return b;
            }
            catch (System.Exception)
            {
                return -1;
            }
        }

        public static int StringTo16BitHex(string str)
        {
            // Same as StringTo8BitHex but with four characters, so valid results are 0 to 65535.
            if (str.Length != 4)
            {
                return -1;
            }

            str = str.ToLower();

            try
            {
                int b = Convert.ToInt32(str, 16);
                return b;
            }
            catch (System.Exception)
            {
                return -1;
            }
        }

        public static byte LowByteOf16Bit(uint value)
        {
            // Keeps bits 0 to 7 whatever the input width, so 0x1234 gives 0x34.
            return (byte)(value & 0xff);
        }

        public static byte LowByteOf16Bit(int value)
        {
            return (byte)(value & 0xff);
        }

        public static byte HighByteOf16Bit(uint value)
        {
            // Keeps bits 8 to 15 and ignores anything higher, so 0x12345 gives 0x23.
            return (byte)((value >> 8) & 0xff);
        }

        public static byte HighByteOf16Bit(int value)
        {
            // The mask is applied after the shift, so a negative int still gives a byte: -1 gives
            // 0xFF.
            return (byte)((value >> 8) & 0xff);
        }
    }
}
