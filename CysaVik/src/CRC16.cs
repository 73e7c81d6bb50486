/*
 * GetHexVal turns one hex digit into a nibble, and ToBytes pairs nibbles into bytes. ToString and
 * GetCRC16FromBinary both start from ToBytes; GetCRC16FromBinary then runs CalcCRC16 over every
 * byte.
 */
using System;
using System.Text;

namespace CysaVik
{
    /// <summary>
    /// Hex text helpers and the CRC-16 (reflected polynomial 0xA001, initial value 0) that frames
    /// the packets carry.
    /// </summary>
    internal static class CRC16
    {
        public static int GetHexVal(char AHex)
        {
            int val = AHex;
            // '0'-'9' give 48-57, 'A'-'F' give 65-70 and 'a'-'f' give 97-102.
            return val - (val < 58 ? 48 : (val < 97 ? 55 : 87));
        }

        public static byte[] ToBytes(string AHex)
        {
            // Integer division drops a trailing odd digit, so "ABC" gives the single byte 0xAB.
            byte[] result = new byte[AHex.Length / 2];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = (byte)((GetHexVal(AHex[i * 2]) << 4) + GetHexVal(AHex[i * 2 + 1]));
            }
            return result;
        }

        public static string ToString(string AHex)
        {
            return Encoding.ASCII.GetString(ToBytes(AHex));
        }

        public static ushort CalcCRC16(byte[] AData, uint AFrom, uint ATo)
        {
            ushort crc = 0;
            // Covers AFrom up to but not including ATo, so an empty range returns the initial 0.
            // For the single byte 0x01, the eight shift steps end at 0xC0C1.
            for (uint i = AFrom; i < ATo; i++)
            {
                crc ^= AData[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
                }
            }
            return crc;
        }

        public static ushort GetCRC16FromBinary(string AHex)
        {
            byte[] data = ToBytes(AHex);
            return CalcCRC16(data, 0, (uint)data.Length);
        }
    }
}
