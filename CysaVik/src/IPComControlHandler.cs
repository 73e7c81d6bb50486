/*
 * Runs a TCP control channel on the loopback address, port 8769, serving one client at a time.
 * Each accepted connection re-arms accepting. The first one is kept as FClient, greeted and read
 * asynchronously, while any connection arriving while a client is held is closed at once. Each
 * received chunk is decoded as ASCII and matched by prefix as a command: settings are returned or
 * applied, and status requests are passed on through events. Replies go out synchronously on the
 * same socket through Write, which SendStatus also uses.
 */
using System;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.Threading;

namespace CysaVik
{
    internal static class IPComControlHandler
    {
        //Klientai/serveriai
        private static TcpListener FServer;

        //Būsena
        private static bool FActive; 

        private static object Sync;

        //Įvykiai
        private static AutoResetEvent FMessageLoopCondition;

        //Thread'ai
        private static Thread FMessageLoopWorker;

        //Buferiai
        private static byte[] FReadBuffer;

        //Dabartinis agregatuojamas DRABEBEX klientas
        private static TcpClient FClient; 



        static IPComControlHandler()
        {
            Sync = new object();

            //Būsena
            FActive = false;

            FServer = new TcpListener(IPAddress.Loopback, 8769);

            //Įvykiai
            FMessageLoopCondition = new AutoResetEvent(false);

            //Thread'ai
            FMessageLoopWorker = new Thread(MessageLoopWorker);
            FMessageLoopWorker.Name = "DRABEBEX_server";

            //Buferiai
            FReadBuffer = new byte[1024 * 1024];
        }

        


        private static void DoLog(string AMessage)
        {
            Logger.DoLog("[DRABEBEX]", AMessage);
        }

        #region Thread'ai

        private static void MessageLoopWorker()
        {
        }
        #endregion

        #region Valdymas

        public static void Start()
        {
            if (FActive)
                return;

            DoLog("Startuojama...");

            FActive = true;

            FServer.Start(1);
            Wait();

            DoLog("OK");
        }

        public static void Stop()
        {
            if (!FActive)
                return;

            DoLog("Stabdoma...");

            // The flag is cleared before the listener stops, so the accept callback that fires on
            // stop returns at its first check.
            FActive = false;
            FServer.Stop();

            // The client is closed too, so that after a restart a new one is served.
            lock (Sync)
            {
                if (FClient != null)
                    FClient.Close();
                FClient = null;
            }

            DoLog("OK");
        }
        #endregion

        #region Serverio klientų priėmimas
        private static void Wait()
        {
            try
            {
                if (!FActive)
                    return;

                FServer.BeginAcceptTcpClient(ClientAccepted, FServer);
            }
            catch (Exception exp)
            {
                DoLog("Klaida paleidžiant DRABEBEX TCP serverį. " + exp.Message);
            }
        }

        private static void ClientAccepted(IAsyncResult ar)
        {
            if (!FActive)
                return;

            //Visada priimt, jei priimt likes nepanaudotas - nutraukt užklausą.
            //1. Ar jau priimtas
            Boolean client_taken = false;

            lock (Sync)
            {
                if (FClient != null)
                {
                    client_taken = true;
                }
            }

            if (!client_taken)
            {
                FClient = FServer.EndAcceptTcpClient(ar);

                // The greeting is sent before the first read starts.
                Write("DRABEBEXOutput=2.0");

                //Srautas veiks, kol jungtis nenutrūks
                Read();
            }
            else
            {
                TcpClient tcp_c = FServer.EndAcceptTcpClient(ar);
                tcp_c.Close();
            }
            
            // Accepting is re-armed after every connection, kept or rejected, so a new client can
            // connect once the current one is gone.
            Wait();
        }
        #endregion

        #region Dvipuse komunikacija

        private static void Read()
        {
            try
            {
                if ((FClient != null) && (FActive))
                    FClient.Client.BeginReceive(FReadBuffer, 0, FReadBuffer.Length, SocketFlags.None, new AsyncCallback(DataReceived), FClient);
            }
            catch (Exception exp)
            {
                // The failed client is closed and cleared so that the next accepted connection is
                // kept.
                DoLog("Klaida pradedant skaityti duomenis. " + exp.Message);

                if (FClient != null)
                {
                    if (FClient.Client != null)
                        FClient.Close();

                    FClient = null;
                }
            }
        }

        /// <summary>
        /// Sends on the caller's thread. With no client or a closed socket, the exception is logged
        /// and the message is dropped.
        /// </summary>
        private static void Write(String AMessage)
        {
            try
            {
                byte[] data = Encoding.ASCII.GetBytes(AMessage);

                FClient.Client.Send(data);
            }
            catch (Exception exp)
            {
                DoLog("Klaida rašant į drabebex. " + exp.Message);
            }
        }

        private static void DataReceived(IAsyncResult ar)
        {
            // A receive of a client that Stop has closed is dropped.
            if (ar.IsCompleted && ar.AsyncState == FClient)
            {
                Int32 nByte = 0;

                try
                {
                    //Kažkur ant galo gali nustoti veikt servisas, kai yra.
                    if (FClient.Client != null)
                        nByte = FClient.Client.EndReceive(ar);
                }
                catch (Exception)
                {
                    //Lokaliai 10004 -> kai DRABEBEX verda uždarant connection
                    nByte = 0;
                }

                //0 = connection closed remotedly
                //Nutraukt connectionių, labai truputį proto, bet negavau t.y. nepriimu daugiau informacijos į socketą

                if (nByte == 0)
                {
                    // No further read is started here; the pending accept lets a new client take
                    // this one's place.
                    FClient.Close();
                    FClient = null;
                    return;
                }

                try
                {
                    //Atkoduojam gautus baitus į eilutę
                    String sData = Encoding.ASCII.GetString(FReadBuffer, 0, nByte);

                    //Komandai apdoroti susirast seką
                    HandleCommand(sData);
                }
                finally
                {
                    //Atgal į skaitymą
                    Read();
                }
            }
        }

        /// <summary>
        /// Raised on the receive callback's thread. OnPause and OnResume bracket the applying of
        /// new settings.
        /// </summary>
        public static event Action
            OnGetStatus,
            OnPause,
            OnResume;

        private static void HandleCommand(String AData)
        {
            if (AData.StartsWith("GET_SETTINGS"))
            {
                Write("GET_SETTINGS=" + Settings.Get());
                return;
            }

            if (AData.StartsWith("GET_STATUS"))
            {
                if (OnGetStatus != null)
                    OnGetStatus();

                return;
            }

            if (AData.StartsWith("SET_SETTINGS"))
            {
                if (OnPause != null)
                    OnPause();

                // The full message, including its SET_SETTINGS prefix, is passed on.
                Settings.Set(AData);
                
                if (OnResume != null)
                    OnResume();

                return;
            }

            DoLog("Gauta nežinoma komanda.");
        }
        #endregion

        public static void SendStatus(string AData)
        {
            Write(AData);
        }
    }
}
