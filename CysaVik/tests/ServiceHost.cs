using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CysaVik.Tests
{
    /// <summary>
    /// Runs the service as Program.Run does (its protected OnStart and OnStop), and talks to its
    /// control channel.
    /// </summary>
    sealed class ServiceHost : IDisposable
    {
        readonly ipccoutput FService;

        public ServiceHost()
        {
            Logger.Destination = LogDestination.None;
            FService = new ipccoutput();
            Invoke("OnStart", new object[] { new string[] { } });
        }

        void Invoke(string AName, object[] AArgs)
        {
            typeof(ServiceBase).GetMethod(AName, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(FService, AArgs);
        }

        public void Dispose()
        {
            Invoke("OnStop", null);
        }

        /// <summary>
        /// Connects to 127.0.0.1:8769 and returns the client with the greeting read.
        /// </summary>
        public static TcpClient Connect(out string AGreeting)
        {
            var client = new TcpClient("127.0.0.1", 8769);
            client.ReceiveTimeout = 5000;
            AGreeting = Receive(client);
            return client;
        }

        public static string Receive(TcpClient AClient)
        {
            var buffer = new byte[65536];
            int n = AClient.GetStream().Read(buffer, 0, buffer.Length);
            return Encoding.ASCII.GetString(buffer, 0, n);
        }

        /// <summary>
        /// Sends one command and waits, so that the next one arrives in a read of its own.
        /// </summary>
        public static void Send(TcpClient AClient, string ACommand)
        {
            var data = Encoding.ASCII.GetBytes(ACommand);
            AClient.GetStream().Write(data, 0, data.Length);
            Thread.Sleep(500);
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static bool PortIsFree(int APort)
        {
            try
            {
                new TcpClient("127.0.0.1", APort).Close();
                return false;
            }
            catch (SocketException)
            {
                return true;
            }
        }

        /// <summary>
        /// The path of a stand-in under the repository's stubs folder.
        /// </summary>
        public static string Stub(string APath)
        {
            var dir = new System.IO.DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!System.IO.Directory.Exists(System.IO.Path.Combine(dir.FullName, "stubs")))
                dir = dir.Parent;
            return System.IO.Path.Combine(dir.FullName, "stubs", APath);
        }

        /// <summary>
        /// Polls ACondition for up to ASeconds.
        /// </summary>
        public static bool WaitFor(Func<bool> ACondition, int ASeconds = 10)
        {
            var end = DateTime.Now.AddSeconds(ASeconds);
            while (!ACondition())
            {
                if (DateTime.Now > end)
                    return false;
                Thread.Sleep(100);
            }
            return true;
        }
    }
}
