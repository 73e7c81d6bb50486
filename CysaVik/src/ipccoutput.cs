/*
 * A Windows service that passes events from IPComHandler to the local COM and TCP outputs and
 * answers status, pause and resume commands from IPComControlHandler. OnStart loads Settings,
 * hooks both handlers' events and starts the parts that the settings enable, and OnStop unhooks
 * and stops them all. HandleEventData turns each event or ping string into one fixed-layout
 * message and hands it to every enabled output, while signals go to DatabaseHandler. Pause stops
 * everything and clears errors; resume restarts from the current settings and reuses existing
 * output objects.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Text;

namespace CysaVik
{
    public class ipccoutput : ServiceBase
    {
        LocalComOutput com;
        LocalTcpOutput tcp;
        private System.ComponentModel.IContainer components;

        public ipccoutput()
        {
            InitializeComponent();
            // Replaces the name that InitializeComponent set just before.
            this.ServiceName = "drabebex_out";
            // Registering an event source can fail without administrator rights, and logging is
            // then switched off for the whole process.
            if (Logger.Destination == LogDestination.EventViewer)
            {
                Logger.SourceForEventViewer = "DRABEBEXOutput";
                try
                {
                    if (!EventLog.SourceExists(Logger.SourceForEventViewer))
                    {
                        EventLog.CreateEventSource(Logger.SourceForEventViewer, "Application");
                    }
                }
                catch
                {
                    Logger.Destination = LogDestination.None;
                }
            }
        }

        protected override void OnStart(string[] args)
        {
            Logger.DoLog("[SVC]", "Startuojama...");

            Settings.Load();

            IPComControlHandler.OnGetStatus += IPComControlHandler_OnGetStatus;
            IPComControlHandler.OnPause += IPComControlHandler_OnPause;
            IPComControlHandler.OnResume += IPComControlHandler_OnResume;
            IPComControlHandler.Start();

            // Subscribed whatever the setting, since a later SET_SETTINGS may start IPComHandler.
            IPComHandler.OnEvent += IPComHandler_OnEvent;
            IPComHandler.OnPing += IPComHandler_OnPing;
            IPComHandler.OnSignal += IPComHandler_OnSignal;

            // With local output disabled only the control handler runs, so status, pause and
            // resume still work.
            if (Settings.LocalOutputEnabled)
            {
                if (Settings.EnableLocalCom)
                {
                    com = new LocalComOutput();
                    com.Start();
                }

                if (Settings.EnableLocalTCP)
                {
                    tcp = new LocalTcpOutput();
                    tcp.Start();
                }

                if (Settings.SendSignal)
                {
                    DatabaseHandler.Start();
                }

                IPComHandler.Start();
            }

            Logger.DoLog("[SVC]", "OK");
        }

        protected override void OnStop()
        {
            Logger.DoLog("[SVC]", "Stabdoma...");
            IPComControlHandler.OnGetStatus -= IPComControlHandler_OnGetStatus;
            IPComControlHandler.OnPause -= IPComControlHandler_OnPause;
            IPComControlHandler.OnResume -= IPComControlHandler_OnResume;
            IPComControlHandler.Stop();


            // Called whether or not OnStart started it.
            DatabaseHandler.Stop();

            IPComHandler.OnEvent -= IPComHandler_OnEvent;
            IPComHandler.OnPing -= IPComHandler_OnPing;
            IPComHandler.OnSignal -= IPComHandler_OnSignal;
            IPComHandler.Stop();

            if (com != null)
            {
                com.Stop();
            }

            if (tcp != null)
            {
                tcp.Stop();
            }
            Logger.DoLog("[SVC]", "OK");
        }

        void IPComControlHandler_OnGetStatus()
        {
            // Builds a semicolon-separated key=value list, e.g. "GET_STATUS=TcpErr=16;TcpBuff=3;"
            // for a TCP output that timed out connecting with three queued messages.
            string data = "GET_STATUS=";
            if (com != null && com.HasError)
            {
                data += "ComErr=" + com.Error + ";";
            }
            if (tcp != null && tcp.HasError)
            {
                data += "TcpErr=" + tcp.Error + ";";
            }
            // Add buffer sizes if needed...
            if (com != null && Settings.EnableLocalCom)
            {
                data += "ComBuff=" + com.GetBufferSize() + ";";
            }
            if (tcp != null && Settings.EnableLocalTCP)
            {
                data += "TcpBuff=" + tcp.GetBufferSize() + ";";
            }
            // Add DRABEBEX error if present...
            if (IPComHandler.HasError)
            {
                data += "IpcErr=" + IPComHandler.Error + ";";
            }
            else if (DatabaseHandler.HasError)
            {
                data += "IpcErr=" + DatabaseHandler.Error + ";";
            }
            IPComControlHandler.SendStatus(data);
        }

        /// <summary>
        /// Each part is stopped and its error cleared, so the next resume's Start is not blocked by
        /// an old error code.
        /// </summary>
        void IPComControlHandler_OnPause()
        {
            if (com != null)
            {
                com.Stop();
                com.ResetError();
            }

            if (tcp != null)
            {
                tcp.Stop();
                tcp.ResetError();
            }

            DatabaseHandler.Stop();
            DatabaseHandler.ResetError();

            IPComHandler.Stop();
            IPComHandler.ResetError();
        }

        void IPComControlHandler_OnResume()
        {
            // A part whose setting was turned off since the last start stays stopped.
            if (!Settings.LocalOutputEnabled) return;

            if (Settings.EnableLocalCom)
            {
                // An existing object is reused; LocalTcpOutput.Start returns at once if that
                // output is still running.
                if (com == null)
                {
                    com = new LocalComOutput();
                }
                com.Start();
            }

            if (Settings.EnableLocalTCP)
            {
                if (tcp == null)
                {
                    tcp = new LocalTcpOutput();
                }
                tcp.Start();
            }

            if (Settings.SendSignal)
            {
                DatabaseHandler.Start();
            }

            IPComHandler.Start();
        }

        void IPComHandler_OnEvent(string obj)
        {
            HandleEventData(obj);
        }

        void IPComHandler_OnSignal(string obj)
        {
            DatabaseHandler.HandleSignal(obj);
        }

        void IPComHandler_OnPing(string obj)
        {
            // Pings are formatted and sent just like events.
            HandleEventData(obj);
        }

        void HandleEventData(string AEvent)
        {
            // Colon-separated fields; input with fewer than 12 fields is dropped, and only fields
            // 2-7 and 11 are used.
            var parts = AEvent.Split(':');
            if (parts.Length < 12)
            {
                return;
            }
            // Take care about receiver and line numbers here if they are different from default settings...
            var s = new StringBuilder();
            s.Append("5");
            if (Settings.UseDataOverride && Settings.OverrideReceiver)
            {
                // The receiver from settings is padded to two digits like field 2, while the line
                // number is used as given.
                s.Append(Settings.OutputReceiverNr.PadLeft(2, '0'));
            }
            else
            {
                s.Append(parts[2].PadLeft(2, '0'));
            }
            if (Settings.UseDataOverride && Settings.OverrideLine)
            {
                s.Append(Settings.OutputLineNr);
            }
            else
            {
                s.Append(parts[3]);
            }

            s.Append(" 18");
            // Event number
            s.Append(parts[4].PadLeft(4, '0'));
            // Status
            s.Append(parts[11]);
            s.Append(parts[5].PadLeft(3, '0'));
            s.Append(parts[6].PadLeft(2, '0'));
            s.Append(parts[7].PadLeft(3, '0'));
            // Append terminator
            s.Append(((char)0x14));

            // Send to all available services,
            // assuming that connection was established properly.
            if (com != null && Settings.EnableLocalCom)
            {
                // The settings are checked as well as the objects, since resume leaves an output
                // object in place after its setting is turned off.
                com.Send(s.ToString());
            }
            if (tcp != null && Settings.EnableLocalTCP)
            {
                tcp.Send(s.ToString());
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }
    }
}
