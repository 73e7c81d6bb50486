/*
 * Follows events from a test IPCom server to a test receiver. The service logs in to TestIPCom and
 * sends its filter, then passes each framed packet on to TestReceiver as a message. The
 * constructor's SET_SETTINGS makes the service connect, and each test takes that connection with
 * Session. Dispose closes the control client before stopping the service and both test servers.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace CysaVik.Tests
{
    /// <summary>
    /// Each test starts the service with no output active, then activates it over the control
    /// channel, as the configurator does, with a test IPCom server and a test receiver.
    /// </summary>
    public class EventPathTests : IDisposable
    {
        const string Event = "EVT:1:3:1:1130:1:01:5:a:b:c:E";
        readonly TestIPCom FIPCom;
        readonly TestReceiver FReceiver;
        readonly ServiceHost FService;
        readonly TcpClient FControl;

        public EventPathTests()
        {
            Logger.Destination = LogDestination.None;
            Settings.Set("Active=No");
            FIPCom = new TestIPCom();
            FReceiver = new TestReceiver();
            FService = new ServiceHost();
            FControl = ServiceHost.Connect(out _);

            // The password is sent XorEncoded and the filter as hex of its ASCII text.
            // FIPCom.Login shows the password reaching IPCom in plain text.
            string pass = new MeldenixCodec().XorEncode("slaptas", 0x4B2E4D63, 0, ',', true);
            string filter = BitConverter.ToString(Encoding.ASCII.GetBytes("001,002")).Replace("-", "");
            ServiceHost.Send(FControl, "SET_SETTINGS=Active=Yes,UseTcp=Yes,UseCom=No,sendSignal=No,OverrideData=No,SendTcpHb=No,SendCrLf=No" +
                ",TcpIp=127.0.0.1,TcpPort=" + FReceiver.Port + ",IPCIp=127.0.0.1,IPCPort=" + FIPCom.Port +
                ",IPCUser=oper,IPCPass=" + pass + ",Filter=" + filter);
        }

        public void Dispose()
        {
            FControl.Close();
            FService.Dispose();
            FReceiver.Dispose();
            FIPCom.Dispose();
        }

        string Status()
        {
            ServiceHost.Send(FControl, "GET_STATUS");
            return ServiceHost.Receive(FControl);
        }

        [Fact]
        public void EventReachesReceiverAndIsAcked()
        {
            // The short PNG: packet is dropped, so the event is the first message.
            using (FIPCom.Session("LOGIN;OK", "PNG:1:3:1", Event))
            {
                Assert.StartsWith("LOGIN;USER:oper,PASS:slaptas,VER:", FIPCom.Login);
                Assert.EndsWith(",ID:SVC", FIPCom.Login);
                Assert.Equal("001,002", FIPCom.Filter);
                Assert.Equal("5031 181130E00101005\x14", FReceiver.Next());
                // Waits until status reports an empty output buffer, after the receiver's ACK.
                Assert.True(ServiceHost.WaitFor(() => Status().Contains("TcpBuff=0;")));
            }

            // With ReceiverN=7, the expected message differs from the first one only in its second
            // digit, 3 becoming 7.
            ServiceHost.Send(FControl, "SET_SETTINGS=OverrideData=Yes,UseReceiverNumber=Yes,ReceiverN=7");
            using (FIPCom.Session("LOGIN;OK", Event))
            {
                Assert.Equal("5071 181130E00101005\x14", FReceiver.Next());
            }
        }

        [Fact]
        public void PacketsSplitOrJoinedAcrossReadsAllArrive()
        {
            var codec = new MeldenixCodec();
            // Framed with the same codec and key TestIPCom uses.
            byte[] first = codec.MakePacket(Event, 0x86EA070D);
            byte[] second = codec.MakePacket("EVT:2:12:4:1401:3:07:12:x:y:z:R", 0x86EA070D);
            using (var client = FIPCom.Session("LOGIN;OK"))
            {
                var stream = client.GetStream();
                // The head of a packet, its tail with the head of the next, that one's tail, then a
                // text line that starts with 'E' and a packet behind it.
                TestIPCom.Write(stream, first.Take(10).ToArray());
                // The pauses keep each write in a separate read on the service side, so packets
                // really arrive split and joined.
                Thread.Sleep(300);
                TestIPCom.Write(stream, first.Skip(10).Concat(second.Take(10)).ToArray());
                Thread.Sleep(300);
                TestIPCom.Write(stream, second.Skip(10).ToArray());
                Thread.Sleep(300);
                // This PNG packet has twelve fields and is expected as the third message, unlike
                // the four-field PNG dropped in the first test.
                TestIPCom.Write(stream, Encoding.ASCII.GetBytes("END\r\n").Concat(codec.MakePacket("PNG:3:5:2:0602:0:00:0:p:q:r:E", 0x86EA070D)).ToArray());
                Assert.Equal("5031 181130E00101005\x14", FReceiver.Next());
                Assert.Equal("5124 181401R00307012\x14", FReceiver.Next());
                Assert.Equal("5052 180602E00000000\x14", FReceiver.Next());
            }
        }

        [Fact]
        public void VersionLineIsCheckedAsNumbers()
        {
            // The VER line comes in the same read as the LOGIN prompt.
            FIPCom.Version = "VER:4.00;CONTROL:1.0.0";
            // A null answer sends only the VER line and LOGIN prompt. VER 4.00 must give error 19
            // and VER 10.0 must pass, although as text "10.0" sorts before "4.00".
            using (FIPCom.Session(null))
                Assert.True(ServiceHost.WaitFor(() => IPComHandler.Error == 19));

            ServiceHost.Send(FControl, "SET_SETTINGS=Active=Yes");
            FIPCom.Version = "VER:10.0;CONTROL:1.0.0";
            using (FIPCom.Session("LOGIN;OK", Event))
            {
                Assert.Equal("5031 181130E00101005\x14", FReceiver.Next());
                Assert.False(IPComHandler.HasError);
            }
        }

        [Fact]
        public void RefusedLoginSetsError20AndHandsNoEventOn()
        {
            using (FIPCom.Session("LOGIN;FAIL", Event))
            {
                // Next(2) returns null when no message arrives within 2 s.
                Assert.Null(FReceiver.Next(2));
                Assert.Equal(20, IPComHandler.Error);
                Assert.Contains("IpcErr=20;", Status());
            }
        }
    }
}
