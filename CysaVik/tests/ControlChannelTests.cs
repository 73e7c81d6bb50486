/*
 * Starts the service with output inactive and connects to its control channel to check the
 * greeting. It then sends SET_SETTINGS and reads the values back through GET_SETTINGS and
 * GET_STATUS.
 */
using Xunit;

namespace CysaVik.Tests
{
    public class ControlChannelTests
    {
        [Fact]
        public void SetSettingsThenGetSettingsAndStatus()
        {
            // A port FreePort has just released, so the TCP output is pointed at a port with
            // nothing listening.
            int closedPort = ServiceHost.FreePort();
            Logger.Destination = LogDestination.None;
            Settings.Set("Active=No");
            using (new ServiceHost())
            using (var client = ServiceHost.Connect(out string greeting))
            {
                Assert.Equal("DRABEBEXOutput=2.0", greeting);

                ServiceHost.Send(client, "SET_SETTINGS=Active=Yes,UseTcp=Yes,UseCom=No,sendSignal=No,TcpIp=127.0.0.1,TcpPort=" + closedPort + ",IPCPort=,LineN=3");
                ServiceHost.Send(client, "GET_SETTINGS");
                string settings = ServiceHost.Receive(client);
                Assert.StartsWith("GET_SETTINGS=Active=Yes,", settings);
                Assert.Contains(",TcpPort=" + closedPort + ",", settings);
                Assert.Contains(",LineN=3,", settings);

                string status = "";
                // Status is polled because TcpErr=16 may not show on the first request. The last
                // reply becomes the failure message.
                Assert.True(ServiceHost.WaitFor(() =>
                {
                    ServiceHost.Send(client, "GET_STATUS");
                    status = ServiceHost.Receive(client);
                    return status.Contains("TcpErr=16;");
                }), status);
                Assert.StartsWith("GET_STATUS=", status);
            }
        }
    }
}
