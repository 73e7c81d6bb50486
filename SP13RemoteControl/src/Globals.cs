/*
 * Static slot for the main window, set in its constructor.
 */
namespace SP13RemoteControl
{
    class Globals
    {
        public static MainWindow main;
    }
}
