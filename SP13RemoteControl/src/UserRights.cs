using System.Collections.Generic;
using System.Windows;

namespace SP13RemoteControl
{
    /// <summary>
    /// Shows or hides the parts of the main window that the LOG_ON rights allow.
    /// </summary>
    class UserRights
    {
        public static void hideShowControls(List<int> userRights)
        {
            // Rights in the order zones, outputs, arm/disarm, fire reset; 0 hides the control.
            if (userRights.Count < 4)
                return;
            UIElement[] controls = { Globals.main.grbZones, Globals.main.grbOutputs, Globals.main.btnArmDisarm, Globals.main.btnFireReset };
            for (int i = 0; i < controls.Length; i++)
            {
                controls[i].Visibility = userRights[i] != 0 ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }
}
