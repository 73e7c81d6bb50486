/*
 * Login dialog that collects the device address, user name and password, then hides itself rather
 * than closing so the caller can read the entries through its getters. Closing the window instead
 * sets a flag the caller checks to abandon the login. It also stops the main window's threads when
 * that window exists and ends the native connection.
 */
using System;
using System.Windows;
using System.Net;
using System.Threading;


namespace SP13RemoteControl
{
    /// <summary>
    /// Interaction logic for Login.xaml
    /// </summary>
    public partial class Login : Window
    {
        [System.Runtime.InteropServices.DllImport("msvcr110.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern int _fpreset();

        private bool close = false;
        private string ipAddress = "";
        private string userName = "";
        private string password = "";


        public Login()
        {
            // Resets the C runtime floating-point state before the window is built.
            _fpreset();
            InitializeComponent(); 
        }

        

        public void CallShowDialog()
        {
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                Translator.TranslateLogin(this);
            }));

            IPAddress address;
            // Prefills the address box only when the stored address parses as an IP address;
            // otherwise the box is left untouched.
            if (IPAddress.TryParse(RunSP13RemoteControl.getIpAddress, out address))
            {
                txbIpAddress.Text = RunSP13RemoteControl.getIpAddress;
            }

            this.ShowDialog();
        }

        private void translate()
        {
            Thread.Sleep(10000);
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                
                Translator.TranslateLogin(this);
                
            }));
        }
        
        private void btnLogin_Click(object sender, RoutedEventArgs e)
        {
            ipAddress = txbIpAddress.Text;
            userName = txbUserName.Text;
            password = txbPassword.Password;
            // Hide, not Close, ends ShowDialog but keeps the window for reuse and leaves the close
            // flag false.
            this.Hide();
        }

        private void Window_Closing_1(object sender, System.ComponentModel.CancelEventArgs e)
        {
            close = true;
            try
            {
                // Globals.main may still be null if the dialog closes before the main window
                // exists; the empty catch absorbs that and any failed abort.
                Globals.main.refreshThread.Abort();
            }
            catch { }
            try
            {
                Globals.main.statusThread.Abort();
            }
            catch { }
            RunSP13RemoteControl.FinalizeConnection();
        }

        public bool getClose { get { return close; } }
        public string getIpAddress { get { return ipAddress; } }
        public string getUserName { get { return userName; } }
        public string getPassword { get { return password; } }
        public Login getThis { get { return this; } }

       
    }
}
