/*
 * Main remote-control window that shows status, zones and outputs bound to a shared data object
 * and turns button clicks into text commands sent through RunSP13RemoteControl.SendStringPacket.
 * Its constructor registers itself in Globals.main and starts two threads. One sends IS_CONNECTED
 * every two seconds and updates the online label. The other fills the header labels once, then
 * requests device status every 30 seconds once the full identifier has arrived. UI work from both
 * threads is queued through the Dispatcher, and closing the window aborts both threads and
 * finalizes the native connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using System.Threading;
using System.ComponentModel;
using LumenWorks.Framework.IO.Csv;

namespace SP13RemoteControl
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>


    public partial class MainWindow : Window
    {

        [System.Runtime.InteropServices.DllImport("msvcr110.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern int _fpreset();

        public MainWindowData mainWindowData;
        public Thread refreshThread;
        public Thread statusThread;
        private bool changedControlValues = false;
        private bool fullLoadProgram = false;
        public List<string> statesList;
        public bool initialConnection = true;


        public MainWindow()
        {
            _fpreset();
            InitializeComponent();
            // Set before the threads start, since their queued work and other classes reach the
            // window through Globals.main.
            Globals.main = this;
            mainWindowData = new MainWindowData();
            this.DataContext = mainWindowData;

            // The threads start before statesList and the buttons are set up, but their first UI
            // work is only queued to the Dispatcher, which runs it after this constructor returns.
            this.statusThread = new Thread(() => getStatus());
            statusThread.Start();

            this.refreshThread = new Thread(() => refreshData());
            refreshThread.Start();

            statesList = new List<string>(new string[]{"Armed", "Sleep", "Stay", "Disarmed", "Waiting", "Unknown", "Empty"});

            btnWriteZone.IsEnabled = false;
            btnWriteOutput.IsEnabled = false;
        }

        private void getStatus()
        {
            this.Dispatcher.BeginInvoke((Action)(() =>
                {
                    lblObjectStatus.Content = "Offline";
                }));

            // After a 3 s delay, each pass sends IS_CONNECTED and reads the online flag right
            // after sending, without waiting for the reply.
            Thread.Sleep(3000);
            bool looping = true;
            while (looping)
            {
                this.Dispatcher.BeginInvoke((Action)(() =>
                {
                    Globals.main.fullLoadProgram = true;
                    RunSP13RemoteControl.SendStringPacket("IS_CONNECTED", "");
                    if (RunSP13RemoteControl.refresh.getStatusOnline)
                    {
                        lblObjectStatus.Content = "Online";
                        lblObjectStatus.Foreground = Brushes.Green;
                    }
                    else
                    {
                        lblObjectStatus.Content = "Offline";
                        lblObjectStatus.Foreground = Brushes.Red;
                    }
                }));
                // The loop never ends by itself; Window_Closing_1 aborts the thread.
                Thread.Sleep(2000);
            }
        }

        private void btnWriteZone_Click(object sender, RoutedEventArgs e)
        {
            string bypassZonesStr = "";
            // Always builds exactly 32 characters, one per zone slot: '1' bypassed, '0' otherwise,
            // slots past the list padded with '0'. Example: three zones with only the second
            // bypassed gives 010 followed by 29 zeros. Zones beyond 32 are not sent.
            for (int i = 0; i < 32; i++)
            {
                if (i < mainWindowData.ZonesList.Count)
                {
                    if (mainWindowData.ZonesList[i].Bypassed)
                    {
                        bypassZonesStr = bypassZonesStr + "1"; 
                    }
                    else
                    {
                        bypassZonesStr = bypassZonesStr + "0";
                    }
                }
                else
                {
                    // Appending the integer 0 yields the character '0', as in the branch above.
                    bypassZonesStr = bypassZonesStr + 0; 
                }
            }

            RunSP13RemoteControl.SendStringPacket("SET_BYPASS_ZONES", bypassZonesStr);
        }

        private void btnWriteOutput_Click(object sender, RoutedEventArgs e)
        {
            string outputsStr = "";
            // Builds 1-based index:state pairs separated by commas. Example: two outputs, first
            // on, second off, gives 1:1,2:0, and the trailing comma is then removed to give
            // 1:1,2:0.
            for (int i = 0; i < mainWindowData.OutputsList.Count; i++)
            {
                
                if (mainWindowData.OutputsList[i].OutputOn) { outputsStr = outputsStr + (i + 1).ToString() + ":1,"; }
                else { outputsStr = outputsStr + (i + 1).ToString() + ":0,"; }
            }
            outputsStr = outputsStr.Remove(outputsStr.Length - 1);
            RunSP13RemoteControl.SendStringPacket("SET_OUTPUT_STATUS", outputsStr);
        }

        private void btnArmDisarm_Click(object sender, RoutedEventArgs e)
        {
            RunSP13RemoteControl.SendStringPacket("ARM_DISARM", "");
        }

        private void btnFireReset_Click(object sender, RoutedEventArgs e)
        {
            RunSP13RemoteControl.SendStringPacket("FIRE_RESET", "");
        }

        private void btnRefresh_Click(object sender, RoutedEventArgs e)
        {
            // Clears the edited flag set by OnChecked and OnUnchecked, then asks the device for a
            // full status. The button stays disabled after this.
            btnRefresh.IsEnabled = false;
            changedControlValues = false;
            RunSP13RemoteControl.SendStringPacket("GET_DEVICE_STATUS", "");
        }


        private void refreshData()
        {
            // One-time header setup on the UI thread: applies the translator, then shows the
            // hardware name, the object id in hex (255 shows as FF) and the receiver name. The UId
            // label is hidden when the UId is 0.
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                fullLoadProgram = true;
                new Translator(this, mainWindowData);
                lblHardware.Content += " " + RunSP13RemoteControl.getHardwareName;
                lblObjectId.Content = "Object id: " + RunSP13RemoteControl.getObjectId.ToString("X");
                lblReceiver.Content = "Receiver: " + RunSP13RemoteControl.getReceiverName;

                if (RunSP13RemoteControl.getObjectUId == 0)
                {
                    lblObjectUId.Visibility = System.Windows.Visibility.Hidden;
                    lblObjectUId.Content = "";
                }
            }));
            Thread.Sleep(1000);
            bool looping = true;
            while (looping)
            {
                // Polls every 2 s until the full UID has been received, then requests device
                // status every 30 s. It never exits; only Abort ends it.
                if (!RunSP13RemoteControl.refresh.FullUIDReceived)
                {
                    Thread.Sleep(2000);
                }
                else
                {
                    RunSP13RemoteControl.SendStringPacket("GET_DEVICE_STATUS", "");
                    Thread.Sleep(30000);
                }
            }
        }

        private void dtgZones_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {

        }
            


        private void Window_Closing_1(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Both threads loop forever and are foreground threads by default, so without these
            // aborts they would keep running after the window closes.
            refreshThread.Abort();
            statusThread.Abort();
            RunSP13RemoteControl.FinalizeConnection();
        }

        private void DataGridCell_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A preview handler tunnels before the cell's own handling. A press on a cell that is
            // not editing therefore focuses and selects it before the click goes further.
            DataGridCell cell = sender as DataGridCell;
            if (!cell.IsEditing)
            {
                if (!cell.IsFocused)
                {
                    cell.Focus();
                }
                if (!cell.IsSelected)
                    cell.IsSelected = true;
            }
        }

        private void OnChecked(object sender, RoutedEventArgs e)
        {
            // Checked and unchecked both mark the controls as edited. getChangedControlValues
            // exposes the flag, and btnRefresh_Click clears it.
            changedControlValues = true;
        }

        private void OnUnchecked(object sender, RoutedEventArgs e)
        {
            changedControlValues = true;
        }

        public bool getChangedControlValues { get { return changedControlValues; } }
    }
}
