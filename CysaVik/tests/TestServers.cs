/*
 * TestIPCom accepts the service's connection, plays the IPCom side of login and filter, then
 * writes MakePacket frames. TestReceiver accepts any number of connections on background threads
 * and splits incoming bytes into messages at 0x14. It queues each message and acks it. Both listen
 * on a system-chosen loopback port and stop listening on Dispose.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace CysaVik.Tests
{
    /// <summary>
    /// A loopback IPCom server for one test, framing with the project's own MeldenixCodec.
    /// </summary>
    sealed class TestIPCom : IDisposable
    {
        /// <summary>
        /// The same frame key the tests pass to MakePacket and ExtractPacket.
        /// </summary>
        const uint Key = 0x86EA070D;
        readonly TcpListener FListener = new TcpListener(IPAddress.Loopback, 0);
        readonly MeldenixCodec FCodec = new MeldenixCodec();
        public int Port { get { return ((IPEndPoint)FListener.LocalEndpoint).Port; } }
        public string Login, Filter;
        /// <summary>
        /// Sent as the first line of each session; a test may change it before calling Session.
        /// </summary>
        public string Version = "VER:4.29;CONTROL:1.0.0";

        public TestIPCom()
        {
            FListener.Start();
        }

        /// <summary>
        /// Takes the service's next connection: VER line and LOGIN prompt in one write, answers the
        /// login with AAnswer (none when null), reads the filter after LOGIN;OK, then sends
        /// APackets.
        /// </summary>
        public TcpClient Session(string AAnswer, params string[] APackets)
        {
            if (!ServiceHost.WaitFor(() => FListener.Pending()))
                throw new TimeoutException("the service did not connect to IPCom");
            var client = FListener.AcceptTcpClient();
            client.ReceiveTimeout = 10000;
            var stream = client.GetStream();
            // The VER line and the LOGIN frame go out in a single write.
            Write(stream, Encoding.ASCII.GetBytes(Version + "\r\n").Concat(FCodec.MakePacket("LOGIN:", Key)).ToArray());
            if (AAnswer == null)
                return client;
            Login = ReadPacket(stream);
            Write(stream, FCodec.MakePacket(AAnswer, Key));
            // A filter is read only after LOGIN;OK; after any other answer, Filter keeps its
            // earlier value.
            if (AAnswer == "LOGIN;OK")
                Filter = ReadPacket(stream);
            foreach (var packet in APackets)
            {
                // Waits 200 ms before each packet.
                Thread.Sleep(200);
                Write(stream, FCodec.MakePacket(packet, Key));
            }
            return client;
        }

        public static void Write(NetworkStream AStream, byte[] AData)
        {
            AStream.Write(AData, 0, AData.Length);
        }

        string ReadPacket(NetworkStream AStream)
        {
            var buffer = new byte[4096];
            int length = 0;
            while (true)
            {
                // Appends to what earlier reads left, so a frame split across reads is completed;
                // the total is bounded by 4096 bytes.
                int n = AStream.Read(buffer, length, buffer.Length - length);
                if (n == 0)
                    throw new InvalidOperationException("the service closed the connection");
                length += n;
                // Parsing restarts at offset 0 on each pass, so the first frame in the buffer is
                // returned. An incomplete or broken frame gives "", and another read follows.
                int index = 0;
                string packet = FCodec.ExtractPacket(buffer, length, ref index, Key);
                if (packet != "")
                    return packet.TrimEnd(' ');
            }
        }

        public void Dispose()
        {
            FListener.Stop();
        }
    }

    /// <summary>
    /// A loopback monitoring receiver: keeps each message up to its 0x14 terminator and answers
    /// ACK (0x06); it accepts the service's reconnections.
    /// </summary>
    sealed class TestReceiver : IDisposable
    {
        readonly TcpListener FListener = new TcpListener(IPAddress.Loopback, 0);
        public readonly BlockingCollection<string> Messages = new BlockingCollection<string>();
        public int Port { get { return ((IPEndPoint)FListener.LocalEndpoint).Port; } }

        public TestReceiver()
        {
            FListener.Start();
            new Thread(Run) { IsBackground = true }.Start();
        }

        void Run()
        {
            // Stop in Dispose makes AcceptTcpClient throw SocketException, which ends the accept
            // loop.
            try
            {
                while (true)
                {
                    var client = FListener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
            }
        }

        void Serve(TcpClient AClient)
        {
            var stream = AClient.GetStream();
            var buffer = new byte[4096];
            var message = new StringBuilder();
            // Any read error, including the connection closing under it, quietly ends this
            // client's thread.
            try
            {
                int n;
                // Bytes are handled one at a time, so a message split across reads, or several
                // messages in one read, are each cut at 0x14.
                while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    foreach (char c in Encoding.ASCII.GetString(buffer, 0, n))
                    {
                        message.Append(c);
                        if (c == (char)0x14)
                        {
                            Messages.Add(message.ToString());
                            message.Clear();
                            stream.WriteByte(0x06);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public string Next(int ASeconds = 10)
        {
            string message;
            // Returns null when nothing arrives within ASeconds.
            return Messages.TryTake(out message, ASeconds * 1000) ? message : null;
        }

        public void Dispose()
        {
            FListener.Stop();
        }
    }
}
