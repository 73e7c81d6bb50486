/*
 * Parses text packets received from the alarm device and keeps the latest device state for the
 * main window: online flag, zone and output counts and values, translated system status, user
 * rights and the full unique id. setToData is the single entry point. It drops packets meant for
 * another device and handles a lost login by logging in again or asking the user. It then routes
 * each recognised COMMAND to private setters and queues window updates on the UI dispatcher. A
 * successful LOG_ON starts a background thread that keeps sending GET_DEVICE_INFO until a reply
 * has stored the full UID. Only the UID is read under a lock; the other fields are written by
 * whichever thread calls setToData and read through the get properties.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;

namespace SP13RemoteControl
{
    public class Refresh
    {
        /// <summary>
        /// Lock object that guards only FFullUID, which the UID request thread reads while
        /// setToData writes it.
        /// </summary>
        private object Sync = new object();

        private bool statusOnline = false;

        private int zonesCount = 0;
        private List<int> zonesList = new List<int>();

        private int outputsCount = 0;
        private List<string> outputsPlacesList = new List<string>();
        private List<int> outputsList = new List<int>();

        private string systemStatus = "";

        private List<int> userRights = new List<int>();

        private bool loginSucceeded = false;
        /// <summary>
        /// Cleared by every LOG_ON reply and set when a NOT_LOGGED_IN reply triggers the one silent
        /// re-login; while it stays set, the next NOT_LOGGED_IN asks the user for credentials
        /// instead.
        /// </summary>
        private bool connectionLost = true;

        /// <summary>
        /// Background thread running getfullUId; it is replaced by a fresh one on each successful
        /// login.
        /// </summary>
        private System.Threading.Thread fullUidThread;
        
        private string FFullUID = "";

        private string FullUid
        {
            get
            {
                lock (Sync)
                    return this.FFullUID;
            }
            set
            {
                lock (Sync)
                    FFullUID = value;
            }
        }

        /// <summary>
        /// True once a non-empty UID has been stored; this is what ends the getfullUId loop.
        /// </summary>
        public bool FullUIDReceived
        {
            get
            {
                lock (Sync)
                    return !string.IsNullOrEmpty(this.FFullUID);
            }
        }

        /// <summary>
        /// Any packet text containing VALUE=YES marks the device online; anything else marks it
        /// offline.
        /// </summary>
        private void setStatusOnline(string receivedCommand)
        {
            if(receivedCommand.Contains("VALUE=YES"))
            {
                statusOnline = true;
            }
            else
            {
                statusOnline = false;
            }
        }

        public bool getStatusOnline
        {
            get
            {
                return statusOnline;
            }
        }

        // GET_DEVICE_STATUS:SN=456,TEMP=40,ZONE=01FF00000000000000000000000000000000,OUTPUT=40FF00FF,STATUS=10,LINE=YY
        private void setZonesCount(string receivedCommand)
        {
            var values = receivedCommand.Split(',');
            // The zone field is the third comma field, "ZONE=..."; its name is cut off, so i runs
            // over the zone digits only.
            if (values.Length <= 2)
            {
                // Without a third comma field there are no zones, and setZonesList will then add
                // none.
                zonesCount = 0;
                return;
            }
            string zones = values[2].Substring(values[2].IndexOf('=') + 1);

            bool zonesFound = false;
            // Detect if any zone is on the number 9, if so this is the end of the zone definition.
            for (int i = 0; i < zones.Length; i++)
            {
                // Throws FormatException on any character that is not a digit, such as the hex
                // digit 'F'.
                int zone = Convert.ToInt32(zones[i].ToString());
                // Example: zone digits "1219" stop at i = 3, so zonesCount is 3; the digits before
                // the first 9 are the zones in use.
                if (zone == 9) // zone not found
                {
                    zonesCount = i;
                    zonesFound = true;
                    break;
                }
            }
            // as no FF or 9 is found we can use 32 or the entire string
            if (!zonesFound)
            {
                // Both branches store the length of the digit string, so "1201" with no 9 gives 4.
                if (zones.Length == (32) )
                {
                    zonesCount = 32;
                }
                else
                {
                    zonesCount = zones.Length;
                }
            }
        }

        public int getZonesCount
        {
            get
            {
                return zonesCount;
            }
        }

        /// <summary>
        /// Stores one int per zone digit, reading only the first zonesCount digits, so
        /// setZonesCount must run first, as it does in setToData.
        /// </summary>
        private void setZonesList(string receivedCommand)
        {
            var values = receivedCommand.Split(',');
            // Cleared before the early return, so a short packet leaves an empty list rather than
            // the previous packet's zones.
            zonesList.Clear();
            if (values.Length <= 2)
            {
                return;
            }
            string zones = values[2].Substring(values[2].IndexOf('=') + 1);
            for (int i = 0; i < zonesCount && i < zones.Length; i++)
            {
                int zone = Convert.ToInt32(zones[i].ToString());
                zonesList.Add(zone);
            }
        }

        public List<int> getZonesList
        {
            get
            {
                return zonesList;
            }
        }
        
        public int getOutputsCount
        {
            get
            {
                return outputsCount;
            }
        }

        /// <summary>
        /// Counts output places from comma fields 9 to 12; counting stops at the first field that
        /// is missing or equals "FF", and gives 4 when all four are present and none is "FF".
        /// Example: fields 9 and 10 being "01" and "FF" give 1.
        /// </summary>
        private void setOutputsCount(string receivedCommand)
        {
            var values = receivedCommand.Split(',');

            bool outputsFound = false;

            // Detect if any output is FF
            for (int i = 0; i < 4; i++)
            {
                if (i + 9 >= values.Length) // output not present
                {
                    outputsCount = i;
                    outputsFound = true;
                    break;
                }
                string output = values[i + 9];
                if (output == "FF") // output not found
                {
                    outputsCount = i;
                    outputsFound = true;
                    break;
                }
            }
            if (!outputsFound)
            {
                outputsCount = 4;
            }
        }

        public List<string> getOutputsPlacesList
        {
            get
            {
                return outputsPlacesList;
            }
        }

        /// <summary>
        /// Copies the first outputsCount place fields, starting at comma field 9, so it depends on
        /// setOutputsCount having run.
        /// </summary>
        private void setOutputsPlacesList(string receivedCommand)
        {
            var values = receivedCommand.Split(',');
            outputsPlacesList.Clear();
            for (int i = 0; i < outputsCount && i + 9 < values.Length; i++)
            {
                string output = values[i + 9];
                outputsPlacesList.Add(output);
            }
        }

        public List<int> getOutputsList
        {
            get
            {
                return outputsList;
            }
        }

        /// <summary>
        /// Takes comma field 5 as it stands and converts each of its first outputsCount characters
        /// to one status digit per output; setOutputsCount must run first.
        /// </summary>
        private void setOutputsList(string receivedCommand)
        {
            var values = receivedCommand.Split(',');
            // Cleared before the length check, so a short packet leaves no stale output statuses.
            outputsList.Clear();
            if (values.Length <= 5)
            {
                return;
            }
            string output = values[5];
            for (int i = 0; i < outputsCount && i < output.Length; i++)
            {
                int outputStatus = Convert.ToInt32(output[i].ToString());
                outputsList.Add(outputStatus);
            }
        }

        public string getSystemStatus
        {
            get
            {
                return systemStatus;
            }
        }

        /// <summary>
        /// Maps comma field 6, a state number, to a translated status text; a missing, non-numeric
        /// or negative field leaves the previous text in place.
        /// </summary>
        private void setSystemStatus(string receivedCommand)
        {
            var values = receivedCommand.Split(',');
            int index;
            if (values.Length <= 6 || !int.TryParse(values[6], out index) || index < 0)
            {
                return;
            }
            List<string> waitingStates = new List<string>{ "st_ARM", "st_STAY", "st_STAY_DELAY",
                "st_DisARM", "st_ARM_waiting", "st_DisARM_waiting", "st_PrepDisARM", "st_PrepARM",
                "st_WaitSirenARM", "st_SirenARM", "st_PrepDisARM_phone", "st_DisARM_waiting_phone", "st_ARM_starting",
                "st_REM_ARM_starting", "t_STAY_starting", "st_STAY_DELAY_starting", "st_DisARM_SMS", "st_ARM_SMS",
                                        "st_STAY_waiting", "st_STAY_waiting_prepare"};

            // Numbers 0 to 3 index statesList directly; larger numbers become 4 for a waiting
            // state or 5 otherwise, so index is always 0 to 5 below. Example: 4 names
            // st_ARM_waiting and gives 4; 8 names st_WaitSirenARM, which lacks "waiting", and
            // gives 5; 30 is past the list and gives 5.
            if (index > 3)
            {
                if(index < waitingStates.Count && waitingStates[index].ToLower().Contains("waiting"))
                {
                    index = 4;
                }
                else
                {
                    index = 5; // no specific state active
                }
            }
            // The statesList entry is a key into the language table, looked up for the current
            // language.
            string stateKey = Globals.main.statesList[index];
            systemStatus = Translator.getTranslateValue(RunSP13RemoteControl.getLanguage, stateKey);
        }

        public List<int> getUserRights
        {
            get
            {
                return userRights;
            }
        }

        private void setUserRights(string receivedCommand)
        {
            var values = receivedCommand.Split(';');
            userRights.Clear();
            if (values.Length <= 5)
            {
                return;
            }
            // This split only checks that there are more than 5 ';' fields.
            values = receivedCommand.Split(new[] {':',',',';'});
            if (values.Length <= 13)
            {
                return;
            }
            // After splitting on ':', ',' and ';', fields 7, 9, 11 and 13 hold the four rights; a
            // non-numeric field makes Convert.ToInt32 throw FormatException.
            userRights.Add(Convert.ToInt32(values[7]));
            userRights.Add(Convert.ToInt32(values[9]));
            userRights.Add(Convert.ToInt32(values[11]));
            userRights.Add(Convert.ToInt32(values[13]));
        }

        /// <summary>
        /// On a VALUE=OK reply, replaces any running UID request thread with a fresh one and
        /// records the login; any other reply leaves loginSucceeded unchanged.
        /// </summary>
        private void setLoginSucceeded(string receivedCommand)
        {
            if (receivedCommand.Contains("VALUE=OK"))
            {
                try
                {
                    if (fullUidThread != null && fullUidThread.IsAlive)
                    {
                        fullUidThread.Abort();
                    }
                }
                catch // thread cannot be aborted due to accessing a non existing thread.
                {
                    // no abort as thread never started
                }
                fullUidThread = new Thread(() => getfullUId());
                // A background thread, so it does not keep the program alive after the window
                // closes.
                fullUidThread.IsBackground = true;
                fullUidThread.Start();
                loginSucceeded = true;
            }
        }

        // VALUE=OK,INTERPRETER_VERSION=06.08,DEVICE_VERSION=02.30,HW_VERSION=02.10,…
        // COMMAND=LOG_ON:OBJECT_ID=10,USER_ID=1,PASS_LEVEL=3,USER_RIGHTS:40000000FF0001FF,VERSION_CHECK=OK      <- refreshed

        private void getfullUId()
        {
            // Each pass stops if a UID is stored, otherwise sends GET_DEVICE_INFO and waits 10
            // seconds; the reply comes back through setToData, which stores the UID.
            bool run = true;
            while (run)
            {
                if (FullUIDReceived)
                    return;
                RunSP13RemoteControl.SendStringPacket("GET_DEVICE_INFO", "");
                System.Threading.Thread.Sleep(10000);

                // The run flag is cleared on the UI thread some time after this pass, so the next
                // pass may start first; the FullUIDReceived check at the top of the loop still
                // ends it before another request is sent.
                Globals.main.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (FullUIDReceived)
                    {
                        run = false;
                    }
                }));
            }
        }

        public bool getLoginSucceeded
        {
            get
            {
                return loginSucceeded;
            }
        }

        public bool getConnectionLost
        {
            get
            {
                return connectionLost;
            }
        }

        /// <summary>
        /// Entry point for each received packet: the ';'-separated preamble carries the device ids
        /// and the COMMAND and VALUE fields, and the whole text is then matched by substring.
        /// </summary>
        public void setToData(string receivedCommand)
        {
            // stream begins always with pre-amble: DATA;OBJECT_ID=169;OBJECT_UID=69053D5300210035;EVENT_ID=151;EVENT_UID=0A55384E0000B039;COMMAND=IS_CONNECTED;VALUE=YES
            var values = receivedCommand.Split(';');

            long objectUId = 0;
            uint objectId = 0;
            // Remove(0, 10) and Remove(0, 11) strip "OBJECT_ID=" and "OBJECT_UID="; both are
            // parsed as hex, so OBJECT_ID=169 gives 0x169, which is 361, and a failed parse leaves
            // 0.
            foreach (var value in values) // search for objectID and objectUID
            {
                if (value.Contains("OBJECT_ID"))
                {
                    uint.TryParse(value.Remove(0, 10), NumberStyles.HexNumber,
                        null, out objectId);
                }
                if (value.Contains("OBJECT_UID"))
                {
                    long.TryParse(value.Remove(0, 11), NumberStyles.HexNumber,
                        null, out objectUId);
                }
            }
            // The packet is dropped only when neither its object id nor its object UID equals the
            // stored one; one match is enough to process it.
            if (objectId != RunSP13RemoteControl.getObjectId && objectUId != RunSP13RemoteControl.getObjectUId )
            {
                return;
            }
            else
            {
                // After a successful login, the first NOT_LOGGED_IN reconnects on port 30003 and
                // logs on again with the stored name and password; if that also ends in
                // NOT_LOGGED_IN, connectionLost is still set, so the user is asked to log in on a
                // new thread. Before any successful login the reply is ignored.
                if (receivedCommand.Contains("VALUE=ERROR:NOT_LOGGED_IN")) // login credentials failed, user is not logged in.
                {
                    if (loginSucceeded)
                    {
                        if (!connectionLost)
                        {
                            connectionLost = true;
                            // retry login with stored user/pass
                            byte[] ipAddressBytes = System.Text.Encoding.ASCII.GetBytes(RunSP13RemoteControl.getIpAddress);
                            RunSP13RemoteControl.InitializeConnection(ipAddressBytes, 30003);
                            string logInStr = string.Format("USER:{0},PASS:{1}", RunSP13RemoteControl.getUserName, RunSP13RemoteControl.getPassword);
                            RunSP13RemoteControl.SendStringPacket("LOG_ON", logInStr);
                        }
                        else // retry login failed so request login info from user
                        {
                            Thread loginThread = new Thread(() => RunSP13RemoteControl.newLogin());
                            loginThread.Start();
                        }
                    }
                }
                else
                {
                    // These checks are independent ifs, so a packet matching several COMMAND
                    // strings runs each matching branch.
                    if (receivedCommand.Contains("COMMAND=IS_CONNECTED"))
                    {
                        setStatusOnline(receivedCommand);
                    }
                    if (receivedCommand.Contains("COMMAND=GET_DEVICE_STATUS"))
                    {
                        // Counts are set before the lists, because the list setters read
                        // zonesCount and outputsCount.
                        setZonesCount(receivedCommand);
                        setOutputsCount(receivedCommand);
                        setZonesList(receivedCommand);
                        setOutputsPlacesList(receivedCommand);
                        setOutputsList(receivedCommand);
                        setSystemStatus(receivedCommand);
                        // Window controls may only be touched on the UI thread, so the refresh is
                        // queued there; the first status after connecting fills the window with
                        // setInitialData and clears initialConnection, and later ones call
                        // setData.
                        Globals.main.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            Globals.main.btnRefresh.IsEnabled = true;
                            if (Globals.main.initialConnection)
                            {
                                Globals.main.mainWindowData.setInitialData();
                                Globals.main.initialConnection = false;
                            }
                            else
                            {
                                Globals.main.mainWindowData.setData();
                            }
                            Globals.main.btnRefresh.IsEnabled = true;
                        }));
                    }
                    if (receivedCommand.Contains("COMMAND=GET_DEVICE_INFO")) // ONLY 8 or 10 BYTE UID is shown, as IMEI is 14 byte and seems not to be possible to use for AT commander!
                    {
                        // Splitting on ':' and ',' puts the UID at field 7; storing it makes
                        // FullUIDReceived true, which ends the getfullUId loop.
                        var valuesFullUid = receivedCommand.Split(new[] { ':', ',' });
                        if (valuesFullUid.Length <= 7)
                        {
                            return;
                        }
                        FullUid = valuesFullUid[7];

                        Globals.main.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            Globals.main.lblObjectUId.Visibility = System.Windows.Visibility.Visible;
                            Globals.main.lblObjectUId.Content = "Object UId: " + FullUid;
                        }));
                    }
                    if (receivedCommand.Contains("COMMAND=LOG_ON"))
                    {
                        // Cleared before the login result is read, so a later NOT_LOGGED_IN first
                        // tries one silent re-login.
                        connectionLost = false;
                        setLoginSucceeded(receivedCommand);
                        // Rights are parsed for any LOG_ON reply, including a failed one, and the
                        // list stays empty when the reply is too short.
                        setUserRights(receivedCommand);
                        RunSP13RemoteControl.waitLogin.Set();  // stop WaitOne, resume thread
                    }
                }
            }
        }
    }
}
