/*
 * Drives LocalComOutput against a linked pair of device files that a helper process creates, and
 * checks the error codes its settings rules give. The constructor turns off logging, data override
 * and COM heartbeat. These are static Settings shared by every test, so each test starts from the
 * same state.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace CysaVik.Tests
{
    public class ComOutputTests
    {
        const string Message = "5031 181130E00101005\x14";

        public ComOutputTests()
        {
            Logger.Destination = LogDestination.None;
            Settings.UseDataOverride = false;
            Settings.LocalComHeartBeatEnabled = false;
        }

        [Fact]
        public void MessageComesOutOnTheOtherEndOfThePty()
        {
            // A fresh directory for each run, so the existence checks below can only see files
            // made by this run's helper.
            string dir = Path.Combine(Path.GetTempPath(), "cysavik-pty-" + Guid.NewGuid().ToString("N"));
            using (var pair = Process.Start(new ProcessStartInfo(ServiceHost.Stub("serial/serial"), "pair " + dir) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                try
                {
                    Assert.True(ServiceHost.WaitFor(() => File.Exists(dir + "/com") && File.Exists(dir + "/receiver")));
                    Settings.LocalComSettings = "Port:" + dir + "/com;BaudRate:9600;StopBits:1;DataBits:8;Parity:None;FlowControl:None;";
                    var com = new LocalComOutput();
                    using (var receiver = new FileStream(dir + "/receiver", FileMode.Open, FileAccess.Read))
                    {
                        com.Start();
                        com.Send(Message);
                        var buffer = new byte[Message.Length];
                        // One read may return fewer bytes than asked, so the loop keeps filling
                        // the rest of the buffer. Running it as a task lets Wait give up after 10
                        // s instead of blocking the test.
                        var read = Task.Run(() =>
                        {
                            int length = 0;
                            while (length < buffer.Length)
                                length += receiver.Read(buffer, length, buffer.Length - length);
                        });
                        Assert.True(read.Wait(10000));
                        Assert.Equal(Message, Encoding.ASCII.GetString(buffer));
                        Assert.False(com.HasError);
                        com.Stop();
                    }
                }
                finally
                {
                    // Done in finally, so the helper process is ended even when an assertion
                    // fails.
                    pair.Kill();
                }
            }
        }

        [Fact]
        public void SettingsRulesGiveTheirErrorCodes()
        {
            var com = new LocalComOutput();
            // Assigning Settings sets Error at once. The test expects 1 for empty text, 2 without
            // a FlowControl entry, and 4 for a misspelt or empty BaudRate.
            com.Settings = "";
            Assert.Equal(1, com.Error);
            com.Settings = "Port:COM1;BaudRate:9600;StopBits:1;DataBits:8;Parity:None;";
            Assert.Equal(2, com.Error);
            com.Settings = "Port:COM1;Baud:9600;StopBits:1;DataBits:8;Parity:None;FlowControl:None;";
            Assert.Equal(4, com.Error);
            com.Settings = "Port:COM1;BaudRate:;StopBits:1;DataBits:8;Parity:None;FlowControl:None;";
            Assert.Equal(4, com.Error);

            // Start reads the static Settings.LocalComSettings, not the property assigned above; a
            // non-numeric baud rate gives 9.
            Settings.LocalComSettings = "Port:COM1;BaudRate:fast;StopBits:1;DataBits:8;Parity:None;FlowControl:None;";
            com.Start();
            Assert.Equal(9, com.Error);

            Settings.LocalComSettings = "Port:COM1;BaudRate:9600;StopBits:1;DataBits:8;Parity:None;FlowControl:None;";
            // With receiver override on and no receiver number, Start reports 13. UseDataOverride
            // is switched back off afterwards because later tests share it.
            Settings.UseDataOverride = true;
            Settings.OverrideReceiver = true;
            Settings.OutputReceiverNr = "";
            com.Start();
            Assert.True(com.HasError);
            Assert.Equal(13, com.Error);
            Settings.UseDataOverride = false;
        }
    }
}
