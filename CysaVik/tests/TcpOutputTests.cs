/*
 * Runs LocalTcpOutput against a loopback TcpListener that the test drives by hand, reading what is
 * sent and writing ACK bytes (6) itself. The constructor points the static Settings at the
 * listener and turns off heartbeat, CR/LF and data override. Dispose stops the output and clears
 * the override the second test turns on.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace CysaVik.Tests
{
    public class TcpOutputTests : System.IDisposable
    {
        readonly TcpListener FListener = new TcpListener(IPAddress.Loopback, 0);
        readonly LocalTcpOutput FOutput = new LocalTcpOutput();

        public TcpOutputTests()
        {
            Logger.Destination = LogDestination.None;
            FListener.Start();
            Settings.LocalOutputTCPIp = "127.0.0.1";
            // The listener was created on port 0, so the system picked the port, which is read
            // back here.
            Settings.LocalTCPPort = ((IPEndPoint)FListener.LocalEndpoint).Port.ToString();
            Settings.LocalTCPHeartBeatEnabled = false;
            Settings.SendCrLf = false;
            Settings.UseDataOverride = false;
        }

        public void Dispose()
        {
            FOutput.Stop();
            FListener.Stop();
            Settings.UseDataOverride = false;
        }

        static string Read(NetworkStream AStream)
        {
            var buffer = new byte[256];
            return Encoding.ASCII.GetString(buffer, 0, AStream.Read(buffer, 0, buffer.Length));
        }

        [Fact]
        public void LateAckOfAResentMessageDoesNotRemoveTheNextOne()
        {
            FOutput.Start();
            Assert.True(ServiceHost.WaitFor(() => FListener.Pending()));
            using (var client = FListener.AcceptTcpClient())
            {
                // 15 s outlasts the 10 s wait before a resend.
                client.ReceiveTimeout = 15000;
                var stream = client.GetStream();
                FOutput.Send("A\x14");
                Assert.Equal("A\x14", Read(stream));
                // No ACK within 10 s: A is sent again, and B waits behind it.
                Assert.Equal("A\x14", Read(stream));
                FOutput.Send("B\x14");
                stream.WriteByte(6);
                Assert.Equal("B\x14", Read(stream));
                // The ACK of A's second copy arrives after B went out.
                stream.WriteByte(6);
                Thread.Sleep(500);
                // The first ACK removed A and sent B, and the late ACK must leave B in place. The
                // buffer holds 1 until the third ACK.
                Assert.Equal(1, FOutput.GetBufferSize());
                stream.WriteByte(6);
                Assert.True(ServiceHost.WaitFor(() => FOutput.GetBufferSize() == 0));
            }
        }

        [Fact]
        public void StartsOnceTheMissingReceiverNumberIsSet()
        {
            Settings.UseDataOverride = true;
            Settings.OverrideReceiver = true;
            Settings.OverrideLine = false;
            Settings.OutputReceiverNr = "";
            // With receiver override on and OutputReceiverNr empty, Start gives 13 and no
            // connection appears. Once the number is set, a second Start connects.
            FOutput.Start();
            Assert.Equal(13, FOutput.Error);

            Settings.OutputReceiverNr = "7";
            FOutput.Start();
            Assert.True(ServiceHost.WaitFor(() => FListener.Pending()));
            Assert.False(FOutput.HasError);
        }
    }
}
