/*
 * Builds and parses a framed packet whose payload is ASCII text XORed four bytes at a time with a
 * 32-bit key. MakePacket XOR-encodes the text to hex, computes a CRC from it and prepends an
 * 8-byte header of two fixed bytes, a length and the CRC. ExtractPacket checks that header and a
 * CRC of the received payload, then decodes the payload back to text. The two non-default
 * XorDecode overloads undo XorEncode, one for hex text and one for raw bytes.
 */
using System;
using System.Linq;
using System.Text;

namespace CysaVik
{
    class MeldenixCodec
    {
        public MeldenixCodec()
        { 
        }

        public byte[] MakePacket(string AInput, uint AXorBytes)
        {
            ushort CRC;
            int len;            
            string xorInput = XorEncode(AInput, AXorBytes);
            // Two hex digits per byte: e.g. 8 characters of input give 16 hex digits and a len of
            // 8.
            len = xorInput.Length / 2;

            CRC = CRC16.GetCRC16FromBinary(xorInput);
            byte[] result = new byte[len + 8];

            result[0] = 0x45;
            result[1] = 0x01;
            result[2] = 0;
            result[3] = 0;

            // Length and CRC are stored low byte first; bytes 2-3 stay zero, which ExtractPacket
            // reads as the upper half of a 32-bit length.
            result[4] = (byte)(len & 0xFF);
            result[5] = (byte)((len >> 8) & 0xFF);

            result[6] = (byte)(CRC & 0xFF);
            result[7] = (byte)((CRC >> 8) & 0xFF);

            byte[] data = CRC16.ToBytes(xorInput);
            System.Buffer.BlockCopy(data, 0, result, 8, data.Length);
            return result;
        }

        public string XorEncode(string AInput, uint AXorBytes, int AWidth = 0, char AFill = ' ', bool AIncludeCRC = false)
        {
            byte b = 0;
            var input = AInput;

            // The XOR of all character low bytes is prefixed as two hex digits, e.g. "AB" gives
            // 0x41^0x42 = 0x03, so the input becomes "03AB".
            if (AIncludeCRC)
            {
                b = (byte)input[0];
                for (int i = 1; i < input.Length; i++)
                {
                    b ^= (byte)input[i];
                }
                input = b.ToString("X2") + input;
            }

            uint[] vals;

            int len = input.Length;

            // AWidth only sets a minimum width; longer input is never cut.
            if (AWidth > 0 && AWidth > len)
            {
                int pad = AWidth - len;
                input = input.PadRight(len + pad, AFill);
                len = AWidth;
            }

            // The text is then padded with AFill to a multiple of four, e.g. 5 characters become
            // 8.
            if (len % 4 > 0)
            {
                int rem = (4 - (len % 4));
                input = input.PadRight(len + rem, AFill);
                len = input.Length;
            }
            
            vals = new uint[len / 4];
            
            for (int i = 0; i < (len / 4); i++)
            {
                // Characters are packed big-endian with the first in the top byte, keeping only
                // each char's low byte, e.g. "ABCD" gives 0x41424344 before the XOR.
                uint currVal =
                    (Convert.ToUInt32((byte)input[i * 4]) << 24)
                    + (Convert.ToUInt32((byte)input[i * 4 + 1]) << 16)
                    + (Convert.ToUInt32((byte)input[i * 4 + 2]) << 8)
                    + ((uint)(byte)input[i * 4 + 3]);
                // Xor
                vals[i] = currVal ^ AXorBytes;
            }

            StringBuilder r = new StringBuilder();
            for (int i = 0; i < vals.Length; i++)
            {
                // Each word becomes 8 uppercase hex digits, so the output is twice as long as the
                // padded input.
                r.Append(vals[i].ToString("X8"));
            }

            return r.ToString();
        }

        public string XorDecode(string AInput)
        {
            // Decodes the whole string with the built-in default key; its length must be a
            // multiple of 8, or Substring throws.
            return XorDecode(AInput, 0x4B2E4D63, 0, AInput.Length);
        }

        // Decode for displays
        public string XorDecode(string input, uint xorBytes, int from, int to)
        {
            // Takes 8 hex digits per step from index from while below to, XORs them with the key
            // and emits the four bytes high first as chars, so any padding added by XorEncode
            // stays in the result.
            string output = "";

            uint currVal;
            string stored;
            for (int i = from; i < to; i += 8)
            {
                stored = input.Substring(i, 8);
                currVal = (uint)((CRC16.GetHexVal(stored[0]) << 28) + (CRC16.GetHexVal(stored[1]) << 24) + (CRC16.GetHexVal(stored[2]) << 20) + (CRC16.GetHexVal(stored[3]) << 16) + (CRC16.GetHexVal(stored[4]) << 12) + (CRC16.GetHexVal(stored[5]) << 8) + (CRC16.GetHexVal(stored[6]) << 4) + CRC16.GetHexVal(stored[7]));
                currVal ^= xorBytes;
                output += (char)(currVal >> 24);
                output += (char)((currVal << 8) >> 24);
                output += (char)((currVal << 16) >> 24);
                output += (char)((currVal << 24) >> 24);
            }
            return output;
        }
        // Decode from raw data
        public string XorDecode(byte[] input, uint xorBytes, int from, int to)
        {
            // Same as the hex form but four raw bytes per step; a step that starts below to always
            // reads all four bytes.
            string output = "";

            uint currVal;
            byte[] bt = new byte[4];

            for (int i = from; i < to; i += 4)
            {
                bt = new byte[4];
                System.Buffer.BlockCopy(input, i, bt, 0, 4);
                currVal = ((uint)(bt[0]) << 24) + ((uint)(bt[1]) << 16) + ((uint)(bt[2]) << 8) + (bt[3]);
                currVal ^= xorBytes;
                output += (char)(currVal >> 24);
                output += (char)((currVal << 8) >> 24);
                output += (char)((currVal << 16) >> 24);
                output += (char)((currVal << 24) >> 24);
            }
            return output;
        }

        public string ExtractPacket(byte[] AInput, int ALength, ref int AIndex, uint AXorBytes)
        {
            string result = "";

            // Checks for 8 header bytes plus one payload byte before any CR/LF is skipped.
            if (ALength < AIndex + 9)
            {
                // Not enough data
                return result;
            }

            // Remove CR/LF
            while (AIndex < ALength && (AInput[AIndex] == 10 || AInput[AIndex] == 13))
            {
                // AIndex is passed by ref, so skipped CR/LF bytes stay consumed even when the
                // method then returns empty.
                AIndex++;
            }
            if (AIndex + 8 >= ALength)
            {
                // Not enough data - done with cr/lf
                return result;
            }

            // is it a MELDENIX packet? (First character can not be 10 or 13...)
            if (AInput[AIndex] != 0x45)
            {
                return result;
            }

            if (AInput[AIndex + 1] != 0x1)
            {
                return result;
            }

            // Extract Data length
            uint dataLen = (uint)(AInput[AIndex + 5] << 8) + AInput[AIndex + 4] + (uint)(AInput[AIndex + 2] << 16) + (uint)(AInput[AIndex + 3] << 24);
            ushort crc = (ushort)((AInput[AIndex + 7] << 8) + AInput[AIndex + 6]);
            if (dataLen == 0)//... we have a problem ...
            {
                return result;
            }

            if ((uint)AIndex + dataLen + 8 > ALength)
            {
                // not enough data..
                return result;
            }

            ushort calc = CRC16.CalcCRC16(AInput, (uint)AIndex + 8, (uint)AIndex + dataLen + 8);
            // On a CRC mismatch AIndex stays at the header, so the same bytes are examined again
            // on the next call.
            if (calc != crc)
            {
                // Bad packet, failed crc
                return result;
            }

            // With dataLen 8, to is AIndex+15, so steps start at AIndex+8 and AIndex+12 and decode
            // both 4-byte words.
            result = XorDecode(AInput, AXorBytes, AIndex + 8, AIndex + (int)dataLen + 7);

            // On success AIndex moves past the header and payload, ready for the next packet in
            // the same buffer.
            AIndex += (int)dataLen + 8;
            return result;
        }

    }
}
