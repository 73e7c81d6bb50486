using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.Threading;

namespace CysaVik
{
    //-------------------------------------------//
    // Klasė, kuri valdo duomenų perdavimą tarp IPCom serverio ir šio serviso. //
    //-------------------------------------------//
    internal static class IPComHandler
    {
        private static string MinIPcomVersion = "4.29";
        private static bool FActive = false; // Nustato ar ši klasė veikia
        private static String IP; // Serverio IP
        private static UInt16 Port; // Serverio Portas
        private static object Sync = new object();
        private static TcpClient FClient; // TCP klientas, per kurį jungiamės į serverį
        /// <summary>
        /// Outgoing queue; guarded by Sync.
        /// </summary>
        private static Queue<String> FBuffer = new Queue<String>();
        private static byte[] FReadBuffer = new byte[1024 * 1024];
        /// <summary>
        /// Accumulates fragments until a full message or line is present; FFullMessageLen counts
        /// the valid bytes.
        /// </summary>
        private static byte[] FFullMessage = new byte[4096];
        private static int FFullMessageLen = 0;
        private static bool FVersionReceived = false;

        private static MeldenixCodec codec = new MeldenixCodec();
        private static Thread FTcpWorker;
        private static AutoResetEvent FCondition = new AutoResetEvent(false);

        private static bool FHasError = false;
        public static bool HasError
        {
            get { return FHasError; }
            internal set { FHasError = value; }
        }

        private static int FError = 0;
        public static int Error
        {
            get { return FError; }
            internal set { FError = value; }
        }

        /// <summary>
        /// Įvyko įvykis
        /// </summary>
        public static event Action<String> OnEvent;

        /// <summary>
        /// Gautas atsakas į ping
        /// </summary>
        public static event Action<String> OnPing;

        /// <summary>
        /// Gautas signalas
        /// </summary>
        public static event Action<String> OnSignal;


        private static void DoLog(String AMessage)
        {
            Logger.DoLog("[IPC]", AMessage);
        }

        /// <summary>
        /// Metodas, kuriuo įjungiamas šis objektas
        /// </summary>
        public static void Start()
        {
            if (FActive)
                return;

            DoLog("Startuojama...");

            IP = Settings.IPComIP;
            UInt16 port = 0;
            if (!UInt16.TryParse(Settings.IPComPort, out port))
            {
                SetError(true, 21);
                DoLog("Negalima startuoti kadangi neteisingas prievadas. Paskutinės klaidos kodas: " + Error);
                return;
            }
            Port = port;

            FActive = true;

            FTcpWorker = new Thread(new ThreadStart(IpcRun));
            FTcpWorker.Name = "IPC_" + DateTime.Now.ToString();
            FTcpWorker.Start();

            DoLog("OK");
        }

        /// <summary>
        /// Metodas kuriame valdomas šios komponentės duomenų švitimas su serveriu. Nustatoma ar klientas prisijungęs, jei ne - prisijungiama. 
        /// Jei klientas prijungtas, tyrimas ar yra nesiųstų žinučių eilėje ir jei taip - siunčiama.
        /// </summary>
        private static void IpcRun()
        {
            // Each pass tries to connect, sends at most the head of the queue, then waits up to 10
            // seconds or until signalled.
            while (FActive)
            {
                if (Connect())
                {
                    lock (Sync)
                    {
                        try
                        {
                            if (FBuffer.Count > 0)
                            {
                                // The message is peeked, never dequeued, so the same head is
                                // resent on every pass.
                                String msg = FBuffer.Peek();
                                Send(msg);
                            }
                        }
                        catch (Exception ex)
                        {
                            DoLog("Klaida siunčiant. " + ex.Message);
                            if (ex.InnerException != null)
                                DoLog(ex.InnerException.Message);
                            SetError(true, 22);
                        }
                    }
                }

                FCondition.WaitOne(10000);
                FCondition.Reset();
            }
        }

        private static bool Connect()
        {
            lock (Sync)
            {
                // Returning true when inactive lets the worker loop exit without an error being
                // set.
                if (!FActive)
                    return true;

                if (FClient != null)
                    return true;

                FClient = new TcpClient();
                IAsyncResult ar = FClient.BeginConnect(IP, Port, null, null);
                WaitHandle wh = ar.AsyncWaitHandle;
                bool success = wh.WaitOne(TimeSpan.FromSeconds(10));
                try
                {
                    // The timeout is checked before EndConnect, which would otherwise block until
                    // the system gives up; closing the client ends the pending connect.
                    if (!success) // timeout
                    {
                        DoLog("Klaida jungiantis.");
                        SetError(true, 23);
                        FClient.Close();
                        FClient = null;
                        return false;
                    }
                    else
                    {
                        FClient.EndConnect(ar);
                        SetError(false, 0);
                        // A new connection starts with an empty buffer and its own VER line.
                        FFullMessageLen = 0;
                        FVersionReceived = false;
                        // Receiving starts as soon as the connection is up, since the server
                        // speaks first with VER and LOGIN prompts.
                        Read();
                        return true;
                    }
                }
                catch
                {
                    DoLog("Klaida jungiantis.");
                    SetError(true, 23);
                    FClient.Close();
                    FClient = null;
                    return false;
                }
            }
        }

        private static void Read()
        {
            if (!FActive)
                return;

            if (FClient == null || FClient.Client == null)
                return;

            try
            {
                FClient.Client.BeginReceive(FReadBuffer, 0, FReadBuffer.Length, SocketFlags.None, new AsyncCallback(DataReceived), FClient);
            }
            catch (Exception ex)
            {
                DoLog("Klaida pradedant skaityti duomenis iš serverio. " + ex.Message);
                if (FClient != null)
                    FClient.Close();
                FClient = null;
                SetError(true, 24);
            }
        }

        /// <summary>
        /// Metodas, kuriame nuskaitomi iš tcp kliento atsiustos žinutės. Žinutės gali sueiti po keletą, todėl jos 
        /// atsimenamos ir servisas laukia pilnos žinutės pabaigos.
        /// </summary>
        /// <param name="ar"></param>
        private static void DataReceived(IAsyncResult ar)
        {
            if (ar.IsCompleted)
            {
                int len = 0;
                try
                {
                    if (FClient != null && FClient.Client != null)
                        len = FClient.Client.EndReceive(ar);
                }
                catch (Exception)
                {
                    len = 0;
                }

                // After Stop the callback exits without re-arming a receive, also when a restart has
                // already opened a new client and this receive belongs to the closed one.
                if (!FActive || ar.AsyncState != FClient)
                    return;

                // A zero-length receive, or an exception from EndReceive, counts as disconnection;
                // clearing FClient makes the next Connect open a new one.
                if (len == 0)
                {
                    DoLog("Serveris atsijungė.");
                    lock (Sync)
                    {
                        if (FClient != null)
                            FClient.Close();
                        FClient = null;
                    }
                    SetError(true, 25);
                    return;
                }

                try
                {
                    // jei gauti duomenys netelpa į kaupimo buferį - sukauptą fragmentą išmetam
                    if (len > FFullMessage.Length - FFullMessageLen)
                    {
                        FFullMessageLen = 0;
                        if (len > FFullMessage.Length)
                            return;
                    }

                    Buffer.BlockCopy(FReadBuffer, 0, FFullMessage, FFullMessageLen, len);
                    FFullMessageLen += len;

                    // tikrinam ar žinutė prasideda nuo antraštės
                    bool hasHeader = false;

                    // patikrinam ar gavom nors 2 baitus. Jei ne - laukiam daugiau duomenų
                    if (FFullMessageLen < 2)
                        return;

                    // The header path is taken only when byte 0 is 0x45 and byte 1 is 0x01; anything
                    // else, such as a text line starting with 'E', is read as a line.
                    if (FFullMessage[0] != 0x45 || FFullMessage[1] != 0x01)
                    {
                        // apzvelgiames visus gautus baitus ir ieškome LF (10-o). Jei jo neradome - nutraukiam žingsnį, nes iš to nieko nebus.
                        int lfPos = 0;

                        // Headerless text longer than 4000 bytes with nothing usable is discarded
                        // so the 4096-byte buffer cannot fill up.
                        if (FFullMessageLen > 4000)
                        {
                            // jei gavom kažko shito nebesilaukiam daugiau, nes tai yra kažkokia šiukšlė
                            FFullMessageLen = 0;
                            return;
                        }
                        else if (!HasByte(FFullMessage, 10, out lfPos) || lfPos >= FFullMessageLen)
                        {
                            // jei LF negavom - nutraukiam skaitymą
                            FFullMessageLen = 0; // VISKĄ ištrinam, nes buferis tėra fragmentas, iš kurio nieko gero negausim
                            return;
                        }
                    }
                    else
                        hasHeader = true;

                    byte[] fullMessage = new byte[0];
                    if (hasHeader)
                    {
                        // jei turime antraštę, paskaičiuojam žinutės ilgį iš antraštės baitų
                        UInt32 messageLen = (UInt32)(FFullMessage[5] << 8) + FFullMessage[4] + (UInt32)(FFullMessage[2] << 16) + (UInt32)(FFullMessage[3] << 24);

                        // skaičiuojame ar tikrai gavom tiek duomenų, kiek tikimes. 8 - tai yra antraštės dydis (MeldenixCodec.MakePacket).
                        if ((messageLen + 8) > FFullMessageLen)
                        {
                            // jei nėra tiek daug gautų duomenų, tada tiesiog nutraukiam skaitymą dėl to, kad reikia daugiau informacijos
                            return;
                        }
                    }
                    else
                    {
                        int lastLfPos = 0;
                        // HasByte scans the whole 4096-byte array, so an LF left from an earlier
                        // message can be found; the bound check against FFullMessageLen rejects
                        // positions past the valid data.
                        if (!HasByte(FFullMessage, 10, out lastLfPos) || lastLfPos >= FFullMessageLen)
                        {
                            // jei visai nėra LF simbolio
                            FFullMessage.CopyTo(fullMessage, 0);
                        }
                        else
                        {
                            // A) copinam tik iki LF simbolio imtinai.
                            fullMessage = new byte[lastLfPos + 1];
                            Buffer.BlockCopy(FFullMessage, 0, fullMessage, 0, lastLfPos + 1);

                            // B) Pataisom FFullMessage ir apkarpom iki skaitymo pabaigos, jei mums pakanka tik vienos eilutės. Taip palikdami nuošali visas gautas eilutes, kurių neskaitėm ir palen-
                            //    gvindami looką FFullMessage masyve kitai žinutei
                            if (FFullMessageLen - lastLfPos - 1 == 0) // jei gavom labai aiškų tik vieną eilutę
                                FFullMessageLen = 0; // tada viską ištriąm
                            else
                            {
                                // jei pavyko suori kelas - pasiliekam tik likusias
                                Buffer.BlockCopy(FFullMessage, lastLfPos + 1, FFullMessage, 0, FFullMessageLen - lastLfPos - 1);
                                FFullMessageLen = FFullMessageLen - lastLfPos - 1;
                            }
                        }

                        // The VER check runs once per connection and must precede login handling; it
                        // reads the line that was cut from FFullMessage above.
                        if (!FVersionReceived && fullMessage.Length > 4 && fullMessage[0] == 0x56 && fullMessage[1] == 0x45 && fullMessage[2] == 0x52 && fullMessage[3] == 0x3A)
                        {
                            // tiriame ar gavom VER žinutę. Ji būtų pirmoji mūsų buferyje ir ją reikia gauti prieš bandant bandyti Login.
                            String data = ASCIIEncoding.ASCII.GetString(fullMessage, 0, fullMessage.Length);
                            HandleIPComVersion(data);
                            FVersionReceived = true;
                        }
                    }
                    // Once any error is set, all received data is dropped until the error is
                    // cleared.
                    if (FHasError)
                    {
                        FFullMessageLen = 0;
                        return;
                    }

                    int readFrom = 0;
                    String packet = "";
                    // Packets are extracted from the same buffer while the codec advances
                    // readFrom; after the loop what follows the last whole packet or the line cut
                    // above is kept for the next receive, and headered data that gave no packet
                    // is discarded.
                    do
                    {
                        packet = codec.ExtractPacket(FFullMessage, FFullMessageLen, ref readFrom, 0x86EA070D);
                        if (String.IsNullOrEmpty(packet))
                            break;
                        // The framing pads the text with spaces to whole 4-byte words.
                        packet = packet.TrimEnd(' ');

                        if (packet.StartsWith("LOGIN:"))
                            DoLogin();
                        else if (packet.StartsWith("LOGIN;"))
                        {
                            if (packet.Substring("LOGIN;".Length).StartsWith("FAIL"))
                            {
                                DoLog("Prisijungti prie IPCom nepavyko.");
                                SetError(true, 20);
                            }
                            else
                            {
                                // Only a previous login failure (code 20) is cleared here, so
                                // other error codes survive a successful login.
                                if (FError == 20)
                                    SetError(false, 0);
                                DoLog("Login OK.");
                                // The filter is sent only after the server confirms login.
                                SendFilter();
                            }
                        }
                        else if (packet.StartsWith("EVT:"))
                        {
                            if (OnEvent != null)
                                OnEvent(packet);
                        }
                        else if (packet.StartsWith("PNG:"))
                        {
                            if (OnPing != null)
                                OnPing(packet);
                        }
                        else if (packet.StartsWith("SLV:"))
                        {
                            if (OnSignal != null)
                                OnSignal(packet);
                        }


                    } while (readFrom != 0 || !String.IsNullOrEmpty(packet));

                    if (readFrom > 0 || !hasHeader)
                    {
                        FFullMessageLen -= readFrom;
                        Buffer.BlockCopy(FFullMessage, readFrom, FFullMessage, 0, FFullMessageLen);
                    }
                    else
                        FFullMessageLen = 0;
                }
                finally
                {
                    // Receiving is re-armed in every case, including early returns above, so the
                    // connection keeps being read until it closes or the service stops.
                    Read();
                }

            }
        }

        private static void SetError(bool AValue, int ACode)
        {
            lock (Sync)
            {
                FError = ACode;
                FHasError = AValue;
            }
        }

        private static bool HasByte(byte[] AHaystack, byte ANeedle)
        {
            for (int i = 0; i < AHaystack.Length; i++)
            {
                if (AHaystack[i] == ANeedle)
                    return true;
            }

            return false;
        }

        private static bool HasByte(byte[] AHaystack, byte ANeedle, out int APosition)
        {
            APosition = 0;
            for (int i = 0; i < AHaystack.Length; i++)
            {
                if (AHaystack[i] == ANeedle)
                {
                    APosition = i;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Sustabdomas ipc veikimas.
        /// </summary>
        public static void Stop()
        {
            if (!FActive)
                return;

            DoLog("Stabdoma...");

            // FActive is cleared before closing the client so the receive callback exits instead
            // of logging a disconnect.
            FActive = false;

            if (FClient != null)
            {
                if (FClient.Client != null)
                    FClient.Close();

                FClient = null;
            }
            // Wakes the worker from its 10-second wait, connected or not, so Join returns promptly.
            FCondition.Set();

            if (FTcpWorker != null && FTcpWorker.IsAlive)
                FTcpWorker.Join();
            FTcpWorker = null;

            DoLog("OK");
        }

        /// <summary>
        /// Išpublikuojam žinutę
        /// </summary>
        /// <param name="AMessage"></param>
        private static void Send(String AMessage)
        {
            if (FActive)
            {
                lock (Sync)
                {
                    if (FClient != null && FClient.Connected)
                    {
                        // bandom parasyt i ipcoma
                        try
                        {
                            FClient.Client.Send(codec.MakePacket(AMessage, 0x86EA070D));
                        }
                        catch (Exception ex)
                        {
                            DoLog("Klaida bandant rašyti į ipc. " + ex.Message);
                        }
                    }
                    else
                    {
                        if (FClient != null)
                            FClient.Close();
                        FClient = null;
                    }
                }
            }
        }

        private static void HandleIPComVersion(string AVersion)
        {
            if (!IsIPComVersionGood(AVersion))
            {
                SetError(true, 19);
                DoLog("IPCom versija nepalaikoma arba serviso versijos nepalaiko IPCom.");
            }
            else
            {
                if (FError == 19)
                    SetError(false, 0);
            }

        }

        // target versija > minVersion
        private static bool IsIPComVersionGood(String AVersion)
        {

            //VER:3.15;CONTROL:2.13.0.1?

            // PATIKRINIMAS DĖL VER3.15
            // pagaunam versiją
            String[] vers = AVersion.Split(';');
            if (vers.Length < 2)
                return false;

            if (!vers[0].StartsWith("VER:"))
                return false;

            // Compared part by part as numbers, so "10.0" is above "4.29"; text that is no version
            // is not supported.
            Version ipcomVrs;
            if (!Version.TryParse(vers[0].Substring(4), out ipcomVrs) || ipcomVrs < new Version(MinIPcomVersion)) // pavyzdys 3.4 == 3.4; 2.9 < 3.0
                return false;


            // PATIKRINIMAS DĖL CONTROL 4.15.0.0
            // pagaunam versiją
            string myVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            String[] myVrsParts = myVersion.Split('.');

            // The server's CONTROL version must be at or below this assembly's version on the
            // first three parts, checked in order from major.
            string targetVersion = vers[1].Substring("CONTROL:".Length).TrimEnd();
            String[] targetVrsParts = targetVersion.Split('.');

            // palyginam versijas, tam padarom nuosekliai su kiekvieno apskaičiavimo daliniu rezultatu.
            if (targetVrsParts.Length < 3)
                return false;

            if (Convert.ToInt32(myVrsParts[0]) < Convert.ToInt32(targetVrsParts[0]))
                return false;
            else if (Convert.ToInt32(myVrsParts[0]) > Convert.ToInt32(targetVrsParts[0]))
                return true;

            if (Convert.ToInt32(myVrsParts[1]) < Convert.ToInt32(targetVrsParts[1]))
                return false;
            else if (Convert.ToInt32(myVrsParts[1]) > Convert.ToInt32(targetVrsParts[1]))
                return true;

            if (Convert.ToInt32(myVrsParts[2]) < Convert.ToInt32(targetVrsParts[2]))
                return false;
            return true;
        }

        private static void DoLogin()
        {
            DoLog("Jungiamasi prie IPCom vartotojo vardu " + Settings.IPComUser);
            String pass = codec.XorDecode(Settings.IPComPassword).Replace(",", "");
            // The decoded password has commas removed and its first two characters dropped before
            // sending.
            Send("LOGIN;USER:" + Settings.IPComUser + ",PASS:" + pass.Substring(2) + ",VER:" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString() + ",ID:SVC");
        }

        private static void SendFilter()
        {
            String crcFilter = CRC16.ToString(Settings.InputFilter);
            if (Settings.SendSignal)
                crcFilter += ",SS:YES";
            Send(crcFilter);
        }

        public static void ResetError()
        {
            SetError(false, 0);
        }
    }
}
