/*
 * Sends queued text messages over a serial port one at a time, and removes each one only after the
 * device answers with an ACK byte (0x06). Start parses the port settings and the heartbeat
 * overrides, then starts a worker thread. ComRun opens the port, writes the head of the queue and
 * sleeps up to 10 seconds, rewriting the same head on each wakeup until FPort_DataReceived sees
 * its ACK and wakes it early. The queue, the wait flag and the ACK counters are shared under Sync
 * by callers, the worker and the port's event thread.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO.Ports;
using System.Threading;

namespace CysaVik
{
    /// <summary>
    /// An instance holds one port and one worker thread; Start on an active instance and Stop on an
    /// inactive one return at once.
    /// </summary>
    internal class LocalComOutput
    {

        #region VARIABLES

        /// <summary>
        /// Guards FBuffer, FWaitingForResponse, FSends, FAcksToSkip, the error pair and the
        /// heartbeat text across the caller, the worker and the serial event thread.
        /// </summary>
        private object Sync = new object();
        private bool FHasError = false;
        private int FError = 0;
        private bool FActive = false;
        private Queue<String> FBuffer;
        private SerialPort FPort;

        /// <summary>
        /// True from the moment the head is written until its ACK arrives, a write fails or the
        /// buffer is cleared; while it is true, Send does not wake the worker, so the head is not
        /// rewritten early.
        /// </summary>
        private bool FWaitingForResponse = false;
        private int FSends = 0; // writes of the head message since it became the head
        private int FAcksToSkip = 0; // ACKs still owed to resends of messages already removed
        /// <summary>
        /// MinValue makes the first heartbeat check pass at once; message writes also update it, so
        /// a heartbeat follows only after the interval passes with nothing written.
        /// </summary>
        private DateTime FLastMessageSent = DateTime.MinValue;

        private Thread FComWorker;
        /// <summary>
        /// Wakes ComRun out of its 10-second wait; it is set by Send, by an accepted ACK and by
        /// Stop.
        /// </summary>
        private AutoResetEvent FCondition = new AutoResetEvent(false);
        #endregion VARIABLES

        #region COMPORT RELATED DATA

        private void DoLog(String AMessage)
        {
            Logger.DoLog("[COM]", AMessage);
        }

        /// <summary>
        /// COM PORTAS
        /// </summary>
        private String Port
        {
            get;
            set;
        }

        /// <summary>
        /// COM GREITIS
        /// </summary>
        private String Baud
        {
            get;
            set;
        }

        /// <summary>
        /// COM STOP BITS
        /// </summary>
        private String StopBits
        {
            get;
            set;
        }

        /// <summary>
        /// COM DATA BITS
        /// </summary>
        private String DataBits
        {
            get;
            set;
        }

        /// <summary>
        /// COM LYGINUMO REŽIMAS
        /// </summary>
        private String Parity
        {
            get;
            set;
        }

        /// <summary>
        /// COM SRAUTO VALDYMO REŽIMAS
        /// </summary>
        private String FlowControl
        {
            get;
            set;
        }

        /// <summary>
        /// Assigning parses and checks the text at once through SetSettings, which overwrites
        /// Error.
        /// </summary>
        public String Settings
        {
            get
            {
                return GetSettings();
            }
            set
            {
                SetSettings(value);
            }
        }

        public bool HasError
        {
            get {
                lock (Sync)
                {
                    return FHasError;
                }
            }
            // Writes without taking Sync; SetError sets both flag and code inside one lock, so
            // readers see a matching pair.
            internal set { FHasError = value; }
        }

        public int Error
        {
            get {
                lock (Sync)
                {
                    return FError;
                }
            }
            internal set { FError = value; }
        }

        public bool SendHeartbeat
        {
            get;
            set;
        }

        public int HeartBeatInterval
        {
            get;
            set;
        }

        private String FHeartBeat = "";

        public String HeartBeat
        {
            get
            {
                lock (Sync)
                {
                    return FHeartBeat;
                }
            }
            set
            {
                lock (Sync)
                {
                    FHeartBeat = value;
                }
            }
        }

        #endregion

        public LocalComOutput()
        {
            SendHeartbeat = false;
            HeartBeatInterval = 30; // kas 30 sekundziu bus iplaukiantis heartbeatas, jei reikes
            char syncSymbol = '\x14';
            // Default heartbeat text ending with character 0x14; Start may overwrite the
            // characters at positions 1 to 2 and at position 3.
            FHeartBeat = "1000           @    " + syncSymbol;

            FBuffer = new Queue<string>();
        }

        private void SetError(bool AError, int ACode)
        {
            lock (Sync)
            {
                HasError = AError;
                Error = ACode;
            }
        }

        private String GetSettings()
        {
            // Port:COM1;BaudRate:4800;StopBits:1;DataBits:8;Parity:None;FlowControl:None;

            String res = "";

            return res;
        }

        /// <summary>
        /// Clears the error first, then checks the fields in a fixed order and stops at the first
        /// problem, so properties before that field keep their new values and later ones keep their
        /// old ones. Each field has one code, 3 to 8, used both for a missing prefix and for an
        /// empty value.
        /// </summary>
        private void SetSettings(String AValue)
        {
            SetError(false, 0);

            if (String.IsNullOrEmpty(AValue))
            {
                SetError(true, 1);
                return;
            }

            String[] sett = AValue.Split(';');
            // The text must end with ';': six fields plus the empty part after the last semicolon
            // make seven. A seventh part with content is accepted and ignored.
            if (sett.Length != 7)
            {
                SetError(true, 2);
                return;
            }

            if (!sett[0].StartsWith("Port:"))
            {
                SetError(true, 3);
                return;
            }
            if (!sett[1].StartsWith("BaudRate:"))
            {
                SetError(true, 4);
                return;
            }
            if (!sett[2].StartsWith("StopBits:"))
            {
                SetError(true, 5);
                return;
            }
            if (!sett[3].StartsWith("DataBits:"))
            {
                SetError(true, 6);
                return;
            }
            if (!sett[4].StartsWith("Parity:"))
            {
                SetError(true, 7);
                return;
            }
            if (!sett[5].StartsWith("FlowControl:"))
            {
                SetError(true, 8);
                return;
            }

            string tmp = "";

            // Remove cuts exactly the prefix length, so "Port:COM1" leaves "COM1"; values are only
            // checked for emptiness here and are parsed later in Start.
            tmp = sett[0].Remove(0, "Port:".Length);
            if (String.IsNullOrEmpty(tmp))
            {
                SetError(true, 3);
                return;
            }
            else
                Port = tmp;

            tmp = sett[1].Remove(0, "BaudRate:".Length);
            if (String.IsNullOrEmpty(tmp))
            {
                SetError(true, 4);
                return;
            }
            else
                Baud = tmp;
            
            tmp = sett[2].Remove(0, "StopBits:".Length);
            if (String.IsNullOrEmpty(tmp))
            {
                SetError(true, 5);
                return;
            }
            else
                StopBits = tmp;
            
            tmp = sett[3].Remove(0, "DataBits:".Length);
            if (String.IsNullOrEmpty(tmp))
            {
                SetError(true, 6);
                return;
            }
            else
                DataBits = tmp;
            
            tmp = sett[4].Remove(0, "Parity:".Length);
            if (String.IsNullOrEmpty(tmp))
            {
                SetError(true, 7);
                return;
            }
            else
                Parity = tmp;
            
            tmp = sett[5].Remove(0, "FlowControl:".Length);
            if (String.IsNullOrEmpty(tmp))
            {
                SetError(true, 8);
                return;
            }
            else
                FlowControl = tmp;
        }

        /// <summary>
        /// Opening the port is left to the worker, so Start logs OK even when the port cannot be
        /// opened; that failure appears later as error 11.
        /// </summary>
        public void Start()
        {
            if (FActive)
                return;

            DoLog("Startuojamas išėjimas...");

            // Assigning Settings resets the error to zero before parsing, so an error left from an
            // earlier run does not by itself block this start.
            Settings = global::CysaVik.Settings.LocalComSettings;
            SendHeartbeat = global::CysaVik.Settings.LocalComHeartBeatEnabled;
            HeartBeatInterval = global::CysaVik.Settings.LocalComHeartBeatInterval;

            if (global::CysaVik.Settings.UseDataOverride)
            { 
                if (global::CysaVik.Settings.OverrideReceiver)
                {
                    String newRcv = global::CysaVik.Settings.OutputReceiverNr;
                    if (String.IsNullOrEmpty(newRcv))
                    {
                        SetError(true, 13);
                    }
                    else
                    {
                        // A one-character receiver number is padded to two, so "5" turns the
                        // default text's leading "1000" into "1050"; a longer value makes the
                        // heartbeat longer.
                        if (newRcv.Length == 1)
                            newRcv = "0" + newRcv;

                        HeartBeat = HeartBeat.Substring(0, 1) + newRcv + HeartBeat.Substring(3);
                    }
                }
                // A missing receiver number sets error 13, but the line override still runs; the
                // HasError check below stops the start in either case.
                if (global::CysaVik.Settings.OverrideLine)
                {
                    if (String.IsNullOrEmpty(global::CysaVik.Settings.OutputLineNr))
                    {
                        SetError(true, 14);
                    }
                    else
                    {
                        // Replaces the one character at position 3; a line number with several
                        // characters inserts all of them and lengthens the text.
                        HeartBeat = HeartBeat.Substring(0, 3) + global::CysaVik.Settings.OutputLineNr + HeartBeat.Substring(4);
                    }
                }
                DoLog("Naujas Heartbeat: " + HeartBeat);
            }

            if (HasError)
            {
                DoLog("Negalima startuoti išėjimo, kadangi yra klaidų. Paskutinės klaidos kodas: " + Error);
                return;
            }

            int baudRate = 0;
            if (!Int32.TryParse(Baud, out baudRate))
            {
                DoLog("Klaida startuojant. Neteisingas COM greitis: " + Baud);
                SetError(true, 9);
                return;
            }

            // Any text other than Odd, Even, Mark or Space, including None, gives no parity.
            System.IO.Ports.Parity par = System.IO.Ports.Parity.None;
            if (Parity == "Odd")
                par = System.IO.Ports.Parity.Odd;
            else if (Parity == "Even")
                par = System.IO.Ports.Parity.Even;
            else if (Parity == "Mark")
                par = System.IO.Ports.Parity.Mark;
            else if (Parity == "Space")
                par = System.IO.Ports.Parity.Space;
            
            int databits = 0;
            if (!Int32.TryParse(DataBits, out databits))
            {
                DoLog("Klaida startuojant. Neteisingas COM DataBits: " + DataBits);
                SetError(true, 10);
                return;
            }
            
            // Only "1.5" and "2" change the stop bits; any other text gives one stop bit.
            System.IO.Ports.StopBits stopbits = System.IO.Ports.StopBits.One;
            if (StopBits == "1.5")
                stopbits = System.IO.Ports.StopBits.OnePointFive;
            else if (StopBits == "2")
                stopbits = System.IO.Ports.StopBits.Two;

            FActive = true;
            // A skip count left from the previous run would otherwise swallow the first ACKs of
            // this one.
            FAcksToSkip = 0;
            FPort = new SerialPort(Port, baudRate, par, databits, stopbits);
            FPort.Handshake = Handshake.None;
            // "Software" selects XON/XOFF and "Hardware" selects RTS/CTS; any other text leaves no
            // handshake.
            if (FlowControl == "Software")
                FPort.Handshake = Handshake.XOnXOff;
            if (FlowControl == "Hardware")
                FPort.Handshake = Handshake.RequestToSend;
            FPort.DataReceived += new SerialDataReceivedEventHandler(FPort_DataReceived);

            FComWorker = new Thread(new ThreadStart(ComRun));
            FComWorker.Name = "COM_" + DateTime.Now.ToString();
            FComWorker.Start();

            
            DoLog("OK");
        }

        /// <summary>
        /// Metodas, kuris apdoroja duomenis atsiųstus į com portą
        /// </summary>
        private void FPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            String data;
            try
            {
                // Stop may close the port and clear FPort while this runs on the port's event
                // thread, so the port that raised the event is read.
                data = ((SerialPort)sender).ReadExisting();
            }
            catch (InvalidOperationException)
            {
                return;
            }

            // Set when an ACK removed the head, so the worker is woken outside the lock and writes
            // the next message without waiting out its 10 seconds.
            bool next = false;

            if (String.IsNullOrEmpty(data))
                return;

            // Only an ACK (0x06) while a reply is awaited removes the sent message; other data is
            // ignored. ACKs owed to resends of a removed message are skipped; one that comes while
            // a message waits may be its own, so that message owes one less.
            lock (Sync)
            {
                foreach (char c in data)
                {
                    if (c != 0x06)
                        continue;
                    if (FAcksToSkip > 0)
                    {
                        // Example: message A was written twice, and B once after A's ACK; A's late
                        // second ACK lowers FAcksToSkip from 1 to 0 and B's FSends from 1 to 0, so
                        // B's own ACK later leaves nothing to skip.
                        FAcksToSkip--;
                        if (FWaitingForResponse)
                            FSends--;
                    }
                    else if (FWaitingForResponse) //ACK - žinutė priimta
                    {
                        if (FBuffer.Count > 0)
                            FBuffer.Dequeue();
                        FWaitingForResponse = false;
                        // Each write of the removed message beyond the first may still be
                        // answered: a message written three times leaves 2 here, so the next two
                        // ACKs are skipped; zero or less skips nothing.
                        FAcksToSkip = FSends - 1;
                        next = true;
                    }
                }
            }

            // SIGNALIZUOJAM TIK TADA, KAI GAVOM ACK
            if (next)
            {
                FCondition.Set();
            }
        }

        /// <summary>
        /// Metodas, kuriuo sutabdomas ryšys su komporu
        /// </summary>
        public void Stop()
        {
            if (!FActive)
                return;

            DoLog("Stabdoma...");

            FActive = false;

            // Wakes the worker so that it sees FActive false at the top of its loop and exits
            // instead of sleeping out the 10 seconds.
            FCondition.Set();

            // The worker is joined before the port is closed and cleared, because ComRun uses
            // FPort on every pass.
            if (FComWorker.IsAlive)
                FComWorker.Join();

            FComWorker = null;

            // Removing with a new delegate works because delegates for the same method and
            // instance compare equal.
            FPort.DataReceived -= new SerialDataReceivedEventHandler(FPort_DataReceived);
            if (FPort.IsOpen)
                FPort.Close();
            FPort = null;

            // Also clears the wait for an ACK, so that after a restart Send wakes the worker.
            ClearBuffer();
            
            
            // pasakom kad galima valyt memory
            GC.Collect();
            
            DoLog("OK");
        }

        /// <summary>
        /// Metodas įdedantis žinutę į siunčiamų žinučių eilę
        /// </summary>
        /// <param name="AMessage"></param>
        public void Send(String AMessage)
        {
            lock (Sync)
            {
                FBuffer.Enqueue(AMessage);
            }

            // FWaitingForResponse is read outside the lock; while a reply is pending, the new
            // message just waits in the queue until the ACK or the 10-second wakeup.
            if (FWaitingForResponse == false)
                FCondition.Set();
        }

        /// <summary>
        /// Metodas, kuris ištrina visas žinutes iš duomenų bufferio
        /// </summary>
        public void ClearBuffer()
        {
            // Also drops the head that is awaiting an ACK, so that message is never rewritten.
            lock (Sync)
            {
                FBuffer.Clear();
                FWaitingForResponse = false;
            }
        }

        /// <summary>
        /// Metodas, kuris grąžina aktyvių žinučių eilėje bufferyje kiekį.
        /// </summary>
        /// <returns></returns>
        public int GetBufferSize()
        {
            // The count includes the head that was written and still awaits its ACK.
            lock (Sync)
            {
                return FBuffer.Count;
            }
        }

        #region Send thread and process methods


        /// <summary>
        /// Each pass either writes the queue head or, when the queue is empty, possibly a
        /// heartbeat, then sleeps until signalled or until 10 seconds pass. An unanswered head is
        /// therefore rewritten about every 10 seconds, and each rewrite raises FSends.
        /// </summary>
        private void ComRun()
        {
            // The interval is read once per run, so a change to HeartBeatInterval takes effect at
            // the next Start.
            TimeSpan heartbeatDuration = TimeSpan.FromSeconds(HeartBeatInterval);
            while (FActive)
            {
                // A failed open only logs and sets error 11; opening is tried again on each pass
                // until it succeeds or Stop ends the loop.
                if (!FPort.IsOpen)
                {
                    try
                    {
                        FPort.Open();
                    }
                    catch (Exception ex)
                    {
                        DoLog("Klaida bandant atidaryti COM.");
                        SetError(true, 11);
                        DoLog(ex.Message);
                        if (ex.InnerException != null)
                            DoLog(ex.InnerException.Message);
                    }
                }

                lock (Sync)
                {
                    try
                    {
                        if (FBuffer.Count > 0)
                        {
                            String msg = FBuffer.Peek();
                            byte[] data = ASCIIEncoding.ASCII.GetBytes(msg);
                            FPort.Write(data, 0, data.Length);
                            // A resend while the ACK is awaited owes one more ACK for the head.
                            FSends = FWaitingForResponse ? FSends + 1 : 1;
                            FWaitingForResponse = true;
                            FLastMessageSent = DateTime.Now;
                        }
                        else
                        {
                            // Heartbeats are written only when the queue is empty, and they
                            // neither set the wait flag nor count as sends. The check runs only
                            // when the worker wakes, so with interval 30 a heartbeat goes out on
                            // the first wakeup that finds 30 or more seconds since the last write.
                            if (SendHeartbeat && DateTime.Now - FLastMessageSent >= heartbeatDuration)
                            {
                                byte[] data = ASCIIEncoding.ASCII.GetBytes(HeartBeat);
                                FPort.Write(data, 0, data.Length);
                                FLastMessageSent = DateTime.Now;
                            }

                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed write keeps the message at the head and clears the wait, so the
                        // next pass writes it as a fresh first send with FSends back at 1.
                        DoLog("Klaida siunčiant. " + ex.Message);
                        if (ex.InnerException != null)
                            DoLog(ex.InnerException.Message);
                        SetError(true, 12);
                        FWaitingForResponse = false;
                    }
                }

                FCondition.WaitOne(10000);
                FCondition.Reset();
            }
        }
        #endregion

        /// <summary>
        /// Clears both the flag and the code; a later failed pass or Start sets them again.
        /// </summary>
        public void ResetError()
        {
            SetError(false, 0);
        }
    }
}
