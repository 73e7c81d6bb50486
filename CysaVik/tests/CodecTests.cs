/*
 * Round-trips text through MeldenixCodec. A framed LOGIN: packet must decode padded to eight
 * characters. A frame with one flipped bit and a run of bare CR/LF must both yield nothing, and a
 * password must survive XorEncode then XorDecode.
 */
using Xunit;

namespace CysaVik.Tests
{
    public class CodecTests
    {
        [Fact]
        public void FrameComesBackPaddedAndFailsOnChangedByte()
        {
            var codec = new MeldenixCodec();
            byte[] frame = codec.MakePacket("LOGIN:", 0x86EA070D);
            int index = 0;
            Assert.Equal("LOGIN:  ", codec.ExtractPacket(frame, frame.Length, ref index, 0x86EA070D));
            Assert.Equal(frame.Length, index);

            // The test expects one changed bit to reject the whole frame, with index left where it
            // started.
            frame[9] ^= 0x01;
            index = 0;
            Assert.Equal("", codec.ExtractPacket(frame, frame.Length, ref index, 0x86EA070D));
            Assert.Equal(0, index);

            // CR/LF up to the end of the buffer is skipped without running past it.
            byte[] lines = System.Text.Encoding.ASCII.GetBytes("\r\n\r\n\r\n\r\n\r\n");
            index = 0;
            Assert.Equal("", codec.ExtractPacket(lines, lines.Length, ref index, 0x86EA070D));
            Assert.Equal(lines.Length, index);
        }

        [Fact]
        public void PasswordSurvivesXorEncodeAndDecode()
        {
            var codec = new MeldenixCodec();
            string encoded = codec.XorEncode("slaptas1", 0x4B2E4D63, 0, ',', true);
            // After the commas are removed, the decoded text has two characters ahead of the
            // password, which Substring(2) drops.
            Assert.Equal("slaptas1", codec.XorDecode(encoded).Replace(",", "").Substring(2));
        }
    }
}
