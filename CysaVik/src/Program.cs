using System;
using System.ServiceProcess;

namespace CysaVik
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun = new ServiceBase[] { new ipccoutput() };
            // An interactive or debugger run is treated as a console app that logs to a file,
            // since ServiceBase.Run only works under the service control manager.
            if (Environment.UserInteractive || System.Diagnostics.Debugger.IsAttached)
            {
                CysaVik.Logger.Destination = LogDestination.File;
                Run(ServicesToRun);
            }
            else
            {
                ServiceBase.Run(ServicesToRun);
            }
        }

        static void Run(ServiceBase[] servicesToRun)
        {
            var ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            Logger.DoLog("", "Sveiki!");
            Logger.DoLog("", "DRABEBEXOutput v" + ver);
            Logger.DoLog("", "");
            // OnStart and OnStop are protected, so reflection is used to call them on the service
            // instance.
            var onStart = typeof(ServiceBase).GetMethod("OnStart", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            Logger.DoLog("", "Startuojamas servisas... ");
            onStart.Invoke(servicesToRun[0], new object[] { new string[] { } });
            Logger.DoLog("", "OK");

            // Loop until "q" is entered or the input ends
            string line;
            do
            {
                line = Console.ReadLine();
            } while (line != "q" && line != null);

            // Stop services
            var onStop = typeof(ServiceBase).GetMethod("OnStop", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            Logger.DoLog("", "Stabdomas servisas... ");
            onStop.Invoke(servicesToRun[0], null);
            Logger.DoLog("", "OK");

            Logger.DoLog("", "Darbas baigtas.");
            // Keeps the console window open after shutdown until a key is pressed; redirected input
            // has no keys to wait for.
            if (!Console.IsInputRedirected)
                Console.ReadKey();
        }
    }
}
