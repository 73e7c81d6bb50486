/*
 * Static entry point and transport for the remote-control UI. ShowRemoteControl copies the
 * caller's native ASCII strings into static fields; ThreadProc then logs on through the native
 * relay library and opens the main window modally. Every command goes through SendStringPacket,
 * which formats a semicolon-separated REMOTE_CONTROL text, appends a CRC16 from the native
 * Blowfish library and hands the bytes to the relay. Replies arrive on the native callback
 * eSender, which passes the decoded text to the shared Refresh object, while logon attempts wait
 * up to five seconds on waitLogin. newLogin repeats the logon from a background thread after a
 * lost connection, marshalling dialogs and window updates onto their dispatchers.
 */
using System;
using System.Windows;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading;
using System.Collections.Generic;

namespace SP13RemoteControl
{
    public class RunSP13RemoteControl
    {
        /// <summary>
        /// Identity and credential state shared by every static method. ShowRemoteControl fills it,
        /// and the login paths overwrite the credentials.
        /// </summary>
        private static uint objectId;
        private static long objectUId;
        private static string hwName;
        private static string langName;
        public static string userName;
        public static string password;
        public static string ipAddress;
        public static uint receiverId;
        public static string receiverName;
        public static Refresh refresh;
        private static string language;
        public static Login loginWindow;
        /// <summary>
        /// Keeps the delegate handed to native code in a static field so the garbage collector
        /// cannot collect it while the relay still calls it.
        /// </summary>
        public static TReceiveE eSend;
        private static object thisLock = new Object();
        private static string receivedCommand;


        [DllImport("relayDll.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void InitializeConnection(byte[] sIP, uint nPort);

        [DllImport("relayDll.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SendStringPacket(byte[] packet, UInt16 packetLength);

        [DllImport("Blowfish.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern UInt16 CRC16(IntPtr mas, int len);

        public delegate void TReceiveE(IntPtr packet, Int32 packetLength); // The event will receive a packet of this kind
        [DllImport("relayDll.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void BindOnReceiveRemoteControl(TReceiveE receiveProc);

        [DllImport("relayDll.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void FinalizeConnection();


        /// <summary>
        /// Final layout:
        /// REMOTE_CONTROL;OBJECT_ID=hex;OBJECT_UID=hex;RECEIVER_ID=decimal;COMMAND=cmd;[VALUE=v;]CRC16=four
        /// hex digits, with the CRC covering everything before CRC16=. Example: object 255, UId 0,
        /// receiver 2 and FIRE_RESET give
        /// OBJECT_ID=FF;OBJECT_UID=0;RECEIVER_ID=2;COMMAND=FIRE_RESET; before the CRC.
        /// </summary>
        public static void SendStringPacket(String command, String value)
        {
            string stringPacket = "";
            // Null and empty values both produce the form without a VALUE field.
            if (value == String.Empty || value == null)
            {
                // Placeholders are out of argument order: receiverId is {3} here and {4} in the
                // VALUE form, while {2} is always the command.
                stringPacket = String.Format("REMOTE_CONTROL;OBJECT_ID={0};OBJECT_UID={1};RECEIVER_ID={3};COMMAND={2};",
                                                objectId.ToString("X"), objectUId.ToString("X"), command, receiverId);
            }
            else
            {
                stringPacket = String.Format("REMOTE_CONTROL;OBJECT_ID={0};OBJECT_UID={1};RECEIVER_ID={4};COMMAND={2};VALUE={3};",
                                            objectId.ToString("X"), objectUId.ToString("X"), command, value, receiverId);
            }

            byte[] bytes = Encoding.ASCII.GetBytes(stringPacket);
            UInt16 crc16 = CalculateCRC16(bytes, bytes.Length);
            

            // {0:x2} gives lowercase hex of at least two digits, and the loop pads it to exactly
            // four. Example: 0x3A gives 3a, then 003a.
            string crc16_str = String.Format("{0:x2}", crc16);
            string zeroPadding = "";
            for (int i = crc16_str.Length; i < 4; i++)
            {
                zeroPadding = zeroPadding + 0;
            }
            crc16_str = zeroPadding + crc16_str;
            stringPacket = stringPacket + "CRC16=" + crc16_str;
            byte[] stringPacketBytes = Encoding.ASCII.GetBytes(stringPacket);
            // A packet longer than 65535 bytes makes Convert.ToUInt16 throw OverflowException.
            UInt16 stringPacketLen = Convert.ToUInt16(stringPacketBytes.Length);
            SendStringPacket(stringPacketBytes, stringPacketLen);
        }

        public static UInt16 CalculateCRC16(byte[] bytes, int len)
        {
            // Pins the array so the garbage collector cannot move it while native CRC16 reads
            // through the raw pointer.
            GCHandle pinnedArray = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            IntPtr pointerToArray = pinnedArray.AddrOfPinnedObject();
            UInt16 crc16 = CRC16(pointerToArray, len);
            pinnedArray.Free();
            return crc16;
        }

        /// <summary>
        /// Entry point for a native host. Each string arrives as a pointer plus a byte length and
        /// is copied into a managed array before ASCII decoding, so later code no longer reads the
        /// host's memory.
        /// </summary>
        public static void ShowRemoteControl(uint objectId, long objectUId, IntPtr hwNamePtr, int hwNameLength,
                                            IntPtr langNamePtr, int langNameLength, IntPtr ipAddressPtr, int ipAddressLength,
                                            IntPtr userNamePtr, int userNameLength, IntPtr passwordPtr, int passwordLength, IntPtr handle,
                                            uint receiverId, IntPtr receiverName, int receiverNameLen)
        {
            try
            {
                
                Translator.ReadLanguagesFile();

                byte[] buffer = new byte[hwNameLength];
                Marshal.Copy(hwNamePtr, buffer, 0, hwNameLength);
                string hwName = Encoding.ASCII.GetString(buffer);

                buffer = new byte[langNameLength];
                Marshal.Copy(langNamePtr, buffer, 0, langNameLength);
                string langName = Encoding.ASCII.GetString(buffer);

                buffer = new byte[ipAddressLength];
                Marshal.Copy(ipAddressPtr, buffer, 0, ipAddressLength);
                string ipAddress = Encoding.ASCII.GetString(buffer);

                buffer = new byte[userNameLength];
                Marshal.Copy(userNamePtr, buffer, 0, userNameLength);
                string userName = Encoding.ASCII.GetString(buffer);

                buffer = new byte[passwordLength];
                Marshal.Copy(passwordPtr, buffer, 0, passwordLength);
                string password = Encoding.ASCII.GetString(buffer);

                buffer = new byte[receiverNameLen];
                Marshal.Copy(receiverName, buffer, 0, receiverNameLen);
                string receiverNameStr = Encoding.ASCII.GetString(buffer);

                // language is fixed to English; the langName passed in is only stored in its own
                // field.
                language = "English";
                refresh = new Refresh();
                RunSP13RemoteControl.objectId = objectId;
                RunSP13RemoteControl.objectUId = objectUId;
                RunSP13RemoteControl.hwName = hwName;
                RunSP13RemoteControl.langName = langName;
                RunSP13RemoteControl.userName = userName;
                RunSP13RemoteControl.password = password;
                RunSP13RemoteControl.ipAddress = ipAddress;
                RunSP13RemoteControl.receiverName = receiverNameStr;
                RunSP13RemoteControl.receiverId = receiverId;

                // Failures while logging on or showing the window get their own message box, apart
                // from the copy failures caught by the outer handler.
                try
                {
                    ThreadProc(handle);
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.ToString());
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("ShowDllFormModal " + e.ToString());
            }
        }

        public static void ThreadProc(IntPtr handle)
        {

            // One Login instance serves every retry here and is later reused by newLogin.
            loginWindow = new Login();

            // An empty user name from the host means the dialog must ask for credentials. Closing
            // the dialog returns before any connection is made.
            if (userName == "")
            {
                loginWindow.CallShowDialog();
                userName = loginWindow.getUserName;
                password = loginWindow.getPassword;
                ipAddress = loginWindow.getIpAddress;
                if (loginWindow.getClose)
                {
                    return;
                }
            }

            // Each attempt reconnects to port 30003, rebinds the receive callback, waits 500 ms
            // and sends LOG_ON as USER:name,PASS:password. It then waits up to 5 s on waitLogin
            // and shows the dialog again if the flag is still false.
            while(!refresh.getLoginSucceeded)
            {
                byte[] ipAddressBytes = Encoding.ASCII.GetBytes(ipAddress);
                InitializeConnection(ipAddressBytes, 30003);
                eSend = eSender;
                BindOnReceiveRemoteControl(eSend);
                Thread.Sleep(500);

                String logInStr = String.Format("USER:{0},PASS:{1}", userName, password);
                SendStringPacket("LOG_ON", logInStr);

                // A timeout and a signal both fall through to the flag check, so the flag, not the
                // wait result, decides success.
                waitLogin.WaitOne(5000);
                if (!refresh.getLoginSucceeded)
                {
                    MessageBox.Show("Login wasn't successfull");
                    loginWindow.CallShowDialog();
                    userName = loginWindow.getUserName;
                    password = loginWindow.getPassword;
                    ipAddress = loginWindow.getIpAddress;
                    if (loginWindow.getClose)
                    {
                        return;
                    }
                }
            }

            MainWindow main = new MainWindow();

            System.Windows.Interop.WindowInteropHelper helper;
            // A non-zero host handle becomes the owner of the main window.
            if (handle.ToInt32() != 0)
            {
                helper = new System.Windows.Interop.WindowInteropHelper(main);
                helper.Owner = handle;
            }

            // Controls are hidden or shown according to the rights held by refresh before the
            // window appears.
            List<int> userRightsList = refresh.getUserRights;
            UserRights.hideShowControls(userRightsList);

            // Blocks until the main window closes; its constructor has already started the polling
            // threads.
            main.ShowDialog();

        }

        public static AutoResetEvent waitLogin = new AutoResetEvent(false);

        /// <summary>
        /// Called by the relay for each incoming packet. The bytes are copied out of native memory
        /// at once and decoded as ASCII before Refresh parses them.
        /// </summary>
        public static void eSender(IntPtr packet, Int32 packetLength)
        {
            byte[] buffer = new byte[packetLength];
            Marshal.Copy(packet, buffer, 0, packetLength);
            receivedCommand = Encoding.ASCII.GetString(buffer);

            refresh.setToData(receivedCommand);
        }

        /// <summary>
        /// Runs off the UI thread. It hides the main panel, shows the login dialog again, then
        /// retries logon while the connection-lost flag stays set, closing the main window if the
        /// dialog is closed.
        /// </summary>
        public static void newLogin()
        {
            Globals.main.Dispatcher.BeginInvoke((Action)(() =>
            {
                Globals.main.grbHide.Visibility = System.Windows.Visibility.Hidden;
            }));
            // The dialog runs on the window's thread; Invoke waits for it, so the loop below logs
            // on with what the user entered.
            loginWindow.Dispatcher.Invoke((Action)(() =>
            {
                loginWindow.CallShowDialog();
            }));
            userName = loginWindow.getUserName;
            password = loginWindow.getPassword;
            ipAddress = loginWindow.getIpAddress;
            if (loginWindow.getClose)
            {
                // Closing the main window runs its closing handler, which aborts its threads and
                // finalizes the connection.
                Globals.main.Dispatcher.Invoke((Action)(() => Globals.main.Close()));
                return;
            }

            // Unlike ThreadProc, this loop does not rebind the receive callback and tests
            // getConnectionLost rather than getLoginSucceeded.
            while (refresh.getConnectionLost)
            {
                byte[] ipAddressBytes = Encoding.ASCII.GetBytes(getIpAddress);
                InitializeConnection(ipAddressBytes, 30003);
                Thread.Sleep(500);

                String logInStr = String.Format("USER:{0},PASS:{1}", getUserName, getPassword);
                SendStringPacket("LOG_ON", logInStr);

                waitLogin.WaitOne(5000);
                if (refresh.getConnectionLost)
                {
                    MessageBox.Show("Login wasn't successfull");
                    loginWindow.Dispatcher.Invoke((Action)(() => loginWindow.CallShowDialog()));
                    userName = loginWindow.getUserName;
                    password = loginWindow.getPassword;
                    ipAddress = loginWindow.getIpAddress;
                    if (loginWindow.getClose)
                    {
                        Globals.main.Dispatcher.Invoke((Action)(() => Globals.main.Close()));
                        return;
                    }
                }
            }

            // Rights are read on the calling thread. Hiding the dialog, restoring the panel and
            // applying the rights then run on the main window's dispatcher.
            List<int> userRightsList = refresh.getUserRights;

            Globals.main.Dispatcher.BeginInvoke((Action)(() =>
            {
                loginWindow.Hide();
                Globals.main.grbHide.Visibility = System.Windows.Visibility.Visible;
                UserRights.hideShowControls(userRightsList);
            }));
        }

        public static uint getObjectId { get { return objectId; } }
        public static long getObjectUId { get { return objectUId; } }
        public static string getHardwareName { get { return hwName; } }
        public static string getLanguage { get { return language; } }
        public static string getUserName { get { return userName; } }
        public static string getPassword { get { return password; } }
        public static string getIpAddress { get { return ipAddress; } }
        public static string getReceiverName { get { return receiverName; } }
    }
}
