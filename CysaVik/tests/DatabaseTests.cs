/*
 * Runs DatabaseHandler against a helper SQL server process that prints each stored row. Those rows
 * are queued in FRows and taken with a 15 s timeout. Start writes the settings in the form the
 * handler reads: the server as hex of its ASCII text and the password XorEncoded. Dispose stops
 * the handler and resets its error, because both are static and carry over to the next test.
 */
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
            FServer = StartServer(FPort, "");
        }

        Process StartServer(int APort, string AOptions)
        {
            // AOptions is appended straight after the password, so it must begin with a space.
            var server = Process.Start(new ProcessStartInfo(ServiceHost.Stub("sqlserver/sqlserver"), APort + " sa Slaptas1" + AOptions)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            server.OutputDataReceived += (s, e) =>
            {
                // Only lines beginning "row " are kept, and only the text after the first ": ".
                if (e.Data != null && e.Data.StartsWith("row "))
                    FRows.Add(e.Data.Substring(e.Data.IndexOf(": ") + 2));
            };
            server.BeginOutputReadLine();
            // Returns once the port accepts a connection, or after 10 s.
            ServiceHost.WaitFor(() => !ServiceHost.PortIsFree(APort));
            return server;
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
            // Hex of the ASCII text: "AB" becomes "4142".
            Settings.SqlServer = BitConverter.ToString(Encoding.ASCII.GetBytes(AServer)).Replace("-", "");
            Settings.SqlUser = AUser;
            // An empty password stays empty instead of being encoded, which the case expecting
            // error 33 relies on.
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
            // An empty fourth field appears as NUL in the printed row.
            Assert.StartsWith("124 | C | NUL | ", NextRow());
            Assert.False(DatabaseHandler.HasError);

            // Packets with fewer than four fields, no object number or no level are dropped.
            DatabaseHandler.HandleSignal("SLV:125:A");
            DatabaseHandler.HandleSignal("SLV::A:B");
            DatabaseHandler.HandleSignal("SLV:127::B");
            // Rows come out in order, so receiving 126 first shows that the three packets before
            // it produced no row.
            DatabaseHandler.HandleSignal("SLV:126:D:E");
            Assert.StartsWith("126 | D | E | ", NextRow());
        }

        [Fact]
        public void SetupThatFailedIsDoneAgainOnTheNextPass()
        {
            int port = ServiceHost.FreePort();
            // A second server started with --deny-create 1; the row must still arrive.
            using (var server = StartServer(port, " --deny-create 1"))
            {
                try
                {
                    Start("127.0.0.1," + port, "sa", "Slaptas1");
                    DatabaseHandler.HandleSignal("SLV:123:A:B");
                    Assert.StartsWith("123 | A | B | ", NextRow());
                }
                finally
                {
                    server.Kill();
                }
            }
        }

        /// <summary>
        /// Each case breaks one input: empty server gives 31, empty user 32, empty password 33, and
        /// a wrong password 26. {0} is filled with this fixture's port.
        /// </summary>
        [Theory]
        [InlineData("", "sa", "Slaptas1", 31)]
        [InlineData("127.0.0.1,{0}", "", "Slaptas1", 32)]
        [InlineData("127.0.0.1,{0}", "sa", "", 33)]
        [InlineData("127.0.0.1,{0}", "sa", "Neteisingas", 26)]
        public void ConnectionRulesGiveTheirErrorCodes(string AServer, string AUser, string APassword, int AError)
        {
            Start(string.Format(AServer, FPort), AUser, APassword);
            // Waits up to 15 s for an error before comparing its code.
            Assert.True(ServiceHost.WaitFor(() => DatabaseHandler.HasError, 15));
            Assert.Equal(AError, DatabaseHandler.Error);
        }
    }
}
