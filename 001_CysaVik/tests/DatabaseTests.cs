using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace CysaVik.Tests
{
    public class DatabaseTests : IDisposable
    {
        readonly Process FServer;
        readonly BlockingCollection<string> FRows = new BlockingCollection<string>();
        readonly int FPort = ServiceHost.FreePort();

        public DatabaseTests()
        {
            Logger.Destination = LogDestination.None;
            FServer = Process.Start(new ProcessStartInfo(ServiceHost.Stub("sqlserver/sqlserver"), FPort + " sa Slaptas1")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            FServer.OutputDataReceived += (s, e) =>
            {
                if (e.Data != null && e.Data.StartsWith("row "))
                    FRows.Add(e.Data.Substring(e.Data.IndexOf(": ") + 2));
            };
            FServer.BeginOutputReadLine();
            ServiceHost.WaitFor(() => !ServiceHost.PortIsFree(FPort));
        }

        public void Dispose()
        {
            DatabaseHandler.Stop();
            DatabaseHandler.ResetError();
            FServer.Kill();
            FServer.Dispose();
        }

        void Start(string AServer, string AUser, string APassword)
        {
            Settings.SqlServer = BitConverter.ToString(Encoding.ASCII.GetBytes(AServer)).Replace("-", "");
            Settings.SqlUser = AUser;
            Settings.SqlPass = APassword == "" ? "" : new MeldenixCodec().XorEncode(APassword, 0x4B2E4D63, 0, ',', true);
            DatabaseHandler.Start();
        }

        string NextRow()
        {
            string row;
            return FRows.TryTake(out row, 15000) ? row : null;
        }

        [Fact]
        public void SignalLevelsAreStoredAsRows()
        {
            Start("127.0.0.1," + FPort, "sa", "Slaptas1");
            DatabaseHandler.HandleSignal("SLV:123:A:B");
            DatabaseHandler.HandleSignal("SLV:124:C:");
            Assert.StartsWith("123 | A | B | ", NextRow());
            Assert.StartsWith("124 | C | NUL | ", NextRow());
            Assert.False(DatabaseHandler.HasError);

            // Packets with fewer than four fields or no object number are dropped.
            DatabaseHandler.HandleSignal("SLV:125:A");
            DatabaseHandler.HandleSignal("SLV::A:B");
            DatabaseHandler.HandleSignal("SLV:126:D:E");
            Assert.StartsWith("126 | D | E | ", NextRow());
        }

        [Theory]
        [InlineData("", "sa", "Slaptas1", 31)]
        [InlineData("127.0.0.1,{0}", "", "Slaptas1", 32)]
        [InlineData("127.0.0.1,{0}", "sa", "", 33)]
        [InlineData("127.0.0.1,{0}", "sa", "Neteisingas", 26)]
        public void ConnectionRulesGiveTheirErrorCodes(string AServer, string AUser, string APassword, int AError)
        {
            Start(string.Format(AServer, FPort), AUser, APassword);
            Assert.True(ServiceHost.WaitFor(() => DatabaseHandler.HasError, 15));
            Assert.Equal(AError, DatabaseHandler.Error);
        }
    }
}
