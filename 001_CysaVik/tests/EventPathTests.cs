using System;
using System.Text;
using Xunit;

namespace CysaVik.Tests
{
    public class EventPathTests
    {
        public EventPathTests()
        {
            Logger.Destination = LogDestination.None;
        }

        /// <summary>
        /// Starts the service with no output active, then activates it over the control channel,
        /// as the configurator does.
        /// </summary>
        static string Activate(TestIPCom AIPCom, TestReceiver AReceiver)
        {
            string pass = new MeldenixCodec().XorEncode("slaptas", 0x4B2E4D63, 0, ',', true);
            string filter = BitConverter.ToString(Encoding.ASCII.GetBytes("001,002")).Replace("-", "");
            return "SET_SETTINGS=Active=Yes,UseTcp=Yes,UseCom=No,sendSignal=No,OverrideData=No,SendTcpHb=No,SendCrLf=No" +
                ",TcpIp=127.0.0.1,TcpPort=" + AReceiver.Port + ",IPCIp=127.0.0.1,IPCPort=" + AIPCom.Port +
                ",IPCUser=oper,IPCPass=" + pass + ",Filter=" + filter;
        }

        static string Status(System.Net.Sockets.TcpClient AControl)
        {
            ServiceHost.Send(AControl, "GET_STATUS");
            return ServiceHost.Receive(AControl);
        }

        [Fact]
        public void EventReachesReceiverAndIsAcked()
        {
            Settings.Set("Active=No");
            using (var ipcom = new TestIPCom())
            using (var receiver = new TestReceiver())
            using (new ServiceHost())
            using (var control = ServiceHost.Connect(out _))
            {
                ServiceHost.Send(control, Activate(ipcom, receiver));
                using (ipcom.Session("LOGIN;OK", "PNG:1:3:1", "EVT:1:3:1:1130:1:01:5:a:b:c:E"))
                {
                    Assert.StartsWith("LOGIN;USER:oper,PASS:slaptas,VER:", ipcom.Login);
                    Assert.EndsWith(",ID:SVC", ipcom.Login);
                    Assert.Equal("001,002", ipcom.Filter);
                    Assert.Equal("5031 181130E00101005\x14", receiver.Next());
                    Assert.True(ServiceHost.WaitFor(() => Status(control).Contains("TcpBuff=0;")));
                }

                ServiceHost.Send(control, "SET_SETTINGS=OverrideData=Yes,UseReceiverNumber=Yes,ReceiverN=7");
                using (ipcom.Session("LOGIN;OK", "EVT:1:3:1:1130:1:01:5:a:b:c:E"))
                {
                    Assert.Equal("5071 181130E00101005\x14", receiver.Next());
                }
            }
        }

        [Fact]
        public void RefusedLoginSetsError20AndHandsNoEventOn()
        {
            Settings.Set("Active=No");
            using (var ipcom = new TestIPCom())
            using (var receiver = new TestReceiver())
            using (new ServiceHost())
            using (var control = ServiceHost.Connect(out _))
            {
                ServiceHost.Send(control, Activate(ipcom, receiver));
                using (ipcom.Session("LOGIN;FAIL", "EVT:1:3:1:1130:1:01:5:a:b:c:E"))
                {
                    Assert.Null(receiver.Next(2));
                    Assert.Equal(20, IPComHandler.Error);
                    Assert.Contains("IpcErr=20;", Status(control));
                }
            }
        }
    }
}
