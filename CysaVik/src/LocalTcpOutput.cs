/*
 * Delivers text messages to one TCP receiver from a single worker thread, keeping the queue's head
 * until the peer answers with an ACK byte, and sends a heartbeat when the queue is empty and the
 * link has been idle. Start reads the address, port, heartbeat and CR/LF options from Settings and
 * launches TcpRun. Send enqueues a message and wakes the worker, and Stop ends the worker and
 * drops the connection and queue. Connect opens the socket and starts a receive chain (Read and
 * DataReceived) on pool threads that, under the shared Sync lock, removes the head on ACK and
 * wakes the worker. Errors are kept as a flag and a numeric code that callers poll.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace CysaVik
{
    /// <summary>
    /// Queues outgoing messages and sends them one at a time over TCP. The head of the queue stays
    /// queued until an ACK (0x06) arrives. If no ACK comes, the worker wakes again within 10
    /// seconds and resends the same head message.
    /// </summary>
    class LocalTcpOutput
    {
        /// <summary>
        /// Guards the queue, the ACK counters, the client reference and the error pair, which the
        /// worker thread, receive callbacks and callers of Send, ClearBuffer and Stop all share.
        /// </summary>
        object Sync;
        bool FHasError;
        int FError;
        /// <summary>
        /// True from a successful Start until Stop; TcpRun, Read and DataReceived check it to leave
        /// their loop or stop reading.
        /// </summary>
        bool FActive;
        /// <summary>
        /// Pending messages in send order; the head leaves only when an ACK for it arrives or
        /// ClearBuffer empties the queue.
        /// </summary>
        Queue<string> FBuffer;
        /// <summary>
        /// Set once the head is written and cleared by its ACK, a failed write, a new connection or
        /// ClearBuffer; while set, Send does not wake the worker.
        /// </summary>
        bool FWaitingForResponse;
        int FSends; // writes of the head message since it became the head
        int FAcksToSkip; // ACKs still owed to resends of messages already removed
        /// <summary>
        /// Time of the last message or heartbeat write; MinValue lets the first idle pass send a
        /// heartbeat at once.
        /// </summary>
        DateTime FLastMessageSent;

        Thread FTcpWorker;
        /// <summary>
        /// Ends the worker's 10-second wait early; Send, an ACK that removed the head, and Stop set
        /// it.
        /// </summary>
        AutoResetEvent FCondition;

        /// <summary>
        /// Null means not connected; failed connects, disconnects and read errors set it back to
        /// null, which makes the worker's next pass reconnect.
        /// </summary>
        TcpClient FClient;
        byte[] FReadBuffer;
        bool FConnecting;

        private void DoLog(string AMessage)
        {
            Logger.DoLog("[TCP]", AMessage);
        }

        private string IP { get; set; }
        private ushort Port { get; set; }
        private bool SendCrLf { get; set; }

        public bool HasError
        {
            get
            {
                lock (Sync)
                {
                    return FHasError;
                }
            }
            internal set
            {
                FHasError = value;
            }
        }
        public int Error
        {
            get
            {
                lock (Sync)
                {
                    return FError;
                }
            }
            internal set
            {
                FError = value;
            }
        }

        public bool SendHeartbeat { get; set; }
        public int HeartBeatInterval { get; set; }
        private string FHeartBeat = "";
        public string HeartBeat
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

        public LocalTcpOutput()
        {
            Sync = new object();
            SendHeartbeat = false;
            HeartBeatInterval = 30;
            // The default heartbeat ends with the same 0x14 terminator that HandleEventData
            // appends to event messages; Start may overwrite characters 1-2 with the receiver
            // number and character 3 with the line number.
            FHeartBeat = String.Format("1000           @    {0}", (char)0x14);
            FBuffer = new Queue<string>();
            FWaitingForResponse = false;
            FLastMessageSent = DateTime.MinValue;

            FCondition = new AutoResetEvent(false);
            // 2 MiB receive buffer. Each read is scanned for ACK bytes.
            FReadBuffer = new byte[2097152];
        }

        /// <summary>
        /// Writes the flag and code within one hold of Sync.
        /// </summary>
        void SetError(bool AError, int ACode)
        {
            lock (Sync)
            {
                HasError = AError;
                Error = ACode;
            }
        }

        public void Start()
        {
            // A second Start while running does nothing.
            if (FActive)
            {
                return;
            }

            // The configuration errors 13-15, which Start checks again below, and the connect
            // timeout 16 are cleared on restart. Any other error code still set here makes the
            // HasError check below abort the start.
            if (FError >= SC_TCP__NO_RECEIVER_NUMBER && FError <= SC_TCP__TIMEOUT_CONNECTING)
            {
                SetError(false, 0);
            }

            DoLog("Startuojamas išėjimas...");

            IP = Settings.LocalOutputTCPIp;

            ushort port;
            // TryParse rejects empty text, non-numbers and values above 65535, e.g. "70000",
            // giving error 15 and no worker.
            if (!ushort.TryParse(Settings.LocalTCPPort, out port))
            {
                SetError(true, SC_TCP__IP_OR_PORT_NUMBER_INVALID);
                DoLog("Negalima startuoti išėjimo, kadangi yra klaidų. Paskutinės klaidos kodas: " + Error);
                return;
            }
            Port = port;

            SendHeartbeat = Settings.LocalTCPHeartBeatEnabled;
            HeartBeatInterval = Settings.LocalTCPHeartBeatInterval;

            // Transform heartbeat data
            if (Settings.UseDataOverride)
            {
                if (Settings.OverrideReceiver)
                {
                    var rcv = Settings.OutputReceiverNr;
                    if (string.IsNullOrEmpty(rcv))
                    {
                        SetError(true, SC_TCP__NO_RECEIVER_NUMBER);
                    }
                    else
                    {
                        // A one-character receiver is zero-padded, e.g. "7" becomes "07", so it
                        // fills both heartbeat characters 1 and 2.
                        if (rcv.Length == 1)
                        {
                            rcv = "0" + rcv;
                        }
                        // RECEIVER
                        HeartBeat = HeartBeat.Substring(0, 1) + rcv + HeartBeat.Substring(3);
                    }
                }
                // The line number is written over character 3 as given, so a longer value
                // lengthens the heartbeat.
                if (Settings.OverrideLine)
                {
                    if (string.IsNullOrEmpty(Settings.OutputLineNr))
                    {
                        SetError(true, SC_TCP__NO_LINE_NUMBER);
                    }
                    else
                    {
                        // LINE
                        HeartBeat = HeartBeat.Substring(0, 3) + Settings.OutputLineNr + HeartBeat.Substring(4);
                    }
                }
                DoLog("Naujas Heartbeat: " + HeartBeat);
            }

            SendCrLf = Settings.SendCrLf;

            if (HasError)
            {
                DoLog("Negalima startuoti išėjimo, kadangi yra klaidų. Paskutinės klaidos kodas: " + Error);
                return;
            }
            // FActive is set before the thread starts, so TcpRun's loop condition holds on its
            // first check.
            FActive = true;

            FTcpWorker = new Thread(TcpRun);
            FTcpWorker.Name = "TCP_" + DateTime.Now.ToString();
            FTcpWorker.Start();

            DoLog("OK");
        }

        public void Send(string AMessage)
        {
            lock (Sync)
            {
                // Messages queued while stopped remain until a later Start's worker sends them.
                FBuffer.Enqueue(AMessage);
            }
            // No wake is needed while the head awaits its ACK: the ACK handler wakes the worker,
            // and without an ACK the 10-second timeout leads to a resend.
            if (!FWaitingForResponse)
            {
                FCondition.Set();
            }
        }

        public void ClearBuffer()
        {
            lock (Sync)
            {
                FBuffer.Clear();
                FWaitingForResponse = false;
            }
        }

        public int GetBufferSize()
        {
            lock (Sync)
            {
                return FBuffer.Count;
            }
        }

        void TcpRun()
        {
            // Read once per worker start, so a changed interval takes effect only after Stop and
            // Start.
            var heartbeatDuration = TimeSpan.FromSeconds(HeartBeatInterval);

            string msg;
            byte[] data, heartbeat;

            while (FActive)
            {
                // After a failed connect this pass sends nothing, and the next attempt follows the
                // 10-second wait.
                if (Connect())
                {
                    // The whole send runs under Sync, so an ACK arriving meanwhile is processed
                    // only after FSends and FWaitingForResponse record the write it answers.
                    lock (Sync)
                    {
                        try
                        {
                            if (FBuffer.Count > 0)
                            {
                                // We have data to send.
                                msg = FBuffer.Peek();
                                data = Encoding.ASCII.GetBytes(msg);
                                // If required, we can append carriage return and line feed to the end of EIO Byte stream.
                                if (SendCrLf)
                                {
                                    // The CR LF bytes are added to the wire bytes only, not to the
                                    // queued string.
                                    data = data.Concat(new byte[] { 13, 10 }).ToArray();
                                }
                                FClient.Client.Send(data);
                                // A resend while the ACK is awaited owes one more ACK for the head.
                                FSends = FWaitingForResponse ? FSends + 1 : 1;
                                FWaitingForResponse = true;
                                FLastMessageSent = DateTime.Now;
                            }
                            else
                            {
                                // Heartbeats go out only when the queue is empty; with a 30-second
                                // interval on an idle link, the 10-second wake-ups send one
                                // roughly every 30 to 40 seconds.
                                if (SendHeartbeat)
                                {
                                    if (DateTime.Now - FLastMessageSent >= heartbeatDuration)
                                    {
                                        heartbeat = Encoding.ASCII.GetBytes(HeartBeat);
                                        if (SendCrLf)
                                        {
                                            heartbeat = heartbeat.Concat(new byte[] { 13, 10 }).ToArray();
                                        }
                                        FClient.Client.Send(heartbeat);
                                        FLastMessageSent = DateTime.Now;
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Something happened
                            DoLog("Klaida siunčiant.");
                            DoLog(ex.Message);
                            if (ex.InnerException != null)
                            {
                                DoLog(ex.InnerException.Message);
                            }
                            // A failed write records error 12 and clears the wait, so the next
                            // pass writes the head again with FSends starting over at 1.
                            SetError(true, SC_FAILED_TO_SEND_DATA);
                            FWaitingForResponse = false;
                        }
                    }
                }

                // A Set that arrives during a send pass stays signalled and makes this wait return
                // at once; otherwise the timeout drives resends, reconnects and heartbeats.
                FCondition.WaitOne(10000);
                FCondition.Reset();
            }
        }

        public void Stop()
        {
            if (!FActive)
            {
                return;
            }
            DoLog("Stabdoma...");
            // Clearing FActive and then setting the event lets the worker leave its loop without
            // waiting out the 10 seconds.
            FActive = false;
            FCondition.Set();

            if (FTcpWorker.IsAlive)
            {
                // Join has no timeout, so Stop also waits out a connect attempt, which can take up
                // to 10 seconds.
                FTcpWorker.Join();
            }
            FTcpWorker = null;
            if (FClient != null)
            {
                // Closing the client completes the pending receive; DataReceived then sees FActive
                // false and starts no new read.
                FClient.Close();
                FClient = null;
            }
            // Also clears the wait for an ACK, so that after a restart Send wakes the worker.
            ClearBuffer();
            GC.Collect();
            DoLog("OK");
        }

        private bool Connect()
        {
            lock (Sync)
            {
                if (!FActive)
                {
                    return true;
                }
                // An existing client counts as connected; only the failure paths that null FClient
                // make this method open a new one.
                if (FClient != null)
                {
                    return true;
                }

                FClient = new TcpClient();
                // ACKs of the old connection never come, so the head is sent as new.
                FWaitingForResponse = false;
                FAcksToSkip = 0;
                var result = FClient.BeginConnect(IP, Port, null, null);
                // Sync stays held during this wait, so Send, ClearBuffer, GetBufferSize and the
                // status getters can block for up to 10 seconds.
                var success = result.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(10));
                try
                {
                    // Checked before EndConnect, which would block until the system gives up;
                    // closing the client ends the pending connect.
                    if (!success)
                    {
                        DoLog("Klaida jungiantis.");
                        SetError(true, SC_TCP__TIMEOUT_CONNECTING);
                        FClient.Close();
                        FClient = null;
                        return false;
                    }
                    FClient.EndConnect(result);
                    // A successful connect clears any error, including 12, 17 or 18 left by the
                    // previous connection.
                    SetError(false, 0);
                    // Starts the receive chain for this client; each completion in DataReceived
                    // calls Read again, keeping one receive pending.
                    Read();
                    return true;
                }
                catch
                {
                    DoLog("Klaida jungiantis.");
                    SetError(true, SC_TCP__TIMEOUT_CONNECTING);
                    FClient.Close();
                    FClient = null;
                    return false;
                }
            }
        }

        private void Read()
        {
            if (!FActive)
            {
                return;
            }
            if (FClient == null || FClient.Client == null)
            {
                return;
            }
            try
            {
                // Every read fills FReadBuffer from index 0, and the client is passed as state so
                // DataReceived can tell whether the completion belongs to the current connection.
                FClient.Client.BeginReceive(FReadBuffer, 0, FReadBuffer.Length, SocketFlags.None,
                    new AsyncCallback(DataReceived), FClient);
            }
            catch (Exception ex)
            {
                DoLog("Klaida pradedant skaityti duomenis iš serverio. " + ex.Message);
                if (FClient != null)
                {
                    FClient.Close();
                }
                // With FClient null, the worker reconnects on its next pass.
                FClient = null;
                SetError(true, SC_TCP__ERROR_READING);
            }
        }
        private void DataReceived(IAsyncResult ar)
        {
            if (ar.IsCompleted)
            {
                int nBytesRead = 0;
                try
                {
                    if (FClient != null && FClient.Client != null)
                    {
                        nBytesRead = FClient.Client.EndReceive(ar);
                    }
                }
                catch (Exception)
                {
                    // A failed EndReceive is handled like a closed connection.
                    nBytesRead = 0;
                }
                // A receive of a client that a restart has already replaced is dropped too.
                if (!FActive || ar.AsyncState != FClient)
                {
                    return;
                }

                // The head awaiting an ACK is sent again as new after the reconnect, since Connect
                // clears the wait.
                if (nBytesRead == 0)
                {
                    // Disconnected
                    DoLog("Serveris atsijungė.");
                    lock (Sync)
                    {
                        if (FClient != null)
                        {
                            FClient.Close();
                        }
                        FClient = null;
                    }
                    SetError(true, SC_TCP__DISCONNECTED);
                    return;
                }
                try
                {
                    bool next = false;
                    lock (Sync)
                    {
                        // Only the first nBytesRead bytes come from this read; older bytes beyond
                        // them are ignored.
                        for (int i = 0; i < nBytesRead; i++)
                        {
                            if (FReadBuffer[i] != 6 /* ACK */)
                                continue;
                            // ACKs owed to resends of a removed message are skipped; one that comes
                            // while a message waits may be its own, so that message owes one less.
                            // An ACK is ignored unless a message is awaiting one, so heartbeat
                            // replies or stray ACKs never drop unsent messages.
                            if (FAcksToSkip > 0)
                            {
                                FAcksToSkip--;
                                if (FWaitingForResponse)
                                    FSends--;
                            }
                            else if (FBuffer.Count > 0 && FWaitingForResponse)
                            {
                                FBuffer.Dequeue();
                                FWaitingForResponse = false;
                                // Example: head A written twice (FSends 2), then one ACK arrives;
                                // A is removed and FAcksToSkip becomes 1, so the next ACK is
                                // counted against A's resend and does not remove message B.
                                FAcksToSkip = FSends - 1;
                                next = true;
                            }
                        }
                    }
                    // Wakes the worker after the lock is released, so the next head goes out
                    // without waiting out the 10 seconds.
                    if (next)
                        FCondition.Set();
                }
                finally
                {
                    // The finally block keeps the receive chain going even if the ACK scan throws.
                    Read();
                }
            }
        }

        /// <summary>
        /// Codes 13-15 come from Start's settings checks; 12 and 16-18 come from send, connect,
        /// read and disconnect failures.
        /// </summary>
        internal const int SC_TCP__NO_RECEIVER_NUMBER = 13;
        internal const int SC_TCP__NO_LINE_NUMBER = 14;
        internal const int SC_TCP__IP_OR_PORT_NUMBER_INVALID = 15;
        internal const int SC_TCP__TIMEOUT_CONNECTING = 16;
        internal const int SC_TCP__ERROR_READING = 17;
        internal const int SC_TCP__DISCONNECTED = 18;
        internal const int SC_FAILED_TO_SEND_DATA = 12;

        /// <summary>
        /// Clearing the code lets a following Start run even after errors 12, 17 or 18, which Start
        /// itself does not clear.
        /// </summary>
        public void ResetError()
        {
            SetError(false, 0);
        }
    }
}
