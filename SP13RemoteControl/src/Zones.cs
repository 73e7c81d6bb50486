/*
 * Holds one zone's bypassed flag for a grid row. Every set raises PropertyChanged with "Bypassed",
 * even when the value is unchanged.
 */
using System.ComponentModel;

namespace SP13RemoteControl
{
    /// <summary>
    /// One row of the zones grid.
    /// </summary>
    public class Zones : INotifyPropertyChanged
    {
        private bool bypassed;

        public event PropertyChangedEventHandler PropertyChanged;

        public bool Bypassed
        {
            get { return bypassed; }
            set
            {
                bypassed = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("Bypassed"));
            }
        }
    }
}
