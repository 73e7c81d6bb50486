/*
 * Set must store values that Load later reads back. After Set, the test overwrites several of them
 * in memory, and Get must show the stored values again after Load.
 */
using Xunit;

namespace CysaVik.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SetSavesToRegistryAndLoadReadsItBack()
        {
            Logger.Destination = LogDestination.None;
            // Set takes the command with its SET_SETTINGS= prefix and trailing CR/LF.
            Settings.Set("SET_SETTINGS=Active=Yes,UseTcp=Yes,TcpIp=127.0.0.1,TcpPort=9100,ComSettings=Port:/dev/ttyS1;BaudRate:9600;StopBits:1;DataBits:8;Parity:None;FlowControl:None;,ComHb=45,IPCUser=oper\r\n");
            Settings.LocalTCPPort = "1";
            Settings.LocalOutputEnabled = false;
            Settings.LocalComHeartBeatInterval = 1;
            Settings.LocalComSettings = "";

            Settings.Load();

            string get = Settings.Get();
            Assert.StartsWith("Active=Yes,", get);
            Assert.Contains(",UseTcp=Yes,", get);
            Assert.Contains(",TcpPort=9100,", get);
            Assert.Contains(",ComHb=45,", get);
            Assert.Contains(",IPCUser=oper,", get);
            // ComN comes from the Port entry of ComSettings and shows N/A once ComSettings is
            // empty.
            Assert.Contains(",ComN=/dev/ttyS1,", get);

            Settings.Set("ComSettings=");
            Assert.Contains(",ComN=N/A,", Settings.Get());
        }
    }
}
